/*
 * Reads and writes the AdminArea table through a new connection from
 * Globals.DBConn.ConnectionCommon for each call. The table is filled by InsertFromTsv, which
 * parses the whole text and hands every row to SaveItem in a single InsertAll. DbCheckRepository
 * reloads the table by calling DeleteItemAll and then InsertFromTsv.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MobileTechnician.DBModels;

namespace MobileTechnician
{

    /// <summary>
    /// 管轄エリアマスタデータベースのリポジトリ
    /// </summary>
    internal class AdminAreaDataRepository
	{
		/// <summary>
		/// Used as the table name in the raw delete SQL, and as the key under which
		/// DbCheckRepository tracks this table.
		/// </summary>
		public const string TableName = "AdminArea";
		/// <summary>
		/// Name of the file DbCheckRepository downloads to reload this table.
		/// </summary>
		public static readonly string FileName = "AdminArea.tsv";
		public const string Extension = ".tsv";
		/// <summary>
		/// テーブルからデータを1行取得
		/// </summary>
		/// <returns></returns>
		public async Task<List<AdminAreaDataItem>> GetItem(Globals.OsType OS, string osCountryCode, string osAdminArea)
		{
			try
			{
				using (var conn = await Globals.DBConn.ConnectionCommon()) {
					// Only the country code is compared without regard to case, by upper-casing
					// both sides, while OsAdminArea must match exactly. For example, "jp" finds a
					// row stored as "JP".
					return conn.Table<AdminAreaDataItem>().Where(m => m.OS == OS && m.OsCountryCode.ToUpper() == osCountryCode.ToUpper() && m.OsAdminArea == osAdminArea).ToList();
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// テーブルから全データを取得
		/// </summary>
		/// <returns></returns>
		public async Task<List<AdminAreaDataItem>> GetAllItems()
		{
			try
			{
				using (var conn = await Globals.DBConn.ConnectionCommon()) {
					return conn.Table<AdminAreaDataItem>().ToList();
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// テーブルにデータリストを保存
		/// </summary>
		/// <param name="itemlist"></param>
		/// <returns></returns>
		public async Task<int> SaveItem(List<AdminAreaDataItem> itemlist)
		{
			int result = 0;
			try
			{
				using (var conn = await Globals.DBConn.ConnectionCommon()) {
					// The second argument asks sqlite-net to insert the whole list inside one
					// transaction. The return value is the number of rows inserted.
					result = conn.InsertAll(itemlist,true);
				}
				return result;
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// テーブルからデータを削除
		/// </summary>
		/// <param name="item"></param>
		/// <returns></returns>
		public async Task<int> DeleteItem(AdminAreaDataItem item)
		{
			var result = 0;
			try
			{
				// The delete runs only when the lookup finds exactly one row. Otherwise nothing is
				// deleted and 0 is returned.
				if ((await this.GetItem(item.OS, item.OsCountryCode, item.OsAdminArea)).Count() == 1) {
					using (var conn = await Globals.DBConn.ConnectionCommon()) {
						string sql = "delete from " + TableName + " where OS = ? and OsCountryCode = ? and OsAdminArea = ? ";
						List<object> param = new List<object>();
						// The enum is passed as its integer value, which is how the column is
						// compared in the SQL.
						param.Add((int)item.OS);
						param.Add(item.OsCountryCode);
						param.Add(item.OsAdminArea);
						result = conn.Execute(sql, param.ToArray());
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
		/// テーブルから全データを削除
		/// </summary>
		/// <returns>The all.</returns>
		public async Task DeleteItemAll()
		{
			try
			{
				using (var conn = await Globals.DBConn.ConnectionCommon()) {
					conn.DeleteAll<AdminAreaDataItem>();
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// リソースのファイルから読み出したデータをSave
		/// </summary>
		/// <param name="saveddata"></param>
		/// <returns></returns>
		public async Task InsertFromTsv(string saveddata)
		{
			try
			{
				// １行ごとに分割
				var strs = saveddata.Split(Globals.ReturnChar, StringSplitOptions.None);
                // All rows are collected first, so nothing is written when a line fails to parse.
                var dataRows = new List<AdminAreaDataItem>();
                // Each non-empty line must have at least five tab-separated fields: an OS number,
                // the OS country code, the OS region name, the country code and the state. With
                // fewer fields, or a non-numeric first field, an exception is thrown.
                foreach (var leaf in strs)
				{
					if (!string.IsNullOrEmpty(leaf))
					{
						//タブ文字で分割
						var fields = leaf.Split(Globals.TabChar);

                        //格納
                        var saveItem = new AdminAreaDataItem
                        {
                            OS = (Globals.OsType)int.Parse(fields[0]),
                            OsCountryCode = fields[1],
                            OsAdminArea = fields[2],
                            CountryCode=fields[3],
                            State= fields[4]
                        };
                        dataRows.Add(saveItem);
                    }
				}
                // The rows are added to whatever the table already holds, so callers empty it
                // first with DeleteItemAll.
                await this.SaveItem(dataRows);
            }
			catch (Exception ex)
			{
				throw ex;
			}
		}
	}
}
