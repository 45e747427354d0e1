using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using PhoneHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MobileTechnician.Tests
{
    /// <summary>
    /// One phone-platform stand-in per test run, on a data folder of its own. The server stand-in's URLs come from
    /// MT_CONTENT_BASE_URL / MT_S3_SERVICE_URL (set by .ci/run), else port 5000 on this machine.
    /// </summary>
    static class TestApp
    {
        public static readonly string Repo = FindRepo();
        public static readonly string Data = Path.Combine(Path.GetTempPath(), "mt-tests-" + Path.GetRandomFileName());

        static TestApp()
        {
            Environment.SetEnvironmentVariable("MT_CONTENT_BASE_URL", Environment.GetEnvironmentVariable("MT_CONTENT_BASE_URL") ?? "http://127.0.0.1:5000/");
            Environment.SetEnvironmentVariable("MT_S3_SERVICE_URL", Environment.GetEnvironmentVariable("MT_S3_SERVICE_URL") ?? "http://127.0.0.1:5000");
            Platform.Init(Data);
        }

        static string FindRepo()
        {
            var dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "Server")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>Empties the data folder and the settings kept from an earlier start, as on a new phone.</summary>
        public static void Wipe()
        {
            // What a new process would not keep: the last error and the cached database paths.
            Globals.AppException.ExCode = Globals.ExceptionCode.None;
            foreach (var name in new[] { "_commonDbPath", "_regionDbPath" })
                typeof(MobileTechnician.DBModels.DBUtil).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Globals.AppException.Ex = null;
            Globals.InitialDataUpdate = Globals.InitialDataDownloadStatus.Unconfirmed;
            typeof(Globals.UsedLog).GetField("_functionUserLog", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            if (Directory.Exists(Data))
                Directory.Delete(Data, true);
            Platform.Init(Data);
            foreach (var key in new[] { "MT_ONLINE", "MT_WIFI" })
                Environment.SetEnvironmentVariable(key, null);
        }

        /// <summary>A new phone started with the app itself, as the start program does.</summary>
        public static string StartApp()
        {
            Wipe();
            return Host.Start(() => new App());
        }

        /// <summary>One value read from a database file of the data folder.</summary>
        public static T Scalar<T>(string db, string sql, params object[] args)
        {
            using (var conn = new SQLite.SQLiteConnection(Path.Combine(Data, db)))
                return conn.ExecuteScalar<T>(sql, args);
        }

        /// <summary>
        /// A test's own step behind the licence check (the check itself stays in force): the licence page over the
        /// tabs is closed by the test, which sets what the licence's Done would set itself.
        /// </summary>
        public static string CloseLicence()
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() => Xamarin.Forms.Application.Current.MainPage.Navigation.PopModalAsync());
            return Host.Screen();
        }

        public static string Do(params string[] commands)
        {
            string screen = null;
            foreach (var command in commands)
                screen = Host.Execute(command);
            return screen;
        }

        /// <summary>A file of the server stand-in's content tree.</summary>
        public static string Content(string path) =>
            File.ReadAllText(Path.Combine(Repo, "stubs", "Server", "content", "cdn.mt-content.example", path));

        /// <summary>Puts one object over the server stand-in's content (UpdateTests' Load("content") puts the tree back).</summary>
        public static void Put(string key, byte[] body) =>
            Globals.S3Client.PutObjectAsync(new Amazon.S3.Model.PutObjectRequest { BucketName = "cdn.mt-content.example", Key = key,
                InputStream = new MemoryStream(body), CannedACL = Amazon.S3.S3CannedACL.PublicRead }).Wait();
    }
}
