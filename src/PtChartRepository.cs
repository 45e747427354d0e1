/*
 * Stores and reads pressure–temperature chart rows for refrigerants in the PtChart table of the
 * shared SQLite database. Every query opens its own connection through
 * Globals.DBConn.ConnectionCommon and disposes it when done. Rows are identified by refrigerant
 * type, temperature unit and temperature together: SaveItem looks a row up by those three values,
 * removes any match through DeleteItem and then inserts. InsertFromTsv turns tab-separated text
 * into items and pushes each one through SaveItem, while GetSliderValue condenses a refrigerant's
 * rows into four min/max ranges.
 */
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace MobileTechnician
{
    /// <summary>
    /// One chart point: for a refrigerant and temperature unit, the liquid and gas pressures at one
    /// whole-number temperature.
    /// </summary>
    [Table("PtChart")]
    public class PtChartItem
    {
        /// <summary>
        /// The three key-marked columns are the lookup key that GetItem, SaveItem and DeleteItem
        /// filter on.
        /// </summary>
        [Column("RefrigerantType"), PrimaryKey]
        public TypeRefrigerant RefrigerantType { get; set; }
        [Column("TemperatureUnit"), PrimaryKey]
        public Globals.UnitTemperature TemperatureUnit { get; set; }
        [Column("Temperature"), PrimaryKey]
        public int Temperature { get; set; }
        [Column("LiquidPressure")]
        public int LiquidPressure { get; set; }
        [Column("GasPressure")]
        public int GasPressure { get; set; }
    }

    /// <summary>
    /// Result row of GetSliderValue, filled by matching the SQL aliases Type, MinValue and MaxValue
    /// to these property names.
    /// </summary>
    public class PtChartItem_MinMaxValue
    {
        /// <summary>
        /// One of the labels TempC, TempF, PresL or PresG, telling which range this row holds.
        /// </summary>
        public string Type { get; set; }
        public double MinValue { get; set; }
        public double MaxValue { get; set; }
    }

    class PtChartRepository
    {
        /// <summary>
        /// Must match the Table attribute on PtChartItem and the table name written into the raw
        /// SQL below.
        /// </summary>
        public const string TableName = "PtChart";
        public static readonly string FileName = "PtChart.tsv";
        public const string Extension = ".tsv";

        /// <summary>
        /// Get the corresponding database
        /// </summary>
        /// <param name="refrigerantType"></param>
        /// <param name="temperatureUnit"></param>
        /// <param name="temperature"></param>
        /// <returns></returns>
        public async System.Threading.Tasks.Task<List<PtChartItem>> GetItem(TypeRefrigerant refrigerantType, Globals.UnitTemperature temperatureUnit, int temperature)
        {
            try
            {
                // The using block disposes the connection once the list is built; ToList runs the
                // query before that happens.
                using (var conn = await Globals.DBConn.ConnectionCommon())
                {
                    // Normally yields zero or one row; SaveItem and DeleteItem decide what to do
                    // from the count.
                    return conn.Table<PtChartItem>()
                                 .Where(m => (m.RefrigerantType == refrigerantType)
                                          && (m.TemperatureUnit == temperatureUnit)
                                          && (m.Temperature == temperature))
                                 .ToList();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Get the corresponding database
        /// </summary>
        /// <param name="refrigerantType"></param>
        /// <param name="temperatureUnit"></param>
        /// <returns></returns>
        public async System.Threading.Tasks.Task<List<PtChartItem>> GetItems(TypeRefrigerant refrigerantType, Globals.UnitTemperature temperatureUnit)
        {
            try
            {
                using (var conn = await Globals.DBConn.ConnectionCommon())
                {
                    // Returns every temperature step for the refrigerant in one unit, in the order
                    // the table yields them.
                    return conn.Table<PtChartItem>()
                                 .Where(m => (m.RefrigerantType == refrigerantType)
                                          && (m.TemperatureUnit == temperatureUnit))
                                 .ToList();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Get the corresponding database
        /// </summary>
        /// <param name="refrigerantType"></param>
        /// <returns></returns>
        public async System.Threading.Tasks.Task<List<PtChartItem_MinMaxValue>> GetSliderValue(TypeRefrigerant refrigerantType)
        {
            // Builds four aggregate queries joined with union all, one row per label. Every value
            // spliced in is an enum cast to int, so the text holds only digits. Without grouping,
            // each branch still yields one row even when no chart rows match.
            string sql = string.Empty;
            // Temperature range of the Celsius rows, regardless of the unit the user has selected.
            sql += " select 'TempC' as Type, min(Temperature) as MinValue, max(Temperature) as MaxValue from PtChart";
            sql += " where RefrigerantType = " + ((int)refrigerantType).ToString();
            sql += " and TemperatureUnit = " + ((int)Globals.UnitTemperature.C).ToString();

            sql += " union all ";
            // Temperature range of the Fahrenheit rows.
            sql += " select 'TempF' as Type, min(Temperature) as MinValue, max(Temperature) as MaxValue from PtChart";
            sql += " where RefrigerantType = " + ((int)refrigerantType).ToString();
            sql += " and TemperatureUnit = " + ((int)Globals.UnitTemperature.F).ToString();

            sql += " union all ";
            // Pressure ranges come only from rows in the currently selected unit,
            // Globals.UseTemperatureUnit.
            sql += " select 'PresL' as Type, min(LiquidPressure) as MinValue, max(LiquidPressure) as MaxValue from PtChart";
            sql += " where RefrigerantType = " + ((int)refrigerantType).ToString();
            sql += " and TemperatureUnit = " + ((int)Globals.UseTemperatureUnit).ToString();

            sql += " union all ";
            sql += " select 'PresG' as Type, min(GasPressure) as MinValue, max(GasPressure) as MaxValue from PtChart";
            sql += " where RefrigerantType = " + ((int)refrigerantType).ToString();
            sql += " and TemperatureUnit = " + ((int)Globals.UseTemperatureUnit).ToString();

            try
            {
                using (var conn = await Globals.DBConn.ConnectionCommon())
                {
                    // Query maps each result column to the PtChartItem_MinMaxValue property of the
                    // same name.
                    return conn.Query<PtChartItem_MinMaxValue>(sql);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Save Data
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public async System.Threading.Tasks.Task<int> SaveItem(PtChartItem item)
        {
            // Holds the row count that Insert returns.
            int result = 0;

            try
            {
                // Delete if key is the same
                if ((await GetItem(item.RefrigerantType, item.TemperatureUnit, item.Temperature)).Count != 0)
                {
                    // Removes the old row so the insert that follows replaces it rather than
                    // adding a second row with the same key.
                    await DeleteItem(item);
                    // A fresh connection is opened here because DeleteItem and GetItem each open
                    // and dispose their own.
                    using (var conn = await Globals.DBConn.ConnectionCommon())
                    {
                        result = conn.Insert(item);
                    }
                }
                else
                {
                    using (var conn = await Globals.DBConn.ConnectionCommon())
                    {
                        result = conn.Insert(item);
                    }
                }

                return result;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Delete Data
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public async System.Threading.Tasks.Task<int> DeleteItem(PtChartItem item)
        {
            int result = 0;

            try
            {
                // Delete if the data exists
                if ((await GetItem(item.RefrigerantType, item.TemperatureUnit, item.Temperature)).Count == 1)
                {
                    using (var conn = await Globals.DBConn.ConnectionCommon())
                    {
                        string sql = "delete from PtChart where RefrigerantType = ? and TemperatureUnit = ? and Temperature = ? ";
                        // Enums are passed as ints so they compare with the integer values stored
                        // in the columns.
                        List<object> args = new List<object> { (int)item.RefrigerantType, (int)item.TemperatureUnit, item.Temperature };
                        // Execute returns the number of rows removed, normally 1.
                        result = conn.Execute(sql, args.ToArray());
                    }
                }

                return result;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// All Database Delete
        /// </summary>
        public async System.Threading.Tasks.Task DeleteItemAll()
        {
            try
            {
                using (var conn = await Globals.DBConn.ConnectionCommon())
                {
                    // Empties the whole PtChart table for every refrigerant and unit.
                    conn.DeleteAll<PtChartItem>();
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Tsv file Data to DB
        /// </summary>
        /// <param name="saveddata"></param>
        /// <returns></returns>
        public async System.Threading.Tasks.Task InsertFromTsv(string saveddata)
        {
            try
            {
                // Set the wording data
                string[] splitStr = saveddata.Split(Globals.ReturnChar, StringSplitOptions.None);

                foreach (string tmpStr in splitStr)
                {
                    if (!string.IsNullOrEmpty(tmpStr))
                    {
                        string[] dataRow = tmpStr.Split(Globals.TabChar);
                        PtChartItem item = new PtChartItem
                        {
                            RefrigerantType = (TypeRefrigerant)int.Parse(dataRow[0]),
                            TemperatureUnit = (Globals.UnitTemperature)int.Parse(dataRow[1]),
                            Temperature = int.Parse(dataRow[2]),
                            LiquidPressure = int.Parse(dataRow[3]),
                            GasPressure = int.Parse(dataRow[4])
                        };
                        // Each row is saved on its own, so rows saved before a failing line stay
                        // in the table.
                        await SaveItem(item);
                    }
                }
                
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
}
