/*
 * Maps the ModelVrf table and keeps its rows in the region SQLite database through
 * Globals.DBConn.ConnectionRegion(). Rows are keyed by VrfID. SaveItem replaces a row by checking
 * GetItem, deleting through DeleteItem and inserting, and InsertFromTsv sends each parsed
 * tab-separated line through SaveItem. UpdateTable drops the table and creates it again empty with
 * a fixed schema, and its doc comment places it before the table is loaded with the latest data.
 * Every method rethrows any exception to its caller.
 */
using SQLite;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;

namespace MobileTechnician
{
    /// <summary>
    /// The Table and Column attributes bind each property to a ModelVrf column of the same name.
    /// </summary>
    [Table("ModelVrf")]
    public class ModelVrfItem {
        /// <summary>
        /// VRFID
        /// </summary>
        [PrimaryKey][Column("VrfID")]
        public string VrfID {
            get;
            set;
        }
        /// <summary>
        /// TSID
        /// </summary>
        [Column("TSID")]
        public string TSID {
            get;
            set;
        }
        /// <summary>
        /// VRFカテゴリID
        /// </summary>
        [Column("VrfCategoryID")]
        public string VrfCategoryID {
            get;
            set;
        }
        /// <summary>
        /// 並び順
        /// </summary>
        [Column("SortOrder")]
        public int SortOrder {
            get;
            set;
        }
        /// <summary>
        /// 型式プレフィックス
        /// </summary>
        [Column("PrefixName")]
        public string PrefixName {
            get;
            set;
        }
    }
    internal class ModelVrfRepository
    {
        public const string TableName = "ModelVrf";
        public const string Extension = ".tsv";
        public static readonly string FileName = "ModelVrf.tsv";

        /// <summary>
        /// 型式情報を検索します。
        /// </summary>
        /// <param name="vrfID"></param>
        /// <returns></returns>
        public async Task<List<ModelVrfItem>> GetItem(string vrfID) {
            try {
                using (var conn = await Globals.DBConn.ConnectionRegion()) {
                    // Exact match on VrfID. The result count drives SaveItem and DeleteItem.
                    var ret = conn.Table<ModelVrfItem>().Where(m => m.VrfID == vrfID).ToList();

                    return ret;
                }
            }
            catch (System.Exception ex) {
                throw ex;
            }
        }

        /// <summary>
        /// 型式の全情報を検索します。
        /// </summary>
        /// <returns></returns>
        public async Task<List<ModelVrfItem>> GetAllItems() {
            try {
                using (var conn = await Globals.DBConn.ConnectionRegion()) {
                    // There is no OrderBy, so the rows come back in whatever order SQLite returns
                    // them.
                    var ret = conn.Table<ModelVrfItem>().ToList();
                    return ret;
                }
            }
            catch (System.Exception ex) {
                throw ex;
            }
        }
        
        /// <summary>
        /// 型式情報を保存します。
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public async Task<int> SaveItem(ModelVrfItem item) {
            int ret = 0;

            try {
                // A zero count means insert. Otherwise SaveItem deletes and then inserts, so item
                // overwrites every stored column. The steps run on separate connections.
                if (System.Linq.Enumerable.Count(await GetItem(item.VrfID)) == 0) {
                    // データが存在しない場合はInsertを行う
                    using (var conn = await Globals.DBConn.ConnectionRegion()) {
                        ret = conn.Insert(item);
                    }
                }
                else {
                    await DeleteItem(item);
                    using (var conn = await Globals.DBConn.ConnectionRegion()) {
                        ret = conn.Insert(item);
                    }
                }

                return ret;
            }
            catch (System.Exception ex) {
                throw ex;
            }
        }

        /// <summary>
        /// 型式情報を削除します。
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public async Task<int> DeleteItem(ModelVrfItem item) {
            int ret = 0;

            try {
                // Deletes only when exactly one row has this VrfID. Otherwise it returns 0 and
                // changes nothing.
                if (System.Linq.Enumerable.Count(await GetItem(item.VrfID)) == 1) {
                    using (var conn = await Globals.DBConn.ConnectionRegion()) {
                        string query = "delete from ModelVrf where VrfID = ? ";
                        var param = new List<object>() { item.VrfID };
                        ret = conn.Execute(query, param.ToArray());

                    }
                }

                return ret;
            }
            catch (System.Exception ex) {
                throw ex;
            }
        }

        /// <summary>
        /// TSVファイルからデータを登録します。
        /// </summary>
        /// <param name="saveddata"></param>
        /// <returns></returns>
        public async Task InsertFromTsv(string saveddata) {
            try {
                // Empty entries are kept by the split and skipped by the check below.
                string[] csvLines = saveddata.Split(Globals.ReturnChar, System.StringSplitOptions.None);
                foreach (var csvLine in csvLines)
                {
                    if (!string.IsNullOrEmpty(csvLine))
                    {
                        // Positions map to VrfID, TSID, VrfCategoryID (kept as text), an integer
                        // SortOrder and PrefixName. A line with fewer than five fields or a
                        // non-integer fourth field throws.
                        string[] csvFields = csvLine.Split(Globals.TabChar);

                        var item = new ModelVrfItem()
                        {
                            VrfID = csvFields[0],
                            TSID = csvFields[1],
                            VrfCategoryID = csvFields[2],
                            SortOrder = int.Parse(csvFields[3]),
                            PrefixName = csvFields[4],
                        };

                        await SaveItem(item);
                    }
                }
            }
            catch (System.Exception ex) {
                throw ex;
            }
        }

        /// <summary>
        /// テーブルを更新します。
        /// メンテナンスで取得した最新テーブルに更新する前に行います。
        /// </summary>
        /// <returns></returns>
        public async Task UpdateTable()
        {
            try
            {
                // ConfigureAwait(false) lets the rest of the method run without returning to the
                // caller's synchronization context.
                using (var conn = await Globals.DBConn.ConnectionRegion().ConfigureAwait(false))
                {
                    string deleteDDL = "DROP TABLE ModelVrf";
                    // DROP TABLE has no IF EXISTS, so it throws when ModelVrf is absent. The table
                    // must exist before this call.
                    conn.Execute(deleteDDL);
                    // Recreates the table empty. PrefixName is the only nullable column, so rows
                    // loaded afterward need VrfID, TSID and VrfCategoryID.
                    string createDDL = "CREATE TABLE IF NOT EXISTS ModelVrf (VrfID TEXT NOT NULL, TSID TEXT NOT NULL, VrfCategoryID TEXT NOT NULL, SortOrder INTEGER NOT NULL, PrefixName TEXT, PRIMARY KEY(VrfID))";
                    conn.Execute(createDDL);
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }
    }

}
