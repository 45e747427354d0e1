/*
 * Stores localized VRF series names in the common database, one row per VrfID and LanguageCode
 * pair. Each method opens and disposes its own connection from Globals.DBConn.ConnectionCommon.
 * SaveItem looks up the pair, deletes a stored row through DeleteItem and inserts the new one.
 * InsertFromTsv feeds each tab-separated line through SaveItem, so it updates or adds rows without
 * clearing the table and without a transaction. Errors are rethrown to the caller.
 */
using PCLStorage;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MobileTechnician
{
    /// <summary>
    /// VrfID and LanguageCode together identify a row in every lookup and delete in the repository
    /// below.
    /// </summary>
    [SQLite.Table("VrfSeries")]
    public class VrfSeriesItem
    {
        [SQLite.PrimaryKey, SQLite.Column("VrfID")]
        public string VrfID { get; set; }

        [SQLite.PrimaryKey, SQLite.Column("LanguageCode")]
        public string LanguageCode { get; set; }

        [SQLite.Column("SeriesName")]
        public string SeriesName { get; set; }

    }


    class VrfSeriesRepository
    {
        public const string TableName = "VrfSeries";
        public static readonly string FileName = "VrfSeries.tsv";
        public const string Extension = ".tsv";

        /// <summary>
        /// VRFシリーズ名称情報を取得します
        /// </summary>
        /// <returns>VRFシリーズ名称情報のList</returns>
        public async Task<List<VrfSeriesItem>> GetItem(string vrfID, string languageCode)
        {
            try
            {
                using (var connection = await Globals.DBConn.ConnectionCommon())
                {
                    // Matches both columns exactly; SaveItem and DeleteItem branch on the count of
                    // the result.
                    var mydata = connection.Table<VrfSeriesItem>().Where(m => m.VrfID == vrfID && m.LanguageCode == languageCode);
                    return mydata.ToList();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// VRFシリーズ名称情報を取得します
        /// </summary>
        /// <returns>VRFシリーズ名称情報のList</returns>
        public async Task<List<VrfSeriesItem>> GetItems(string languageCode)
        {
            try
            {
                using (var connection = await Globals.DBConn.ConnectionCommon())
                {
                    // All series for one language, with no ordering applied.
                    var mydata = connection.Table<VrfSeriesItem>().Where(m => m.LanguageCode == languageCode);
                    return mydata.ToList();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public async Task<int> SaveItem(VrfSeriesItem item)
        {
            int retVal = 0;
            try
            {
                // A stored pair is deleted before the insert, so the new SeriesName replaces the
                // old row; retVal is the number of rows Insert added.
                if ((await GetItem(item.VrfID, item.LanguageCode)).Count() != 0)
                {
                    await DeleteItem(item);
                    using (var connection = await Globals.DBConn.ConnectionCommon())
                    {
                        retVal = connection.Insert(item);
                    }
                }
                else
                {
                    using (var connection = await Globals.DBConn.ConnectionCommon())
                    {
                        retVal = connection.Insert(item);
                    }
                }
                return retVal;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 指定のVRFシリーズ名称アイテムを削除します
        /// </summary>
        /// <param name="item">VRFシリーズ名称アイテム</param>
        /// <returns>削除件数</returns>
        public async Task<int> DeleteItem(VrfSeriesItem item)
        {
            int result = 0;
            try
            {
                // Deletes only when exactly one row matches the pair; otherwise nothing is deleted
                // and 0 is returned.
                if ((await GetItem(item.VrfID, item.LanguageCode)).Count() == 1)
                {
                    using (var connection = await Globals.DBConn.ConnectionCommon())
                    {
                        // The table name is written into the SQL and must stay in step with
                        // TableName and the Table attribute.
                        var stmt = "delete from VrfSeries where VrfID = ? and LanguageCode = ? ";
                        var parm = new List<object>() { item.VrfID, item.LanguageCode };
                        result = connection.Execute(stmt, parm.ToArray());
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public async Task DeleteItemAll()
        {
            try
            {
                using (var connection = await Globals.DBConn.ConnectionCommon())
                {
                    connection.DeleteAll<VrfSeriesItem>();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public async Task InsertFromTsv(string saveddata)
        {
            try
            {
                // Each non-empty line needs at least three tab-separated fields: VrfID,
                // LanguageCode, SeriesName. Example: "V1\tja\tSeries A" saves VrfID V1,
                // LanguageCode ja and SeriesName "Series A", replacing a stored V1/ja row. A
                // shorter line throws IndexOutOfRangeException; lines saved before it stay, since
                // nothing is rolled back.
                string[] returnList = saveddata.Split(Globals.ReturnChar, StringSplitOptions.None);
                foreach (string returnText in returnList)
                {
                    if (!String.IsNullOrEmpty(returnText))
                    {
                        string[] values = returnText.Split(Globals.TabChar);//タブで区切る
                        VrfSeriesItem item = new VrfSeriesItem()
                        {
                            VrfID = values[0],
                            LanguageCode = values[1],
                            SeriesName = values[2],
                        };
                        // Each line runs SaveItem's lookup, delete and insert on new connections;
                        // rows absent from the text are left in the table.
                        await SaveItem(item);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

    }
}
