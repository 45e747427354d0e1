/*
 * Keeps a local SQLite table of model-check rows and uses it to drive refreshes of the per-product
 * model tables. Each row is keyed by product type, Key1 and Key2, and carries a TSID, an update
 * date and update/delete flags. ExtractUpdateModelData reads a downloaded tab-separated list and
 * merges it into the table. For each key it keeps the newer date and marks the touched row for
 * either update or deletion. TableUpdateAsync then acts on those marks: update-flagged groups are
 * downloaded and their TS, TsName and product rows reloaded, and delete-flagged models are
 * removed, along with their TSID's data when no live row still uses it. The bool-returning steps
 * report failure by writing a code and the exception into Globals.AppException instead of
 * throwing.
 */
using MobileTechnician.DBModels; 
using Newtonsoft.Json;
using PCLStorage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.DataModel;
using Amazon.DynamoDBv2.DocumentModel;
using System.Linq;


namespace MobileTechnician
{
    /// <summary>
    /// Holds no instance state, so callers can create instances freely; all work goes through
    /// Globals.DBConn and the repositories created inside each method.
    /// </summary>
    internal class ModelCheckRepository
    {
        // ローカルDBのテーブル名
        public const string TableName = "ModelCheck";

        //* ブランチデータ用
        public static readonly string FileName = "ModelCheck.tsv";

        //* ブランチデータ用
        public const string Extension = ".tsv";

