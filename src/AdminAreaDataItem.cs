/*
 * Maps one row of the AdminArea table, linking an OS and that OS's own country code and region
 * name to a shared CountryCode and State pair.
 */
using SQLite;

namespace MobileTechnician
{
    /// <summary>
    /// 管轄エリアマスタデータベースのモデル
    /// </summary>
    [Table("AdminArea")]
    public class AdminAreaDataItem
    {
        /// <summary>
        /// The repository finds and deletes rows by matching OS, OsCountryCode and OsAdminArea
        /// together, and the enum is compared as its integer value.
        /// </summary>
        [PrimaryKey]
        [Column("OS")]
        public Globals.OsType OS //OSを識別できる
        {
            set; get;
        }
        [PrimaryKey]
        [Column("OsCountryCode")]
        public string OsCountryCode //osごとの国コード
        {
            set; get;
        }
        [PrimaryKey]
        [Column("OsAdminArea")]
        public string OsAdminArea //osごとの州、都道府県名
        {
            set; get;
        }
        [Column("CountryCode")]
        public string CountryCode //国際共通国コード
        {
            set; get;
        }
        [Column("State")]
        public string State //国際共通州名、日本の場合は都道府県名
        {
            set; get;
        }


    }
}
