/*
 * Maps the VrfCategory table and keeps category names per language in the database reached through
 * Globals.DBConn.ConnectionCommon(). Rows are identified by an integer VrfCategoryID with
 * LanguageCode, and GetItems returns one language ordered by SortOrder. SaveItem replaces a row by
 * checking GetItem, deleting through DeleteItem and inserting, and DeleteItemAll clears the table.
 * InsertFromTsv parses tab-separated lines, with two integer fields, and saves each one. Every
 * method rethrows any exception to its caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;
using System.Threading.Tasks;

namespace MobileTechnician
{
    [Table("VrfCategory")]
    public class VrfCategoryItem
    {
        /// <summary>
        /// The id is an int here, while ModelVrfItem stores VrfCategoryID as a string, so the two
        /// compare only after a conversion.
        /// </summary>
        [PrimaryKey]
        [Column("VrfCategoryID")]
        public int VrfCategoryID
        {
            get;
            set;
        }
        [PrimaryKey]
        [Column("LanguageCode")]
        public string LanguageCode
        {
            get;
            set;
        }
        [Column("SortOrder")]
        public int SortOrder
        {
            get;
            set;
        }
        [Column("CategoryName")]
        public string CategoryName
        {
            get;
            set;
        }
    }

    class VrfCategoryRepository
    {
        public const string TableName = "VrfCategory";
        public const string Extension = ".tsv";
        public static readonly string FileName = "VrfCategory.tsv";

        /// <summary>
        /// データを検索します。
        /// </summary>
        /// <param name="vrfCategoryID"></param>
        /// <param name="languageCode"></param>
        /// <returns></returns>
        public async Task<List<VrfCategoryItem>> GetItem(int vrfCategoryID, string languageCode)
        {
            try
            {
                using (var conn = await Globals.DBConn.ConnectionCommon())
                {
                    // Both the id and the language must match. The count of this list drives
                    // SaveItem and DeleteItem.
                    var ret = conn.Table<VrfCategoryItem>().Where(m => m.VrfCategoryID == vrfCategoryID && m.LanguageCode == languageCode).ToList();
                    return ret;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// 全データを検索します。
        /// </summary>
        /// <param name="languageCode"></param>
        /// <returns></returns>
        public async Task<List<VrfCategoryItem>> GetItems(string languageCode)
        {
            try
            {
                using (var conn = await Globals.DBConn.ConnectionCommon())
                {
                    // Only rows in languageCode, ascending by SortOrder. An unknown code gives an
                    // empty list.
                    var ret = conn.Table<VrfCategoryItem>().Where(m => m.LanguageCode == languageCode).OrderBy(m => m.SortOrder).ToList();
                    return ret;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// データを保存します。
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public async Task<int> SaveItem(VrfCategoryItem item)
        {
            int ret = 0;

            try
            {
                // Zero matches means insert. Otherwise the row is deleted and reinserted, so item
                // overwrites every stored column.
                if ((await GetItem(item.VrfCategoryID, item.LanguageCode)).Count() == 0)
                {
                    // データが存在しない場合はInsertを行う
                    using (var conn = await Globals.DBConn.ConnectionCommon())
                    {
                        ret = conn.Insert(item);
                    }
                }
                else
                {
                    // DeleteItem removes a row only when exactly one row matches the pair. The
                    // insert below runs on a new connection either way.
                    await DeleteItem(item);
                    using (var conn = await Globals.DBConn.ConnectionCommon())
                    {
                        ret = conn.Insert(item);
                    }
                }

                return ret;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// データを削除します。
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public async Task<int> DeleteItem(VrfCategoryItem item)
        {
            int ret = 0;

            try
            {
                // Deletes only on exactly one match. Otherwise it returns 0.
                if ((await GetItem(item.VrfCategoryID, item.LanguageCode)).Count() == 1)
                {
                    using (var conn = await Globals.DBConn.ConnectionCommon())
                    {
                        string query = "delete from VrfCategory where VrfCategoryID = ? and LanguageCode = ? ";
                        // The integer id is bound as the first parameter and the language code as
                        // the second, matching the order of the placeholders.
                        var param = new List<object>() { item.VrfCategoryID, item.LanguageCode };
                        ret = conn.Execute(query, param.ToArray());

                    }
                }

                return ret;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// データをすべて削除します。
        /// </summary>
        /// <returns></returns>
        public async Task DeleteItemAll()
        {
            try
            {
                using (var conn = await Globals.DBConn.ConnectionCommon())
                {
                    // Removes every row in every language.
                    conn.DeleteAll<VrfCategoryItem>();
                }
            }
            catch (Exception ex)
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
                string[] csvLines = saveddata.Split(Globals.ReturnChar, StringSplitOptions.None);
                foreach (var csvLine in csvLines)
                {
                    if (!string.IsNullOrEmpty(csvLine))
                    {
                        // Fields map to an integer VrfCategoryID, LanguageCode, an integer
                        // SortOrder and CategoryName. A non-numeric first or third field throws
                        // FormatException, and rows saved from earlier lines remain.
                        string[] csvFields = csvLine.Split(Globals.TabChar);

                        var item = new VrfCategoryItem()
                        {
                            VrfCategoryID = int.Parse(csvFields[0]),
                            LanguageCode = csvFields[1],
                            SortOrder = int.Parse(csvFields[2]),
                            CategoryName = csvFields[3],
                        };

                        // Saved in file order, so a repeated id and language pair keeps its last
                        // line.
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