        /// <summary>
        /// アイテムにて検索
        /// </summary>
        /// <returns></returns>
        public async Task<List<ModelCheckItem>> GetItem(
                    Globals.ProductType productType,
                    string key1, string key2)
        {
            try
            {
                // The three columns together act as the row key for SaveItem, DeleteItem and
                // ExtractUpdateModelData; ToList builds the result before the using block disposes
                // the connection.
                using (var connection = await Globals.DBConn.ConnectionRegion())
                {
                    return connection.Table<ModelCheckItem>().
                        Where(m => m.ProductType == productType && m.Key1 == key1 && m.Key2 == key2).ToList();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Any row whose DeleteFlag is not 1 counts as alive, so update-flagged and idle rows both
        /// do; TableUpdateAsync treats an empty result as meaning no row still needs the TSID's
        /// shared data.
        /// </summary>
        public async Task<List<ModelCheckItem>> GetAliveTsidItems(string tsid)
        {
            try
            {
                using (var connection = await Globals.DBConn.ConnectionRegion())
                {
                    return connection.Table<ModelCheckItem>().
                        Where(m => m.TSID == tsid && m.DeleteFlag != 1).ToList();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// These are the rows ExtractUpdateModelData queued for reload; TableUpdateAsync groups
        /// them by product type and TSID.
        /// </summary>
        public async Task<List<ModelCheckItem>> GetUpdateItems()
        {
            try
            {
                using (var connection = await Globals.DBConn.ConnectionRegion())
                {
                    return connection.Table<ModelCheckItem>().
                        Where(m => m.UpdateFlag == 1).ToList();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// ExtractUpdateModelData sets this flag and UpdateFlag as an either-or pair, so these rows
        /// are not also in GetUpdateItems' result from that method.
        /// </summary>
        public async Task<List<ModelCheckItem>> GetDeleteItems()
        {
            try
            {
                using (var connection = await Globals.DBConn.ConnectionRegion())
                {
                    return connection.Table<ModelCheckItem>().
                        Where(m => m.DeleteFlag == 1).ToList();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// アイテムの保存
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public async Task<int> SaveItem(ModelCheckItem item)
        {
            int result = 0;
            try
            {
                // Saving is a replace by key: an existing match is removed through DeleteItem and
                // the item inserted anew, so callers can pass a row fetched from GetItem after
                // editing its non-key fields.
                var listData = await GetItem(item.ProductType, item.Key1, item.Key2);
                // DeleteItem removes only when exactly one row matches, so with two or more stored
                // matches nothing is removed and the insert adds one more.
                if (listData.Count() != 0)
                {
                    //delete
                    await DeleteItem(item);

                    using (var connection = await Globals.DBConn.ConnectionRegion())
                    {
                        result = connection.Insert(item);
                    }
                }
                else
                {
                    //insert
                    using (var connection = await Globals.DBConn.ConnectionRegion())
                    {
                        result = connection.Insert(item);
                    }
                }
                // Only the value returned by Insert is reported; the delete's count is not
                // included.
                return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// アイテムの削除
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public async Task<int> DeleteItem(ModelCheckItem item)
        {
            int result = 0;
            try
            {
                var listData = await GetItem(item.ProductType, item.Key1, item.Key2);
                // With no match or with several matches, the method returns 0 without touching the
                // table.
                if (listData.Count() == 1)
                {
                    using (var connection = await Globals.DBConn.ConnectionRegion())
                    {
                        string query = @"delete from ModelCheck where ProductType = ? and Key1 = ? and Key2 = ? ";
                        // ProductType is bound as its int value, the form the column is compared
                        // in by the query.
                        var p = new List<object>() { (int)item.ProductType, item.Key1, item.Key2 };
                        result = connection.Execute(query, p.ToArray());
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
        /// Each non-empty line must hold six tab-separated columns: product type number, Key1,
        /// Key2, TSID, delete mark and update date. A short line or a non-numeric type throws,
        /// which ends the whole run in the catch with false. Rows saved from earlier lines stay
        /// saved.
        /// </summary>
        public async Task<bool> ExtractUpdateModelData(IFolder appRootFolder)
        {
            try
            {
                // update処理
                //アプリフォルダ直下のs3Downloadフォルダにダウンロードしている
                IFolder modelDLFoloder = await appRootFolder.CreateFolderAsync("s3Download", CreationCollisionOption.OpenIfExists);
                // OpenIfExists creates the folder if needed, but the file itself must already be
                // there; if it can't be read, the catch returns false.
                IFile fileModelDLFile = await modelDLFoloder.GetFileAsync(FileName);
                string strS3Text = await fileModelDLFile.ReadAllTextAsync();

                // Splitting with None keeps empty pieces from blank lines or a trailing line
                // break; the check below skips them.
                string[] arrS3 = strS3Text.Split(Globals.ReturnChar, StringSplitOptions.None);
                foreach (string strLine in arrS3)
                {
                    if (!string.IsNullOrEmpty(strLine))
                    {
                        string[] strItems = strLine.Split(Globals.TabChar);
                        Globals.ProductType productType = (Globals.ProductType)int.Parse(strItems[0]);
                        string Key1 = strItems[1];
                        string Key2 = strItems[2];
                        string TSID = strItems[3];
                        bool deleteFlg = false;
                        // Only the exact text "1" marks a deletion; any other value, including "0"
                        // or an empty column, leaves the row live.
                        if (strItems[4] == "1")
                        {
                            deleteFlg = true;
                        }
                        DateTime ServerModelDataUpdateDate = Globals.SQLiteTextToDateTime(strItems[5]);

                        var listData = await GetItem(productType, Key1, Key2);
                        // Example: a line for a key not yet in the table with delete mark 0
                        // becomes a new row with UpdateFlag 1 and DeleteFlag 0, so the next
                        // TableUpdateAsync downloads its TSID group.
                        if (listData.Count == 0)
                        {
                            //新規登録
                            ModelCheckItem item = new ModelCheckItem
                            {
                                ProductType = productType,
                                Key1 = Key1,
                                Key2 = Key2,
                                TSID = TSID,
                                UpdateDate = Globals.DateTimeToSQLiteText(ServerModelDataUpdateDate)
                            };
                            // The two flags form an exclusive pair, so the row is queued for
                            // exactly one of the two phases of TableUpdateAsync.
                            if (deleteFlg == true)
                            {
                                item.DeleteFlag = 1;
                                item.UpdateFlag = 0;
                            }
                            else
                            {
                                item.DeleteFlag = 0;
                                item.UpdateFlag = 1;
                            }
                            await SaveItem(item);
                        }
                        else
                        {
                            //データベースに登録されているModelDataの最終更新日と
                            //サーバから取得したModelDataの最終更新日の新しい方のデータを残す
                            DateTime databaseModelDataUpdateDate = Globals.SQLiteTextToDateTime(listData[0].UpdateDate);
                            // The comparison is strict: a server date equal to or older than the
                            // stored one leaves the row and its flags unchanged, so merging the
                            // same file a second time changes nothing.
                            if (ServerModelDataUpdateDate > databaseModelDataUpdateDate)
                            {
                                // The TSID is overwritten, so a key can move to another TSID
                                // group; this method does not touch the old group's data.
                                listData[0].TSID = TSID;
                                listData[0].UpdateDate = Globals.DateTimeToSQLiteText(ServerModelDataUpdateDate);

                                if (deleteFlg == true)
                                {
                                    listData[0].DeleteFlag = 1;
                                    listData[0].UpdateFlag = 0;
                                }
                                else
                                {
                                    listData[0].DeleteFlag = 0;
                                    listData[0].UpdateFlag = 1;
                                }
                                // listData[0] still carries its key, so SaveItem replaces the
                                // stored row with this edited copy.
                                await SaveItem(listData[0]);

                            }
                        }
                    }
                }
                // The vacuum runs only after every line has merged; an exception skips it.
                DBUtil.VacuumRegion();
                return true;
            }
            catch (Exception ex)
            {
                // Every failure here, including a parse error in the file, is reported with the
                // read-failure code.
                Globals.AppException.ExCode = Globals.ExceptionCode.LocalDb_Read_Failed;
                Globals.AppException.Ex = ex;
                return false;
            }
        }
        /// <summary>
        /// Runs the update phase and then the delete phase, and finally records the model table's
        /// update date in the region check table. It returns false at the first failed download or
        /// reload, leaving the update flags set for the next run. Progress appears in masterPage's
        /// spinner dialog.
        /// </summary>
        public async Task<bool> TableUpdateAsync(IFolder appRootFolder, MainPage masterPage)
        {
            try
            {
                ///////// Updateの処理 /////////

                //更新対象のModelCheckItem取得
                List<ModelCheckItem> allMciList = await GetUpdateItems();

                // S3ダウンロードしたフォルダ
                IFolder s3Folder = await appRootFolder.CreateFolderAsync("ModelData", CreationCollisionOption.OpenIfExists);

                // 更新対象のフォルダリストを作る
                // ProductTypeとTSIDの組み合わせで1回に取ってきたデータでできていることから
                // モデル名で差分更新でなくTSID全体アップデートを行う
                SortedDictionary<string, string> folderList = new SortedDictionary<string, string>();

                foreach (ModelCheckItem mci in allMciList)
                {
                    int productTypeValue = (int)mci.ProductType;
                    // Example: a type numbered 2 with TSID T1 gives the key "2@T1", while the
                    // folder path uses the enum's name, as in ModelData/<name>/T1. Many model rows
                    // in one group yield a single entry.
                    string productTypeAndTsid = productTypeValue.ToString() + "@" + mci.TSID;
                    if (!folderList.ContainsKey(productTypeAndTsid)) //合わせ技でユニークにかける
                    {
                        string productTypeStr = mci.ProductType.ToString();
                        string targetFolder = Path.Combine("ModelData", productTypeStr, mci.TSID);
                        folderList.Add(productTypeAndTsid, targetFolder);
                    }
                }

                //ダウンロするようindex
                double count = folderList.Count;
                // The counter starts at 1, so the percentage shown is for the group about to
                // download: with 4 groups the dialog shows 25, 50, 75 and 100. With no groups the
                // loop never runs and the division is never evaluated.
                double i = 1;

                foreach (KeyValuePair<string, string> kvp in folderList)
                {
                    //(PROGRESSBAR DIALOGでアニメーションを表示)
                    double percent = i / count * 100;
                    masterPage.ShowSpinnerProgressDialog(true, Resx.AppResources.Downloading + Globals.ReturnChar[0] + string.Format("{0}%", (int)percent));

                    // Only the piece after the first '@' is read as the TSID, so this relies on a
                    // TSID containing no '@'.
                    string[] strArr = kvp.Key.Split('@');
                    Globals.ProductType productType = (Globals.ProductType)int.Parse(strArr[0]);
                    string TSID = strArr[1];
                    
                    // モデルデータをダウンロード
                    if (await masterPage.tmPage.DownloadModelData(appRootFolder, productType, TSID) == false)
                    {
                        // A failed download stops before any table has changed, so every update
                        // flag remains and the whole update runs again later.
                        masterPage.ShowSpinnerProgressDialog(false, "");
                        return false;
                    }

                    //内部カウント++
                    i = i + 1;
                }
                //(PROGRESSBAR DIALOGでアニメーションを表示)
                masterPage.ShowSpinnerProgressDialog(true, Resx.AppResources.Now_Updating);

                // Product rows for every flagged model are removed before any group reloads, so
                // the reload inserts without the old versions present; the bool result is not
                // checked here.
                foreach (ModelCheckItem mci in allMciList)
                {
                    await DeleteModelDbData(mci);
                }

                foreach (KeyValuePair<string, string> kvp in folderList)
                {
                    // Each group's shared TS and TsName rows are dropped and then reloaded from
                    // that group's downloaded folder, held in kvp.Value.
                    string[] strArr = kvp.Key.Split('@');
                    Globals.ProductType productType = (Globals.ProductType)int.Parse(strArr[0]);
                    string TSID = strArr[1];

                    // テーブルの更新
                    if (await DeleteTsDbData(TSID) == false)
                        return false;
                    // A group that fails to reload fails the update, so the update flags below
                    // stay set and the group is fetched again on the next run.
                    if (await UpdateDbData(appRootFolder, kvp.Value, productType) == false)
                        return false;
                }

                // Update flags are cleared only after all groups are processed. A failure
                // earlier leaves them set.
                foreach (ModelCheckItem mci in allMciList)
                {
                    // Saving replaces the row through SaveItem, so its key, TSID and date are kept
                    // and only the flag changes.
                    mci.UpdateFlag = 0;
                    mci.UpdateDate = mci.UpdateDate;
                    await SaveItem(mci);
                }

                ///////// Deleteの処理 /////////
                foreach (ModelCheckItem mci in await GetDeleteItems())
                {
                    // A model whose rows can't be deleted keeps DeleteFlag 1 and is tried again on
                    // the next run.
                    if (await DeleteModelDbData(mci) == false)
                        continue;
                    // The current row still has DeleteFlag 1 here, so it isn't counted, while rows
                    // already handled in this loop were reset to 0 and do count. When nothing
                    // alive uses the TSID, its shared data and folder go too.
                    if ((await GetAliveTsidItems(mci.TSID)).Count == 0)
                    {
                        // TSIDのデータをすべて削除する
                        if (await DeleteTsDbData(mci.TSID) == false)
                            continue;

                        // ダウンロードしたフォルダ。TSIDフォルダを削除
                        IFolder productTypeFolder = await s3Folder.CreateFolderAsync(mci.ProductType.ToString(), CreationCollisionOption.OpenIfExists);
                        IFolder TsidFolder = productTypeFolder;

                        // The TSID folder may already be gone or never downloaded, so it is
                        // deleted only if it exists.
                        ExistenceCheckResult existenceCheckResult = await productTypeFolder.CheckExistsAsync(mci.TSID);
                        if (existenceCheckResult == ExistenceCheckResult.FolderExists)
                        {
                            TsidFolder = await productTypeFolder.GetFolderAsync(mci.TSID);
                            await TsidFolder.DeleteAsync();
                        }
                    }

                    // The row stays in the table with both flags 0 rather than being removed.
                    mci.DeleteFlag = 0;
                    mci.UpdateDate = mci.UpdateDate;
                    await SaveItem(mci);
                }
                // Reached only when both phases complete. The date saved is the one held in
                // Globals.TableDataUpdateModelUpdateDate, which is then reset to MinValue along
                // with clearing TableDataUpdateModelNecessary.
                RegionDbCheckItem rdci = new RegionDbCheckItem
                {
                    TableName = ModelCheckRepository.TableName,
                    UpdateDate = Globals.DateTimeToSQLiteText(Globals.TableDataUpdateModelUpdateDate)
                };
                await new RegionDbCheckRepository().SaveItem(rdci);
                Globals.TableDataUpdateModelNecessary = false;
                Globals.TableDataUpdateModelUpdateDate = DateTime.MinValue;
                DBUtil.VacuumRegion();
                return true;
            }
            catch (Exception ex)
            {
                // The delete steps report failure through their bool results, so only other
                // exceptions reach this catch, such as those from SaveItem or the folder calls.
                Globals.AppException.ExCode = Globals.ExceptionCode.LocalDb_Read_Failed;
                Globals.AppException.Ex = ex;
                return false;
            }
        }

        /// <summary>
        /// TSデータのDB削除
        /// </summary>
        /// <param name="TSID"></param>
        /// <returns></returns>
        private async Task<bool> DeleteTsDbData(string TSID)
        {
            try
            {
                /////////////////////
                // ローカルDB削除
                /////////////////////
                //ts
                TsRepository dbTs = new TsRepository();
                // Ts rows are removed before TsName rows; if the first delete throws, the second
                // is not attempted and false is returned with the delete-failure code.
                await dbTs.DeleteItems(TSID);
                //tsName
                TsNameRepository dbTsName = new TsNameRepository();
                await dbTsName.DeleteItems(TSID);

                return true;
            }
            catch (Exception ex)
            {
                Globals.AppException.ExCode = Globals.ExceptionCode.LocalDb_Delete_Failed;
                Globals.AppException.Ex = ex;
                return false;
            }
        }

        /// <summary>
        /// モデルのDB削除
        /// </summary>
        /// <param name="mci"></param>
        /// <returns></returns>
        private async Task<bool> DeleteModelDbData(ModelCheckItem mci)
        {
            try
            {
                /////////////////////
                // ローカルDB削除
                /////////////////////
                switch (mci.ProductType)
                {
                    // Each case builds an item holding only the key fields its repository's
                    // DeleteItem uses; here Key1 and Key2 map to the model and outdoor model
                    // names.
                    case Globals.ProductType.RACPAC:
                        //M_RacPac
                        ModelRacPacRepository dbRacPac = new ModelRacPacRepository();
                        ModelRacPacItem racPacItem = new ModelRacPacItem { ModelName = mci.Key1, OutdoorModelName = mci.Key2 };
                        await dbRacPac.DeleteItem(racPacItem);
                        break;

                    case Globals.ProductType.VRF:
                        //M_ModelVrf
                        ModelVrfRepository  dbVrf = new ModelVrfRepository();
                        // Only Key1 is used, as VrfID; Key2 plays no part for this type.
                        ModelVrfItem  vrfItem = new ModelVrfItem{ VrfID = mci.Key1};
                        await dbVrf.DeleteItem(vrfItem);
                        break;

                    case Globals.ProductType.WirelessLan:
                        //M_ModelOption
                        ModelWirelessLanRepository dbOptionParts = new ModelWirelessLanRepository();
                        // Only Key1 is used, as the model name.
                        ModelWirelessLanItem wirelessItem = new ModelWirelessLanItem { ModelName = mci.Key1 };
                        await dbOptionParts.DeleteItem(wirelessItem);
                        break;

                    case Globals.ProductType.ATW:
                        //ModelAtw
                        ModelAtwRepository dbAtw = new ModelAtwRepository();
                        ModelAtwItem atwItem = new ModelAtwItem { ModelName = mci.Key1, OutdoorModelName = mci.Key2 };
                        await dbAtw.DeleteItem(atwItem);
                        break;
                }

                // A product type without a case passes through the switch with nothing deleted and
                // still returns true.
                return true;
            }
            catch (Exception ex)
            {
                Globals.AppException.ExCode = Globals.ExceptionCode.LocalDb_Delete_Failed;
                Globals.AppException.Ex = ex;
                return false;
            }
        }


        /// <summary>
        /// 取得したデータをSQLiteDBに登録する
        /// </summary>
        /// <param name="appRootFolder"></param>
        /// <param name="modelFolderName"></param>
        /// <param name="productType"></param>
        /// <returns></returns>
        private async Task<bool> UpdateDbData(IFolder appRootFolder, string modelFolderName, Globals.ProductType productType)
        {
            string saveddata;

            // modelFolderName is a path relative to the app root, built by TableUpdateAsync as
            // ModelData, the type name and the TSID; OpenIfExists yields the folder the download
            // filled.
            try
            {
                // ダウンロードしたフォルダ。ファイルを保存
                IFolder modelFolder = await appRootFolder.CreateFolderAsync(modelFolderName, CreationCollisionOption.OpenIfExists);

                ///////////////////////
                // ローカルDBへ登録 
                ///////////////////////
                //_Ts
                TsRepository dbTs = new TsRepository();
                // Every product type needs the Ts and TsName files; if one is missing, the method
                // throws and returns false before the product-specific file is read.
                IFile fileM_TS = await modelFolder.GetFileAsync(TsRepository.FileName);
                saveddata = await fileM_TS.ReadAllTextAsync();
                await dbTs.InsertFromTsv(saveddata);
                // Each file is deleted once its rows are in, so a retry needs a fresh download,
                // which TableUpdateAsync performs before every reload.
                await fileM_TS.DeleteAsync();
                //_TsName
                TsNameRepository dbTsName = new TsNameRepository();
                IFile fileM_TsName = await modelFolder.GetFileAsync(TsNameRepository.FileName);
                saveddata = await fileM_TsName.ReadAllTextAsync();
                await dbTsName.InsertFromTsv(saveddata);
                await fileM_TsName.DeleteAsync();

                // Types without a case load only the Ts and TsName data.
                switch (productType)
                {
                    case Globals.ProductType.RACPAC:
                        //M_RacPac
                        ModelRacPacRepository dbRacPac = new ModelRacPacRepository();
                        IFile fileRacPax = await modelFolder.GetFileAsync(ModelRacPacRepository.FileName);
                        saveddata = await fileRacPax.ReadAllTextAsync();
                        await dbRacPac.InsertFromTsv(saveddata);
                        await fileRacPax.DeleteAsync();
                        break;


                    case Globals.ProductType.VRF:
                        //M_ModelVrf
                        ModelVrfRepository dbVrf = new ModelVrfRepository();
                        IFile fileVrf = await modelFolder.GetFileAsync(ModelVrfRepository.FileName);
                        saveddata = await fileVrf.ReadAllTextAsync();
                        await dbVrf.InsertFromTsv(saveddata);
                        await fileVrf.DeleteAsync();
                        break;

                    case Globals.ProductType.WirelessLan:
                        //M_ModelOption
                        ModelWirelessLanRepository _dbOptionParts = new ModelWirelessLanRepository();
                        IFile fileWirelessLan = await modelFolder.GetFileAsync(ModelWirelessLanRepository.FileName);
                        saveddata = await fileWirelessLan.ReadAllTextAsync();
                        await fileWirelessLan.DeleteAsync();
                        await _dbOptionParts.InsertFromTsv(saveddata);
                        break;

                    case Globals.ProductType.ATW:
                        //ModelAtw
                        ModelAtwRepository dbAtw = new ModelAtwRepository();
                        IFile fileAtw = await modelFolder.GetFileAsync(ModelAtwRepository.FileName);
                        saveddata = await fileAtw.ReadAllTextAsync();
                        await dbAtw.InsertFromTsv(saveddata);
                        await fileAtw.DeleteAsync();
                        break;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure while reading files or inserting rows is reported with the
                // update-failure code, and TableUpdateAsync then stops with its flags still set.
                Globals.AppException.ExCode = Globals.ExceptionCode.LocalDb_Update_Failed;
                Globals.AppException.Ex = ex;
                return false;
            }
        }
    }
}
