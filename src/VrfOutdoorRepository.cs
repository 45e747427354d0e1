/*
 * Stores VRF outdoor unit models in the region database, looked up by OutdoorModelName and
 * carrying a VrfID. Each method opens its own connection from Globals.DBConn.ConnectionRegion and
 * disposes it, so SaveItem's lookup, delete and insert run on separate connections with no
 * transaction around them. InsertFromTsvWithTransaction instead replaces the whole table from
 * tab-separated text inside one transaction. Errors are rethrown to the caller instead of being
 * recorded in Globals.AppException.
 */
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MobileTechnician
{
    class VrfOutdoorRepository
    {
        /// <summary>
        /// Matches the table named in the raw delete statement in DeleteItem, so a rename must
        /// change both.
        /// </summary>
        public const string TableName = "VrfOutdoor";
        public static readonly string FileName = "VrfOutdoor.tsv";
        public const string Extension = ".tsv";

        /// <summary>
        /// VRF外機機種モデル名を取得します
        /// </summary>
        /// <returns>VRF外機機種情報のList</returns>
        public async Task<List<VrfOutdoorItem>> GetItem(string outdoorModelName)
        {
            try
            {
                using (var connection = await Globals.DBConn.ConnectionRegion())
                {
                    // Returns every row with exactly this model name; SaveItem and DeleteItem
                    // branch on how many come back.
                    var mydata = connection.Table<VrfOutdoorItem>().Where(m => m.OutdoorModelName == outdoorModelName);
                    return mydata.ToList();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public async Task<List<string>> GetModelsAll()
        {
            try
            {
                using (var connection = await Globals.DBConn.ConnectionRegion())
                {
                    var query = connection.Table<VrfOutdoorItem>().OrderBy(m => m.OutdoorModelName);
                    // Sorting happens in the query; names are projected after loading, and
                    // duplicates are kept.
                    return query.ToList().Select(x => x.OutdoorModelName).ToList();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// VRF外機機種名を格納
        /// </summary>
        public async Task<int> SaveItem(VrfOutdoorItem item)
        {
            int retVal = 0;
            try
            {
                // An existing row is removed through DeleteItem before inserting, so a save
                // replaces a single stored row rather than adding a second; retVal is the number
                // of rows Insert added.
                if ((await GetItem(item.OutdoorModelName)).Count() != 0)
                {
                    await DeleteItem(item);
                    using (var connection = await Globals.DBConn.ConnectionRegion())
                    {
                        retVal = connection.Insert(item);
                    }
                }
                else
                {
                    using (var connection = await Globals.DBConn.ConnectionRegion())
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
        /// 指定のVRF外機機種名を削除します
        /// </summary>
        /// <param name="item">VRF外機機種情報</param>
        /// <returns>削除件数</returns>
        public async Task<int> DeleteItem(VrfOutdoorItem item)
        {
            int result = 0;
            try
            {
                // Deletes only when exactly one row has this model name; with none, or with two or
                // more, nothing is deleted and 0 is returned.
                if ((await GetItem(item.OutdoorModelName)).Count() == 1)
                {
                    using (var connection = await Globals.DBConn.ConnectionRegion())
                    {
                        var stmt = "delete from VrfOutdoor where OutdoorModelName = ? ";
                        var parm = new List<object>() { item.OutdoorModelName };
                        // The model name is bound as a parameter, not spliced into the SQL text.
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
                using (var connection = await Globals.DBConn.ConnectionRegion())
                {
                    // Runs outside any transaction, unlike the clear in
                    // InsertFromTsvWithTransaction.
                    connection.DeleteAll<VrfOutdoorItem>();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public async Task InsertFromTsvWithTransaction(string saveddata)
        {
            try
            {
                using (var connection = await Globals.DBConn.ConnectionRegion())
                {
                    try
                    {
                        connection.BeginTransaction();
                        // The clear runs inside the transaction, so a failed import restores the
                        // old rows.
                        connection.DeleteAll<VrfOutdoorItem>();
                        // Empty lines, such as the one after a final line break, are skipped.
                        // Every other line needs at least two tab-separated fields, model name
                        // then VrfID, and extra fields are ignored. Example: "M1\tV1" inserts
                        // OutdoorModelName M1 with VrfID V1. A shorter line throws
                        // IndexOutOfRangeException, which rolls back the whole import.
                        string[] returnList = saveddata.Split(Globals.ReturnChar, StringSplitOptions.None);
                        foreach (string returnText in returnList)
                        {
                            if (!String.IsNullOrEmpty(returnText))
                            {
                                string[] values = returnText.Split(Globals.TabChar);//タブで区切る
                                VrfOutdoorItem item = new VrfOutdoorItem() { OutdoorModelName = values[0], VrfID = values[1] };
                                // Rows are inserted directly, without SaveItem's lookup, since the
                                // table was cleared above.
                                connection.Insert(item);
                            }
                        }
                        connection.Commit();
                    }
                    catch (Exception ex)
                    {
                        // Rollback undoes the clear and any rows inserted so far, then the error
                        // is rethrown.
                        connection.Rollback();
                        throw ex;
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
