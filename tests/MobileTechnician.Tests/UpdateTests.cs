using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xamarin.Forms;
using Xunit;
using R = MobileTechnician.Resx.AppResources;

namespace MobileTechnician.Tests
{
    /// <summary>The data update: first download, the Update button, the area change in Settings, usage logs.</summary>
    public class UpdateTests : IDisposable
    {
        /// <summary>
        /// Used as the user ID after registering; the upload test expects it as the log's object
        /// name.
        /// </summary>
        const string User = "ID20240101000000001";

        public void Dispose()
        {
            Globals.Authenticated = false;
            Globals.RegionID = string.Empty;
            Environment.SetEnvironmentVariable("MT_WIFI", null);
        }

        // The app as the start program makes it; the user registers from the licence page. Then what the licence's
        // Done would set, in this test's own code (the licence check keeps Authenticated false); the test closes the
        // licence page and tab 1 appears.
        static string StartAndRegister(string region)
        {
            // StartApp wipes first, so every test registers on a fresh data folder.
            TestApp.StartApp();
            TestApp.Do("tap btnAgree", "tap btnRegister", "type entryName Ken Sato", "type entryMail ken@example.com",
                "type entryMailAgain ken@example.com", "toggle chkMinors", "tap btnRegister", "answer OK");
            Globals.Authenticated = true;
            Globals.RegionID = region;
            Globals.UserID = User;
            return TestApp.CloseLicence();
        }

        static string FirstDownload(string region)
        {
            Assert.Contains(R.Initial_Data_Update_Start_Now, StartAndRegister(region));
            return TestApp.Do("answer OK");
        }

        static string RegionDate(string table) => TestApp.Scalar<string>("iTechRegion.db3", "select UpdateDate from RegionDBCheck where TableName = ?", table);

        static string CommonDate(string table) => TestApp.Scalar<string>("iTech.db3", "select UpdateDate from DBCheck where TableName = ?", table);

        // Puts a content tree (laid out as stubs/Server/content) over the server stand-in.
        static void Load(string tree)
        {
            var server = Path.Combine(TestApp.Repo, "stubs", "Server", "server.py");
            using (var p = Process.Start("python3", new[] { server, new Uri(Globals.S3ServiceUrl).Port.ToString(), "--load", tree }))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }

        [Fact]
        public void FirstDownloadLoadsTheRegionsInitialDataAndTablesThenShowsSettings()
        {
            var screen = FirstDownload("EU");

            // The starred tab 4, Settings, is where the first download must end, and tab 5 shows a
            // count beside Information.
            Assert.Contains("*4 " + R.Setting + "*", screen);
            Assert.Matches("5 " + R.Information + @" \(\d+\)", screen);
            Assert.True(File.Exists(Path.Combine(TestApp.Data, "ModelData", "RACPAC", "EUR01", "EUR01.pdf")));
            Assert.True(File.Exists(Path.Combine(TestApp.Data, "ModelData", "VRF", "EUJ", "EUJ_01.pdf")));
            // Every initial-data zip must be unzipped, and each downloaded table's date must match
            // the server's check file.
            Assert.Equal(0, TestApp.Scalar<int>("iTechRegion.db3", "select count(*) from InitialData where UnzipDate is null"));
            Assert.Equal("V1", TestApp.Scalar<string>("iTechRegion.db3", "select VrfID from VrfOutdoor where OutdoorModelName = 'EUV-112A'"));
            Assert.Contains("AdUrl\t" + RegionDate("AdUrl"), TestApp.Content("EU/v1/RegionDBCheck.tsv"));
            Assert.Contains("Information\t" + CommonDate("Information"), TestApp.Content("Common/v1/DBCheck.tsv"));
            Assert.Equal(false, Application.Current.Properties[Globals.Prop_LatestDataUpdateFailed]);
        }

