/*
 * Keeps the RegionDBCheck table, which stores one update date per region table, and uses it to
 * decide which region tables must be downloaded again and to reload them. CheckLocalDateAsync
 * parses the downloaded RegionDBCheck.tsv, compares each date with the stored one, and records the
 * newer ones in Globals.TableDataUpdateRegionNecessary along with the model-data flags.
 * TableUpdateAsync must run afterwards: it walks that dictionary, downloads each file named in
 * DbCheckList from S3, unzips it when needed, replaces the matching local table, and saves the new
 * date through SaveItem. Dates are kept as text and converted with the Globals SQLite date
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using SQLite;
using PCLStorage;			// IFolder
using System.IO;			// Path
using System.Threading;		// CancellationTokenSource
using System.Threading.Tasks;	// IsCompleted
using Amazon.S3;			// AmazonS3Config, AmazonS3Client

namespace MobileTechnician
{
    /// <summary>
    /// Holds one row per tracked table: the key is the table name, and UpdateDate holds the date as
    /// SQLite text.
    /// </summary>
    [Table("RegionDBCheck")]
    public class RegionDbCheckItem
    {
        [Column("TableName"), PrimaryKey]
        public string TableName { get; set; }
        [Column("UpdateDate")]
        public string UpdateDate { get; set; }
    }

    public class RegionDbCheckRepository
    {
        public const string TableName = "RegionDBCheck";
        public static readonly string FileName = "RegionDBCheck.tsv";
        public const string Extension = ".tsv";	// iOSの場合、大文字になることがあるので、すべて小文字になるように（ファイル名設定時にすべて小文字になるようにしているが、iOSの場合はこのように小文字にしておかないと失敗した）

        /// <summary>
        /// Maps each region table key to the file to download for it. Only keys listed here are
        /// compared in CheckLocalDateAsync, and TableUpdateAsync looks up the file name by the same
        /// key. A new table needs an entry here and a matching case in the switch of
        /// TableUpdateAsync.
        /// </summary>
        public static Dictionary<string, string> DbCheckList = new Dictionary<string, string>
        {
            { "AdUrl", AdUrlRepository.FileName },
            { "RegionInformation", RegionInformationRepository.FileName },
            { "RegionProductMaterials", RegionProductMaterialsRepository.FileName },
            { "RegionVariousMaterials", RegionVariousMaterialsRepository.FileName },
            { "VrfOutdoor", VrfOutdoorRepository.FileName },
            { "IEC60335_2_40", IEC60335_2_40_Repository.FileName },
        };

        public async Task<List<RegionDbCheckItem>> GetItem(string tableName)
        {
            try
            {
                using (SQLiteConnection conn = await Globals.DBConn.ConnectionRegion())
                {
                    return conn.Table<RegionDbCheckItem>().Where(m => m.TableName == tableName).ToList();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public async Task<List<RegionDbCheckItem>> GetAllItems()
        {
            try
            {
                using (SQLiteConnection conn = await Globals.DBConn.ConnectionRegion())
                {
                    return conn.Table<RegionDbCheckItem>().ToList();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public async Task<int> SaveItem(RegionDbCheckItem item)
        {
            int result = 0;
            try
            {
                List<RegionDbCheckItem> items = await GetItem(item.TableName);
                // An existing row is removed before the insert so that the new date replaces it.
                // The result counts only the insert.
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

        public async Task<int> DeleteItem(RegionDbCheckItem item)
        {
            int result = 0;
            try
            {
                List<RegionDbCheckItem> items = await GetItem(item.TableName);
                // Deletes only when exactly one row has this table name; otherwise nothing is
                // removed and 0 is returned.
                if (items.Count() == 1)
                {
                    using (SQLiteConnection conn = await Globals.DBConn.ConnectionRegion())
                    {
                        string query = @"delete from RegionDBCheck where TableName = ? ";
                        List<object> parameters = new List<object>();
                        parameters.Add(item.TableName);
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

        public async Task<bool> CheckLocalDateAsync(IFolder downloadRootFolder)
        {
            string[] datas = null;
            try
            {
                IFile file = await downloadRootFolder.GetFileAsync(RegionDbCheckRepository.FileName);
                string saveddata = await file.ReadAllTextAsync();
                // Split drops empty entries, so blank lines are skipped. A missing file or a
                // failed read is recorded in Globals.AppException and reported as false.
                datas = saveddata.Split(Globals.ReturnChar, StringSplitOptions.RemoveEmptyEntries);
            }
            catch (Exception ex)
            {
                Globals.AppException.ExCode = Globals.ExceptionCode.LocalDb_Read_Failed;
                Globals.AppException.Ex = ex;
                return false;
            }
            try
            {
                List<RegionDbCheckItem> serverRegionUpdateInfo = new List<RegionDbCheckItem>();
                // Each line is TableName, a tab, then the date text. A line with no tab makes
                // fields[1] throw, and the catch below turns that into LocalDb_Read_Failed.
                foreach (string info in datas)
                {
                    if (!string.IsNullOrEmpty(info))
                    {
                        string[] fields = info.Split(Globals.TabChar);
                        RegionDbCheckItem item = new RegionDbCheckItem()
                        {
                            TableName = fields[0],
                            UpdateDate = fields[1],
                        };
                        serverRegionUpdateInfo.Add(item);
                    }
                }
                // 前回取得データと比較し更新する必要のあるデータを洗い出す
                List<RegionDbCheckItem> localRegionUpdateInfo = await GetAllItems();
                // The dictionary is rebuilt on every check, so it lists only the tables found
                // newer this time. Its sorted keys set the order in which TableUpdateAsync
                // processes them.
                Globals.TableDataUpdateRegionNecessary = new SortedDictionary<string, DateTime>();
                foreach (KeyValuePair<string, string> kvp in RegionDbCheckRepository.DbCheckList)
                {
                    // A table missing from either list counts as DateTime.MinValue, so one absent
                    // on the server is never listed and one absent locally is listed as soon as
                    // the server gives any later date. Example: local has no AdUrl row and the
                    // server has one, so MinValue is older and AdUrl is added with the server
                    // date.
                    DateTime localUpdateDate = RegionDbCheckRepository.GetUpdateDate(localRegionUpdateInfo, kvp.Key, DateTime.MinValue);
                    DateTime serverUpdateDate = RegionDbCheckRepository.GetUpdateDate(serverRegionUpdateInfo, kvp.Key, DateTime.MinValue);
                    if (serverUpdateDate > localUpdateDate)
                    {
                        // 日付が新しくなっているものをリストアップする。
                        Globals.TableDataUpdateRegionNecessary.Add(kvp.Key, serverUpdateDate);
                        // TableDataUpdateNecessary is only set to true in this method and is never
                        // cleared here.
                        Globals.TableDataUpdateNecessary = true;
                    }
                }
                // モデルデータ
                DateTime localModelUpdateDate = RegionDbCheckRepository.GetUpdateDate(localRegionUpdateInfo, "ModelCheck", DateTime.MinValue);
                DateTime serverModelUpdateDate = RegionDbCheckRepository.GetUpdateDate(serverRegionUpdateInfo, "ModelCheck", DateTime.MinValue);
                if (serverModelUpdateDate > localModelUpdateDate)
                {
                    Globals.TableDataUpdateNecessary = true;	// テーブルデータを更新する必要があるかどうかフラグ
                    Globals.TableDataUpdateModelNecessary = true;	// テーブルデータを更新する必要があるかどうかフラグ
                    Globals.TableDataUpdateModelUpdateDate = serverModelUpdateDate;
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

        /// <summary>
        /// Returns true only when exactly one item has the key; duplicates count as absent.
        /// </summary>
        public static bool ContainsKey(List<RegionDbCheckItem> items, string key)
        {
            List<RegionDbCheckItem> target = items.Where(m => m.TableName == key).ToList();
            if (target.Count == 1)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the same exactly-one rule as ContainsKey. With no match or with duplicates,
        /// defaultDate is returned; otherwise the stored text is parsed by
        /// Globals.SQLiteTextToDateTime.
        /// </summary>
        public static DateTime GetUpdateDate(List<RegionDbCheckItem> items, string key, DateTime defaultDate)
        {
            List<RegionDbCheckItem> target = items.Where(m => m.TableName == key).ToList();
            if (target.Count == 1)
            {
                return Globals.SQLiteTextToDateTime(target[0].UpdateDate);
            }
            else
            {
                return defaultDate;
            }
        }

        public async Task<bool> TableUpdateAsync(string awsFolderName, IFolder appRootFolder)
        {
            try
            {
                IFolder downloadRootFolder = await AwsUtility.GetS3DownloadFolder(appRootFolder, true); // ダウンロード用フォルダへのパスを作成
                foreach (KeyValuePair<string, DateTime> tableName in Globals.TableDataUpdateRegionNecessary)
                {
                    // The key comes from DbCheckList by way of CheckLocalDateAsync. A key missing
                    // from DbCheckList throws here and ends in LocalDb_Update_Failed.
                    string downloadFileName = RegionDbCheckRepository.DbCheckList[tableName.Key];
                    // テーブルデータ取得
                    if (!await AwsUtility.S3Download(awsFolderName, downloadFileName, downloadRootFolder, string.Empty))
                    {
                        // Returning false partway through the loop leaves the tables handled
                        // earlier reloaded and dated. The dictionary still holds all its entries,
                        // including those already done.
                        return false;
                    }
                    IFile downloadedFile = await downloadRootFolder.GetFileAsync(downloadFileName);
                    // Zipped tables are unpacked and the .tsv inside is read instead. Example: for
                    // RegionProductMaterials the download is RegionProductMaterials.zip; it is
                    // unzipped into a RegionProductMaterials folder under appRootFolder, and
                    // RegionProductMaterials.tsv is read from there, because Extension here is
                    // .tsv. The comparison with ".zip" is case-sensitive.
                    if (Path.GetExtension(downloadedFile.Path) == ".zip")
                    {
                        // ファイル名と同名のフォルダを用意し、解凍する
                        IFolder localTableFolder = await appRootFolder.CreateFolderAsync(tableName.Key, CreationCollisionOption.OpenIfExists);
                        if (!await AwsUtility.UnzipToLocalfolder(appRootFolder, downloadRootFolder, downloadFileName, localTableFolder, true))
                        {
                            return false;
                        }
                        // 解凍したフォルダからファイルを探して読み込み
                        IFolder masterFolder = await appRootFolder.GetFolderAsync(tableName.Key);
                        // A zip without a file named after the table key ends the whole update
                        // with false.
                        if (await masterFolder.CheckExistsAsync(tableName.Key + Extension) == ExistenceCheckResult.NotFound)
                        {
                            return false;
                        }
                        downloadedFile = await masterFolder.GetFileAsync(tableName.Key + Extension);
                    }
                    string saveddata = await downloadedFile.ReadAllTextAsync();
                    // ローカルデータベースを更新
                    switch (tableName.Key)
                    {
                        case "AdUrl":
                            AdUrlRepository dbAdUrlRepository = new AdUrlRepository();
                            await dbAdUrlRepository.DeleteItemAll();
                            await dbAdUrlRepository.InsertFromTsv(saveddata);
                            break;
                        case "RegionInformation":
                            RegionInformationRepository dbRegionInformationRepository = new RegionInformationRepository();
                            await dbRegionInformationRepository.DeleteItemAll();
                            await dbRegionInformationRepository.InsertFromTsv(saveddata);
                            break;
                        case "RegionProductMaterials":
                            RegionProductMaterialsRepository dbRegionProductMaterialsRepository = new RegionProductMaterialsRepository();
                            await dbRegionProductMaterialsRepository.InsertFromTsvWithTransaction(saveddata);
                            break;
                        case "RegionVariousMaterials":
                            RegionVariousMaterialsRepository dbRegionVariousMaterialsRepository = new RegionVariousMaterialsRepository();
                            await dbRegionVariousMaterialsRepository.DeleteItemAll();
                            await dbRegionVariousMaterialsRepository.InsertFromTsv(saveddata);
                            break;
                        case "VrfOutdoor":
                            VrfOutdoorRepository dbVrfOutdoorRepository = new VrfOutdoorRepository();
                            await dbVrfOutdoorRepository.InsertFromTsvWithTransaction(saveddata);
                            break;
                        case "IEC60335_2_40":
                            IEC60335_2_40_Repository dbIEC60335_2_40_Repository = new IEC60335_2_40_Repository();
                            await dbIEC60335_2_40_Repository.DeleteItemAll();
                            await dbIEC60335_2_40_Repository.InsertFromTsv(saveddata);
                            break;
                        // A key with no case here returns false before its date is saved.
                        default:
                            return false;
                    }
                    // RegionDBCheckを更新
                    RegionDbCheckItem item = new RegionDbCheckItem()
                    {
                        TableName = tableName.Key,
                        UpdateDate = Globals.DateTimeToSQLiteText(tableName.Value),
                    };
                    // The new date is saved only after the table has been reloaded. A table that
                    // fails keeps its old date and is found newer again on the next check.
                    await SaveItem(item);
                    DBModels.DBUtil.VacuumRegion();
                }
                // 更新完了したので、リストアップされていたテーブルをクリアしておく。
                Globals.TableDataUpdateRegionNecessary = new SortedDictionary<string, DateTime>();
                return true;
            }
            catch (Exception ex)
            {
                Globals.AppException.ExCode = Globals.ExceptionCode.LocalDb_Update_Failed;
                Globals.AppException.Ex = ex;
                return false;
            }
        }
    }
}
