/*
 * Holds material entries in the RegionProductMaterials table, keyed by product, unit type, model
 * name, PDF file name and language code, each with a sort order and a material name. The read
 * methods return narrower lists step by step: GetProducts groups unit types by product, GetModels
 * lists the model names for one product and unit type, and GetItems returns the materials for a
 * model in SortOrder. SaveItem and DeleteItem replace or remove a single row by its full key, and
 * InsertFromTsvWithTransaction replaces the whole table from TSV text in one transaction. Each
 * method opens and disposes its own connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;
using System.Threading.Tasks;

namespace MobileTechnician
{
    [Table("RegionProductMaterials")]
    public class RegionProductMaterialsItem
    {
        /// <summary>
        /// ProductID and UnitTypeID are enums; the raw SQL in DeleteItem compares them by their int
        /// values.
        /// </summary>
        [Column("ProductID"), PrimaryKey]
        public Globals.ProductType ProductID { get; set; }
        [Column("UnitTypeID"), PrimaryKey]
        public Globals.UnitType UnitTypeID { get; set; }
        [Column("ModelName"), PrimaryKey]
        public string ModelName { get; set; }
        [Column("PdfFileName"), PrimaryKey]
        public string PdfFileName { get; set; }
        [Column("LanguageCode"), PrimaryKey]
        public string LanguageCode { get; set; }
        [Column("SortOrder")]
        public int SortOrder { get; set; }
        [Column("MaterialName")]
        public string MaterialName { get; set; }
    }

    class RegionProductMaterialsRepository
    {
        public const string TableName = "RegionProductMaterials";
        /// <summary>
        /// The file is downloaded as a zip; TableUpdateAsync unpacks it and reads
        /// RegionProductMaterials.tsv from the resulting folder.
        /// </summary>
        public static readonly string FileName = "RegionProductMaterials.zip";
        public const string Extension = ".zip";	// iOSの場合、大文字になることがあるので、すべて小文字になるように（ファイル名設定時にすべて小文字になるようにしているが、iOSの場合はこのように小文字にしておかないと失敗した）

        /// <summary>
        /// 指定したデータを抽出する
        /// </summary>
        /// <param name="productID"></param>
        /// <param name="unitTypeID"></param>
        /// <param name="modelName"></param>
        /// <param name="pdfFileName"></param>
        /// <param name="languageCode"></param>
        /// <returns></returns>
        public async Task<List<RegionProductMaterialsItem>> GetItem(Globals.ProductType productID, Globals.UnitType unitTypeID, string modelName, string pdfFileName, string languageCode)
        {
            try
            {
                using (SQLiteConnection conn = await Globals.DBConn.ConnectionRegion())
                {
                    // Every one of the five key columns must match exactly; no wildcard values
                    // apply here.
                    return conn.Table<RegionProductMaterialsItem>()
                        .Where(m => m.ProductID == productID && m.UnitTypeID == unitTypeID && m.ModelName == modelName && m.PdfFileName == pdfFileName && m.LanguageCode == languageCode)
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 指定したデータを抽出する
        /// </summary>
        /// <param name="productID"></param>
        /// <param name="modelName"></param>
        /// <param name="languageCode"></param>
        /// <returns></returns>
        public async Task<List<RegionProductMaterialsItem>> GetItems(Globals.ProductType productID, string modelName, string languageCode)
        {
            try
            {
                using (SQLiteConnection conn = await Globals.DBConn.ConnectionRegion())
                {
                    // UnitTypeID is not part of the filter, so the model's materials under every
                    // unit type of the product come back together, ordered by SortOrder.
                    return conn.Table<RegionProductMaterialsItem>()
                        .Where(m => m.ProductID == productID && m.ModelName == modelName && m.LanguageCode == languageCode)
                        .OrderBy(m => m.SortOrder)
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 全データを抽出し、製品別に取得する
        /// </summary>
        /// <returns></returns>
        public async Task<List<IGrouping<Globals.ProductType, Globals.UnitType>>> GetProducts()
        {
            try
            {
                using (SQLiteConnection conn = await Globals.DBConn.ConnectionRegion())
                {
                    // The whole table is loaded and then grouped in memory. Each group's key is a
                    // product, and its elements are the UnitTypeID of every row, repeats included.
                    // Example: rows (P,U1), (P,U1), (P,U2) give one group P holding U1, U1, U2.
                    return conn.Table<RegionProductMaterialsItem>().ToList()
                        .GroupBy(x => x.ProductID, x => x.UnitTypeID)
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 指定したデータから機種一覧を取得する
        /// </summary>
        /// <param name="productID"></param>
        /// <param name="unitTypeID"></param>
        /// <returns></returns>
        public async Task<List<string>> GetModels(Globals.ProductType productID, Globals.UnitType unitTypeID)
        {
            try
            {
                using (SQLiteConnection conn = await Globals.DBConn.ConnectionRegion())
                {
                    // The query sorts the rows, and grouping in memory then removes repeated
                    // names. GroupBy keeps first-appearance order, so the distinct names stay
                    // sorted. Example: rows B, A, B give A, B.
                    return conn.Table<RegionProductMaterialsItem>()
                        .Where(m => m.ProductID == productID && m.UnitTypeID == unitTypeID)
                        .OrderBy(m => m.ModelName)
                        .ToList()
                        .GroupBy(x => x.ModelName, x => x.ModelName)
                        .Select(x => x.Key)
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 指定したデータの存在をチェックし、存在すれば削除し、存在しなければ追加する
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public async Task<int> SaveItem(RegionProductMaterialsItem item)
        {
            int result = 0;
            try
            {
                List<RegionProductMaterialsItem> items = await GetItem(item.ProductID, item.UnitTypeID, item.ModelName, item.PdfFileName, item.LanguageCode);
                // An existing row is removed first so the new values replace it. The result counts
                // only the insert.
                if (items.Count() != 0)
                {
                    // Updateでは型情報が不足するため、一旦削除して、再度、追加する必要がある。
                    await DeleteItem(item);
                    using (SQLiteConnection conn = await Globals.DBConn.ConnectionRegion())
                    {
                        result = conn.Insert(item);
                    }
                }
                else
                {
                    using (SQLiteConnection conn = await Globals.DBConn.ConnectionRegion())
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
        /// 指定したデータの存在チェックを行い、存在すれば削除し、存在しなければ何も行わない
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public async Task<int> DeleteItem(RegionProductMaterialsItem item)
        {
            int result = 0;
            try
            {
                List<RegionProductMaterialsItem> items = await GetItem(item.ProductID, item.UnitTypeID, item.ModelName, item.PdfFileName, item.LanguageCode);
                // Deletes only when exactly one row matches the full key; otherwise nothing is
                // removed and 0 is returned.
                if (items.Count() == 1)
                {
                    using (SQLiteConnection conn = await Globals.DBConn.ConnectionRegion())
                    {
                        string query = @"delete from RegionProductMaterials where ProductID = ? and UnitTypeID = ? and ModelName = ? and PdfFileName = ? and LanguageCode = ? ";
                        List<object> parameters = new List<object>();
                        // The enum keys are cast to int so they bind as numbers in the raw SQL.
                        parameters.Add((int)item.ProductID);
                        parameters.Add((int)item.UnitTypeID);
                        parameters.Add(item.ModelName);
                        parameters.Add(item.PdfFileName);
                        parameters.Add(item.LanguageCode);
                        result = conn.Execute(query, parameters.ToArray()); // SQLiteConnection.CreateCommand(String, Object[])と等価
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
        /// 全データを削除する
        /// </summary>
        /// <returns></returns>
        public async Task DeleteItemAll()
        {
            try
            {
                using (SQLiteConnection conn = await Globals.DBConn.ConnectionRegion())
                {
                    // Removes every row. TableUpdateAsync does not call this for this table,
                    // because InsertFromTsvWithTransaction clears the table itself.
                    conn.DeleteAll<RegionProductMaterialsItem>();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// TSVテキストからインサート（単純なInsertのループでは遅すぎるため、TransactionでInsertする）
        /// </summary>
        /// <param name="saveddata"></param>
        /// <returns></returns>
        public async Task InsertFromTsvWithTransaction(string saveddata)
        {
            try
            {
                using (SQLiteConnection conn = await Globals.DBConn.ConnectionRegion())
                {
                    try
                    {
                        conn.BeginTransaction();
                        // The delete-all runs inside the transaction, so a failed insert rolls
                        // it back too and the old rows stay.
                        conn.DeleteAll<RegionProductMaterialsItem>();	// 全データ削除
                        // Each non-empty line holds seven tab-separated fields in column order:
                        // ProductID, UnitTypeID, ModelName, PdfFileName, LanguageCode, SortOrder,
                        // MaterialName.
                        string[] datas = saveddata.Split(Globals.ReturnChar, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string info in datas)
                        {
                            if (!string.IsNullOrEmpty(info))
                            {
                                string[] fields = info.Split(Globals.TabChar);
                                // A line with fewer than seven fields, or with text that is not a
                                // number in field 0, 1 or 5, throws and sends control to the
                                // rollback below.
                                RegionProductMaterialsItem item = new RegionProductMaterialsItem()
                                {
                                    ProductID = (Globals.ProductType)int.Parse(fields[0]),
                                    UnitTypeID = (Globals.UnitType)int.Parse(fields[1]),
                                    ModelName = fields[2],
                                    PdfFileName = fields[3],
                                    LanguageCode = fields[4],
                                    SortOrder = int.Parse(fields[5]),
                                    MaterialName = fields[6],
                                };
                                conn.Insert(item);
                            }
                        }
                        // The delete and all the inserts take effect together at this commit.
                        conn.Commit();
                    }
                    catch (Exception ex)
                    {
                        // After the rollback the exception is thrown on to the caller; in
                        // TableUpdateAsync it becomes LocalDb_Update_Failed.
                        conn.Rollback();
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
