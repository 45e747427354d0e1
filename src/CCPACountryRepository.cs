/*
 * Keeps the CCPACountry table of country code and state pairs in the database reached through
 * Globals.DBConn.ConnectionCommon. Each method opens its own connection and disposes it before
 * returning. Lookups compare both columns without regard to case. SaveItem replaces a matching row
 * by looking it up, deleting it through DeleteItem and then inserting the new one. InsertFromTsv
 * sends each parsed line through SaveItem and then records in the application properties that the
 * table was updated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using SQLite;

// CCPACountry
namespace MobileTechnician
{
    internal class CCPACountryRepository
    {
        public const string TableName = "CCPACountry";
        public const string Extension = ".tsv";
        public static readonly string FileName = TableName + Extension;  // "CCPACountry.tsv"

        /// <summary>
        /// Both sides are upper-cased before comparing, so countryCode "us" and state "ca" find a
        /// stored US and CA row. The result is a list, empty when nothing matches.
        /// </summary>
        public async Task<List<CCPACountryItem>> GetItem(string countryCode, string state)
        {
            try
            {
                using (var conn = await Globals.DBConn.ConnectionCommon())
                {
                    List<CCPACountryItem> list = conn.Table<CCPACountryItem>().Where(m => m.CountryCode.ToUpper() == countryCode.ToUpper() && m.State.ToUpper() == state.ToUpper()).ToList();
                    return list;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Uses the same case-insensitive match as GetItem, but on CountryCode only, so it returns
        /// every state row stored for the country.
        /// </summary>
        public async Task<List<CCPACountryItem>> GetItems(string countryCode)
        {
            try
            {
                using (var conn = await Globals.DBConn.ConnectionCommon())
                {
                    List<CCPACountryItem> list = conn.Table<CCPACountryItem>().Where(m => m.CountryCode.ToUpper() == countryCode.ToUpper()).ToList();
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
        public async Task<List<CCPACountryItem>> GetAllItems()
        {
            try
            {
                using (var conn = await Globals.DBConn.ConnectionCommon())
                {
                    List<CCPACountryItem> list = conn.Table<CCPACountryItem>().ToList();
                    return list;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns Insert's row count on both paths. When a row already matches, the old one is
        /// deleted first so the insert does not add a second row for the same pair.
        /// </summary>
        public async Task<int> SaveItem(CCPACountryItem item)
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
                    // DeleteItem removes a row only when exactly one matches, so with two or more
                    // matches nothing is deleted here before the insert.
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
        /// Returns 0 without touching the table unless GetItem finds exactly one row. Otherwise it
        /// returns the number of rows the parameterized delete affected.
        /// </summary>
        public async Task<int> DeleteItem(CCPACountryItem item)
        {
            int result = 0;
            try
            {
                if ((await GetItem(item.CountryCode, item.State)).Count() == 1)
                {
                    using (var conn = await Globals.DBConn.ConnectionCommon())
                    {
                        // The values are bound to the ? placeholders rather than joined into the
                        // text; only the table name is concatenated.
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
                    conn.DeleteAll<CCPACountryItem>();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Every non-empty line must hold at least two fields split on Globals.TabChar, country
        /// code then state, and any extra fields are ignored. A line with fewer fields throws, and
        /// the lines saved before it stay in the table because no transaction is used.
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

                    CCPACountryItem item = new CCPACountryItem
                    {
                        CountryCode = fields[0],
                        State = fields[1],
                    };
                    await SaveItem(item);
                }

                // Set only after every line has been saved, so an exception on any line leaves the
                // flag unchanged. SavePropertiesAsync then persists the properties dictionary.
                Xamarin.Forms.Application.Current.Properties[Globals.Prop_UpdateCCPA] = true;
                await Xamarin.Forms.Application.Current.SavePropertiesAsync();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

    }
}
