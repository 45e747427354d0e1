/*
 * Maps one row of the DBCheck table, which records the last update date of one master table. The
 * date is kept as text written by Globals.DateTimeToSQLiteText.
 */
using SQLite;
using MobileTechnician.DBModels;
using Xamarin.Forms;
using PCLStorage;

namespace MobileTechnician
{
    /// <summary>
    /// DB更新管理テーブルの更新日データベースのモデル
    /// </summary>
    [Table("DBCheck")]
    public class DbCheckItem
    {
        /// <summary>
        /// One row per table name.
        /// </summary>
        [PrimaryKey]
        [Column("TableName")]
        public string TableName //テーブル名
        {
            set; get;
        }
        [Column("UpdateDate")]
        public string UpdateDate //最終更新日
        {
            set; get;
        }

    }
}
