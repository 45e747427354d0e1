/*
 * Manages two SQLite database files in the app's local storage, the common file "iTech.db3" and
 * the region file "iTechRegion.db3". A connection method resolves its file's path once and caches
 * it in a static field shared by all instances. If the file is missing, it first builds it with
 * the matching Make method, then opens a connection with retries. Make methods delete the old
 * file, copy in a bundled database or move in a prepared one, and record the database version in
 * application properties. Delete and Make methods clear the cached path so the next connection
 * looks up the file again.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using PCLStorage;
using SQLite;
using Xamarin.Forms;


namespace MobileTechnician.DBModels
{
    public class DBUtil
    {
        #region 変数
        #region DB接続情報
        // ワークファイルDB(用途、会社、事業所、ブランド)
        protected static string _commonDbPath;
        protected static string _regionDbPath;
        #endregion
        #endregion

        #region コネクション
        /// <summary>
        /// データベース接続共通
        /// ファイルがなければ作成する、処理完了後の接続を解除しない
        /// </summary>
        public async Task<SQLiteConnection> ConnectionCommon()
        {
            // データベース取得
            try
            {
                // The path is looked up only on the first call or after a Make or Delete call has
                // reset it, so later calls skip the storage checks.
                if (string.IsNullOrEmpty(_commonDbPath))
                {
                    IFolder localStrageFolder = FileSystem.Current.LocalStorage;

                    // A missing file is built on demand; if building fails, null is returned and
                    // the cause is already in Globals.AppException.
                    if (await localStrageFolder.CheckExistsAsync("iTech.db3").ConfigureAwait(false) == ExistenceCheckResult.NotFound)
                    {
                        if (!await MakeDBCommon())
                        {
                            return null;
                        }
                    }

                    // phone（内部ストレージ）データベースファイルパス
                    _commonDbPath = (await localStrageFolder.GetFileAsync("iTech.db3").ConfigureAwait(false)).Path;
                }

                // A null result from this method means failure, so every caller has to check for
                // null before using the connection.
                SQLiteConnection conn = null;
                int loopMax = 50;
                // Runs at most 51 attempts (i = 0 through 50) with 500 ms between them, so about
                // 25 seconds of waiting before giving up.
                for (int i = 0; i <= loopMax; i++)
                {
                    try
                    {
                        conn = new SQLiteConnection(
                          _commonDbPath,
                          true);
                        // Leaves the loop on the first successful open, with conn holding that
                        // connection.
                        break;
                    }
                    catch (SQLiteException sqle)
                    {
                        // Only the final failure is thrown on; the outer catch turns it into a
                        // null return.
                        if (i == loopMax)
                        {
                            throw sqle;
                        }
                        await Task.Delay(500).ConfigureAwait(false);
                    }
                }

                // The connection is returned open, and the caller owns it and must dispose it, as
                // the Vacuum methods do with using.
                return conn;
            }
            catch (Exception)
            {
                // Any failure, whether in path lookup, file creation or opening, ends in null
                // rather than an exception.
                return null;
            }
        }

        /// <summary>
        /// Works like ConnectionCommon, but for the region file and its own cached path; when the
        /// file is missing it is built by MakeDBRegion.
        /// </summary>
        public async Task<SQLiteConnection> ConnectionRegion()
        {
            // データベース取得
            try
            {
                // Reset to null by MakeDBRegion and DeleteDBRegion, which forces a fresh lookup
                // here.
                if (string.IsNullOrEmpty(_regionDbPath))
                {
                    IFolder localStrageFolder = FileSystem.Current.LocalStorage;

                    if (await localStrageFolder.CheckExistsAsync("iTechRegion.db3").ConfigureAwait(false) == ExistenceCheckResult.NotFound)
                    {
                        if (!await MakeDBRegion())
                        {
                            return null;
                        }
                    }

                    // phone（内部ストレージ）データベースファイルパス
                    _regionDbPath = (await localStrageFolder.GetFileAsync("iTechRegion.db3").ConfigureAwait(false)).Path;
                }

                SQLiteConnection conn = null;
                int loopMax = 50;
                // Same retry rule as the common connection: 51 attempts, 500 ms apart.
                for (int i = 0; i <= loopMax; i++)
                {
                    try
                    {
                        conn = new SQLiteConnection(
                            _regionDbPath,
                            true);
                        break;
                    }
                    catch (SQLiteException sqle)
                    {
                        if (i == loopMax)
                        {
                            throw sqle;
                        }
                        await Task.Delay(500).ConfigureAwait(false);
                    }
                }

                // Returned open; the caller must dispose it.
                return conn;
            }
            catch (Exception)
            {
                return null;
            }
        }
        #endregion

        #region DB操作

        #region 作成
        /// <summary>
        /// 内部ストレージにデータベース作成（Common側のみ）
        /// </summary>
        public static async Task<bool> MakeDBCommon()
        {
            // 既存の場合削除、ファイルがない場合はエラーにならない
            try
            {
                // Deleting first also sets Use_Database_Version to 0, so if the copy later fails,
                // the recorded version stays 0.
                await DeleteDBCommon().ConfigureAwait(false);

                // ReplaceExisting still gives an empty target if the delete step could not remove
                // the old file, because DeleteDBCommon swallows its errors.
                IFile dbNewFile = await FileSystem.Current.LocalStorage.CreateFileAsync("iTech.db3", CreationCollisionOption.ReplaceExisting).ConfigureAwait(false);

                //source Assets内のデータベースをバイトストリーム
                using (Stream inStream = MobileTechnician.Resources.MtDb)
                {
                    // Only IOException is retried, up to 51 times; any other exception goes
                    // straight to the outer catch and the method returns false.
                    int loopMax = 50;
                    // Each retry reopens the output and rewinds the input, so a retry after a
                    // partial copy writes the whole database again.
                    for (int i = 0; i <= loopMax; i++)
                    {
                        try
                        {
                            //データベースの作成
                            using (Stream outStream = await dbNewFile.OpenAsync(PCLStorage.FileAccess.ReadAndWrite).ConfigureAwait(false))
                            {
                                inStream.Position = 0;
                                await inStream.CopyToAsync(outStream).ConfigureAwait(false);
                                // Breaking inside the using block still disposes the output stream
                                // before the loop ends.
                                break;
                            }
                        }
                        catch (IOException ioe)
                        {
                            if (i == loopMax)
                            {
                                // After the last failed attempt, the error reaches the outer
                                // catch, which records it and returns false.
                                throw ioe;
                            }
                            await Task.Delay(500).ConfigureAwait(false);
                        }
                    }
                }

                // The version is recorded only after a full copy, and SavePropertiesAsync then
                // stores it.
                Globals.Use_Database_Version = Globals.Application_Database_Version;
                Application.Current.Properties[Globals.Prop_DatabaseVersion] = Globals.Use_Database_Version;
                await Application.Current.SavePropertiesAsync();

                return true;
            }
            catch (Exception ue)
            {
                // Failure is reported through Globals.AppException; callers only receive false.
                Globals.AppException.ExCode = Globals.ExceptionCode.LocalDb_Make_Failed;
                Globals.AppException.Ex = ue;
                return false;
            }
            finally
            {
                // Runs on success and on failure, so the next ConnectionCommon call looks up the
                // path again.
                _commonDbPath = null;
            }
        }

        /// <summary>
        /// 内部ストレージにデータベース作成（Office側のみ）
        /// </summary>
        public static async Task<bool> MakeDBRegion()
        {
            // 既存の場合削除、ファイルがない場合はエラーにならない
            try
            {
                // Also sets Use_Database_Version_Region to 0 before the new file exists.
                await DeleteDBRegion().ConfigureAwait(false);

                IFolder localStrageFolder = FileSystem.Current.LocalStorage;
                IFile dbNewFile = await localStrageFolder.CreateFileAsync("iTechRegion.db3", CreationCollisionOption.ReplaceExisting).ConfigureAwait(false);

                // A prepared file in the InitialDB folder is preferred over the bundled database;
                // the copy below is used only when that file is absent.
                if (await localStrageFolder.CheckExistsAsync("InitialDB").ConfigureAwait(false) == ExistenceCheckResult.FolderExists)
                {
                    IFolder dbFolder = await localStrageFolder.GetFolderAsync("InitialDB").ConfigureAwait(false);
                    if (await dbFolder.CheckExistsAsync("iTechRegion.db3").ConfigureAwait(false) == ExistenceCheckResult.FileExists)
                    {
                        IFile sourceFile = await dbFolder.GetFileAsync("iTechRegion.db3").ConfigureAwait(false);
                        // Moving replaces the newly created empty file and removes the prepared
                        // one from InitialDB, so the next rebuild falls back to the bundled
                        // stream.
                        await sourceFile.MoveAsync(dbNewFile.Path, NameCollisionOption.ReplaceExisting);
                        // Adds the extra table and records the region version, just as the copy
                        // path does at its end.
                        await CheckRegionDbVersionAsync();
                        return true;
                    }
                }

                //source Assets内のデータベースをバイトストリーム
                using (Stream inStream = MobileTechnician.Resources.MtDbRegion)
                {
                    int loopMax = 50;
                    // Same rule as the common copy: rewind, copy, and retry only IOException, up
                    // to 51 attempts 500 ms apart.
                    for (int i = 0; i <= loopMax; i++)
                    {
                        try
                        {
                            //データベースの作成
                            using (Stream outStream = await dbNewFile.OpenAsync(PCLStorage.FileAccess.ReadAndWrite).ConfigureAwait(false))
                            {
                                inStream.Position = 0;
                                await inStream.CopyToAsync(outStream).ConfigureAwait(false);
                                break;
                            }
                        }
                        catch (IOException ioe)
                        {
                            if (i == loopMax)
                            {
                                throw ioe;
                            }
                            await Task.Delay(500).ConfigureAwait(false);
                        }
                    }
                }

                // Runs only after a full copy; its own errors are swallowed, so true is returned
                // even if the table step failed.
                await CheckRegionDbVersionAsync();
                return true;
            }
            catch (Exception ue)
            {
                Globals.AppException.ExCode = Globals.ExceptionCode.LocalDb_Make_Failed;
                Globals.AppException.Ex = ue;
                return false;
            }
            finally
            {
                // Clears the cached region path on every exit, including the early return after a
                // move.
                _regionDbPath = null;
            }
        }
        #endregion

        #region 更新
        /// <summary>
        /// DBVerによるIEC238のデータ追加
        /// </summary>
        public static async Task CheckRegionDbVersionAsync()
        {
            // The region version is updated only if MakeTable succeeds; any exception leaves the
            // old version and is not reported to the caller.
            try
            {
                IEC60335_2_40_Repository outdoorRepository = new IEC60335_2_40_Repository();
                await outdoorRepository.MakeTable().ConfigureAwait(false);

                Globals.Use_Database_Version_Region = Globals.Region_Database_Version;
                // This only updates the in-memory Properties dictionary; unlike MakeDBCommon,
                // there is no SavePropertiesAsync call here.
                Application.Current.Properties[Globals.Prop_DatabaseVersionRegion] = Globals.Use_Database_Version_Region;

                return;
            }
            catch (Exception)
            {
                return;
            }

        }

        /// <summary>
        /// DBVerによるVRFModelテーブルの更新
        /// </summary>
        public static async Task UpdateVrfModelDbAsync()
        {
            // Same pattern as CheckRegionDbVersionAsync, but it updates the VRF model table;
            // failures are silent and leave the region version unchanged.
            try
            {
                ModelVrfRepository vrfModelRepository = new ModelVrfRepository();
                await vrfModelRepository.UpdateTable().ConfigureAwait(false);

                Globals.Use_Database_Version_Region = Globals.Region_Database_Version;
                Application.Current.Properties[Globals.Prop_DatabaseVersionRegion] = Globals.Use_Database_Version_Region;

                return;
            }
            catch (Exception)
            {
                return;
            }

        }
        #endregion

        #region 削除
        /// <summary>
        /// 内部ストレージにデータベースが存在すれば削除Common
        /// </summary>
        public static async Task DeleteDBCommon()
        {
            // Reset before the try block, so the version reads 0 even when the deletion itself
            // fails.
            Globals.Use_Database_Version = 0;
            try
            {
                IFolder rootFolder = FileSystem.Current.LocalStorage;

                //データベースファイルチェック
                if (await rootFolder.CheckExistsAsync("iTech.db3").ConfigureAwait(false) == ExistenceCheckResult.FileExists)
                {
                    //データベースの削除
                    await(await rootFolder.GetFileAsync("iTech.db3").ConfigureAwait(false)).DeleteAsync().ConfigureAwait(false);
                }
                // A missing file is not an error; the method simply returns.
                return;
            }
            catch (Exception)
            {
                // 削除できないことは存在することなので握りつぶす
                return;
            }
            finally
            {
                // Forces ConnectionCommon to look up the path again, which also makes it rebuild
                // the file when none exists.
                _commonDbPath = null;
            }
        }

        /// <summary>
        /// 内部ストレージにデータベースが存在すれば削除Office
        /// </summary>
        public static async Task DeleteDBRegion()
        {
            // Reset before the try block, so the region version reads 0 even if deletion fails.
            Globals.Use_Database_Version_Region = 0;
            try
            {
                IFolder rootFolder = FileSystem.Current.LocalStorage;

                //データベースファイルチェック
                if (await rootFolder.CheckExistsAsync("iTechRegion.db3").ConfigureAwait(false) == ExistenceCheckResult.FileExists)
                {
                    //データベースの削除
                    await (await rootFolder.GetFileAsync("iTechRegion.db3").ConfigureAwait(false)).DeleteAsync().ConfigureAwait(false);
                }
                return;
            }
            catch (Exception)
            {
                // 削除できないことは存在することなので握りつぶす
                return;
            }
            finally
            {
                // Forces ConnectionRegion to look up the path again.
                _regionDbPath = null;
            }
        }
        #endregion
        #endregion

        #region 最適化
        /// <summary>
        /// Being async void, this cannot be awaited, and every error is swallowed; a null
        /// connection makes Execute throw, and that catch absorbs it as well.
        /// </summary>
        public static async void VacuumCommon()
        {
            try
            {
                using (SQLiteConnection connIndex = await Globals.DBConn.ConnectionCommon())
                {
                    connIndex.Execute("vacuum", "");
                }
            }
            catch (Exception)
            {; }
        }
        /// <summary>
        /// Same as VacuumCommon but for the region file; callers get no signal of success or
        /// failure.
        /// </summary>
        public static async void VacuumRegion()
        {
            try
            {
                using (SQLiteConnection connIndex = await Globals.DBConn.ConnectionRegion())
                {
                    connIndex.Execute("vacuum", "");
                }
            }
            catch (Exception)
            {; }
        }
        #endregion
    }
}
