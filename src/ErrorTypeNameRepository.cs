/*
 * Stores and reads localized names for each ErrorTypeID in the ErrorTypeName table, keyed by error
 * type and language code. Each method opens and disposes its own connection through
 * Globals.DBConn.ConnectionCommon. SaveItem replaces a row by looking it up with GetItem, deleting
 * it through DeleteItem and inserting the new one. InsertFromTsv passes every parsed line through
 * SaveItem.
 */
using System;
using System.Collections.Generic;
using SQLite;
using System.Linq;
using System.Threading.Tasks;

namespace MobileTechnician {
	#region アイテムクラス

	/// <summary>
	/// エラータイプ名テーブルのデータ構造を定義します。
	/// </summary>
	[Table(ErrorTypeNameRepository.TableName)]
	public class ErrorTypeNameItem {
		///<summary>
		/// エラータイプ(PK)
		/// </summary>
		[PrimaryKey, Column("ErrorType")]
		public ErrorTypeID ErrorType { get; set; }

		///<summary>
		/// 言語コード(PK)
		/// </summary>
		[PrimaryKey, Column("LanguageCode")]
		public string LanguageCode { get; set; }

		///<summary>
		/// エラータイプ名
		/// </summary>
		[Column("ErrorTypeName")]
		public string ErrorTypeName { get; set; }
	}
	#endregion

	#region リポジトリクラス

	/// <summary>
	/// エラータイプ名テーブルのリポジトリクラス。
	/// </summary>
	class ErrorTypeNameRepository {
		#region 定数

		///<summary>
		/// テーブル名
		/// </summary>
		public const string TableName = "ErrorTypeName";

		//<summary>
		/// ファイル名
		/// </summary>
		public static readonly string FileName = "ErrorTypeName.tsv";

		///<summary>
		/// 拡張子
		/// </summary>
		public const string Extension = ".tsv";

		#endregion

        #region メソッド

        /// <summary>
        /// 指定したエラータイプを取得します
        /// </summary>
        public async Task <List<ErrorTypeNameItem>> GetItem (ErrorTypeID errorType, string languageCode) {
			try {
				using (var conn = await Globals.DBConn.ConnectionCommon()) {
					return conn.Table<ErrorTypeNameItem>().Where(m => (m.ErrorType == errorType) && (m.LanguageCode == languageCode)).ToList();
				}
			} catch (Exception e) {
				throw e;
			}
		}

		/// <summary>
		/// 指定した言語コードによるエラータイプを取得します
		/// </summary>
		public async Task <List <ErrorTypeNameItem>> GetItems (string languageCode) {
			try {
				using (var conn = await Globals.DBConn.ConnectionCommon()) {
					// Returns every error type name for one language; no ordering is requested, so
					// callers get the rows in the order the table yields them.
					return conn.Table<ErrorTypeNameItem>().Where(m => (m.LanguageCode == languageCode)).ToList();
				}
			} catch (Exception e) {
				throw e;
			}
		}

		/// <summary>
		/// アイテムを保存する
		/// </summary>
		public async Task<int> SaveItem(ErrorTypeNameItem item) {
			int ret = 0;
			try {
				// If a row with the same error type and language exists, it is deleted before the
				// insert, so the call acts as an upsert and returns Insert's result.
				if (((await GetItem(item.ErrorType, item.LanguageCode)).Count()) != 0) {
					await DeleteItem(item);
					using (var conn = await Globals.DBConn.ConnectionCommon()) {
						ret = conn.Insert(item);
					}
				} else {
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
		public async Task<int> DeleteItem(ErrorTypeNameItem item) {
			int ret = 0;
			try {
				if (((await GetItem(item.ErrorType, item.LanguageCode)).Count()) == 1) {
					using (var conn = await Globals.DBConn.ConnectionCommon()) {
						string strSQL = "delete from ErrorTypeName where ErrorType = ? and LanguageCode = ? ";
						List<object> param = new List<object>();
						// The enum is passed as its int value for the raw SQL parameter; the
						// delete runs only when exactly one row matches, otherwise 0 is returned.
						param.Add((int)item.ErrorType);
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
					conn.DeleteAll<ErrorTypeNameItem>();
				}
			} catch (Exception e) {
				throw e;
			}
		}

		/// <summary>
		/// 文言リストインポート専用 のメソッド
		/// </summary>
		public async Task InsertFromTsv(string saveddata) {
			try {
				// Unlike the error name import, the table is not cleared and no transaction is
				// used. Rows absent from the text stay, each line replaces or adds one row, and
				// lines saved before a failing line remain.
				var lines = saveddata.Split(Globals.ReturnChar, StringSplitOptions.None);
				foreach (var line in lines) {
					if (!String.IsNullOrEmpty(line)) {
						var items = line.Split(Globals.TabChar);
						var item = new ErrorTypeNameItem() {
							ErrorType = (ErrorTypeID)(Int32.Parse(items[0])),
							LanguageCode = items[1],
							ErrorTypeName = items[2],
						};
						await SaveItem(item);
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
