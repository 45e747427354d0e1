/*
 * Stores and queries ModelAtw rows in the region SQLite database reached through
 * Globals.DBConn.ConnectionRegion(), and each database call opens and disposes its own connection.
 * GetItem looks rows up by indoor and outdoor model name. GetItems takes the same two filters from
 * the shared Globals.TSEntry selection and drops a condition when that side is unset. The two
 * name-list methods build distinct sorted lists on top of GetItems. SaveItem replaces a row by
 * checking GetItem, deleting through DeleteItem and inserting again, and InsertFromTsv passes each
 * parsed tab-separated line to SaveItem. Every method rethrows any exception to its caller.
 */
using SQLite;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;

namespace MobileTechnician
{
    internal class ModelAtwRepository
    {
        /// <summary>
        /// The table name here matches the literal table named in the delete statement of
        /// DeleteItem.
        /// </summary>
        public const string TableName = "ModelAtw";
        public const string Extension = ".tsv";
        /// <summary>
        /// Equals TableName followed by Extension, spelled out as one string.
        /// </summary>
        public static readonly string FileName = "ModelAtw.tsv";

        /// <summary>
        /// 型式情報を検索します。
        /// </summary>
        /// <param name="modelName"></param>
        /// <param name="outdoorModelName"></param>
        /// <returns></returns>
        public async Task<List<ModelAtwItem>> GetItem(string modelName, string outdoorModelName)
        {
            try
            {
                using (var conn = await Globals.DBConn.ConnectionRegion())
                {
                    // Both names must match exactly, with no ordering. SaveItem and DeleteItem
                    // branch on the count of this list, and an empty list means no stored pair.
                    var ret = conn.Table<ModelAtwItem>().Where(m => m.ModelName == modelName && m.OutdoorModelName == outdoorModelName).ToList();

                    return ret;
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// フィルタリングした型式情報を検索します。
        /// </summary>
        /// <returns></returns>
        public async Task<List<ModelAtwItem>> GetItems()
        {
            try
            {
                // The filter comes from shared state, so the selection in Globals.TSEntry must be
                // set before calling. Any other value selects nothing.
                var modelName = Globals.TSEntry.AtwModel;
                var outdoorModelName = Globals.TSEntry.AtwOutdoorModel;

                using (var conn = await Globals.DBConn.ConnectionRegion())
                {

                    // A null, empty or "---" value counts as no selection. For example, a model of
                    // "---" with an outdoor model X returns the rows for X ordered by ModelName.
                    if (string.IsNullOrEmpty(modelName) || modelName == "---")
                    {
                        if (string.IsNullOrEmpty(outdoorModelName) || outdoorModelName == "---")
                        {
                            // 全て選択されていない
                            var ret = conn.Table<ModelAtwItem>().OrderBy(m => m.ModelName).ToList();
                            return ret;
                        }
                        else
                        {
                            // 室外機の型式のみ指定
                            var ret = conn.Table<ModelAtwItem>().Where(m => m.OutdoorModelName == outdoorModelName).OrderBy(m => m.ModelName).ToList();
                            return ret;
                        }
                    }
                    else
                    {
                        // With the indoor name fixed, rows are ordered by the outdoor name. With
                        // both names fixed they are ordered by OutdoorUnitType, so each branch
                        // sorts on a column it does not filter.
                        if (string.IsNullOrEmpty(outdoorModelName) || outdoorModelName == "---")
                        {
                            // 室内機の型式のみ指定
                            var ret = conn.Table<ModelAtwItem>().Where(m => m.ModelName == modelName).OrderBy(m => m.OutdoorModelName).ToList();
                            return ret;
                        }
                        else
                        {
                            // 室内機と室外機の型式
                            var ret = conn.Table<ModelAtwItem>().Where(m => m.ModelName == modelName && m.OutdoorModelName == outdoorModelName).OrderBy(m => m.OutdoorUnitType).ToList();
                            return ret;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// ModelAtwに登録されているModelName一覧(重複除く)を取得
        /// </summary>
        /// <returns></returns>
        public async Task<List<string>> GetModelsIndoorAll()
        {
            try
            {
                // Builds on the filtered GetItems, so a chosen outdoor model limits this list to
                // the indoor names paired with it.
                var data = await GetItems();

                // LINQ GroupBy keeps keys in order of first appearance, so sorting first yields
                // distinct names in ascending order. For example, B, A, B becomes A, B.
                return data.OrderBy(m => m.ModelName).ToList().GroupBy(x => x.ModelName).Select(m => m.Key).ToList();
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// ModelAtwに登録されているOutdoorModelName一覧(重複除く)を取得
        /// </summary>
        /// <returns></returns>
        public async Task<List<string>> GetModelsOutdoorAll()
        {
            try
            {
                var data = await GetItems();

                // Same as the indoor list, but keyed on OutdoorModelName, and limited by any
                // indoor model chosen in TSEntry.
                return data.OrderBy(m => m.OutdoorModelName).ToList().GroupBy(x => x.OutdoorModelName).Select(m => m.Key).ToList();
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
        public async Task<List<ModelAtwItem>> GetAllItems()
        {
            try
            {
                using (var conn = await Globals.DBConn.ConnectionRegion())
                {
                    // Ignores the TSEntry selection and returns every row by indoor name.
                    var ret = conn.Table<ModelAtwItem>().OrderBy(m => m.ModelName).ToList();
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
        public async Task<int> SaveItem(ModelAtwItem item)
        {
            // Holds the row count returned by Insert and stays 0 if no insert runs.
            int ret = 0;

            try
            {
                // If no row exists for the pair, SaveItem inserts. Otherwise it deletes and
                // reinserts, so the stored row takes every field of item. The check, delete and
                // insert each use a separate connection, not one transaction.
                if (System.Linq.Enumerable.Count(await GetItem(item.ModelName,item.OutdoorModelName)) == 0)
                {
                    // データが存在しない場合はInsertを行う
                    using (var conn = await Globals.DBConn.ConnectionRegion())
                    {
                        ret = conn.Insert(item);
                    }
                }
                else
                {
                    // DeleteItem removes rows only when exactly one row matches, and the insert
                    // after it runs whether or not that happened.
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
        public async Task<int> DeleteItem(ModelAtwItem item)
        {
            int ret = 0;

            try
            {
                // Deletion runs only for a count of exactly one. Zero or several matches leave the
                // table unchanged and return 0.
                if (System.Linq.Enumerable.Count(await GetItem(item.ModelName,item.OutdoorModelName)) == 1)
                {
                    using (var conn = await Globals.DBConn.ConnectionRegion())
                    {
                        string query = "delete from ModelAtw where ModelName = ? and OutdoorModelName = ? ";
                        var param = new List<object>() { item.ModelName, item.OutdoorModelName };
                        // The statement matches both key columns, so the other outdoor models of
                        // the same indoor model stay; it returns the rows removed.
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
                // StringSplitOptions.None keeps empty entries, such as the one after a trailing
                // separator, and the check below skips them.
                string[] csvLines = saveddata.Split(Globals.ReturnChar, System.StringSplitOptions.None);
                foreach (var csvLine in csvLines)
                {
                    if (!string.IsNullOrEmpty(csvLine))
                    {
                        // Fields are read by position as ModelName, OutdoorModelName, an integer
                        // cast to AtwOutdoorUnitType, and TSID. A line with fewer than four fields
                        // or a non-integer third field throws, and lines already saved stay in the
                        // table.
                        string[] csvFields = csvLine.Split(Globals.TabChar);

                        var item = new ModelAtwItem()
                        {
                            ModelName = csvFields[0],
                            OutdoorModelName = csvFields[1],
                            OutdoorUnitType = (AtwOutdoorUnitType)int.Parse(csvFields[2]),
                            TSID = csvFields[3]
                        };

                        // Lines are saved in file order, so when two lines share a name pair the
                        // later one replaces the earlier.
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
