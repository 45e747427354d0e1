// Stands in for the Android device code: the DependencyService implementations of the device interfaces src/
// calls (EnumsAndInterfaces.cs). Their inputs come from environment variables and files; what a phone would send, dial
// or open is printed through Host.Log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MobileTechnician;
using MobileTechnician.Interfaces;
using SkiaSharp;
using Xamarin.Forms;

namespace PhoneHost
{
    internal static class Devices
    {
        internal static string Env(string name, string fallback)
        {
            var value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? fallback : value;
        }

        internal static bool Flag(string name) => Env(name, "1") != "0";

        /// <summary>MT_SCREEN="WxH" in dp (default 360x640).</summary>
        internal static (int W, int H) Screen
        {
            get
            {
                var p = Env("MT_SCREEN", "360x640").Split('x');
                return (int.Parse(p[0]), int.Parse(p[1]));
            }
        }

        internal static void Register()
        {
            DependencyService.Register<IApplicationInfo, ApplicationInfo>();
            DependencyService.Register<IClipBoardService, ClipBoard>();
            DependencyService.Register<IExternalStorage, ExternalStorage>();
            DependencyService.Register<IFlashlightFunction, Flashlight>();
            DependencyService.Register<IGeoLocator, GeoLocator>();
            DependencyService.Register<IGetCountryList, CountryList>();
            DependencyService.Register<IGetImageSize, ImageSize>();
            DependencyService.Register<IGetNetworkInfo, NetworkInfo>();
            DependencyService.Register<IGetOldProperty, OldProperties>();
            DependencyService.Register<ILocalize, Localizer>();
            DependencyService.Register<IMailFunction, Mail>();
            DependencyService.Register<IPhoneFunction, Phone>();
            DependencyService.Register<ISQLiteConn, SQLiteConn>();
            DependencyService.Register<IWebBrowserService, WebBrowser>();
            DependencyService.Register<IDeviceInfo, PhoneInfo>();
            DependencyService.Register<IScreenSize, ScreenSize>();
            DependencyService.Register<IWifiNetworks, WifiNetworks>();
        }
    }

    /// <summary>MT_APP_VERSION (default 1.0) and MT_BUILD_VERSION (default 1) are the installed package's.</summary>
    internal sealed class ApplicationInfo : IApplicationInfo
    {
        public string GetApplicationName() => typeof(Globals).Assembly.GetName().Name;

        public string GetPackageName() => GetApplicationName().ToLowerInvariant();

        public string GetApplicationVersion() => Devices.Env("MT_APP_VERSION", "1.0");

        public int GetBuildVersion() => int.Parse(Devices.Env("MT_BUILD_VERSION", "1"));
    }

    internal sealed class ClipBoard : IClipBoardService
    {
        string text;

        public void Copy(string title, string copyWords)
        {
            text = copyWords;
            Host.Log("[clipboard] " + title + ": " + copyWords);
        }

        /// <summary>
        /// Paste returns only what Copy stored in this process, and null before any Copy; Android's
        /// clipboard is shared across the system and can hold text copied in other apps.
        /// </summary>
        public string Paste() => text;
    }

    /// <summary>MT_SD_CARD: the folder of the SD card (unset: the phone has internal storage only).</summary>
    internal sealed class ExternalStorage : IExternalStorage
    {
        static string Card => Devices.Env("MT_SD_CARD", null);

        public Globals.ExternalStorageStatus HasExternalStarage() =>
            Card == null ? Globals.ExternalStorageStatus.OnlyInternal
            : Directory.Exists(Card) ? Globals.ExternalStorageStatus.CanUse : Globals.ExternalStorageStatus.Removed;

        // The app's folder on the card, made when missing; empty without a usable card.
        public string GetExternalStrageFolderName()
        {
            if (HasExternalStarage() != Globals.ExternalStorageStatus.CanUse)
                return string.Empty;
            var folder = Path.Combine(Card, "Android", "data", new ApplicationInfo().GetPackageName(), "files");
            Directory.CreateDirectory(folder);
            return folder;
        }

        public bool CheckSdRootFolder()
        {
            try { return GetExternalStrageFolderName() != string.Empty; }
            catch (IOException) { return false; }
        }
    }

    internal sealed class Flashlight : IFlashlightFunction
    {
        bool on;

        public bool HasFlashlight() => true;

        public bool FlashOperation(bool OnOff, out bool hasError)
        {
            hasError = false;
            if (on != OnOff)
                Host.Log("[flashlight] " + (OnOff ? "on" : "off"));
            on = OnOff;
            return on;
        }

        public bool GetFlashOperation() => on;
    }

    /// <summary>MT_LOCATION="lat,lon,countryCode,adminArea" is where the phone is (unset: no location service).</summary>
    internal sealed class GeoLocator : IGeoLocator
    {
        bool started;

