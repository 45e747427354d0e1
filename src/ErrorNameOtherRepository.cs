/*
 * Defines the ErrorNameOther table, which maps an error type, error code and language code to a
 * display name, and a repository over it in the ConnectionCommon database. Lookups and deletes
 * match all three key columns exactly, with no case folding. SaveItem replaces a matching row by
 * deleting it through DeleteItem and inserting again, with each call opening its own connection.
 * InsertFromTsvWithTransaction instead replaces the whole table inside one transaction.
 * GetErrorCodes turns the rows for one type and language into a code-to-name dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using SQLite;

namespace MobileTechnician
{
    /// <summary>
    /// The three [PrimaryKey] properties together form the key that GetItem, SaveItem and
    /// DeleteItem match on; ErrorName is the only value column.
    /// </summary>
    [Table("ErrorNameOther")]
    internal class ErrorNameOtherItem
    {
        [PrimaryKey]
        [Column("ErrorType")]
        public ErrorTypeID ErrorType { get; set; }

        [PrimaryKey]
        [Column("ErrorCode")]
        public string ErrorCode { get; set; }

        [PrimaryKey]
        [Column("LanguageCode")]
        public string LanguageCode { get; set; }

        [Column("ErrorName")]
        public string ErrorName { get; set; }
    }

    // ErrorNameOther
    internal class ErrorNameOtherRepository
    {
        public const string TableName = "ErrorNameOther";
        public const string Extension = ".tsv";
        public static readonly string FileName = TableName + Extension;  // "ErrorNameOther.tsv"

        /// <summary>
        /// Returns a list that normally holds zero or one row. String fields compare exactly, so
        /// LanguageCode "en" does not match a stored "EN".
        /// </summary>
        public async Task<List<ErrorNameOtherItem>> GetItem(ErrorTypeID errorType, string errorCode, string languageCode)
        {
            try
            {
                using (var conn = await Globals.DBConn.ConnectionCommon())
                {
                    List<ErrorNameOtherItem> list = conn.Table<ErrorNameOtherItem>().Where(m => m.ErrorType == errorType && m.ErrorCode == errorCode && m.LanguageCode == languageCode).ToList();
                    return list;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Builds a dictionary from ErrorCode to ErrorName for one error type and language, and
        /// returns an empty dictionary when no rows match.
        /// </summary>
        public async Task<Dictionary<string, string>> GetErrorCodes(ErrorTypeID errorType, string languageCode)
        {
            try
            {
                using (var conn = await Globals.DBConn.ConnectionCommon())
                {
                    List<ErrorNameOtherItem> list = conn.Table<ErrorNameOtherItem>().Where(m => m.ErrorType == errorType && m.LanguageCode == languageCode).ToList();
                    var result = new Dictionary<string, string>();
                    foreach (var l in list)
                    {
                        // Add throws ArgumentException if two returned rows share an ErrorCode,
                        // and that exception propagates to the caller.
                        result.Add(l.ErrorCode, l.ErrorName);
                    }
                    return result;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns Insert's row count. An existing row with the same three keys is deleted first so
        /// the new ErrorName replaces the old one.
        /// </summary>
        public async Task<int> SaveItem(ErrorNameOtherItem item)
        {
            int result = 0;
            try
            {
                if ((await GetItem(item.ErrorType, item.ErrorCode, item.LanguageCode)).Count() == 0)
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
        /// Deletes only when GetItem finds exactly one row; otherwise it returns 0 and leaves the
        /// table as it is.
        /// </summary>
        public async Task<int> DeleteItem(ErrorNameOtherItem item)
        {
            int result = 0;
            try
            {
                if ((await GetItem(item.ErrorType, item.ErrorCode, item.LanguageCode)).Count() == 1)
                {
                    using (var conn = await Globals.DBConn.ConnectionCommon())
                    {
                        string selectCommand = "delete from " + TableName + " where ErrorType = ? and ErrorCode = ? and LanguageCode = ? ";

                        // ErrorType is passed as its int value, the form in which SQLite-net
                        // stores enum columns by default, so it compares against the stored
                        // number.
                        List<Object> parameters = new List<Object>()
                        {
                            (int)item.ErrorType,
                            item.ErrorCode,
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
                    conn.DeleteAll<ErrorNameOtherItem>();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Each non-empty line needs four TabChar-separated fields: an integer error type, the
        /// error code, the language code and the name. All work happens on one connection, deleting
        /// every row and then inserting the new ones, so the replacement is committed as a whole or
        /// not at all.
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
                        // The delete runs inside the transaction, so a rollback restores the old
                        // rows.
                        conn.DeleteAll<ErrorNameOtherItem>();

                        string[] lines = saveddata.Split(Globals.ReturnChar, StringSplitOptions.RemoveEmptyEntries);

                        foreach (string s in lines)
                        {
                            if (string.IsNullOrEmpty(s))
                            {
                                continue;
                            }
                            string[] d = s.Split(Globals.TabChar);
      
                            // int.Parse throws on a non-numeric first field, and a line with fewer
                            // than four fields throws IndexOutOfRangeException; either one reaches
                            // the rollback below. The cast to ErrorTypeID accepts any integer.
                            ErrorNameOtherItem temp = new ErrorNameOtherItem
                            {
                                ErrorType = (ErrorTypeID)(int.Parse(d[0])),
                                ErrorCode = d[1],
                                LanguageCode = d[2],
                                ErrorName = d[3]
                            };
                            // Inserted on this connection instead of through SaveItem, which opens
                            // its own connections and so would work outside the transaction.
                            conn.Insert(temp);
                        }
                        
                        conn.Commit();

                    }
                    catch (Exception ex)
                    {
                        // Undoes the delete and any inserts made so far, then rethrows; the outer
                        // catch rethrows the exception again to the caller.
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
