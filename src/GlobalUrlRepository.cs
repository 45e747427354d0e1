/*
 * Stores named URLs in the GlobalUrl table of the ConnectionCommon database, keyed by UrlName.
 * GetItem looks a name up with an exact, case-sensitive comparison. SaveItem overwrites the Url of
 * an existing name by deleting that row through DeleteItem and inserting the new one.
 * InsertFromTsv applies SaveItem to each name and URL line in order, without a transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using SQLite;

// GlobalUrl
namespace MobileTechnician
{
    /// <summary>
    /// UrlName is the single key, and Url holds the address stored under it.
    /// </summary>
    [Table("GlobalUrl")]
    public class GlobalUrlItem
    {
        [PrimaryKey]
        [Column("UrlName")]
        public string UrlName { get; set; }

        [Column("Url")]
        public string Url { get; set; }
    }

    internal class GlobalUrlRepository
    {
        public const string TableName = "GlobalUrl";
        public const string Extension = ".tsv";
        public static readonly string FileName = TableName + Extension;  // "GlobalUrl.tsv"

        /// <summary>
        /// Returns a list holding the match, or an empty list when the name is not stored.
        /// </summary>
        public async Task<List<GlobalUrlItem>> GetItem(string urlName)
        {
            try
            {
                using (var conn = await Globals.DBConn.ConnectionCommon())
                {
                    List<GlobalUrlItem> list = conn.Table<GlobalUrlItem>().Where(m => m.UrlName == urlName).ToList();
                    return list;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Deletes the old row before inserting when the name already exists, then returns Insert's
        /// row count.
        /// </summary>
        public async Task<int> SaveItem(GlobalUrlItem item)
        {
            int result = 0;
            try
            {
                if ((await GetItem(item.UrlName)).Count() == 0)
                {
                    using (var conn = await Globals.DBConn.ConnectionCommon())
                    {
                        result = conn.Insert(item);
                    }
                }
                else
                {
                    await DeleteItem(item);

                    using (var conn = await Globals.DBConn.ConnectionCommon())
                    {
                        result = conn.Insert(item);
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Deletes only when exactly one row has the name and returns the affected count; otherwise
        /// it returns 0.
        /// </summary>
        public async Task<int> DeleteItem(GlobalUrlItem item)
        {
            int result = 0;
            try
            {
                if ((await GetItem(item.UrlName)).Count() == 1)
                {
                    using (var conn = await Globals.DBConn.ConnectionCommon())
                    {
                        string selectCommand = "delete from " + TableName + " where UrlName = ? ";

                        List<Object> parameters = new List<Object>()
                        {
                            item.UrlName
                        };

                        result = conn.Execute(selectCommand, parameters.ToArray());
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
                using (var conn = await Globals.DBConn.ConnectionCommon())
                {
                    conn.DeleteAll<GlobalUrlItem>();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Each non-empty line needs at least two TabChar-separated fields, name then URL. If the
        /// same name appears twice, the last line wins. A line with only one field throws, leaving
        /// the earlier lines saved.
        /// </summary>
        public async Task InsertFromTsv(string saveddata)
        {
            try
            {
                string[] lines = saveddata.Split(Globals.ReturnChar, StringSplitOptions.RemoveEmptyEntries);

                foreach (string line in lines)
                {
                    if (string.IsNullOrEmpty(line))
                    {
                        continue;
                    }
                    string[] fields = line.Split(Globals.TabChar);

                    GlobalUrlItem item = new GlobalUrlItem
                    {
                        UrlName = fields[0],
                        Url = fields[1],
                    };
                    await SaveItem(item);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

    }
}
