using System;
using System.IO;
using System.Threading.Tasks;
using Amazon.S3.Model;
using PCLStorage;
using Xamarin.Forms;
using Xunit;

namespace MobileTechnician.Tests
{
    /// <summary>The download and upload paths against the server stand-in, and a TSV import.</summary>
    public class SyncTests
    {
        /// <summary>
        /// Wipe must run before Start, so the host comes up on the emptied data folder and reset
        /// statics rather than on what an earlier test left.
        /// </summary>
        static void StartBlank()
        {
            TestApp.Wipe();
            PhoneHost.Host.Start(() => new ContentPage());
        }

        [Fact]
        public async Task ATsvImportFillsItsTableInTheBundledDatabase()
        {
            StartBlank();
            var repository = new GlobalUrlRepository();

            // Three lines, two with the same UrlName. The asserts expect 2 rows, with the
            // Distributor URL taken from the later line, so a repeated name replaces the earlier
            // row while Other stays a row of its own.
            await repository.InsertFromTsv("Distributor\thttps://a.example/\r\nDistributor\thttps://b.example/\r\nOther\tx\r\n");

            using (var conn = await Globals.DBConn.ConnectionCommon())
            {
                Assert.Equal(2, conn.ExecuteScalar<int>("select count(*) from GlobalUrl"));
                Assert.Equal("https://b.example/", conn.ExecuteScalar<string>("select Url from GlobalUrl where UrlName = ?", "Distributor"));
            }
        }

        [Fact]
        public async Task AnImportWithABadLineKeepsTheTablesOldRows()
        {
            StartBlank();
            // Each entry names the database file and the table to count, the import as a delegate
            // made from the repository's method, and one valid line in that table's column layout.
            var imports = new (string Db, string Table, Func<string, Task> Import, string Line)[]
            {
                ("iTech.db3", "ErrorName", new ErrorNameRepository().InsertFromTsvWithTransaction, "E1\ten\tFan"),
                ("iTech.db3", "ErrorNameOther", new ErrorNameOtherRepository().InsertFromTsvWithTransaction, "1\tE1\ten\tFan"),
                ("iTech.db3", "ProductMaterials", new ProductMaterialsRepository().InsertFromTsvWithTransaction, "0\t0\tA1\ta.pdf\ten\t1\tManual"),
                ("iTechRegion.db3", "RegionProductMaterials", new RegionProductMaterialsRepository().InsertFromTsvWithTransaction, "0\t0\tA1\ta.pdf\ten\t1\tManual"),
                ("iTechRegion.db3", "VrfOutdoor", new VrfOutdoorRepository().InsertFromTsvWithTransaction, "EUV-112A\tV1"),
            };
            foreach (var (db, table, import, line) in imports)
            {
                await import(line + "\r\n");
                // The valid line followed by a short one must throw, and the count must stay at 1:
                // the failing import neither adds the good line again nor clears the row left by
                // the first import.
                await Assert.ThrowsAnyAsync<Exception>(() => import(line + "\r\nshort\r\n"));
                Assert.Equal(1, TestApp.Scalar<int>(db, "select count(*) from " + table));
            }
        }

        [Fact]
        public async Task ImportsTakeRowsThatShareASortNumberANameOrAnEmptyUrl()
        {
            StartBlank();
            // Each pair repeats a sort number or a name and differs in one other field, and the
            // AdUrl lines end in an empty field. Every table must still hold both rows.
            await new TroubleshootingRegionRepository().InsertFromTsv("EU\ten\t1\tEurope\r\nEU\tde\t1\tEuropa\r\n");
            await new VariousMaterialsRepository().InsertFromTsv("VM_A\ten\t1\tF-Gas\r\nVM_A\tde\t1\tF-Gas\r\n");
            await new RegionVariousMaterialsRepository().InsertFromTsv("RVM_A\ten\t1\tF-Gas\r\nRVM_A\tde\t1\tF-Gas\r\n");
            await new AdUrlRepository().InsertFromTsv("BE\tLI\tLimburg\t\r\nNL\tLI\tLimburg\t\r\n");

            Assert.Equal(2, TestApp.Scalar<int>("iTech.db3", "select count(*) from TroubleshootingRegion"));
            Assert.Equal(2, TestApp.Scalar<int>("iTech.db3", "select count(*) from VariousMaterials"));
            Assert.Equal(2, TestApp.Scalar<int>("iTechRegion.db3", "select count(*) from RegionVariousMaterials"));
            Assert.Equal(2, TestApp.Scalar<int>("iTechRegion.db3", "select count(*) from AdUrl"));
        }

        [Fact]
        public async Task DeletingAnAtwPairKeepsThePairsThatShareOneOfItsModels()
        {
            StartBlank();
            var repository = new ModelAtwRepository();
            // Three pairs: two share the indoor model and two share the outdoor model. Deleting
            // WSA100 with WOA100 must report 1 row and leave 2, so the delete matches both names
            // together.
            await repository.InsertFromTsv("WSA100\tWOA100\t0\tA100\r\nWSA100\tWOA160\t0\tA100\r\nWSA160\tWOA100\t0\tA100\r\n");

            Assert.Equal(1, await repository.DeleteItem(new ModelAtwItem { ModelName = "WSA100", OutdoorModelName = "WOA100" }));
            Assert.Equal(2, TestApp.Scalar<int>("iTechRegion.db3", "select count(*) from ModelAtw"));
        }

