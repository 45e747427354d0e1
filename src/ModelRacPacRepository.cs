/*
 * Reads and writes ModelRacPacItem rows in the regional SQLite database, each row pairing an
 * indoor model name with an outdoor model name. Every query opens its own connection from
 * Globals.DBConn.ConnectionRegion and disposes it when its using block ends. GetItems filters by
 * the indoor model, indoor type and outdoor model held in Globals.TSEntry, and the list helpers
 * build distinct sorted values from its result. Writes go through SaveItem, which replaces any row
 * with the same name pair, and InsertFromTsv passes each parsed TSV line to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SQLite;

namespace MobileTechnician
{
    class ModelRacPacRepository
    {
        #region Property
        /// <summary>
        /// The same table name is hard-coded in the delete statement in DeleteItem, so a rename has
        /// to change both.
        /// </summary>
        public const string TableName = "ModelRacPac";
        public const string Extension = ".tsv";
        public static readonly string FileName = "ModelRacPac.tsv";
        /// <summary>
        /// Five image names, listed in the same order as the five types tested in
        /// GetIndoorModelTypeName; nothing in this class reads the array.
        /// </summary>
        public static readonly string[] IndoorModelTypeImage =
        {
            "ls_wm",
            "ls_cst",
            "ls_flcl",
            "ls_dct",
            "ls_floor",
        };
        /// <summary>
        /// Compares the raw number with each IndoorModelType value in turn; any other number gets
        /// the unknown label, including one stored by InsertFromTsv, which casts without a range
        /// check.
        /// </summary>
        public static string GetIndoorModelTypeName(int indoorModelTypeID)
        {
            if (indoorModelTypeID == (int)IndoorModelType.WallMounted) return Resx.AppResources.WallMounted;
            if (indoorModelTypeID == (int)IndoorModelType.Cassette) return Resx.AppResources.Cassette;
            if (indoorModelTypeID == (int)IndoorModelType.FloorCeiling) return Resx.AppResources.FloorCeiling;
            if (indoorModelTypeID == (int)IndoorModelType.Duct) return Resx.AppResources.Duct;
            if (indoorModelTypeID == (int)IndoorModelType.Floor) return Resx.AppResources.Floor;
            return Resx.AppResources.UnknownIndoorModelType;
        }
        #endregion

        #region Interface
        /// <summary>
        /// Matches both names exactly and returns an empty list when no row has that pair; SaveItem
        /// and DeleteItem decide what to do from the count.
        /// </summary>
        public async Task<List<ModelRacPacItem>> GetItem(string modelName, string outdoorModelName) // Nếu chọn đúng 1 Indoor Model Name và 1 Outdoor Model Name.
        {
            try
            {
                using (var conn = await Globals.DBConn.ConnectionRegion())
                {
                    return conn
                        .Table<ModelRacPacItem>()
                        .Where(m => m.ModelName == modelName && m.OutdoorModelName == outdoorModelName)
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Each of the three filters counts as unset when it is null, empty or "---", which gives
        /// eight query shapes, and the set filters are combined with AND. The sort key depends on
        /// which filters are set. For example, with the indoor model set, the outdoor model unset
        /// and type "2", rows are matched on ModelName and ModelType 2 and ordered by
        /// OutdoorModelName. With all three set, rows come back in no particular order.
        /// </summary>
        public async Task<List<ModelRacPacItem>> GetItems()
        {
            try
            {
                var modelName = Globals.TSEntry.InnerModel;
                var modelType = Globals.TSEntry.InnerType;
                var outdoorModelName = Globals.TSEntry.OuterModel;
                using (var conn = await Globals.DBConn.ConnectionRegion())
                {
                    // Điều kiện đúng cho App gốc.
                    if (string.IsNullOrEmpty(modelName) || modelName == "---")
                    {
                        if (string.IsNullOrEmpty(outdoorModelName) || outdoorModelName == "---")
                        {
                            if (string.IsNullOrEmpty(modelType) || modelType == "---")
                                return conn.Table<ModelRacPacItem>().OrderBy(m => m.ModelName).ToList();
                            else
                            {
                                // The type text is parsed and cast to the enum with no range
                                // check; text that is not a number throws FormatException to the
                                // caller.
                                var imt = (IndoorModelType)int.Parse(modelType);
                                return conn.Table<ModelRacPacItem>().Where(m => m.ModelType == imt).OrderBy(m => m.ModelName).ToList();
                            }
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(modelType) || modelType == "---")
                                return conn.Table<ModelRacPacItem>().Where(m => m.OutdoorModelName == outdoorModelName).OrderBy(m => m.ModelName).ToList();
                            else
                            {
                                var imt = (IndoorModelType)int.Parse(modelType);
                                return conn.Table<ModelRacPacItem>().Where(m => m.OutdoorModelName == outdoorModelName && m.ModelType == imt).OrderBy(m => m.ModelName).ToList();
                            }
                        }
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(outdoorModelName) || outdoorModelName == "---")
                        {
                            if (string.IsNullOrEmpty(modelType) || modelType == "---")
                                return conn.Table<ModelRacPacItem>().Where(m => m.ModelName == modelName).OrderBy(m => m.ModelType).ToList();
                            else
                            {
                                var imt = (IndoorModelType)int.Parse(modelType);
                                return conn.Table<ModelRacPacItem>().Where(m => m.ModelName == modelName && m.ModelType == imt).OrderBy(m => m.OutdoorModelName).ToList();
                            }
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(modelType) || modelType == "---")
                                return conn.Table<ModelRacPacItem>().Where(m => m.ModelName == modelName && m.OutdoorModelName == outdoorModelName).OrderBy(m => m.ModelType).ToList();
                            else
                            {
                                var imt = (IndoorModelType)int.Parse(modelType);
                                return conn.Table<ModelRacPacItem>().Where(m => m.ModelName == modelName && m.OutdoorModelName == outdoorModelName && m.ModelType == imt).ToList();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public async Task<List<ModelRacPacItem>> GetOldSeriesItems()
        {
            try
            {
                using (var conn = await Globals.DBConn.ConnectionRegion())
                {
                    // Three separate queries are appended in a fixed series order, each block
                    // sorted by ModelType, so the combined list is not sorted as a whole.
                    var result = conn.Table<ModelRacPacItem>().Where(m => m.ModelName == "AS-J-series").OrderBy(m => m.ModelType).ToList();
                    result.AddRange(conn.Table<ModelRacPacItem>().Where(m => m.ModelName == "AS-S-series").OrderBy(m => m.ModelType).ToList());
                    result.AddRange(conn.Table<ModelRacPacItem>().Where(m => m.ModelName == "AS-V-series").OrderBy(m => m.ModelType).ToList());
                    return result;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public async Task<List<int>> GetModelTypeItems()
        {
            try
            {
                // Sorting before GroupBy makes the distinct keys come out ascending, because
                // grouping keeps first-appearance order: types 3, 1, 3 become 1, 3. All GetItems
                // filters apply.
                return (await GetItems()).OrderBy(m => (int)m.ModelType).ToList().GroupBy(x => (int)x.ModelType).Select(m => m.Key).ToList();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public async Task<List<string>> GetModelsIndoorAll()
        {
            try
            {
                var all = await GetItems();
                // Drops every row whose indoor name starts with "AS-", which includes the three
                // series read by GetOldSeriesItems; a null ModelName would throw here.
                all.RemoveAll(x => x.ModelName.StartsWith("AS-"));
                return all.OrderBy(m => m.ModelName).ToList().GroupBy(x => x.ModelName).Select(m => m.Key).ToList();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public async Task<List<string>> GetModelsOutdoorAll()
        {
            try
            {
                // Rows with "AS-" indoor names are kept, so their outdoor names are listed too.
                return (await GetItems()).OrderBy(m => m.OutdoorModelName).ToList().GroupBy(x => x.OutdoorModelName).Select(m => m.Key).ToList();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public async Task<List<string>> GetModelsOutdoorExcludingOldVrf()
        {
            try
            {
                var all = await GetItems();
                all.RemoveAll(x => x.ModelName.StartsWith("AS-"));
                return all.OrderBy(m => m.OutdoorModelName).ToList().GroupBy(x => x.OutdoorModelName).Select(m => m.Key).ToList();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Replaces by key: if a row with the same indoor and outdoor names exists, it is deleted
        /// first, then the item is inserted, and the insert count is returned. The lookup, the
        /// delete and the insert each open their own connection and do not run as one transaction.
        /// </summary>
        public async Task<int> SaveItem(ModelRacPacItem item)
        {
            var n = 0;
            try
            {
                var itemCurrent = await GetItem(item.ModelName, item.OutdoorModelName);
                if (itemCurrent.Count() == 0)
                {
                    using (var conn = await Globals.DBConn.ConnectionRegion())
                    {
                        n = conn.Insert(item);
                    }
                }
                else
                {
                    // DeleteItem removes rows only when exactly one matches, so when the pair is
                    // already stored more than once nothing is deleted here and the insert adds
                    // another row.
                    await DeleteItem(item);
                    using (var conn = await Globals.DBConn.ConnectionRegion())
                    {
                        n = conn.Insert(item);
                    }
                }
                return n;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public async Task<int> DeleteItem(ModelRacPacItem item)
        {
            var result = 0;
            try
            {
                var item_current = await GetItem(item.ModelName, item.OutdoorModelName);
                // Zero or several matches leave the table unchanged and return 0.
                if (item_current.Count() == 1)
                {
                    using (var conn = await Globals.DBConn.ConnectionRegion())
                    {
                        string query = "delete from ModelRacPac where ModelName = ? and OutdoorModelName = ? ";
                        List<string> args = new List<string> { item.ModelName, item.OutdoorModelName };
                        result = conn.Execute(query, args.ToArray());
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
        /// Each non-empty line, split on Globals.ReturnChar, is one record of tab-separated fields:
        /// indoor model, outdoor model, type number, TSID and OldSerial number, e.g.
        /// "A\tB\t1\tX\t0"; extra fields are ignored. Rows are saved one by one through SaveItem,
        /// so a later line with the same name pair replaces an earlier one. A line with fewer than
        /// five fields or a non-numeric number field throws, and the rows before it stay stored.
        /// </summary>
        public async Task InsertFromTsv(string saveddata)
        {
            try
            {
                var items = saveddata.Split(Globals.ReturnChar, StringSplitOptions.None);
                foreach (var item in items)
                    if (!string.IsNullOrEmpty(item))
                    {
                        var vals = item.Split(Globals.TabChar);
                        var newitem = new ModelRacPacItem
                        {
                            ModelName = vals[0],
                            OutdoorModelName = vals[1],
                            ModelType = (IndoorModelType)int.Parse(vals[2]),
                            TSID = vals[3],
                            OldSerial = int.Parse(vals[4])
                        };
                        await SaveItem(newitem);
                    }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion
    }
}
