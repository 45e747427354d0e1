/*
 * Stores and reads localized error names in the ErrorName table, keyed by error code and language
 * code. Every method opens its own connection through Globals.DBConn.ConnectionCommon and disposes
 * it before returning, so no connection is shared between calls. SaveItem replaces a row: it looks
 * the key up with GetItem, removes an existing row through DeleteItem, then inserts the new one.
 * InsertFromTsvWithTransaction rebuilds the whole table from tab-separated text inside one
 * transaction.
 */
using System;
using System.Collections.Generic;
using SQLite;
using System.Linq;
using System.Threading.Tasks;

namespace MobileTechnician {
#region アイテムクラス

	/// <summary>
	/// エラー名テーブルのデータ構造を定義します。
	/// </summary>
	[Table(ErrorNameRepository.TableName)]
	class ErrorNameItem {
		///<summary>
		/// エラーコード(PK)
		/// </summary>
		[PrimaryKey, Column("ErrorCode")]
		public string ErrorCode { get; set; }

		///<summary>
		/// 言語コード(PK)
		/// </summary>
		[PrimaryKey, Column("LanguageCode")]
		public string LanguageCode { get; set; }

		///<summary>
		/// エラー名
		/// </summary>
		[Column("ErrorName")]
		public string ErrorName { get; set; }
	}
#endregion

#region リポジトリクラス

	/// <summary>
	/// エラー名テーブルのリポジトリクラス。
	/// </summary>
	class ErrorNameRepository {
		#region 定数

		///<summary>
		/// テーブル名
		/// </summary>
		public const string TableName = "ErrorName";

		//<summary>
		/// ファイル名
		/// </summary>
		public static readonly string FileName = "ErrorName.tsv";

		///<summary>
		/// 拡張子
		/// </summary>
		public const string Extension = ".tsv";

		#endregion

		#region メソッド

		/// <summary>
		/// 指定したエラーコードを取得します
		/// </summary>
		public async Task<List<ErrorNameItem>> GetItem(string errorCode, string languageCode) {
			try {
				using (var conn = await Globals.DBConn.ConnectionCommon()) {
					// Both key columns must match exactly, so the list is empty when the pair is
					// absent and holds the stored row otherwise.
					return conn.Table<ErrorNameItem>().Where(m => (m.ErrorCode == errorCode) && (m.LanguageCode == languageCode)).ToList();
				}
			} catch (Exception e) {
				throw e;
			}
		}

		/// <summary>
		/// すべてのエラーコードを取得します
		/// </summary>
		public async Task<Dictionary<string, string>> GetErrorCodes(string languageCode) {
			try {
				using (var conn = await Globals.DBConn.ConnectionCommon()) {
					var items = conn.Table<ErrorNameItem>().Where(m => (m.LanguageCode == languageCode)).ToList();
					var dct = new Dictionary<string, string>();
					foreach (var item in items) {
						// Only rows of the requested language are loaded, so each code maps to its
						// name in that language; Dictionary.Add throws ArgumentException if one
						// error code appears twice in the result, and that exception is rethrown
						// below.
						dct.Add(item.ErrorCode, item.ErrorName);
					}
					return dct;
				}
			} catch (Exception e) {
				throw e;
			}
		}

		/// <summary>
		/// アイテムを保存する
		/// </summary>
		public async Task<int> SaveItem(ErrorNameItem item) {
			int ret = 0;
			try {
				// A row with the same key is removed first so the insert does not collide with it;
				// either branch returns what Insert reports for the new row.
				if (((await GetItem(item.ErrorCode, item.LanguageCode)).Count()) != 0) {
					await DeleteItem(item);
					using (var conn = await Globals.DBConn.ConnectionCommon()) {
						ret = conn.Insert(item);
					}
				}
				else {
					using (var conn = await Globals.DBConn.ConnectionCommon()) {
						ret = conn.Insert(item);
					}
				}
				return ret;
			} catch (Exception e) {
				throw e;
			}
		}

		/// <summary>
		/// アイテムを削除する
		/// </summary>
		public async Task<int> DeleteItem(ErrorNameItem item) {
			int ret = 0;
			try {
				// The delete runs only when exactly one row matches; with no match nothing is
				// executed and 0 is returned, otherwise the number of rows the DELETE removed.
				if (((await GetItem(item.ErrorCode, item.LanguageCode)).Count()) == 1) {
					using (var conn = await Globals.DBConn.ConnectionCommon()) {
						string strSQL = "delete from ErrorName where ErrorCode = ? and LanguageCode = ? ";
						List<object> param = new List<object>();
						param.Add(item.ErrorCode);
						param.Add(item.LanguageCode);
						ret = conn.Execute(strSQL, param.ToArray());
					}
				}
				return ret;
			} catch (Exception e) {
				throw e;
			}
		}

		/// <summary>
		/// すべてのアイテムを削除する（使用注意!）
		/// </summary>
		public async Task DeleteItemAll() {
			try {
				using (var conn = await Globals.DBConn.ConnectionCommon()) {
					conn.DeleteAll<ErrorNameItem>();
				}
			} catch (Exception e) {
				throw e;
			}
		}
		/// <summary>
		/// 文言リストインポート専用(一括保存)
		/// </summary>
		public async Task InsertFromTsvWithTransaction(string saveddata) {
			try {
				using (var conn = await Globals.DBConn.ConnectionCommon()) {
					try {
						conn.BeginTransaction();
						// The table is emptied inside the transaction, so a rollback restores the
						// old rows.
						conn.DeleteAll<ErrorNameItem>();
						// Empty lines, such as the one left after a trailing line break, are
						// skipped. Every other line needs at least three tab-separated fields
						// (code, language, name), and extra fields are ignored. A shorter line
						// throws IndexOutOfRangeException, which rolls the whole import back.
						var lines = saveddata.Split(Globals.ReturnChar, StringSplitOptions.None);
						foreach (var line in lines) {
							if (!String.IsNullOrEmpty(line)) {
								var items = line.Split(Globals.TabChar);
								var item = new ErrorNameItem() {
									ErrorCode = items[0],
									LanguageCode = items[1],
									ErrorName = items[2],
								};
								conn.Insert(item);
							}
						}
						conn.Commit();
					} catch (Exception e) {
						conn.Rollback();
						throw e;
					}
				}
			} catch (Exception e) {
				throw e;
			}
		}

		#endregion
	}
#endregion
}
