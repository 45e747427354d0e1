/*
 * Moves content files between the device and remote storage. It resolves the local root folder and
 * prepares a download folder. It reads a pointer file to choose which remote folder to use,
 * downloads files over HTTP into local folders, unzips archives into nested folders and uploads
 * files through the S3 client. GetS3DownloadFolder yields an IFolder that S3Download and
 * GetS3FolderName can write into, and a downloaded archive can then be expanded by
 * UnzipToLocalfolder. Most methods report failure by returning false or an empty string after
 * recording a code, and usually the exception, in the shared Globals.AppException, so callers must
 * check the result and read that object for the cause.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Amazon;
using Amazon.S3.Model;
using PCLStorage;
using Xamarin.Forms;
using System.IO.Compression;

namespace MobileTechnician
{
    /// <summary>
    /// Static helpers with no fields of their own; the flags, the error record, the S3 client and
    /// the content base URL they rely on all live in Globals.
    /// </summary>
    public class AwsUtility
    {
        /// <summary>
        /// ローカルファイルルートフォルダ取得
        /// </summary>
        public static string GetLocalRootFolder()
        {
            // Any failure from the dependency service or the storage provider becomes an empty
            // string with Folder_Not_Found recorded, so callers must treat an empty result as no
            // root folder rather than as a path.
            try
            {
                // The flag picks the platform folder from the IExternalStorage service; otherwise
                // the PCLStorage app-local storage path is returned.
                if (Globals.UseExternalStorage)
                {
                    return DependencyService.Get<IExternalStorage>().GetExternalStrageFolderName();
                }
                else
                {
                    return FileSystem.Current.LocalStorage.Path;
                }
            }
            catch (Exception ex)
            {
                Globals.AppException.ExCode = Globals.ExceptionCode.Folder_Not_Found;
                Globals.AppException.Ex = ex;
                return string.Empty;
            }
        }

        /// <summary>
        /// S3ダウンロードフォルダ
        /// ローカル/s3Download
        /// </summary>
        /// <param name="delete">S3ダウンロードフォルダぼ存在する場合、配下のファイル削除はする/しない指定</param>
        public static async Task<IFolder> GetS3DownloadFolder(IFolder appRootFolder, bool delete)
        {
            //s3Downloadフォルダがすでにある場合、削除する
            if (await appRootFolder.CheckExistsAsync("s3Download") == ExistenceCheckResult.FolderExists)
            {
                // With delete set, the whole s3Download folder is removed together with its
                // contents, so the next line recreates it empty; without it, existing contents are
                // kept.
                if (delete)
                {
                    var folder = await appRootFolder.GetFolderAsync("s3Download");
                    await folder.DeleteAsync();
                }
            }

            // OpenIfExists both creates a missing folder and reopens a kept one, so the returned
            // folder exists on every path through this method.
            return await appRootFolder.CreateFolderAsync("s3Download", CreationCollisionOption.OpenIfExists);
        }

        /// <summary>
        /// S3Bucket上の新規/更新フォルダ名を取得します
        /// </summary>
        /// <param name="downloadRootFolder">ダウンロード先ルートフォルダ</param>
        /// <param name="regionFolderName">リージョンフォルダ名</param>
        /// <returns>s3DownloadFolderPath</returns>
        public static async Task<string> GetS3FolderName(
            IFolder downloadRootFolder,
            string regionFolderName)
        {
            // Fetches FolderName.tsv from the remote folder named by regionFolderName into the
            // root of downloadRootFolder, replacing any earlier copy; a failed download yields an
            // empty string, with the cause left in Globals.AppException by S3Download.
            var retVal = await S3Download(regionFolderName, "FolderName.tsv", downloadRootFolder, string.Empty);
            if (!retVal) return string.Empty;


            IFile file = await downloadRootFolder.GetFileAsync("FolderName.tsv");
            // Only the first line is used, split on tab into an official and a test folder name; a
            // line without a tab makes names[1] throw IndexOutOfRangeException, which this method
            // does not catch.
            var folderNamePair = (await file.ReadAllTextAsync()).Split(Globals.ReturnChar, StringSplitOptions.None)[0];
            var names = folderNamePair.Split(Globals.TabChar);
            var officialFolderName = names[0];
            var testFolderName = names[1];

            // Common and every other region have separate test switches. Example: first line
            // "v2\tv2test", region "Common" and UseTestCommonFolder false return "v2"; the same
            // file for region "East" with UseTestRegionFolder true returns "v2test".
            if (regionFolderName == "Common")
            {
                if (Globals.UseTestCommonFolder)
                {
                    return testFolderName;
                }
                else
                {
                    return officialFolderName;
                }
            }
            else
            {
                if (Globals.UseTestRegionFolder)
                {
                    return testFolderName;
                }
                else
                {
                    return officialFolderName;
                }
            }
        }

        /// <summary>
        /// Amazon S3ダウンロード
        /// </summary>
        /// <param name="s3DownloadFolderPath">ダウンロード元目的フォルダ</param>
        /// <param name="downloadFileName">ダウンロードファイル名</param>
        /// <param name="downloadRootFolder">ダウンロード先ルートフォルダ指定</param>
        /// <param name="localFolderPath">ダウンロード先サブフォルダ指定（ローカルフォルダ）</param>
        /// <returns>成功：True / 失敗：False</returns>
        public static async Task<bool> S3Download(
            string s3DownloadFolderPath,
            string downloadFileName,
            IFolder downloadRootFolder,
            string localFolderPath)
        {
            try
            {
                // The bucket name becomes the first path segment appended to
                // Globals.ContentBaseUrl, not a host name; UseTestServer swaps in the test bucket.
                var bucketName = "cdn.mt-content.example";
                if (Globals.UseTestServer)
                {
                    bucketName = "test.mt-content.example";
                }

                string resourceName;

                // Joins bucket, folder and file with one slash between each. Example: bucket b,
                // folder "Region" or "Region/", file "a.zip" both give "b/Region/a.zip"; a null or
                // empty folder gives "b/a.zip".
                if (string.IsNullOrEmpty(s3DownloadFolderPath))
                {
                    resourceName = bucketName + "/" + downloadFileName;
                }
                else if (s3DownloadFolderPath.EndsWith("/"))
                {
                    resourceName = bucketName + "/" + s3DownloadFolderPath + downloadFileName;
                }
                else
                {
                    resourceName = bucketName + "/" + s3DownloadFolderPath + "/" + downloadFileName;
                }

                using WebResponse webRes = await ((HttpWebRequest)HttpWebRequest.Create(Globals.ContentBaseUrl + resourceName)).GetResponseAsync().Timeout(TimeSpan.FromSeconds(5));

                // The response is awaited before any local folder or file is touched, so a failed
                // request, an error status (which HttpWebRequest raises as WebException) or the
                // 5-second timeout leaves an existing local copy unchanged. The timeout bounds
                // only the wait for the response, not the body copy below.
                IFolder localfolder = downloadRootFolder;
                // A non-empty localFolderPath names a subfolder of downloadRootFolder, created if
                // missing.
                if (!string.IsNullOrEmpty(localFolderPath))
                {
                    localfolder = await downloadRootFolder.CreateFolderAsync(localFolderPath, CreationCollisionOption.OpenIfExists);
                }

                // ReplaceExisting discards any earlier copy at this point, so an error during the
                // copy below leaves a partial file under this name while the method returns false.
                var targetFile = await localfolder.CreateFileAsync(downloadFileName, CreationCollisionOption.ReplaceExisting);

                using (var inStream = webRes.GetResponseStream())
                using (var outStream = await targetFile.OpenAsync(FileAccess.ReadAndWrite))
                {
                    await inStream.CopyToAsync(outStream);
                }

            }
            catch (Exception ex)
            {
                // Network, timeout and file errors all share the File_Make_Failed code; only the
                // stored exception tells them apart.
                Globals.AppException.ExCode = Globals.ExceptionCode.File_Make_Failed;
                Globals.AppException.Ex = ex;
                return false;
            }
            return true;
        }

        /// <summary>
        /// 解凍指定フォルダ配下にzipファイルをサブフォルダを含んで解凍します
        /// </summary>
        /// <param name="appRootFolder">アプリケーションルートフォルダ</param>
        /// <param name="zipFolder">解凍対象ZipファイルがあるIFolder</param>
        /// <param name="zipFileName">解凍対象zipファイル名</param>
        /// <param name="unzipRootFolder">解凍ルートフォルダ</param>
        /// <param name="zipDelete">解凍後にzipファイルを削除する/しない指定</param>
        public static async Task<bool> UnzipToLocalfolder(IFolder appRootFolder, IFolder zipFolder, string zipFileName, IFolder unzipRootFolder, bool zipDelete)
        {
            try
            {
                // A missing archive sets File_Not_Found and returns false before anything is
                // opened; only the code is set, so Globals.AppException.Ex keeps whatever it held.
                if (await zipFolder.CheckExistsAsync(zipFileName) == ExistenceCheckResult.NotFound)
                {
                    Globals.AppException.ExCode = Globals.ExceptionCode.File_Not_Found;
                    return false;
                }
                var zipFile = await zipFolder.GetFileAsync(zipFileName);

                // Errors while opening or extracting the archive land in the inner catch, which
                // deletes the archive; errors from the existence check or GetFileAsync land in the
                // outer catch and leave it in place.
                try
                {
                    using (var zipStream = await zipFile.OpenAsync(FileAccess.Read))
                    using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Read))
                    {
                        foreach (var entry in archive.Entries)
                        {
                            // Entries with zero compressed length are skipped, which covers folder
                            // entries such as "a/b/"; folders are therefore created only as
                            // parents of files.
                            if (entry.CompressedLength == 0)
                                continue;

                            //sliptのデリメータを"/"固定しています
                            var fullName = entry.FullName.Split(new char[] { '/' });
                            if (fullName.Length == 0)
                                break;

                            //解凍ルートフォルダの外を指すエントリは解凍しません
                            foreach (var segment in fullName)
                            {
                                // Every segment, and the entry name the file is created with, must
                                // pass IsRelativeSegment; one bad entry throws, which the inner
                                // catch turns into a failed unzip with the archive deleted, while
                                // files from earlier entries stay on disk.
                                if (!IsRelativeSegment(segment))
                                    throw new InvalidOperationException("Invalid zip entry path: " + entry.FullName);
                            }
                            if (!IsRelativeSegment(entry.Name))
                                throw new InvalidOperationException("Invalid zip entry path: " + entry.FullName);

                            //フォルダ名が分かれている場合は、階層ごとにサブフォルダを作成します
                            var entryFolder = unzipRootFolder;
                            // Every segment except the last is a folder, created or opened in
                            // turn. Example: "a/b/c.txt" splits into ["a","b","c.txt"]; the loop
                            // runs for i = 0 and 1, making a and then a/b, and c.txt is written
                            // into a/b. A single-segment name goes straight into unzipRootFolder.
                            if (fullName.Length != 1)
                            {
                                var createFolder = unzipRootFolder;
                                for (var i = 0; i <= fullName.Length - 2; i++)
                                {
                                    entryFolder = await createFolder.CreateFolderAsync(fullName[i], CreationCollisionOption.OpenIfExists);
                                    createFolder = entryFolder;
                                }
                            }

                            //エントリのファイルを作成先フォルダに書き出します
                            using (var entryStream = entry.Open())
                            using (var unzipFileStream = await (await entryFolder.CreateFileAsync(entry.Name, CreationCollisionOption.ReplaceExisting)).OpenAsync(FileAccess.ReadAndWrite))
                            {
                                // Because the file was created with ReplaceExisting, an entry
                                // overwrites any same-named file left by an earlier run or an
                                // earlier entry.
                                entryStream.CopyTo(unzipFileStream);
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    //解凍に失敗した場合はzipファイルを削除します
                    await zipFile.DeleteAsync();

                    Globals.AppException.ExCode = Globals.ExceptionCode.File_Unzip_Failed;
                    Globals.AppException.Ex = ex;
                    return false;
                }

                // On success the archive is deleted only when zipDelete is set; after an
                // extraction failure it was already deleted above, whatever zipDelete says.
                if (zipDelete)
                {
                    await zipFile.DeleteAsync();
                }
            }
            catch (Exception ex)
            {
                Globals.AppException.ExCode = Globals.ExceptionCode.File_Unzip_Failed;
                Globals.AppException.Ex = ex;
                return false;
            }
            return true;
        }

        /// <summary>
        /// zipエントリのパス要素が親フォルダや絶対パスを指していないか判定します
        /// </summary>
        private static bool IsRelativeSegment(string segment)
        {
            // Examples: ".." and "a\\b" fail; "a", "." and an empty segment pass. What counts as
            // rooted follows System.IO.Path on the running platform.
            return segment != ".." && segment.IndexOf('\\') < 0 && !System.IO.Path.IsPathRooted(segment);
        }

        /// <summary>
        /// Amazon S3アップロード
        /// </summary>
        /// <param name="s3UploadFilePath">S3反映先ファイルパス</param>
        /// <param name="uploadFilePath">アップロードファイルパス</param>
        /// <returns>成功：True / 失敗：False</returns>
        public static async Task<bool> S3UploadAsync(
            string s3UploadFilePath,
            string uploadFilePath)
        {
            try
            {
                // Uploads go to a separate log bucket, swapped for its test bucket when
                // UseTestServer is set.
                string bucketName = "mtech-upload-log";
                if (Globals.UseTestServer)
                {
                    bucketName = "mt-upload-log-test";
                }

                // FilePath makes the S3 SDK read the body from the local file itself, so
                // uploadFilePath must be a readable local path; Key is the object path in the
                // bucket, and S3 overwrites any object already at that key.
                PutObjectRequest putObjectRequest = new PutObjectRequest
                {
                    BucketName = bucketName,
                    Key = s3UploadFilePath,
                    FilePath = uploadFilePath
                };

                var putObjectResponse = await Globals.S3Client.PutObjectAsync(putObjectRequest);

                // A null response counts as failure, and Ex is set to null so that no exception
                // from an earlier call is reported with it.
                if (putObjectResponse == null)
                {
                    Globals.AppException.ExCode = Globals.ExceptionCode.File_Upload_Failed;
                    Globals.AppException.Ex = null;
                    return false;
                }
            }
            catch (Exception ex)
            {
                Globals.AppException.ExCode = Globals.ExceptionCode.File_Upload_Failed;
                Globals.AppException.Ex = ex;
                return false;
            }

            return true;
        }

        /// <summary>
        /// HTTP経由の指定URLからダウンロードを行います
        /// </summary>
        /// <param name="url">ベースURL</param>
        /// <param name="downloadFileName">ダウンロードファイル名</param>
        /// <param name="downloadRootFolder">ダウンロード先ルートフォルダ指定</param>
        /// <param name="localFolderPath">ダウンロード先サブフォルダ指定（ローカルフォルダ）</param>
        /// <returns>成功：True / 失敗：False</returns>
        public static async Task<bool> WebDownload(
            string url,
            string downloadFileName,
            IFolder downloadRootFolder,
            string localFolderPath)
        {
            try
            {
                using WebResponse webRes = await ((HttpWebRequest)HttpWebRequest.Create(url + downloadFileName)).GetResponseAsync().Timeout(TimeSpan.FromSeconds(30));

                // Same flow as S3Download, but the URL is url joined directly to downloadFileName,
                // so url must already end with the separator (a base ending in "/files/" plus
                // "a.zip"). The response may take up to 30 seconds.
                IFolder localfolder = downloadRootFolder;
                if (!string.IsNullOrEmpty(localFolderPath))
                {
                    localfolder = await downloadRootFolder.CreateFolderAsync(localFolderPath, CreationCollisionOption.OpenIfExists);
                }

                // As in S3Download, the local file is replaced only after a response arrives, and
                // a copy error leaves it partial.
                var targetFile = await localfolder.CreateFileAsync(downloadFileName, CreationCollisionOption.ReplaceExisting);

                using (var inStream = webRes.GetResponseStream())
                using (var outStream = await targetFile.OpenAsync(FileAccess.ReadAndWrite))
                {
                    await inStream.CopyToAsync(outStream);
                }

            }
            catch (Exception ex)
            {
                Globals.AppException.ExCode = Globals.ExceptionCode.File_Make_Failed;
                Globals.AppException.Ex = ex;
                return false;
            }
            return true;
        }
    }
}
