/*
 * Defines the GDPRCountry table of country code and state pairs and a repository over it in the
 * ConnectionCommon database. Matching on both columns ignores case. SaveItem replaces an existing
 * pair by deleting it through DeleteItem before inserting, with each step on its own connection.
 * InsertFromTsv loads lines one at a time through SaveItem without a transaction, and unlike the
 * CCPACountry loader it sets no application property afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using SQLite;

// GDPRCountry
namespace MobileTechnician
{
    /// <summary>
    /// CountryCode and State are both marked [PrimaryKey] and there is no value column, so whether
    /// a row is present is the only thing stored.
    /// </summary>
    [Table("GDPRCountry")]
    public class GDPRCountryItem
    {
        [PrimaryKey]
        [Column("CountryCode")]
        public string CountryCode { get; set; }

        [PrimaryKey]
        [Column("State")]
        public string State { get; set; }
    }

    internal class GDPRCountryRepository
    {
        public const string TableName = "GDPRCountry";
        public const string Extension = ".tsv";
        public static readonly string FileName = TableName + Extension;  // "GDPRCountry.tsv"

        /// <summary>
        /// Upper-cases both sides before comparing, so "fr" matches a stored "FR". Returns an empty
        /// list when the pair is absent.
        /// </summary>
        public async Task<List<GDPRCountryItem>> GetItem(string countryCode, string state)
        {
            try
            {
                using (var conn = await Globals.DBConn.ConnectionCommon())
                {
                    List<GDPRCountryItem> list = conn.Table<GDPRCountryItem>().Where(m => m.CountryCode.ToUpper() == countryCode.ToUpper() && m.State.ToUpper() == state.ToUpper()).ToList();
                    return list;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns every row for the country, whatever its state, compared case-insensitively.
        /// </summary>
        public async Task<List<GDPRCountryItem>> GetItems(string countryCode)
        {
            try
            {
                using (var conn = await Globals.DBConn.ConnectionCommon())
                {
                    List<GDPRCountryItem> list = conn.Table<GDPRCountryItem>().Where(m => m.CountryCode.ToUpper() == countryCode.ToUpper()).ToList();
                    return list;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns the whole table with no ordering applied.
        /// </summary>
        public async Task<List<GDPRCountryItem>> GetAllItems()
        {
            try
            {
                using (var conn = await Globals.DBConn.ConnectionCommon())
                {
                    List<GDPRCountryItem> list = conn.Table<GDPRCountryItem>().ToList();
                    return list;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns Insert's row count on both paths. A found match is removed first so the pair
        /// ends up stored once.
        /// </summary>
        public async Task<int> SaveItem(GDPRCountryItem item)
        {
            int result = 0;
            try
            {
                if ((await GetItem(item.CountryCode, item.State)).Count() == 0)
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
        /// Returns 0 and deletes nothing unless exactly one row matches. Otherwise it returns the
        /// affected-row count of the bound delete.
        /// </summary>
        public async Task<int> DeleteItem(GDPRCountryItem item)
        {
            int result = 0;
            try
            {
                if ((await GetItem(item.CountryCode, item.State)).Count() == 1)
                {
                    using (var conn = await Globals.DBConn.ConnectionCommon())
                    {
                        string selectCommand = "delete from " + TableName + " where CountryCode = ? and State = ? ";

                        List<Object> parameters = new List<Object>()
                        {
                            item.CountryCode,
                            item.State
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
                    conn.DeleteAll<GDPRCountryItem>();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Needs at least two TabChar-separated fields per non-empty line, country code then state,
        /// and further fields are ignored. A short line throws out of the loop, leaving the earlier
        /// lines saved.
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

                    GDPRCountryItem item = new GDPRCountryItem
                    {
                        CountryCode = fields[0],
                        State = fields[1],
                    };
                    // Each SaveItem call opens two to four connections: a lookup and an insert for
                    // a new pair, plus a second lookup and a delete for an existing one.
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
