/*
 * Keeps notices in the Information table, keyed by OS, language code and posting date, and tracks
 * new or updated ones through UpdateFlag. Reads treat OsType.None and the language code "ALL" as
 * matching any OS or language, so a caller sees both its own notices and the shared ones. SaveItem
 * replaces rows through GetItem and DeleteItem, and SetAlreadyRead rewrites flagged rows through
 * SaveItem. InsertFromTsv parses a multi-line text format and inserts rows directly. Each method
 * opens and disposes its own connection.
 */
using System;
using System.Collections.Generic;
using SQLite;
using System.Linq;
using System.Threading.Tasks;


namespace MobileTechnician {
	#region アイテムクラス

	/// <summary>
	/// お知らせテーブルのデータ構造を定義します。
	/// </summary>
	[Table(InformationRepository.TableName)]
	public class InformationItem {

		///<summary>
		/// OS(PK)
		/// </summary>
		[PrimaryKey, Column("OS")]
		public Globals.OsType OS { get; set; }

		///<summary>
		/// LanguageCode
		/// </summary>
		[PrimaryKey, Column("LanguageCode")]
		public string LanguageCode { get; set; }

		///<summary>
		/// 掲載日
		/// </summary>
		[PrimaryKey, Column("InputDate")]
		public string InputDate { get; set; }

		///<summary>
		/// 更新フラグ
		/// </summary>
		[Column("UpdateFlag")]
		public int UpdateFlag { get; set; }

		///<summary>
		/// タイトル
		/// </summary>
		[Column("Title")]
		public string Title { get; set; }

		///<summary>
		/// 詳細
		/// </summary>
		[Column("Contents")]
		public string Contents { get; set; }
	}

	#endregion

	#region リポジトリクラス

	/// <summary>
	/// お知らせテーブルのリポジトリクラス。
	/// </summary>
	class InformationRepository {
		#region 定数

		///<summary>
		/// テーブル名
		/// </summary>
		public const string TableName = "Information";

		//<summary>
		/// ファイル名
		/// </summary>
		public static readonly string FileName = "Information.tsv";

		///<summary>
		/// 拡張子
		/// </summary>
		public const string Extension = ".tsv";

		#endregion

		#region メソッド

		/// <summary>
		/// 指定した情報アイテムを取得します
		/// </summary>
		public async Task<List<InformationItem>> GetItem(Globals.OsType OS,string languageCode, string inputDate) {
			try {
				using (var conn = await Globals.DBConn.ConnectionCommon()) {
					// For example, a row stored with OS None and language "ALL" is returned for
					// any OS and language passed in, provided its InputDate matches exactly.
					return conn.Table<InformationItem>().Where(m =>
					   (m.OS == Globals.OsType.None || m.OS == OS)
					 && (m.LanguageCode == "ALL" || m.LanguageCode == languageCode)
					 && (m.InputDate == inputDate)).ToList();
				}
			} catch (Exception e) {
				throw e;
			}
		}

		/// <summary>
		/// すべての情報アイテムを取得します
		/// </summary>
		public async Task<List<InformationItem>> GetItems(Globals.OsType OS, string languageCode) { 
			try {
				using (var conn = await Globals.DBConn.ConnectionCommon()) {
					return conn.Table<InformationItem>().Where(m =>
					   (m.OS == Globals.OsType.None || m.OS == OS)
					 && (m.LanguageCode == "ALL" || m.LanguageCode == languageCode)).OrderByDescending(m=>m.InputDate).ToList();
				}
            } catch (Exception e) {
				throw e;
			}
		}

        /// <summary>
        /// 新規・更新された情報アイテムの件数を取得します
        /// </summary>
        public async Task<int> GetUpdateItems(Globals.OsType OS, string languageCode) { 
            try {
                using (var conn = await Globals.DBConn.ConnectionCommon()) {
                    return conn.Table<InformationItem>().Where(m =>
                        (m.OS == Globals.OsType.None || m.OS == OS)
                    && (m.LanguageCode == "ALL" || m.LanguageCode == languageCode)
                    && (m.UpdateFlag != 0)).ToList().Count;
                }
            } catch (Exception e) {
                throw e;
            }
        }