        [Fact]
        public void TheUpdateButtonAsksOffWiFiThenLoadsOnlyTheNewerTablesAndSendsTheBadge()
        {
            FirstDownload("EU");
            // MT_WIFI set to 0 makes Update ask first. OK then reports the latest state, because
            // the content is unchanged.
            Environment.SetEnvironmentVariable("MT_WIFI", "0");
            var screen = TestApp.Do("tab 1", "tap btnUpdate");
            Assert.Contains(R.WiFi_Network_Is_Off, screen);
            Assert.Contains(R.Latest_State, TestApp.Do("answer OK"));
            TestApp.Do("answer OK");

            Load("content-v2");
            try
            {
                // One second earlier, because the saved date has whole seconds only and could
                // otherwise compare as before this moment.
                var before = DateTime.Now.AddSeconds(-1);
                Assert.Contains(R.New_data_exist_download, TestApp.Do("tap btnUpdate", "answer OK"));
                screen = TestApp.Do("answer OK");

                // The badge must now count two notices. Only tables with a newer server date are
                // fetched: RegionInformation is in the download folder and AdUrl is not.
                Assert.Contains("5 " + R.Information + " (2)", screen);
                Assert.Equal("2025/01/15 10:00:00", CommonDate("Information"));
                Assert.Equal("2025/01/15 10:00:00", RegionDate("RegionInformation"));
                var downloaded = Path.Combine(TestApp.Data, "s3Download");
                Assert.True(File.Exists(Path.Combine(downloaded, "RegionInformation.tsv")));
                Assert.False(File.Exists(Path.Combine(downloaded, "AdUrl.tsv")));
                var saved = DateTime.ParseExact((string)Application.Current.Properties[Globals.Prop_LastUpdateDate], "yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
                Assert.True(saved >= before);
            }
            finally
            {
                Load("content");
            }
        }

        [Fact]
        public void ARegionTableThatFailsToDownloadFailsTheUpdateAndKeepsItsDate()
        {
            FirstDownload("EU");
            Load("content-v2");
            try
            {
                // Deleted after the newer tree is loaded, so the check still lists this table as
                // newer but its download fails, and its local date must stay at the older value.
                Globals.S3Client.DeleteObjectAsync("cdn.mt-content.example", "EU/v1/RegionInformation.tsv").Wait();
                var screen = TestApp.Do("tab 1", "tap btnUpdate", "answer OK");
                Assert.Contains(R.Failed_Download, screen);
                Assert.Contains("update2.png", TestApp.Do("answer OK"));
                Assert.Equal("2024/04/05 09:00:00", RegionDate("RegionInformation"));
                Assert.Equal(true, Application.Current.Properties[Globals.Prop_LatestDataUpdateFailed]);
            }
            finally
            {
                Load("content");
            }
        }

        // A newer model list for the region: its RegionDBCheck names ModelCheck with a 2025 date.
        static void PutModelCheck(string region, string modelCheck)
        {
            // Drops any ModelCheck line and appends one with a newer date, so the next check finds
            // the model list newer and fetches the ModelCheck.tsv put here.
            var check = Regex.Replace(TestApp.Content(region + "/v1/RegionDBCheck.tsv"), "ModelCheck\t.*\r\n", "");
            TestApp.Put(region + "/v1/RegionDBCheck.tsv", System.Text.Encoding.UTF8.GetBytes(check + "ModelCheck\t2025/01/15 10:00:00\r\n"));
            TestApp.Put(region + "/v1/ModelCheck.tsv", System.Text.Encoding.UTF8.GetBytes(modelCheck));
        }

        [Fact]
        public void AModelGroupThatFailsToLoadFailsTheUpdateAndStaysFlagged()
        {
            FirstDownload("EU");
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(archive.CreateEntry("W100_01.pdf").Open()))
                writer.Write("%PDF-1.4");
            try
            {
                // A zip holding one PDF is put where the W100 group lives, with a model list that
                // names WLA-100 with W100.
                TestApp.Put("EU/v1/ModelData/WirelessLan/W100.zip", zip.ToArray());
                PutModelCheck("EU", "2\tWLA-100\t\tW100\t0\t2025/01/15 10:00:00\r\n");
                Assert.Contains(R.Failed_Download, TestApp.Do("tab 1", "tap btnUpdate", "answer OK"));
                TestApp.Do("answer OK");

                // After the failure, the model row stays flagged for update and ModelCheck keeps
                // its older date.
                Assert.Equal(1, TestApp.Scalar<int>("iTechRegion.db3", "select UpdateFlag from ModelCheck where Key1 = 'WLA-100'"));
                Assert.Equal("2024/04/01 09:00:00", RegionDate("ModelCheck"));
            }
            finally
            {
                // Cleared so that this update's flag does not reach later tests.
                Globals.TableDataUpdateModelNecessary = false;
                Load("content");
            }
        }

