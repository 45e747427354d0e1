/*
 * Keeps the ProductMaterials table, which lists material entries per product type, unit type,
 * model, PDF file and language, in the ConnectionCommon database. The read methods narrow by
 * stages: GetProducts gives the unit types under each product, GetModels gives the distinct model
 * names for one product and unit type, and GetItems gives the materials for one model and language
 * in sort order. SaveItem and DeleteItem work row by row on the five-column key.
 * InsertFromTsvWithTransaction replaces the whole table in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using SQLite;

// ProductMaterials
namespace MobileTechnician
{
    /// <summary>
    /// Five [PrimaryKey] properties form the key that GetItem and DeleteItem match on; SortOrder
    /// and MaterialName are the value columns.
    /// </summary>
    [Table("ProductMaterials")]
    public class ProductMaterialsItem
    {
        [PrimaryKey]
        [Column("ProductID")]
        public Globals.ProductType ProductID { get; set; }

        [PrimaryKey]
        [Column("UnitTypeID")]
        public Globals.UnitType UnitTypeID { get; set; }

        [PrimaryKey]
        [Column("ModelName")]
        public string ModelName { get; set; }

        [PrimaryKey]
        [Column("PdfFileName")]
        public string PdfFileName { get; set; }

        [PrimaryKey]
        [Column("LanguageCode")]
        public string LanguageCode { get; set; }

        [Column("SortOrder")]
        public int SortOrder { get; set; }

        [Column("MaterialName")]
        public string MaterialName { get; set; }
    }

    internal class ProductMaterialsRepository
    {
        public const string TableName = "ProductMaterials";
        public const string Extension = ".zip";
        public static readonly string FileName = TableName + Extension;  // "ProductMaterials.zip"

        /// <summary>
        /// Matches all five key parts exactly, so the list is either empty or normally holds one
        /// row.
        /// </summary>
        public async Task<List<ProductMaterialsItem>> GetItem(Globals.ProductType productID, Globals.UnitType unitTypeID, string modelName, string pdfFileName, string languageCode)
        {
            try
            {
                using (var conn = await Globals.DBConn.ConnectionCommon())
                {
                    List<ProductMaterialsItem> list = conn.Table<ProductMaterialsItem>().Where(m => m.ProductID == productID && m.UnitTypeID == unitTypeID && m.ModelName == modelName && m.PdfFileName == pdfFileName && m.LanguageCode == languageCode).ToList();
                    return list;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Filters on product, model and language but not on unit type. A model name stored under
        /// two unit types therefore returns both sets, ordered together by SortOrder.
        /// </summary>
        public async Task<List<ProductMaterialsItem>> GetItems(Globals.ProductType productID, string modelName, string languageCode)
        {
            try
            {
                using (var conn = await Globals.DBConn.ConnectionCommon())
                {
                    List<ProductMaterialsItem> list = conn.Table<ProductMaterialsItem>().Where(m => m.ProductID == productID && m.ModelName == modelName && m.LanguageCode == languageCode).OrderBy(m => m.SortOrder).ToList();
                    return list;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Loads the whole table into memory, then groups by ProductID with UnitTypeID as each
        /// element, one element per row. For rows (P, U1), (P, U1) and (P, U2), the group for P
        /// holds U1, U1, U2, so a unit type repeats once for each row that carries it.
        /// </summary>
        public async Task<List<IGrouping<Globals.ProductType, Globals.UnitType>>> GetProducts()
        {
            try
            {
                using (var conn = await Globals.DBConn.ConnectionCommon())
                {
                    List<IGrouping<Globals.ProductType, Globals.UnitType>> list = conn.Table<ProductMaterialsItem>().ToList().GroupBy(x => x.ProductID, x => x.UnitTypeID).ToList();
                    return list;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Sorting happens in the query, and grouping by ModelName in memory keeps the first-seen
        /// order. The keys therefore come out as distinct names still in sorted order: rows A, A, B
        /// give A, B.
        /// </summary>
        public async Task<List<string>> GetModels(Globals.ProductType productID, Globals.UnitType unitTypeID)
        {
            try
            {
                using (var conn = await Globals.DBConn.ConnectionCommon())
                {
                    List<string> list = conn.Table<ProductMaterialsItem>().Where(m => m.ProductID == productID && m.UnitTypeID == unitTypeID).OrderBy(m => m.ModelName).ToList().GroupBy(x => x.ModelName).Select(x => x.Key).ToList();
                    return list;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Returns Insert's row count. An existing row with the same five keys is deleted first so
        /// its SortOrder and MaterialName are replaced.
        /// </summary>
        public async Task<int> SaveItem(ProductMaterialsItem item)
        {
            int result = 0;
            try
            {
                if ((await GetItem(item.ProductID, item.UnitTypeID, item.ModelName, item.PdfFileName, item.LanguageCode)).Count() == 0)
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
        /// Deletes only when exactly one row matches all five keys; otherwise it returns 0.
        /// </summary>
        public async Task<int> DeleteItem(ProductMaterialsItem item)
        {
            int result = 0;
            try
            {
                if ((await GetItem(item.ProductID, item.UnitTypeID, item.ModelName, item.PdfFileName, item.LanguageCode)).Count() == 1)
                {
                    using (var conn = await Globals.DBConn.ConnectionCommon())
                    {
                        string selectCommand = "delete from " + TableName + " where ProductID = ? and UnitTypeID = ? and ModelName = ? and PdfFileName = ? and LanguageCode = ? ";
                            
                        // Both enums are bound as their int values, the form in which SQLite-net
                        // stores enum columns by default.
                        List<Object> parameters = new List<Object>()
                        {
                            (int)item.ProductID,
                            (int)item.UnitTypeID,
                            item.ModelName,
                            item.PdfFileName,
                            item.LanguageCode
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
                    conn.DeleteAll<ProductMaterialsItem>();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Each non-empty line needs seven TabChar-separated fields: product type and unit type as
        /// integers, then model name, PDF file name, language code, an integer sort order and the
        /// material name. All work happens on one connection from start to end, so the delete of
        /// all rows and every insert commit together.
        /// </summary>
        public async Task InsertFromTsvWithTransaction(string saveddata)
        {
            try
            {
                using (var conn = await Globals.DBConn.ConnectionCommon())
                {
                    try
                    {
                        conn.BeginTransaction();
                        // The delete runs inside the transaction, so if the insert rolls back the
                        // old rows are restored.
                        conn.DeleteAll<ProductMaterialsItem>();

                        string[] lines = saveddata.Split(Globals.ReturnChar, StringSplitOptions.RemoveEmptyEntries);

                        foreach (string s in lines)
                        {
                            if (string.IsNullOrEmpty(s))
                            {
                                continue;
                            }
                            string[] d = s.Split(Globals.TabChar);
      
                            // The enum casts accept any integer without checking that it is a
                            // defined member. A non-numeric or missing field throws and leads to
                            // the rollback.
                            ProductMaterialsItem temp = new ProductMaterialsItem
                            {
                                ProductID = (Globals.ProductType)(int.Parse(d[0])),
                                UnitTypeID = (Globals.UnitType)(int.Parse(d[1])),
                                ModelName = d[2],
                                PdfFileName = d[3],
                                LanguageCode = d[4],
                                SortOrder = int.Parse(d[5]),
                                MaterialName = d[6]
                            };
                            // Inserted here instead of through SaveItem, whose own connections
                            // would run outside this transaction.
                            conn.Insert(temp);
                        }
                        
                        conn.Commit();
                    }
                    catch (Exception ex)
                    {
                        // Rolls back the delete and any partial inserts before rethrowing; the
                        // outer catch then rethrows the exception again to the caller.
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