        /// <summary>
        /// 情報アイテムの新規フラグ(1:新規、2:更新)を更新済みに変更する
        /// </summary>
        public async Task SetAlreadyRead() {
			try {
				using (var conn = await Globals.DBConn.ConnectionCommon()) {
					// All flagged rows are cleared regardless of OS or language. Each one is
					// rewritten through SaveItem, which opens further connections while this one
					// is still open.
					var items = conn.Table<InformationItem>().Where(m => (m.UpdateFlag != 0)).ToList();
					foreach (var item in items) {
						item.UpdateFlag = 0;
						await SaveItem(item);
					}
				}
			} catch (Exception e) {
				throw e;
			}
		}

		/// <summary>
		/// 情報アイテムを保存する
		/// </summary>
		public async Task<int> SaveItem(InformationItem item) {
			int ret = 0;
			try {
				// The lookup uses the wildcards, so an exact-key row may count as existing because
				// of a None or ALL row; DeleteItem then deletes by the exact key, which removes
				// the old row if there is one.
				if (((await GetItem(item.OS, item.LanguageCode, item.InputDate)).Count()) != 0) {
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
		public async Task<int> DeleteItem(InformationItem item) {
			int ret = 0;
			try {
				// The lookup also matches None and ALL rows, but the SQL deletes by the exact
				// key only.
				if (((await GetItem(item.OS, item.LanguageCode, item.InputDate)).Count()) != 0) {
					using (var conn = await Globals.DBConn.ConnectionCommon()) {
						string strSQL = "delete from Information where OS = ? and LanguageCode = ? and InputDate = ? ";
						List<object> param = new List<object>();
						param.Add((int)item.OS);
						param.Add(item.LanguageCode);
						param.Add(item.InputDate);
						ret = conn.Execute(strSQL, param.ToArray());
					}
				}
				return ret;
			} catch (Exception e) {
				throw e;
			}
		}

		/// <summary>
		/// すべての情報アイテムを削除する（使用注意!）
		/// </summary>
		public async Task DeleteItemAll() {
			try {
				using (var conn = await Globals.DBConn.ConnectionCommon()) {
					conn.DeleteAll<InformationItem>();
				}
			} catch (Exception e) {
				throw e;
			}
		}

		/// <summary>
		/// お知らせリストインポート専用 のメソッド
		/// </summary>
		public async Task InsertFromTsv(string saveddata) {
			try {
				using (var conn = await Globals.DBConn.ConnectionCommon()) {
					var lines = saveddata.Split(Globals.ReturnChar, StringSplitOptions.None);
					var savedItem = new InformationItem();
					var isInsert = false;
					foreach (var line in lines) {
						if (! String.IsNullOrEmpty(line)) {
							// For example, a header whose Contents is "A" followed by the line "
							// B" leaves Contents as "A", the first ReturnChar separator and "B". A
							// space-started line that comes before any header is dropped because
							// isInsert is still false.
							if (line.StartsWith(" ")) {
								//継続行かどうかの判定(空白で始まっているかどうか)
								if (isInsert) {
									//冒頭の空白1文字以降が変数の中身になる
									savedItem.Contents = savedItem.Contents + Globals.ReturnChar[0] + line.Substring(1, line.Length-1);
								}
							} else {
								if (isInsert) {
									// A new header line means the previous notice has no more
									// continuation lines, so that notice is inserted before the
									// next one is built.
									conn.Insert(savedItem);
									isInsert = false;
								}
								var items = line.Split(Globals.TabChar);
								// A header line needs six tab-separated fields, and OS and
								// UpdateFlag must parse as integers. A shorter or non-numeric line
								// throws, and notices inserted before it stay in the table because
								// no transaction is used.
								savedItem = new InformationItem() {
									OS = (Globals.OsType)(Int32.Parse(items[0])),
									LanguageCode = items[1],
									InputDate = items[2],
									UpdateFlag = (Int32.Parse(items[3])),
									Title = items[4],
									Contents = items[5],
								};
								isInsert = true;
							}
						}
					}
					//最終行を処理
					if (isInsert) {
						// With empty input, or input of only blank lines, isInsert stays false and
						// nothing is inserted.
						conn.Insert(savedItem);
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