        [Fact]
        public void RemovingAModelOfATypeNeverDownloadedCompletesTheUpdate()
        {
            FirstDownload("JP");
            try
            {
                // JP's model list gets one ATW pair row. The update must still complete: the date
                // advances and the row's DeleteFlag reads 0.
                PutModelCheck("JP", "3\tWSA100\tWOA100\tA100\t1\t2025/01/15 10:00:00\r\n");
                TestApp.Do("tab 1", "tap btnUpdate", "answer OK", "answer OK");

                Assert.Equal("2025/01/15 10:00:00", RegionDate("ModelCheck"));
                Assert.Equal(0, TestApp.Scalar<int>("iTechRegion.db3", "select DeleteFlag from ModelCheck where Key1 = 'WSA100'"));
            }
            finally
            {
                Globals.TableDataUpdateModelNecessary = false;
                // Deletes the model list this test added to the server, then loads the default
                // tree.
                Globals.S3Client.DeleteObjectAsync("cdn.mt-content.example", "JP/v1/ModelCheck.tsv").Wait();
                Load("content");
            }
        }

        [Fact]
        public void ChangingTheAreaInSettingsReplacesTheRegionData()
        {
            FirstDownload("EU");

            // Picker index 1 is expected to be JP, and the app warns that the current area's data
            // will be deleted.
            var screen = TestApp.Do("tab 4", "pick pickerTsArea 1");
            Assert.Contains(R.The_area_data_currently_used_will_be_deleted, screen);
            screen = TestApp.Do("answer OK");

            Assert.Contains("*4 " + R.Setting + "*", screen);
            Assert.Equal("JP", Globals.RegionID);
            Assert.Equal("JP", Application.Current.Properties[Globals.Prop_RegionID]);
            // EU rows and the RACPAC folder are gone and JP's data is in, so the area change
            // replaces the region data rather than adding to it.
            Assert.Equal(0, TestApp.Scalar<int>("iTechRegion.db3", "select count(*) from VrfOutdoor where OutdoorModelName = 'EUV-112A'"));
            Assert.Equal("V2", TestApp.Scalar<string>("iTechRegion.db3", "select VrfID from VrfOutdoor where OutdoorModelName = 'JPV-280B'"));
            Assert.Contains("AdUrl\t" + RegionDate("AdUrl"), TestApp.Content("JP/v1/RegionDBCheck.tsv"));
            Assert.False(Directory.Exists(Path.Combine(TestApp.Data, "ModelData", "RACPAC")));
            Assert.True(File.Exists(Path.Combine(TestApp.Data, "ModelData", "WirelessLan", "JPW01", "JPW01.pdf")));
        }

