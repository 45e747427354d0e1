/*
 * Tracks when each master table was last reloaded and drives the reload from downloaded files.
 * CheckLocalDateAsync, or CheckLicenseNecessaryDateAsync for four region and country tables, reads
 * the downloaded DBCheck.tsv and compares each table's server date with the local DBCheck row.
 * Tables whose server date is newer are put into Globals.TableDataUpdateCommonNecessary.
 * TableUpdateAsync must run after one of these checks: it downloads each listed table's file,
 * reloads the table, records the new date and clears the dictionary. These three methods report
 * failure by returning false and filling Globals.AppException instead of throwing.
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
    /// DB更新管理テーブルの更新日データベースのリポジトリ
    /// </summary>
    public class DbCheckRepository
	{
		/// <summary>
		/// Used in the raw delete SQL.
		/// </summary>
		public const string TableName = "DBCheck";
		/// <summary>
		/// The server's list of table dates, read from the download folder by both check methods.
		/// </summary>
		public static readonly string FileName = "DBCheck.tsv";
		/// <summary>
		/// Appended to a table name to find the master file inside an unzipped folder.
		/// </summary>
		public const string Extension = ".tsv";

        /// <summary>
        /// Name of the server row that carries app version codes instead of a date. It is not a key
        /// of DbCheckList, so it is never compared as a table date.
        /// </summary>
        public const string DbCheck_ApplicationUpdateDate = "Application";


        /// <summary>
        /// Maps each table name to the file that reloads it. Its keys are the tables
        /// CheckLocalDateAsync compares and TableUpdateAsync can reload, and every key has a
        /// matching case in TableUpdateAsync's switch. Two repositories with the same TableName
        /// would make this initializer throw.
        /// </summary>
        public static Dictionary<string, string> DbCheckList = new Dictionary<string, string> {
            { AdminAreaDataRepository.TableName,AdminAreaDataRepository.FileName },
            { ErrorCodeTypeRepository.TableName, ErrorCodeTypeRepository.FileName},
            { ErrorNameRepository.TableName, ErrorNameRepository.FileName},
            { ErrorNameOtherRepository.TableName, ErrorNameOtherRepository.FileName},
            { ErrorTypeNameRepository.TableName,ErrorTypeNameRepository.FileName},
            { GlobalUrlRepository.TableName, GlobalUrlRepository.FileName },
            { InformationRepository.TableName, InformationRepository.FileName },
            { ProductMaterialsRepository.TableName, ProductMaterialsRepository.FileName },
            { PtChartRepository.TableName, PtChartRepository.FileName },
            { TroubleshootingRegionRepository.TableName, TroubleshootingRegionRepository.FileName },
            { GDPRCountryRepository.TableName,GDPRCountryRepository.FileName },
            { CCPACountryRepository.TableName,CCPACountryRepository.FileName },
            { VariousMaterialsRepository.TableName,VariousMaterialsRepository.FileName },
            { VrfCategoryRepository.TableName,VrfCategoryRepository.FileName },
            { VrfSeriesRepository.TableName,VrfSeriesRepository.FileName },
        };


        /// <summary>
        /// テーブルから1行取得
        /// </summary>
        /// <returns></returns>
        public async Task<List<DbCheckItem>> GetItem(string tableName)
		{
			try
			{
				using (var conn = await Globals.DBConn.ConnectionCommon())
				{
					// Matches the name exactly, so the list holds at most one row because
					// TableName is the primary key.
					return conn.Table<DbCheckItem>().Where(m => m.TableName == tableName).ToList();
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
		public async Task<List<DbCheckItem>> GetAllItems()
		{
			try
			{
				using (var conn = await Globals.DBConn.ConnectionCommon())
				{
					// Sorted by table name.
					return conn.Table<DbCheckItem>().OrderBy(m => m.TableName).ToList();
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
		public async Task<int> SaveItem(DbCheckItem item)
		{
			int result = 0;
			try
			{
                // An existing row is removed first and then inserted again, so the result replaces
                // it. Each step opens its own connection.
                if ((await GetItem(item.TableName)).Count() != 0)
                {
                    await DeleteItem(item);
                    using (var conn = await Globals.DBConn.ConnectionCommon())
                    {
                        result = conn.Insert(item);
                    }
                }
                else
                {
                    using (var conn = await Globals.DBConn.ConnectionCommon())
                    {
                        result = conn.Insert(item);
                    }
                }
            }
            catch (Exception ex)
			{
				throw ex;
			}

			return result;
		}

		/// <summary>
		/// テーブルからデータを削除
		/// </summary>
		/// <param name="item"></param>
		/// <returns></returns>
		public async Task<int> DeleteItem(DbCheckItem item)
		{
			var result = 0;

			try
			{
				// Deletes only when exactly one row matches, and returns the number of rows
				// removed, or 0.
				if ((await this.GetItem(item.TableName)).Count() == 1)
				{
					using (var conn = await Globals.DBConn.ConnectionCommon())
					{
						string sql = "delete from " + TableName + " where TableName = ? ";
						List<object> param = new List<object>();
						param.Add(item.TableName);
						result = conn.Execute(sql, param.ToArray());
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}

			return result;

		}

        /// <summary>
        /// ダウンロードファイルの日付とローカルDBの日付をチェックし検索対象を絞る
        /// </summary>
        /// <returns></returns>
        public async Task<bool> CheckLocalDateAsync(IFolder downloadRootFolder, double buildVersion)
        {
            try
            {
                // A missing file throws, which is caught below and reported as
                // LocalDb_Read_Failed.
                var saveddata = await (await downloadRootFolder.GetFileAsync(DbCheckRepository.FileName)).ReadAllTextAsync();
                // １行ごとに分割
                var strs = saveddata.Split(Globals.ReturnChar, StringSplitOptions.None);

                var serverCommonUpdateInfo = new List<DbCheckItem>();
                // Each non-empty line is a table name, a tab, then a date. A line without a tab
                // throws, and the whole check fails.
                foreach (var leaf in strs)
                {
                    //空白行は無視
                    if (string.IsNullOrEmpty(leaf))
                    {
                        continue;
                    }

                    //タブ文字で分割
                    var fields = leaf.Split(Globals.TabChar);

                    var saveItem = new DbCheckItem()
                    {
                        TableName = fields[0],
                        UpdateDate = fields[1],
                    };
                    serverCommonUpdateInfo.Add(saveItem);
                }
                // 現行DBの取得
                var dbItems = await this.GetAllItems();

                // Reset first, so a true value from an earlier check does not remain when the
                // server no longer asks for an update.
                Globals.ApplicationUpdateNecessary = false;

                // The Application row's value is "iOS code,Android code". For example, with
                // "125,130" and buildVersion 128, Android sets the flag because 130 > 128, while
                // iOS leaves it false because 125 is not greater than 128.
                var items = serverCommonUpdateInfo.Where(m => m.TableName == DbCheck_ApplicationUpdateDate).ToList();
                if ((items.Count() == 1) && !string.IsNullOrEmpty(items[0].UpdateDate))
                {
                    var dbUpdateData = items[0].UpdateDate.Split(new[] { ',' });
                    // A missing or duplicated Application row, a value without exactly two parts,
                    // or a part that is not an integer leaves the flag false. Platforms other than
                    // iOS and Android are not matched by either case.
                    if (dbUpdateData.Length == 2)
                    {
                        var versionCode = 0;
                        switch (Device.RuntimePlatform)
                        {
                            case Device.iOS:
                                {
                                    if (int.TryParse(dbUpdateData[0], out versionCode) && (versionCode > buildVersion))
                                    {
                                        Globals.ApplicationUpdateNecessary = true;
                                    }
                                }
                                break;
                            case Device.Android:
                                {
                                    if (int.TryParse(dbUpdateData[1], out versionCode) && (versionCode > buildVersion))
                                    {
                                        Globals.ApplicationUpdateNecessary = true;
                                    }
                                }
                                break;
                        }
                    }
                }
                // Recreated on each call, so it lists only this run's results, and
                // TableUpdateAsync walks it in sorted key order.
                Globals.TableDataUpdateCommonNecessary = new System.Collections.Generic.SortedDictionary<string, DateTime>();
                foreach (var leaf in DbCheckRepository.DbCheckList)
                {
                    // A table with no local row gets DateTime.MinValue, so any server date counts
                    // as newer. A table missing from the server file also gets MinValue and is
                    // never listed.
                    var dbUpdateDate = DbCheckRepository.GetUpdateDate(dbItems, leaf.Key, DateTime.MinValue);
                    var serverUpdateDate = DbCheckRepository.GetUpdateDate(serverCommonUpdateInfo, leaf.Key, DateTime.MinValue);
                    if (serverUpdateDate> dbUpdateDate)
                    {
                        Globals.TableDataUpdateCommonNecessary.Add(leaf.Key, serverUpdateDate);
                        // Only set to true here. This method leaves it unchanged when no table is
                        // newer.
                        Globals.TableDataUpdateNecessary = true;
                    }
                }

                // Returns true even when no table needs an update.
                return true;
            }
            catch (Exception ex)
            {
                Globals.AppException.ExCode = Globals.ExceptionCode.LocalDb_Read_Failed;
                Globals.AppException.Ex = ex;
                return false;
            }
        }



        /// <summary>
        /// TableNameがリストに含まれているかどうか
        /// </summary>
        /// <param name="items"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static bool ContainsKey(List<DbCheckItem> items, string key)
        {
            // True only for exactly one match, so duplicate rows give false.
            var keyItems = items.Where(m => m.TableName == key).ToList();
            if (keyItems.Count == 1)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// UpdateDateを取得
        /// </summary>
        /// <param name="items"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static DateTime GetUpdateDate(List<DbCheckItem> items, string key, DateTime  defaultDate)
		{
			// Zero or several matching rows both return defaultDate. Only a single match is parsed
			// with Globals.SQLiteTextToDateTime.
			var keyItems = items.Where(m => m.TableName == key).ToList();
			if (keyItems.Count == 1)
			{
				return Globals.SQLiteTextToDateTime(keyItems[0].UpdateDate);
			}
            return defaultDate;
		}



        /// <summary>
        /// 更新が必要なテーブルのファイルをダウンロードしてDBを更新
        /// </summary>
        /// <param name="awsFolderName"></param>
        /// <param name="appRootFolder"></param>
        /// <returns></returns>
        public async Task<bool> TableUpdateAsync(string awsFolderName, IFolder appRootFolder)
        {
            try
            {
                // All listed files are downloaded into this folder.
                var downloadRootFolder = await AwsUtility.GetS3DownloadFolder(appRootFolder, true);

                // Uses the dictionary filled by the last check call. When it is empty, the method
                // only resets it and returns true.
                foreach (var leaf in Globals.TableDataUpdateCommonNecessary)
                {
                    var tableName = leaf.Key;
                    // The keys come from CheckLocalDateAsync or CheckLicenseNecessaryDateAsync,
                    // and all of them are keys of DbCheckList, so this lookup finds each one.
                    var downloadFileName = DbCheckList[tableName];

                    // AWSからダウンロード
                    if (!await AwsUtility.S3Download(awsFolderName, downloadFileName, downloadRootFolder, string.Empty))
                    {
                        // Returns at the first failed download without clearing the dictionary.
                        // Tables processed earlier keep their new data and dates, but they stay
                        // listed along with the rest.
                        return false;
                    }
                    // ファイルパス取得
                    var file = await downloadRootFolder.GetFileAsync(downloadFileName);
                    // A zip is extracted into a folder named after the table under the app root.
                    // The data is then read from the table name plus ".tsv" inside it; for
                    // example, table T is read from T/T.tsv.
                    if (System.IO.Path.GetExtension(file.Path) == ".zip")
                    {
                        var saveFolder = await appRootFolder.CreateFolderAsync(tableName, CreationCollisionOption.OpenIfExists);
                        // ダウンロードしたzipファイル解凍
                        if (!await AwsUtility.UnzipToLocalfolder(appRootFolder, downloadRootFolder, downloadFileName, saveFolder, true))
                        {
                            return false;
                        }
                        var masterFolder = await appRootFolder.GetFolderAsync(tableName);
                        var masterFile = tableName + Extension;
                        // A zip without that file fails the whole update.
                        if (await masterFolder.CheckExistsAsync(masterFile) == ExistenceCheckResult.NotFound)
                        {
                            return false;
                        }
                        file = await masterFolder.GetFileAsync(masterFile);
                    }
                    //ファイルを開く
                    var saveddata = await file.ReadAllTextAsync();
                    // DB更新
                    // Most tables are emptied and then refilled. ErrorName, ErrorNameOther and
                    // ProductMaterials are not emptied here and go through
                    // InsertFromTsvWithTransaction instead.
                    switch (tableName)
                    {
                        case AdminAreaDataRepository.TableName:
                            {
                                var dbAdminAreaDataRepository = new AdminAreaDataRepository();
                                await dbAdminAreaDataRepository.DeleteItemAll();
                                await dbAdminAreaDataRepository.InsertFromTsv(saveddata);
                            }
                            break;
                        case ErrorCodeTypeRepository.TableName:
                            {
                                var dbErrorCodeTypeRepository = new ErrorCodeTypeRepository();
                                await dbErrorCodeTypeRepository.DeleteItemAll();
                                await dbErrorCodeTypeRepository.InsertFromTsv(saveddata);
                            }
                            break;
                        case ErrorNameRepository.TableName:
                            {
                                var dbErrorNameRepository = new ErrorNameRepository();
                                await dbErrorNameRepository.InsertFromTsvWithTransaction(saveddata);
                            }
                            break;
                        case ErrorNameOtherRepository.TableName:
                            {
                                var dbTempErrorNameOtherRepository = new ErrorNameOtherRepository();
                                await dbTempErrorNameOtherRepository.InsertFromTsvWithTransaction(saveddata);
                            }
                            break;
                        case ErrorTypeNameRepository.TableName:
                            {
                                var dbErrorTypeNameRepository = new ErrorTypeNameRepository();
                                await dbErrorTypeNameRepository.DeleteItemAll();
                                await dbErrorTypeNameRepository.InsertFromTsv(saveddata);
                            }
                            break;
                        case GlobalUrlRepository.TableName:
                            {
                                var dbGlobalUrlRepository = new GlobalUrlRepository();
                                await dbGlobalUrlRepository.DeleteItemAll();
                                await dbGlobalUrlRepository.InsertFromTsv(saveddata);
                            }
                            break;
                        case InformationRepository.TableName:
                            {
                                var dbInformationRepository = new InformationRepository();
                                await dbInformationRepository.DeleteItemAll();
                                await dbInformationRepository.InsertFromTsv(saveddata);
                            }
                            break;
                        case ProductMaterialsRepository.TableName:
                            {
                                var dbProductMaterialsRepository = new ProductMaterialsRepository();
                                await dbProductMaterialsRepository.InsertFromTsvWithTransaction(saveddata);
                            }
                            break;
                        case PtChartRepository.TableName:
                            {
                                var dbPtChartRepository = new PtChartRepository();
                                await dbPtChartRepository.DeleteItemAll();
                                await dbPtChartRepository.InsertFromTsv(saveddata);
                            }
                            break;
                        case TroubleshootingRegionRepository.TableName:
                            {
                                var dbTroubleshootingRegionRepository = new TroubleshootingRegionRepository();
                                await dbTroubleshootingRegionRepository.DeleteItemAll();
                                await dbTroubleshootingRegionRepository.InsertFromTsv(saveddata);
                            }
                            break;
                        case GDPRCountryRepository.TableName:
                            {
                                var dbCountryDataRepository = new GDPRCountryRepository();
                                await dbCountryDataRepository.DeleteItemAll();
                                await dbCountryDataRepository.InsertFromTsv(saveddata);

                            }
                            break;
                        case CCPACountryRepository.TableName:
                            {
                                var dbCcpaCountryDataRepository = new CCPACountryRepository();
                                await dbCcpaCountryDataRepository.DeleteItemAll();
                                await dbCcpaCountryDataRepository.InsertFromTsv(saveddata);
                            }
                            break;
                        case VariousMaterialsRepository.TableName:
                            {
                                var dbVariousMaterialsRepository = new VariousMaterialsRepository();
                                await dbVariousMaterialsRepository.DeleteItemAll();
                                await dbVariousMaterialsRepository.InsertFromTsv(saveddata);
                            }
                            break;
                        case VrfCategoryRepository.TableName:
                            {
                                var dbVrfCategoryRepository = new VrfCategoryRepository();
                                await dbVrfCategoryRepository.DeleteItemAll();
                                await dbVrfCategoryRepository.InsertFromTsv(saveddata);
                            }
                            break;
                        case VrfSeriesRepository.TableName:
                            {
                                var dbVrfSeriesRepository = new VrfSeriesRepository();
                                await dbVrfSeriesRepository.DeleteItemAll();
                                await dbVrfSeriesRepository.InsertFromTsv(saveddata);
                            }
                            break;




                        // Not reached for DbCheckList keys. If it is reached, it returns false
                        // without filling Globals.AppException.
                        default:
                            {
                                return false;
                            }
                    }
                    // Stores the server date found by the check, not the current time, so the next
                    // check finds equal dates and skips this table.
                    var dbCheck = new DbCheckItem()
                    {
                        TableName = tableName,
                        UpdateDate = Globals.DateTimeToSQLiteText(leaf.Value)
                    };
                    // Runs after each table, so a failure on a later table keeps the dates of
                    // tables already reloaded.
                    await this.SaveItem(dbCheck);
                    // Called once per reloaded table, not once at the end.
                    DBUtil.VacuumCommon();
                }
                // Cleared only after every listed table is reloaded.
                Globals.TableDataUpdateCommonNecessary = new System.Collections.Generic.SortedDictionary<string, DateTime>();
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including one from a repository's parsing, ends the loop and is
                // reported as LocalDb_Update_Failed.
                Globals.AppException.ExCode = Globals.ExceptionCode.LocalDb_Update_Failed;
                Globals.AppException.Ex = ex;
                return false;
            }
        }


        /// <summary>
        /// 地域・国関連マスタの更新要否を確認
        /// </summary>
        /// <param name="downloadRootFolder"></param>
        /// <returns></returns>
        public async Task<bool> CheckLicenseNecessaryDateAsync(IFolder downloadRootFolder)
        {
            try
            {
                // Parses the same server file in the same way as CheckLocalDateAsync, but does not
                // look at the Application row or touch ApplicationUpdateNecessary.
                var saveddata = await (await downloadRootFolder.GetFileAsync(DbCheckRepository.FileName)).ReadAllTextAsync();
                // １行ごとに分割
                var strs = saveddata.Split(Globals.ReturnChar, StringSplitOptions.None);

                var serverCommonUpdateInfo = new List<DbCheckItem>();
                foreach (var leaf in strs)
                {
                    //空白行は無視
                    if (string.IsNullOrEmpty(leaf))
                    {
                        continue;
                    }

                    //タブ文字で分割
                    var fields = leaf.Split(Globals.TabChar);

                    var saveItem = new DbCheckItem()
                    {
                        TableName = fields[0],
                        UpdateDate = fields[1],
                    };
                    serverCommonUpdateInfo.Add(saveItem);
                }
                // 現行DBの取得
                var dbItems = await this.GetAllItems();

                // Only these four tables are compared. Their keys are also in DbCheckList, so
                // TableUpdateAsync can download and reload them.
                var tableDataNameDictionary = new Dictionary<string, string> {
                    { AdminAreaDataRepository.TableName,AdminAreaDataRepository.FileName },
                    { TroubleshootingRegionRepository.TableName, TroubleshootingRegionRepository.FileName},
                    { GDPRCountryRepository.TableName,GDPRCountryRepository.FileName },
                    { CCPACountryRepository.TableName,CCPACountryRepository.FileName },
                };

                // Replaces the dictionary, dropping any tables listed by an earlier
                // CheckLocalDateAsync call.
                Globals.TableDataUpdateCommonNecessary = new System.Collections.Generic.SortedDictionary<string, DateTime>();
                foreach (var leaf in tableDataNameDictionary)
                {
                    var dbUpdateDate = DbCheckRepository.GetUpdateDate(dbItems, leaf.Key, DateTime.MinValue);
                    var serverUpdateDate = DbCheckRepository.GetUpdateDate(serverCommonUpdateInfo, leaf.Key, DateTime.MinValue);
                    if (serverUpdateDate > dbUpdateDate)
                    {
                        Globals.TableDataUpdateCommonNecessary.Add(leaf.Key, serverUpdateDate);
                        Globals.TableDataUpdateNecessary = true;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Globals.AppException.ExCode = Globals.ExceptionCode.LocalDb_Read_Failed;
                Globals.AppException.Ex = ex;
                return false;
            }
        }

    }
}
