/*
 * Reads and writes the ErrorCodeType table, opening a new connection from
 * Globals.DBConn.ConnectionCommon for each operation. Rows come from a downloaded TSV through
 * InsertFromTsv, which passes each line to SaveItem. SaveItem replaces any row with the same three
 * key values by deleting it and inserting again. DbCheckRepository reloads the table by calling
 * DeleteItemAll first and then InsertFromTsv.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MobileTechnician.DBModels;
using PCLStorage;
using Xamarin.Forms;

namespace MobileTechnician
{

    /// <summary>
    /// エラー種類データベースのリポジトリ
    /// </summary>
    internal class ErrorCodeTypeRepository
	{
		/// <summary>
		/// Used in the raw delete SQL and as this table's key in DbCheckRepository.
		/// </summary>
		public const string TableName = "ErrorCodeType";
		/// <summary>
		/// Name of the file DbCheckRepository downloads to reload this table.
		/// </summary>
		public static readonly string FileName = "ErrorCodeType.tsv";
		public const string Extension = ".tsv";

		/// <summary>
		/// テーブルからデータを1行取得
		/// </summary>
		/// <returns></returns>
		public async Task<List<ErrorCodeTypeItem>> GetItem(Globals.ProductType ProductType,int errorCodeType, ErrorTypeID errorType)
		{
			try
			{
				using (var conn = await Globals.DBConn.ConnectionCommon()) {
					// All three key values must match, so the list is empty when no row has this
					// exact combination.
					return conn.Table<ErrorCodeTypeItem>().Where(m => m.ProductType == ProductType && m.ErrorCodeType == errorCodeType && m.ErrorType == errorType).ToList();
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// テーブルからデータを取得
		/// </summary>
		/// <returns></returns>
		public async Task<List<ErrorCodeTypeItem>> GetItems(Globals.ProductType ProductType,int errorCodeType)
		{
			try
			{
				using (var conn = await Globals.DBConn.ConnectionCommon()) {
					// Returns every error type for one product type and error code type, in no
					// ordering set by this query.
					return conn.Table<ErrorCodeTypeItem>().Where(m => m.ProductType == ProductType && m.ErrorCodeType == errorCodeType).ToList();
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}
		/// <summary>
		/// テーブルにデータを保存(insert -> insertOrReplace)
		/// </summary>
		/// <param name="item"></param>
		/// <returns></returns>
		public async Task<int> SaveItem(ErrorCodeTypeItem item)
		{
			int result = 0;
			try
			{
				// When a row with the same key exists, it is deleted and the new one inserted, so
				// the result is a replace. The return value is the number of rows Insert reports.
				if ((await GetItem(item.ProductType,item.ErrorCodeType,item.ErrorType)).Count() != 0)
				{
					await DeleteItem(item);
					using (var conn = await Globals.DBConn.ConnectionCommon()) {
						result = conn.Insert(item);
					}
				}
				else {
					using (var conn = await Globals.DBConn.ConnectionCommon()) {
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
		/// テーブルからデータを削除
		/// </summary>
		/// <param name="item"></param>
		/// <returns></returns>
		public async Task<int> DeleteItem(ErrorCodeTypeItem item)
		{
			var result = 0;
			try
			{
				// Deletes only when exactly one row matches. Otherwise it returns 0.
				if ((await this.GetItem(item.ProductType,item.ErrorCodeType, item.ErrorType)).Count() == 1) {
					using (var conn = await Globals.DBConn.ConnectionCommon()) {
						string sql = "delete from " + TableName + " where ProductType = ? and ErrorCodeType = ? and ErrorType = ? ";
						List<object> param = new List<object>();
						// The enums are passed as their integer values to match the stored
						// columns.
						param.Add((int)item.ProductType);
						param.Add(item.ErrorCodeType);
						param.Add((int)item.ErrorType);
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
					conn.DeleteAll<ErrorCodeTypeItem>();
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
				// Each non-empty line needs five tab-separated fields in this order: product type
				// number, error code type, error type number, sort number and image name. A
				// missing field or a non-numeric value in the first four throws.
				foreach (var line in strs)
				{
                    if (!string.IsNullOrEmpty(line))
                    {
                        //タブ文字で分割
                        var fields = line.Split(Globals.TabChar);

                        //格納
                        var saveItem = new ErrorCodeTypeItem
                        {
                            ProductType = (Globals.ProductType)int.Parse(fields[0]),
                            ErrorCodeType = int.Parse(fields[1]),
                            ErrorType = (ErrorTypeID)int.Parse(fields[2]),
                            ErrorTypeSortNo = int.Parse(fields[3]),
                            ErrorTypeImage = fields[4],
                        };
                        // Each row is saved on its own, with its own lookup, delete and insert,
                        // and there is no shared transaction. A parse error partway through keeps
                        // the rows already saved. When a key appears twice in the file, the later
                        // line replaces the earlier one.
                        await this.SaveItem(saveItem);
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