        [Fact]
        public void AMenuTapWritesTodaysLogAndTheUpdateUploadsAndDeletesEarlierDays()
        {
            FirstDownload("EU");
            var folder = Path.Combine(TestApp.Data, Globals.UploadFolderName, Globals.LogFunctionFolderName);
            var today = Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd") + ".csv");

            // Opening row 1 of tab 2 counts one use, in the second field of today's file.
            TestApp.Do("tab 2", "tap 1", "back");
            Assert.Equal("0,1,0,0,0,0,0,0", File.ReadAllText(today));

            var day = DateTime.Now.AddDays(-2).ToString("yyyyMMdd");
            // A log from two days ago. Update with unchanged content must still upload and delete
            // it, and leave today's file.
            File.WriteAllText(Path.Combine(folder, day + ".csv"), "0,0,4,0,0,0,0,0");
            Assert.Contains(R.Latest_State, TestApp.Do("tab 1", "tap btnUpdate"));
            TestApp.Do("answer OK");

            Assert.False(File.Exists(Path.Combine(folder, day + ".csv")));
            Assert.True(File.Exists(today));
            using (var response = Globals.S3Client.GetObjectAsync("mtech-upload-log", "Function/" + day + "/" + User + ".csv").Result)
            using (var reader = new StreamReader(response.ResponseStream))
                Assert.Equal("0,0,4,0,0,0,0,0", reader.ReadToEnd());
        }

        [Fact]
        public void AnUnreachableServerFailsTheFirstDownloadWithItsMessageAndFlagUntilTheUpdateButton()
        {
            var url = Globals.ContentBaseUrl;
            // Binding to port 0 gives a free port, and stopping at once leaves nothing listening
            // there when the app connects.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var closed = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Assert.Contains(R.Initial_Data_Update_Start_Now, StartAndRegister("EU"));
            string screen;
            try
            {
                Globals.ContentBaseUrl = "http://127.0.0.1:" + closed + "/";
                screen = TestApp.Do("answer OK");
            }
            finally
            {
                Globals.ContentBaseUrl = url;
            }

            Assert.Contains(R.Failed_Initial_Data_Update, screen);
            // The message carries the error code in brackets, and the failure flag is set both in
            // Globals and in the saved properties.
            Assert.Contains("[AEC0204]", screen);
            Assert.True(Globals.LatestDataUpdateFailed);
            Assert.Equal(true, Application.Current.Properties[Globals.Prop_LatestDataUpdateFailed]);
            Assert.Contains("update2.png", TestApp.Do("answer OK"));

            // Update after a failed first download must run it again, end on Settings and clear
            // the flag.
            screen = TestApp.Do("tap btnUpdate");
            Assert.Contains("*4 " + R.Setting + "*", screen);
            Assert.Equal(false, Application.Current.Properties[Globals.Prop_LatestDataUpdateFailed]);
            Assert.True(File.Exists(Path.Combine(TestApp.Data, "ModelData", "VRF", "EUJ", "EUJ_01.pdf")));
        }

        [Fact]
        public void AnInitialZipWithAParentEntryIsRefusedAndItsDownloadCleared()
        {
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(archive.CreateEntry("../outside.pdf").Open()))
                writer.Write("%PDF-1.4");
            // Replaces the region's VRF initial zip with one whose only entry points above the
            // target folder.
            TestApp.Put("EU/InitialData/EU_VRF.zip", zip.ToArray());
            string screen;
            try
            {
                screen = FirstDownload("EU");
            }
            finally
            {
                Load("content");
            }

            Assert.Contains(R.Failed_Initial_Data_Update, screen);
            Assert.Contains("[AEC0201]", screen);
            TestApp.Do("answer OK");
            Assert.False(File.Exists(Path.Combine(TestApp.Data, "outside.pdf")));
            // The refused zip's DownloadDate must be empty, while the RACPAC zip still has its
            // UnzipDate.
            Assert.Equal("", TestApp.Scalar<string>("iTechRegion.db3", "select DownloadDate from InitialData where DownloadFileName = 'EU_VRF.zip'"));
            Assert.NotNull(TestApp.Scalar<string>("iTechRegion.db3", "select UnzipDate from InitialData where DownloadFileName = 'EU_RACPAC.zip'"));
        }
    }
}
