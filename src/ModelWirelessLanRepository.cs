/*
 * Maps the ModelWirelessLan table and keeps its rows in the region SQLite database, keyed by
 * ModelName. GetItem and the list methods read through a fresh connection each time. SaveItem
 * replaces a row by checking GetItem, deleting through DeleteItem and inserting. InsertFromTsv
 * turns each non-empty tab-separated line into an item and saves it. Every method rethrows any
 * exception to its caller.
 */
using SQLite;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;

namespace MobileTechnician
{
    [Table("ModelWirelessLan")]
    public class ModelWirelessLanItem
    {
        /// <summary>
        /// ModelName is the primary key, so each name has at most one row.
        /// </summary>
        [PrimaryKey]
        [Column("ModelName")]
        public string ModelName { get; set; }

        [Column("TSID")]
        public string TSID { get; set; }
    }

    internal class ModelWirelessLanRepository
    {
        public const string TableName = "ModelWirelessLan";
        public const string Extension = ".tsv";
        public static readonly string FileName = "ModelWirelessLan.tsv";

        /// <summary>
        /// 型式情報を検索します。
        /// </summary>
        /// <param name="modelName"></param>
        /// <returns></returns>
        public async Task<List<ModelWirelessLanItem>> GetItem(string modelName)
        {
            try
            {
                // Opens a region-database connection that is disposed when the block ends.
                using (var conn = await Globals.DBConn.ConnectionRegion())
                {
                    // Exact match on ModelName. An empty list tells SaveItem to insert.
                    var ret = conn.Table<ModelWirelessLanItem>().Where(m => m.ModelName == modelName).ToList();

                    return ret;
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// ModelWirelessLanに登録されているModelName一覧を取得
        /// </summary>
        /// <returns></returns>
        public async Task<List<string>> GetModelsAll()
        {
            try
            {
                using (var conn = await Globals.DBConn.ConnectionRegion())
                {
                    // ToList loads full rows first, so the Select to names runs in memory. Since
                    // ModelName is the key, the result has no duplicate names.
                    var allDatas = conn.Table<ModelWirelessLanItem>().OrderBy(m => m.ModelName).ToList().Select(x => x.ModelName);
                    return allDatas.ToList();
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 型式の全情報を検索します。
        /// </summary>
        /// <returns></returns>
        public async Task<List<ModelWirelessLanItem>> GetAllItems()
        {
            try
            {
                using (var conn = await Globals.DBConn.ConnectionRegion())
                {
                    // Returns whole rows, sorted by name the same way as GetModelsAll.
                    var ret = conn.Table<ModelWirelessLanItem>().OrderBy(m => m.ModelName).ToList();
                    return ret;
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }
        
        /// <summary>
        /// 型式情報を保存します。
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public async Task<int> SaveItem(ModelWirelessLanItem item)
        {
            int ret = 0;

            try
            {
                // Zero matches means a plain insert. An existing name is deleted and then inserted
                // again with the new TSID, on separate connections.
                if (System.Linq.Enumerable.Count(await GetItem(item.ModelName)) == 0)
                {
                    // データが存在しない場合はInsertを行う
                    using (var conn = await Globals.DBConn.ConnectionRegion())
                    {
                        ret = conn.Insert(item);
                    }
                }
                else
                {
                    // DeleteItem acts only on a count of exactly one, and the insert below follows
                    // either way.
                    await DeleteItem(item);
                    using (var conn = await Globals.DBConn.ConnectionRegion())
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
        /// 型式情報を削除します。
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public async Task<int> DeleteItem(ModelWirelessLanItem item)
        {
            int ret = 0;

            try
            {
                // Deletes only when exactly one row has the name. Otherwise it returns 0.
                if (System.Linq.Enumerable.Count(await GetItem(item.ModelName)) == 1)
                {
                    using (var conn = await Globals.DBConn.ConnectionRegion())
                    {
                        string query = "delete from ModelWirelessLan where ModelName = ? ";
                        var param = new List<object>() { item.ModelName };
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
        /// TSVファイルからデータを登録します。
        /// </summary>
        /// <param name="saveddata"></param>
        /// <returns></returns>
        public async Task InsertFromTsv(string saveddata)
        {
            try
            {
                // The split keeps empty entries, and the check below skips them.
                string[] csvLines = saveddata.Split(Globals.ReturnChar, System.StringSplitOptions.None);
                foreach (var csvLine in csvLines)
                {
                    if (!string.IsNullOrEmpty(csvLine))
                    {
                        // The first field is ModelName and the second is TSID. Later fields are
                        // ignored, and a line with fewer than two fields throws.
                        string[] csvFields = csvLine.Split(Globals.TabChar);

                        var item = new ModelWirelessLanItem()
                        {
                            ModelName = csvFields[0],
                            TSID = csvFields[1],
                        };

                        // Saved in file order, so a repeated name keeps the TSID from its last
                        // line.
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
