/*
 * Stores region entries in the RegionInformation table, keyed by OS, language code and input date,
 * each with an unread flag, a title and contents. The queries treat OS None and language code ALL
 * as matching any OS or language, so a caller's OS and language select both their own rows and
 * those wildcard rows. SetAlreadyRead clears the unread flag through SaveItem, which in turn uses
 * GetItem and DeleteItem to replace a row. InsertFromTsv loads rows from TSV text and joins
 * continuation lines into the contents; TableUpdateAsync in RegionDbCheckRepository calls it after
 * DeleteItemAll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;
using System.Threading.Tasks;

namespace MobileTechnician
{
    [Table("RegionInformation")]
    public class RegionInformationItem
    {
        [Column("OS"), PrimaryKey]
        public Globals.OsType OS { get; set; }
        [Column("LanguageCode"), PrimaryKey]
        public string LanguageCode { get; set; }
        /// <summary>
        /// InputDate is text and is the sort key for GetItems, so its string order decides which
        /// entries come first.
        /// </summary>
        [Column("InputDate"), PrimaryKey]
        public string InputDate { get; set; }
        [Column("UpdateFlag")]
        public int UpdateFlag { get; set; }
        [Column("Title")]
        public string Title { get; set; }
        [Column("Contents")]
        public string Contents { get; set; }
    }

    class RegionInformationRepository
    {
        public const string TableName = "RegionInformation";
        public static readonly string FileName = "RegionInformation.tsv";
        public const string Extension = ".tsv";	// iOSの場合、大文字になることがあるので、すべて小文字になるように（ファイル名設定時にすべて小文字になるようにしているが、iOSの場合はこのように小文字にしておかないと失敗した）

        /// <summary>
        /// 指定したデータを抽出する
        /// </summary>
        /// <returns></returns>
        public async Task<List<RegionInformationItem>> GetItem(Globals.OsType OS, string languageCode, string inputDate)
        {
            try
            {
                using (SQLiteConnection conn = await Globals.DBConn.ConnectionRegion())
                {
                    // Matches rows for this OS or OS None, and for this language or ALL, with the
                    // exact input date, so more than one row can come back for one key.
                    return conn.Table<RegionInformationItem>()
                        .Where(m => (m.OS == Globals.OsType.None || m.OS == OS) && (m.LanguageCode == "ALL" || m.LanguageCode == languageCode) && m.InputDate == inputDate)
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 指定したデータを抽出し、入力日時で降順に並び替える
        /// </summary>
        /// <returns></returns>
        public async Task<List<RegionInformationItem>> GetItems(Globals.OsType OS, string languageCode)
        {
            try
            {
                using (SQLiteConnection conn = await Globals.DBConn.ConnectionRegion())
                {
                    // InputDate is compared as text, so descending order puts the newest first
                    // only if the dates are written in a form whose text order follows time.
                    return conn.Table<RegionInformationItem>()
                        .Where(m => (m.OS == Globals.OsType.None || m.OS == OS) && (m.LanguageCode == "ALL" || m.LanguageCode == languageCode))
                        .OrderByDescending(m => m.InputDate)
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 指定したデータのうち、未読のものの件数を取得する
        /// </summary>
        /// <returns></returns>
        public async Task<int> GetUpdateItems(Globals.OsType OS, string languageCode)
        {
            try
            {
                using (SQLiteConnection conn = await Globals.DBConn.ConnectionRegion())
                {
                    // UpdateFlag != 0 marks an entry as unread. The matching rows are loaded and
                    // then counted in memory.
                    return conn.Table<RegionInformationItem>()
                        .Where(m => (m.OS == Globals.OsType.None || m.OS == OS) && (m.LanguageCode == "ALL" || m.LanguageCode == languageCode) && m.UpdateFlag != 0)
                        .ToList().Count;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 未読のデータをすべて既読にする
        /// </summary>
        /// <returns></returns>
        public async Task SetAlreadyRead()
        {
            try
            {
                using (SQLiteConnection conn = await Globals.DBConn.ConnectionRegion())
                {
                    // Clears the flag on every unread row, whatever its OS or language.
                    List<RegionInformationItem> targets = conn.Table<RegionInformationItem>()
                        .Where(m => m.UpdateFlag != 0)
                        .ToList();
                    foreach (RegionInformationItem target in targets)
                    {
                        target.UpdateFlag = 0;
                        // Each row goes through SaveItem's delete-then-insert, one row at a time,
                        // while this method's own connection stays open.
                        await SaveItem(target);
                    }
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
        /// <returns>影響を受けたレコード数</returns>
        public async Task<int> SaveItem(RegionInformationItem item)
        {
            int result = 0;
            try
            {
                List<RegionInformationItem> items = await GetItem(item.OS, item.LanguageCode, item.InputDate);
                // Because the lookup also matches wildcard rows, this branch can be taken when
                // only an OS None or ALL row exists. The delete then removes nothing, and the
                // insert still runs as for a new row.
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
        /// <returns>影響を受けたレコード数</returns>
        public async Task<int> DeleteItem(RegionInformationItem item)
        {
            int result = 0;
            try
            {
                List<RegionInformationItem> items = await GetItem(item.OS, item.LanguageCode, item.InputDate);
                // The lookup also matches wildcard OS and language rows, but the SQL deletes by
                // the exact key only.
                if (items.Count() != 0)
                {
                    using (SQLiteConnection conn = await Globals.DBConn.ConnectionRegion())
                    {
                        string query = @"delete from RegionInformation where OS = ? and LanguageCode = ? and InputDate = ? ";
                        List<object> parameters = new List<object>();
                        // The OS enum is passed as its int value for the raw SQL comparison.
                        parameters.Add((int)item.OS);
                        parameters.Add(item.LanguageCode);
                        parameters.Add(item.InputDate);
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
                    // Removes every row with no condition. It is the first half of the reload in
                    // TableUpdateAsync.
                    conn.DeleteAll<RegionInformationItem>();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// TSVテキストからインサート
        /// </summary>
        /// <returns></returns>
        public async Task InsertFromTsv(string saveddata)
        {
            try
            {
                using (SQLiteConnection conn = await Globals.DBConn.ConnectionRegion())
                {
                    // Each non-empty line is either a record of six tab-separated fields or, if it
                    // starts with a space, a continuation of the previous record's Contents.
                    string[] datas = saveddata.Split(Globals.ReturnChar, StringSplitOptions.RemoveEmptyEntries);
                    RegionInformationItem item = new RegionInformationItem();
                    // isNew means item holds a parsed record that has not been inserted yet. It is
                    // flushed when the next record starts or after the last line.
                    bool isNew = false;
                    foreach (string info in datas)
                    {
                        if (!string.IsNullOrEmpty(info))
                        {
                            if (info.StartsWith(" "))
                            {
                                // Continuation lines before the first record are dropped. Example:
                                // a record whose sixth field is "a", followed by the line " b",
                                // gives Contents "a", Globals.ReturnChar[0], "b"; the leading
                                // space is removed and the line break is restored.
                                if (isNew)
                                {
                                    item.Contents += Globals.ReturnChar[0] + info.Substring(1, info.Length - 1);
                                }
                            }
                            else
                            {
                                if (isNew)
                                {
                                    conn.Insert(item);
                                    isNew = false;
                                }
                                // A record line with fewer than six fields, or with a non-number
                                // in field 0 or 3, throws. Rows inserted before it stay, because
                                // this method uses no transaction.
                                string[] fields = info.Split(Globals.TabChar);
                                item = new RegionInformationItem()
                                {
                                    OS = (Globals.OsType)int.Parse(fields[0]),
                                    LanguageCode = fields[1],
                                    InputDate = fields[2],
                                    UpdateFlag = int.Parse(fields[3]),
                                    Title = fields[4],
                                    Contents = fields[5],
                                };
                                isNew = true;
                            }
                        }
                    }
                    if (isNew)
                    {
                        conn.Insert(item);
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