        static LocationEventArgs Fix()
        {
            var value = Devices.Env("MT_LOCATION", null);
            if (value == null)
                return null;
            var p = value.Split(',');
            return new LocationEventArgs
            {
                Latitude = double.Parse(p[0], CultureInfo.InvariantCulture),
                Longitude = double.Parse(p[1], CultureInfo.InvariantCulture),
                CountryCode = p.Length > 2 ? p[2] : "",
                State = p.Length > 3 ? p[3] : "",
            };
        }

        public bool AvailableGps(out bool availableWifi)
        {
            bool located = Fix() != null;
            availableWifi = located && new NetworkInfo().IsOnline(out bool wifi) && wifi;
            return located;
        }

        /// <summary>
        /// Start delivers the MT_LOCATION fix once on the main thread, and GetLocation delivers one
        /// more on each call; a device's location service keeps reporting new fixes until it is
        /// stopped.
        /// </summary>
        public void Start()
        {
            if (!started)
                Host.Log("[gps] start");
            started = true;
            Device.BeginInvokeOnMainThread(() => { if (started) GetLocation(); });
        }

        public void Stop()
        {
            if (started)
                Host.Log("[gps] stop");
            started = false;
        }

        public void GetLocation()
        {
            var fix = Fix();
            if (fix != null)
                Deliver(fix);
        }

        static async void Deliver(LocationEventArgs fix) => await Globals.GpsData.SetGpsData(fix);

        public Task<LocationEventArgs> GetAddress(double latitude, double longitude)
        {
            var fix = Fix() ?? new LocationEventArgs();
            fix.Latitude = latitude;
            fix.Longitude = longitude;
            return Task.FromResult(fix);
        }

        // The network's country, as Android gives it (lower case).
        public string GetIsoCountryCode() => (Fix()?.CountryCode ?? "").ToLowerInvariant();
    }

    internal sealed class CountryList : IGetCountryList
    {
        public List<OsCountryItems> GetCountryList() =>
            CultureInfo.GetCultures(CultureTypes.SpecificCultures)
                .Select(c => { try { return new RegionInfo(c.Name); } catch (ArgumentException) { return null; } })
                .Where(r => r != null && r.TwoLetterISORegionName.All(char.IsLetter))
                .GroupBy(r => r.TwoLetterISORegionName).Select(g => g.First())
                .Select(r => new OsCountryItems { CountryCode = r.TwoLetterISORegionName, CountryName = r.EnglishName })
                .OrderBy(c => c.CountryName, StringComparer.CurrentCulture).ToList();
    }

    /// <summary>
    /// The size of a drawable in "drawable/" next to the host. The app's drawables are not in this repository;
    /// callers size list rows and buttons with it, so a missing image gets an Android list row's 48 dp.
    /// </summary>
    internal sealed class ImageSize : IGetImageSize
    {
        public bool GetSize(string fileName, out double w, out double h)
        {
            var path = Path.Combine(AppContext.BaseDirectory, "drawable", fileName);
            using (var codec = File.Exists(path) ? SKCodec.Create(path) : null)
            {
                w = codec?.Info.Width ?? 48;
                h = codec?.Info.Height ?? 48;
                return codec != null;
            }
        }
    }

    /// <summary>MT_ONLINE=0/1 and MT_WIFI=0/1 (default: online over Wi-Fi), read at every call.</summary>
    internal sealed class NetworkInfo : IGetNetworkInfo
    {
        public bool IsOnline(out bool isWifi)
        {
            bool online = Devices.Flag("MT_ONLINE");
            isWifi = online && HasWiFi();
            return online;
        }

        public bool HasWiFi() => Devices.Flag("MT_WIFI");
    }

    // No older app was installed.
    internal sealed class OldProperties : IGetOldProperty
    {
        public Dictionary<string, string> OldProperty() => new Dictionary<string, string>();
    }

    /// <summary>MT_LANGUAGE: the device's language, a key of Globals.Languages (default "en").</summary>
    internal sealed class Localizer : ILocalize
    {
        public string GetLanguageCode() => Devices.Env("MT_LANGUAGE", "en");

        // The app's chosen language, else the device's.
        public void SetLocale() =>
            Platform.SetCulture(string.IsNullOrEmpty(Globals.UseLanguageCode) ? GetLanguageCode() : Globals.UseLanguageCode);
    }

    internal sealed class Mail : IMailFunction
    {
        public bool CanSendMail() => true;

        public bool HavePermissionAttachFile() => true;

        public void SendMail(string To, string Subject, string Body, string PDF) =>
            Host.Log("[mail] to=" + To + " subject=" + Subject + " pdf=" + PDF + " body=" + Host.OneLine(Body));
    }

    internal sealed class Phone : IPhoneFunction
    {
        public bool CanPhone() => true;