        [Fact]
        public void TheModelCheckTableMadeFromItsClassIsKeyedOnTheTypeAndBothKeys()
        {
            // A fresh temp-file database, so the table comes only from ModelCheckItem's
            // attributes. The second insert differs only in Key2 and is accepted. The third
            // repeats the type and both keys and must be rejected.
            using (var conn = new SQLite.SQLiteConnection(Path.GetTempFileName()))
            {
                conn.CreateTable<ModelCheckItem>();
                conn.Insert(new ModelCheckItem { ProductType = Globals.ProductType.ATW, Key1 = "WSA100", Key2 = "WOA100" });
                conn.Insert(new ModelCheckItem { ProductType = Globals.ProductType.ATW, Key1 = "WSA100", Key2 = "WOA160" });
                Assert.Throws<SQLite.SQLiteException>(() => conn.Insert(new ModelCheckItem { ProductType = Globals.ProductType.ATW, Key1 = "WSA100", Key2 = "WOA100" }));
            }
        }

        [Fact]
        public async Task NoticesAreMarkedReadBesideAnAllOsNoticeOfTheSameDate()
        {
            StartBlank();
            // Both rows share the date and differ in their first field and text. The same text is
            // imported into both the common table and the region table.
            var notices = "0\ten\t2024/05/01 09:00:00\t1\tFor all\ta\r\n2\ten\t2024/05/01 09:00:00\t1\tFor Android\tb\r\n";
            await new InformationRepository().InsertFromTsv(notices);
            await new RegionInformationRepository().InsertFromTsv(notices);

            await new InformationRepository().SetAlreadyRead();
            await new RegionInformationRepository().SetAlreadyRead();

            Assert.Equal(0, TestApp.Scalar<int>("iTech.db3", "select count(*) from Information where UpdateFlag != 0"));
            Assert.Equal(0, TestApp.Scalar<int>("iTechRegion.db3", "select count(*) from RegionInformation where UpdateFlag != 0"));
        }

        [Fact]
        public async Task DbCheckFindsANewerTableAndTheUpdateLoadsIt()
        {
            StartBlank();
            var root = FileSystem.Current.LocalStorage;
            // The check file must be fetched into the local download folder before
            // CheckLocalDateAsync reads it. The server folder is Common plus the name
            // GetS3FolderName returns.
            var download = await AwsUtility.GetS3DownloadFolder(root, true);
            var folder = "Common/" + await AwsUtility.GetS3FolderName(download, "Common");
            Assert.True(await AwsUtility.S3Download(folder, DbCheckRepository.FileName, download, string.Empty));
            var repository = new DbCheckRepository();

            Assert.True(await repository.CheckLocalDateAsync(download, 1));
            // Read after the check and before TableUpdateAsync. The test later expects the DBCheck
            // row to hold exactly this server date, formatted by DateTimeToSQLiteText.
            var serverDate = Globals.TableDataUpdateCommonNecessary["Information"];
            Assert.True(await repository.TableUpdateAsync(folder, root));

            using (var conn = await Globals.DBConn.ConnectionCommon())
            {
                Assert.True(conn.ExecuteScalar<int>("select count(*) from Information") > 0);
                Assert.Equal(Globals.DateTimeToSQLiteText(serverDate),
                    conn.ExecuteScalar<string>("select UpdateDate from DBCheck where TableName = ?", "Information"));
            }
        }

        [Fact]
        public async Task UploadPutsAnEarlierDaysLogIntoTheBucketAndDeletesIt()
        {
            StartBlank();
            Globals.UserID = "upload-test-user";
            await Globals.UsedLog.MakeUploadFolders();
            // Yesterday's file, because the upload is expected to send and delete days before
            // today. MakeUploadFolders has already run, so the folder exists for the write.
            var day = DateTime.Now.AddDays(-1).ToString("yyyyMMdd");
            var file = Path.Combine(TestApp.Data, Globals.UploadFolderName, Globals.LogFunctionFolderName, day + ".csv");
            File.WriteAllText(file, "3,0,1");

            await Globals.UsedLog.UploadAsync(Globals.LogFunctionFolderName);

            Assert.False(File.Exists(file));
            // The bucket depends on UseTestServer, and the object key is Function/, then the day,
            // then the user ID set above.
            var bucket = Globals.UseTestServer ? "mt-upload-log-test" : "mtech-upload-log";
            using (var response = await Globals.S3Client.GetObjectAsync(bucket, "Function/" + day + "/upload-test-user.csv"))
            using (var reader = new StreamReader(response.ResponseStream))
                Assert.Equal("3,0,1", reader.ReadToEnd());
        }
    }
}
