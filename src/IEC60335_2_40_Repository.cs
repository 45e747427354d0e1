/*
 * Holds the IEC60335_2_40 table of editions, each with a display name and a sort position, in the
 * database opened by Globals.DBConn.ConnectionRegion rather than ConnectionCommon. MakeTable
 * creates the table with raw SQL when it does not yet exist, so it must run before the other
 * methods can read or write it. GetAllItems returns the listable editions in sort order. SaveItem
 * replaces an edition by deleting and reinserting it, and InsertFromTsv loads lines one by one
 * through SaveItem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using SQLite;

namespace MobileTechnician
{
    /// <summary>
    /// Edition is the only key and is stored as REAL, as MakeTable declares. A SortOrder of -1
    /// hides a row from GetAllItems.
    /// </summary>
    [Table("IEC60335_2_40")]
    public class IEC60335_2_40_Item
    {
        [PrimaryKey]
        [Column("Edition")]
        public double Edition { get; set; }

        [Column("Name")]
        public string Name { get; set; }

        [Column("SortOrder")]
        public int SortOrder { get; set; }
    }

    public class IEC60335_2_40_Repository
    {
        public const string TableName = "IEC60335_2_40";
        public const string Extension = ".tsv";
        public static readonly string FileName = TableName + Extension;

        /// <summary>
        /// Matches Edition by exact double equality; for example 6.0 matches a row saved from "6.0"
        /// or "6", since both parse to the same double.
        /// </summary>
        public async Task<List<IEC60335_2_40_Item>> GetItem(double Edition)
        {
            try
            {
                using (var conn = await Globals.DBConn.ConnectionRegion())
                {
                    List<IEC60335_2_40_Item> list = conn.Table<IEC60335_2_40_Item>().Where(m => m.Edition == Edition).ToList();
                    return list;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public async Task<List<IEC60335_2_40_Item>> GetAllItems()
        {
            try
            {
                using (var conn = await Globals.DBConn.ConnectionRegion())
                {
                    // Rows with SortOrder -1 are left out and the rest ascend by SortOrder; rows
                    // that share a SortOrder have no defined order between them.
                    List<IEC60335_2_40_Item> list = conn.Table<IEC60335_2_40_Item>().Where(m => m.SortOrder != -1).OrderBy(m => m.SortOrder).ToList();
                    return list;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns Insert's row count. An edition that is already stored is deleted first so its
        /// Name and SortOrder are replaced.
        /// </summary>
        public async Task<int> SaveItem(IEC60335_2_40_Item item)
        {
            int result = 0;
            try
            {
                if ((await GetItem(item.Edition)).Count() == 0)
                {
                    using (var conn = await Globals.DBConn.ConnectionRegion())
                    {
                        result = conn.Insert(item);
                    }
                }
                else
                {
                    await DeleteItem(item);

                    using (var conn = await Globals.DBConn.ConnectionRegion())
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
        /// Deletes only when exactly one row has this Edition; otherwise it returns 0.
        /// </summary>
        public async Task<int> DeleteItem(IEC60335_2_40_Item item)
        {
            int result = 0;
            try
            {
                if ((await GetItem(item.Edition)).Count() == 1)
                {
                    using (var conn = await Globals.DBConn.ConnectionRegion())
                    {
                        // Edition is bound as a double parameter and compared exactly against the
                        // REAL column.
                        string selectCommand = "delete from " + TableName + " where Edition = ? ";

                        List<Object> parameters = new List<Object>()
                        {
                            item.Edition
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
                using (var conn = await Globals.DBConn.ConnectionRegion())
                {
                    conn.DeleteAll<IEC60335_2_40_Item>();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Each line needs Edition, Name and SortOrder; Edition is read with a "." decimal separator
        /// whatever the current culture.
        /// </summary>
        public async Task InsertFromTsv(string saveddata)
        {
            try
            {
                string[] lines = saveddata.Split(Globals.ReturnChar, StringSplitOptions.RemoveEmptyEntries);
                foreach (string s in lines)
                {
                    if (string.IsNullOrEmpty(s))
                    {
                        continue;
                    }
                    // Each line needs at least three TabChar-separated fields. int.Parse for
                    // SortOrder uses the current culture, unlike the Edition parse. A short or
                    // non-numeric line throws, leaving the earlier lines saved.
                    string[] d = s.Split(Globals.TabChar);

                    IEC60335_2_40_Item temp = new IEC60335_2_40_Item
                    {
                        Edition = double.Parse(d[0], System.Globalization.CultureInfo.InvariantCulture),
                        Name = d[1],
                        SortOrder = int.Parse(d[2])
                    };
                    await SaveItem(temp);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        // For initial data update.
        // This is because the table does not exist when updating the app.
        public async Task MakeTable()
        {
            try
            {
                // ConfigureAwait(false) lets the rest of the method run without returning to the
                // caller's synchronization context.
                var conn = await Globals.DBConn.ConnectionRegion().ConfigureAwait(false);
                using (conn)
                {
                    // The columns and the primary key mirror the attributes on IEC60335_2_40_Item.
                    // IF NOT EXISTS leaves an existing table and its rows untouched, so the call
                    // can safely repeat.
                    string selectCommand = 
                        "CREATE TABLE IF NOT EXISTS " + TableName + "(" +
                        "Edition REAL NOT NULL, " +
                        "Name TEXT NOT NULL, " +
                        "SortOrder INTEGER NOT NULL, " +
                        "PRIMARY KEY(Edition)) ";

                    conn.Execute(selectCommand);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
