/*
 * Maps the RegionVariousMaterials table and keeps its rows in the region SQLite database, with
 * each row identified by PdfFileName together with LanguageCode. GetItems lists one language's
 * rows by SortOrder. SaveItem replaces a row by checking GetItem for the pair, deleting through
 * DeleteItem and inserting. DeleteItemAll empties the table. InsertFromTsv parses tab-separated
 * lines and saves each one. Every method rethrows any exception to its caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;
using System.Threading.Tasks;

namespace MobileTechnician
{
    [Table("RegionVariousMaterials")]
    public class RegionVariousMaterialsItem
    {
        /// <summary>
        /// Both this property and LanguageCode carry PrimaryKey, and GetItem and DeleteItem use the
        /// pair to find a row.
        /// </summary>
        [PrimaryKey]
        [Column("PdfFileName")]
        public string PdfFileName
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
        [Column("MaterialName")]
        public string MaterialName
        {
            get;
            set;
        }
    }

    class RegionVariousMaterialsRepository
    {
        public const string TableName = "RegionVariousMaterials";
        public const string Extension = ".zip";
        /// <summary>
        /// Equals TableName plus Extension. The extension here is .zip, while InsertFromTsv parses
        /// plain text.
        /// </summary>
        public static readonly string FileName = "RegionVariousMaterials.zip";

        /// <summary>
        /// データを検索します。
        /// </summary>
        /// <param name="pdfFileName"></param>
        /// <param name="languageCode"></param>
        /// <returns></returns>
        public async Task<List<RegionVariousMaterialsItem>> GetItem(string pdfFileName, string languageCode)
        {
            try
            {
                using (var conn = await Globals.DBConn.ConnectionRegion())
                {
                    // Both fields must match. The count of this list drives SaveItem and
                    // DeleteItem.
                    var ret = conn.Table<RegionVariousMaterialsItem>().Where(m => m.PdfFileName == pdfFileName && m.LanguageCode == languageCode).ToList();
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
        public async Task<List<RegionVariousMaterialsItem>> GetItems(string languageCode)
        {
            try
            {
                using (var conn = await Globals.DBConn.ConnectionRegion())
                {
                    // Returns only rows in languageCode, ascending by SortOrder. An unknown code
                    // gives an empty list.
                    var ret = conn.Table<RegionVariousMaterialsItem>().Where(m => m.LanguageCode == languageCode).OrderBy(m => m.SortOrder).ToList();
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
        public async Task<int> SaveItem(RegionVariousMaterialsItem item)
        {
            int ret = 0;

            try
            {
                // Count() here is the LINQ extension over the returned list. Zero means insert,
                // and otherwise the row is deleted and inserted again.
                if ((await GetItem(item.PdfFileName, item.LanguageCode)).Count() == 0)
                {
                    // データが存在しない場合はInsertを行う
                    using (var conn = await Globals.DBConn.ConnectionRegion())
                    {
                        ret = conn.Insert(item);
                    }
                }
                else
                {
                    // DeleteItem removes a row only when exactly one row has this pair. The insert
                    // below then uses a new connection.
                    await DeleteItem(item);
                    using (var conn = await Globals.DBConn.ConnectionRegion())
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
        public async Task<int> DeleteItem(RegionVariousMaterialsItem item)
        {
            int ret = 0;

            try
            {
                // Deletes only on exactly one match. Otherwise it returns 0 and leaves the table
                // unchanged.
                if ((await GetItem(item.PdfFileName, item.LanguageCode)).Count() == 1)
                {
                    using (var conn = await Globals.DBConn.ConnectionRegion())
                    {
                        string query = "delete from RegionVariousMaterials where PdfFileName = ? and LanguageCode = ? ";
                        var param = new List<object>() { item.PdfFileName, item.LanguageCode };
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
                using (var conn = await Globals.DBConn.ConnectionRegion())
                {
                    // Removes every row in every language, not only one language.
                    conn.DeleteAll<RegionVariousMaterialsItem>();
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
                // Empty entries from the split are skipped by the check below.
                string[] csvLines = saveddata.Split(Globals.ReturnChar, StringSplitOptions.None);
                foreach (var csvLine in csvLines)
                {
                    if (!string.IsNullOrEmpty(csvLine))
                    {
                        // Fields map to PdfFileName, LanguageCode, an integer SortOrder and
                        // MaterialName. A line with fewer than four fields or a non-integer third
                        // field throws.
                        string[] csvFields = csvLine.Split(Globals.TabChar);

                        var item = new RegionVariousMaterialsItem()
                        {
                            PdfFileName = csvFields[0],
                            LanguageCode = csvFields[1],
                            SortOrder = int.Parse(csvFields[2]),
                            MaterialName = csvFields[3],
                        };

                        // Saved in file order, so a repeated file name and language pair keeps its
                        // last line.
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
