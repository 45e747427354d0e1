/*
 * Checks AwsUtility.UnzipToLocalfolder on zips built in a new temp folder for each test. A normal
 * archive must unpack into ModelData with its subfolders, and an entry that climbs out of the
 * target must be refused.
 */
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using PCLStorage;
using Xunit;

namespace MobileTechnician.Tests
{
    public class UnzipTests
    {
        /// <summary>
        /// Each entry's text is "content of " plus its name, so a test can tell which entry landed
        /// where.
        /// </summary>
        static string MakeZip(string folder, params string[] entries)
        {
            var path = Path.Combine(folder, "data.zip");
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (var name in entries)
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                        writer.Write("content of " + name);
                }
            }
            return path;
        }

        static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "mt-unzip-" + Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public async Task UnpacksNestedFoldersAndDeletesTheZip()
        {
            var root = NewFolder();
            MakeZip(root, "Ts.tsv", "A1/B2/A1_01.pdf");
            var folder = new FileSystemFolder(root);
            var target = await folder.CreateFolderAsync("ModelData", CreationCollisionOption.OpenIfExists);

            // With true as the last argument, the zip is expected to be gone afterwards, and the
            // entries keep their folder layout under ModelData.
            Assert.True(await AwsUtility.UnzipToLocalfolder(folder, folder, "data.zip", target, true));

            Assert.Equal("content of A1/B2/A1_01.pdf", File.ReadAllText(Path.Combine(root, "ModelData", "A1", "B2", "A1_01.pdf")));
            Assert.True(File.Exists(Path.Combine(root, "ModelData", "Ts.tsv")));
            Assert.False(File.Exists(Path.Combine(root, "data.zip")));
        }

        [Fact]
        public async Task RefusesAnEntryThatClimbsOutOfTheTarget()
        {
            var root = NewFolder();
            // Under ModelData this entry would resolve to root/evil.txt. The call must fail, set
            // File_Unzip_Failed and leave that file unwritten.
            MakeZip(root, "../evil.txt");
            var folder = new FileSystemFolder(root);
            var target = await folder.CreateFolderAsync("ModelData", CreationCollisionOption.OpenIfExists);

            Assert.False(await AwsUtility.UnzipToLocalfolder(folder, folder, "data.zip", target, false));

            Assert.Equal(Globals.ExceptionCode.File_Unzip_Failed, Globals.AppException.ExCode);
            Assert.False(File.Exists(Path.Combine(root, "evil.txt")));
        }
    }
}