        public void CallPhone(string TelNumber) => Host.Log("[phone] dial " + TelNumber);
    }

    /// <summary>Copies the databases to DataFolder/Download (the phone's Download folder) and returns their paths.</summary>
    internal sealed class SQLiteConn : ISQLiteConn
    {
        public Task<string> DbCopy()
        {
            var target = Path.Combine(Platform.DataFolder, "Download");
            Directory.CreateDirectory(target);
            var copied = new List<string>();
            foreach (var name in new[] { "iTech.db3", "iTechRegion.db3" })
            {
                var source = Path.Combine(PCLStorage.FileSystem.Current.LocalStorage.Path, name);
                if (!File.Exists(source))
                    continue;
                File.Copy(source, Path.Combine(target, name), true);
                copied.Add(Path.Combine(target, name));
            }
            Host.Log("[db] copied " + string.Join(", ", copied));
            return Task.FromResult(string.Join(Environment.NewLine, copied));
        }
    }

    internal sealed class WebBrowser : IWebBrowserService
    {
        public void Open(Uri uri) => Host.Log("[browser] " + uri);
    }

    /// <summary>MT_DEVICE="manufacturer,model,Android version" (default "Generic,Phone,13").</summary>
    internal sealed class PhoneInfo : IDeviceInfo
    {
        static string Part(int i) => Devices.Env("MT_DEVICE", "Generic,Phone,13").Split(',')[i];

        public bool IsUpperVersion(int major, int minor) =>
            Version.Parse(GetDeviceVersion() + (GetDeviceVersion().Contains('.') ? "" : ".0")) >= new Version(major, minor);

        public string GetDeviceVersion() => Part(2);

        public string GetManufacturerName() => Part(0);

        public string GetModelName() => Part(1);
    }

    internal sealed class ScreenSize : IScreenSize
    {
        public int GetHeight() => Devices.Screen.H;

        public int GetWidth() => Devices.Screen.W;
    }

    /// <summary>
    /// A Wi-Fi scan: the access points listed in MT_WIFI_FILE (default: wifi.tsv in the data folder, else the one
    /// next to the host), one a line: SSID, BSSID, frequency in MHz, level in dBm, capabilities; '#' starts a comment.
    /// Start sends one scan of the chosen band to the main thread; Stop drops a scan not yet sent.
    /// </summary>
    internal sealed class WifiNetworks : IWifiNetworks
    {
        int scan;

        /// <summary>
        /// This always grants the check; on a device, Android returns Wi-Fi scan results only when
        /// the location permission is granted, and the user may refuse it.
        /// </summary>
        public bool CheckPermissionForWifiAnalyzer() => true;

        public void Start(WifiFreqBand SelectedFrequencyBand, WiFiResultType resultType)
        {
            int mine = ++scan;
            Device.BeginInvokeOnMainThread(() =>
            {
                if (mine == scan)
                    Send(SelectedFrequencyBand, resultType);
            });
        }

        public void Stop() => scan++;

        static string FilePath
        {
            get
            {
                var inData = Path.Combine(Platform.DataFolder, "wifi.tsv");
                return Devices.Env("MT_WIFI_FILE", File.Exists(inData) ? inData : Path.Combine(AppContext.BaseDirectory, "wifi.tsv"));
            }
        }

        void Send(WifiFreqBand band, WiFiResultType resultType)
        {
            var graph = new SortedDictionary<string, WifiResult>();
            var list = new SortedDictionary<string, WifiListResult>();
            foreach (var line in File.ReadAllLines(FilePath))
            {
                var f = line.Split('\t');
                if (line.StartsWith("#") || f.Length < 5)
                    continue;
                int mhz = int.Parse(f[2]);
                var apBand = mhz < 3000 ? WifiFreqBand.GHz24 : WifiFreqBand.GHz50;
                if (apBand != band)
                    continue;
                int channel = mhz == 2484 ? 14 : mhz < 3000 ? (mhz - 2407) / 5 : (mhz - 5000) / 5;
                int n = graph.Count;
                graph[f[1]] = new WifiResult
                {
                    SSID = f[0], BSSID = f[1], Level = int.Parse(f[3]), Channel = channel, FrequencyBand = apBand,
                    PointColorNumber = n % 10, PointLineNumber = n / 10 % 4,
                };
                list[f[1]] = new WifiListResult
                {
                    SSID = f[0], BSSID = f[1], Level = int.Parse(f[3]), Frequency = mhz, Channel = channel,
                    FrequencyBand = apBand, Capabilities = f[4],
                };
            }
            if (resultType == WiFiResultType.Graph)
                MessagingCenter.Send<object, SortedDictionary<string, WifiResult>>(this, "WifiInfos", graph);
            else
                MessagingCenter.Send<object, SortedDictionary<string, WifiListResult>>(this, "WifiInfoLists", list);
        }
    }
}
