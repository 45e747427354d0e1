/*
 * Reads and writes rows of the InitialData table in the region database, each identified by its
 * DownloadFileName. Every method opens its own connection from Globals.DBConn.ConnectionRegion and
 * disposes it before returning, so no connection is shared between calls. SaveItem builds on
 * GetItem and DeleteItem: it looks the row up, removes a match, then inserts the given item, which
 * replaces an existing row or adds a new one. Exceptions are caught and thrown again to the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;
using System.Threading.Tasks;

namespace MobileTechnician
{
    public class InitialDataRepository
    {
        public const string TableName = "InitialData";
        public static readonly string FileName = "InitialData.tsv";
        public const string Extension = ".tsv";	// iOSの場合、大文字になることがあるので、すべて小文字になるように（ファイル名設定時にすべて小文字になるようにしているが、iOSの場合はこのように小文字にしておかないと失敗した）

        /// <summary>
        /// 指定したデータを抽出する（通常使わない。通信確認用）
        /// </summary>
        /// <param name="downloadFileName">ダウンロードファイル名（PDFファイル名）</param>
        /// <returns></returns>
        public async Task<List<InitialDataItem>> GetItem(string downloadFileName)
        {
            try
            {
                using (SQLiteConnection conn = await Globals.DBConn.ConnectionRegion())
                {
                    // Returns a list rather than a single item. It is empty when no row has this
                    // DownloadFileName, and callers use its count to decide whether a row exists.
                    return conn.Table<InitialDataItem>().Where(m => m.DownloadFileName == downloadFileName).ToList();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 全データを抽出し、ダウンロードファイル名で昇順に並び替える（通常使わない。通信確認用）
        /// </summary>
        /// <returns></returns>
        public async Task<List<InitialDataItem>> GetAllItems()
        {
            try
            {
                using (SQLiteConnection conn = await Globals.DBConn.ConnectionRegion())
                {
                    // The sort is part of the query, so rows come back in ascending
                    // DownloadFileName order.
                    return conn.Table<InitialDataItem>().OrderBy(m => m.DownloadFileName).ToList();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 指定したデータの存在をチェックし、存在すれば削除し、存在しなければ追加する（通常使わない。通信確認用）
        /// </summary>
        /// <param name="item"></param>
        /// <returns>影響を受けたレコード数</returns>
        public async Task<int> SaveItem(InitialDataItem item)
        {
            int result = 0;
            try
            {
                List<InitialDataItem> items = await GetItem(item.DownloadFileName);
                // Both branches end in the same Insert; an existing row is only removed first. The
                // result is the insert's row count and does not include the delete.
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
        /// 指定したデータの存在チェックを行い、存在すれば削除し、存在しなければ何も行わない（通常使わない。通信確認用）
        /// </summary>
        /// <param name="item"></param>
        /// <returns>影響を受けたレコード数</returns>
        public async Task<int> DeleteItem(InitialDataItem item)
        {
            int result = 0;
            try
            {
                List<InitialDataItem> items = await GetItem(item.DownloadFileName);
                // Deletes only when exactly one row matches. With no match, or with two or more
                // rows sharing the name, nothing is deleted and 0 is returned.
                if (items.Count() == 1)
                {
                    using (SQLiteConnection conn = await Globals.DBConn.ConnectionRegion())
                    {
                        // The file name is bound to the ? placeholder as a parameter instead of
                        // being written into the SQL text.
                        string query = @"delete from InitialData where DownloadFileName = ? ";
                        List<object> parameters = new List<object>();
                        parameters.Add(item.DownloadFileName);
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
    }
}
