/*
 * Maps the TroubleshootingRegion table and keeps region names per language in the database reached
 * through Globals.DBConn.ConnectionCommon(). This differs from the ConnectionRegion used by the
 * model repositories. Rows are identified by RegionID with LanguageCode, and GetItems lists one
 * language ordered by SortNo. SaveItem replaces a row through GetItem, DeleteItem and an insert,
 * DeleteItemAll clears the table, and InsertFromTsv saves each parsed line. Every method rethrows
 * any exception to its caller.
 */
using SQLite;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using System;

namespace MobileTechnician
{
    /// <summary>
    /// RegionID and LanguageCode both carry PrimaryKey, and the repository locates rows by the two
    /// together.
    /// </summary>
    [Table("TroubleshootingRegion")]
    public class TroubleshootingRetionItem
    {
        /// <summary>
        /// リージョンID
        /// </summary>
        [PrimaryKey]
        [Column("RegionID")]
        public string RegionID
        {
            get;
            set;
        }

        /// <summary>
        /// 言語コード
        /// </summary>
        [PrimaryKey]
        [Column("LanguageCode")]
        public string LanguageCode
        {
            get;
            set;
        }

        /// <summary>
        /// 並び順
        /// </summary>
        [Column("SortNo")]
        public int SortNo
        {
            get;
            set;
        }

        /// <summary>
        /// リージョン名
        /// </summary>
        [Column("RegionName")]
        public string RegionName
        {
            get;
            set;
        }
    }

    class TroubleshootingRegionRepository
    {
        public const string TableName = "TroubleshootingRegion";
        public const string Extension = ".tsv";
        public static readonly string FileName = "TroubleshootingRegion.tsv";

        /// <summary>
        /// リージョン情報を検索します。
        /// </summary>
        /// <param name="regionID"></param>
        /// <param name="languageCode"></param>
        /// <returns></returns>
        public async Task<List<TroubleshootingRetionItem>> GetItem(string regionID, string languageCode)
        {
            try
            {
                // Uses the common-database connection, so these rows live apart from the
                // region-database tables.
                using (var conn = await Globals.DBConn.ConnectionCommon())
                {
                    // Both fields must match exactly. An empty list means the pair is not stored.
                    var ret = conn.Table<TroubleshootingRetionItem>().Where(m => m.RegionID == regionID && m.LanguageCode == languageCode).ToList();
                    return ret;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// リージョン情報を検索します。
        /// </summary>
        /// <param name="languageCode"></param>
        /// <returns></returns>
        public async Task<List<TroubleshootingRetionItem>> GetItems(string languageCode)
        {
            try
            {
                using (var conn = await Globals.DBConn.ConnectionCommon())
                {
                    // Filters to one language and sorts ascending by SortNo. An unknown code gives
                    // an empty list.
                    var ret = conn.Table<TroubleshootingRetionItem>().Where(m => m.LanguageCode == languageCode).OrderBy(m=>m.SortNo).ToList();
                    return ret;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// リージョン情報を保存します。
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public async Task<int> SaveItem(TroubleshootingRetionItem item)
        {
            int ret = 0;

            try
            {
                // Zero matches means insert. Otherwise the stored row is deleted and item is
                // inserted, so every column takes the new values.
                if (System.Linq.Enumerable.Count(await GetItem(item.RegionID, item.LanguageCode)) == 0)
                {
                    // データが存在しない場合はInsertを行う
                    using (var conn = await Globals.DBConn.ConnectionCommon())
                    {
                        ret = conn.Insert(item);
                    }
                }
                else
                {
                    // DeleteItem removes only when exactly one row matches, and the insert follows
                    // on its own connection.
                    await DeleteItem(item);
                    using (var conn = await Globals.DBConn.ConnectionCommon())
                    {
                        ret = conn.Insert(item);
                    }
                }

                return ret;
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// リージョン情報を削除します。
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public async Task<int> DeleteItem(TroubleshootingRetionItem item)
        {
            int ret = 0;

            try
            {
                // Deletes only on exactly one match. Zero or several matches return 0 with no
                // change.
                if (System.Linq.Enumerable.Count(await GetItem(item.RegionID, item.LanguageCode)) == 1)
                {
                    using (var conn = await Globals.DBConn.ConnectionCommon())
                    {
                        // Binds the two ? placeholders in order to RegionID and LanguageCode.
                        string query = "delete from TroubleshootingRegion where RegionID = ? and LanguageCode = ? ";
                        var param = new List<object>() { item.RegionID, item.LanguageCode };
                        ret = conn.Execute(query, param.ToArray());

                    }
                }

                return ret;
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// リージョン情報をすべて削除します。
        /// </summary>
        /// <returns></returns>
        public async Task DeleteItemAll()
        {
            try
            {
                using (var conn = await Globals.DBConn.ConnectionCommon())
                {
                    // Clears every row for all languages.
                    conn.DeleteAll<TroubleshootingRetionItem>();
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// TSVファイルからデータを登録します。
        /// </summary>
        /// <param name="saveddata"></param>
        /// <returns></returns>
        public async Task InsertFromTsv(string saveddata)
        {
            try
            {
                // Each non-empty line needs four tab-separated fields with an int SortNo; each
                // language has its own SortNo order.
                string[] csvLines = saveddata.Split(Globals.ReturnChar, StringSplitOptions.None);
                foreach (var csvLine in csvLines)
                {
                    if (!string.IsNullOrEmpty(csvLine))
                    {
                        // Positions map to RegionID, LanguageCode, SortNo and RegionName.
                        string[] csvFields = csvLine.Split(Globals.TabChar);

                        var item = new TroubleshootingRetionItem()
                        {
                            RegionID = csvFields[0],
                            LanguageCode = csvFields[1],
                            SortNo = int.Parse(csvFields[2]),
                            RegionName = csvFields[3],
                        };

                        // Lines are saved in order, so a repeated RegionID and language pair ends
                        // with its last line's values.
                        await SaveItem(item);
                    }
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }
    }
}
