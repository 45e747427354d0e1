/*
 * Holds app-wide shared state and helpers for a Xamarin.Forms field-service app: settings key
 * names with their in-memory values, lazily built Amazon S3 clients, temperature and pressure
 * conversions, SQLite date text, and e-mail checks. Nested static classes keep daily usage logs
 * under a local upload folder, record the last exception for display, and cache the latest GPS
 * location. The troubleshooting log reads the shared TSEntry and GpsData values, so those must be
 * filled before it is written. The upload-folder handles are static and start null, so each log
 * helper calls MakeUploadFolders before touching them.
 */
namespace MobileTechnician
{
	using System;
	using System.Collections.Generic;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Globalization;
	using System.IO;
	using System.IO.Compression;
	using System.Linq;
	using System.Resources;
	using System.Threading.Tasks;

	using Xamarin.Forms;

	using Newtonsoft.Json;

	using PCLStorage;

	using Amazon;
	using Amazon.S3;
	using Amazon.S3.Model;
	using Amazon.S3.Util;

	using MobileTechnician.Resx;
	using MobileTechnician.DBModels;

	using SQLite;

	public class Globals
	{
		#region Constants.Password

		public const string PWD = "<PASSWORD>";

		public const string SettingAdminPwd = "<ADMIN_PASSWORD>";

		public const string SettingReportPwd = "<REPORT_PASSWORD>";

		#endregion

		#region Constants.Database and Application version and dbName

		/// <summary>
		/// DataBase File Name
		/// </summary>
		public const string DbName = "iTech.db3";
        /// <summary>
        /// Application Database Version.
        /// </summary>
		public const int Application_Database_Version = 4;

		/// <summary>
		/// DataBase File Name
		/// </summary>
		public const string DbNameRegion = "iTechRegion.db3";
		/// <summary>
		/// Region Database Version.
		/// </summary>
		public const int Region_Database_Version = 3;

		#endregion

		#region Constants.Others

		public const string AwsTestHostName = "test.mobile-service.example";

		public const string AwsProductionHostName = "cdn.mobile-service.example";

        public const string AwsTestLogBucketName = "mt-upload-log-test";

        public const string AwsProductionLogBucketName = "mtech-upload-log";

	    public const string AwsTestWebUrl ="http://web-test.mobile-service.example/";

	    public const string AdTestURL ="AD/";

	    public const string ApkTestURL = "APK/";

		/// <summary>
		/// Placeholder that TroubleshootEntryData's constructor puts in its model and type fields
		/// until a real choice replaces it.
		/// </summary>
		public const string NoSelect = "---";

        public const string LinkPdf = "(PDF)";

		public const string BackgroundColorHex = "#1450b3";

		public const string BackgroundColorHexEntry = "#ffffff";

        public const string BackgroundColorHexSelect = "#0d3673";

        /// <summary>
        /// Eight hex digits begin with an alpha byte, here 00, so this color is fully transparent
        /// whatever the other digits are.
        /// </summary>
        public const string BackgroundColorHexTransparent = "#00000000";

		public static readonly Color LabelFontColor = Color.White;

		/// <summary>
		/// The LabelFontSize fields have no initializer, so they read 0 until something assigns
		/// them.
		/// </summary>
		public static double LabelFontSizeLarge;

		public static double LabelFontSizeMedium;

		public static double LabelFontSizeSmall;

	    public static double LabelFontSizeMicro;

	    public static double LabelFontSizeDefault;

		// MessagingCenter 定数
		public const string MessagingCenter_AppFirst = "check_first_app";

		public const string MessagingCenter_DBTestServerChange = "DBTestServer_Change";

		public const string MessagingCenter_DBTestModeChange = "DBTestMode_Change";

		public const string MessagingCenter_SpinnerProgress = "spinner_progress_dialog";

		public const string MessagingCenter_App_LightChange = "App_LightChange";
        
        public const string MessagingCenter_TroubleshootPdfViewPage_LightChange = "TroubleshootPdfViewPage_LightChange";

		public const string MessagingCenter_Image_Dialog = "image_dialog";

        public const string MessagingCenter_SettingMainPage_AdEnabled = "SettingMainPage_AdEnabled";

	    public const string MessagingCenter_WifiInfoLists = "WifiInfoLists";

	    public const string MessagingCenter_WifiInfos = "WifiInfos";

		public const string MessagingCenter_ChangeTabBadge = "ChangeTabBadge";

	    public const string MessagingCenter_GetGpsLocationInfo = "GetGpsLocationInfo";

	    public const string MessagingCenter_GetPermission = "GetLocationPermission";

	    public const string MessagingCenter_ShowMinorsConfirmation = "ShowMinorsConfirmation";

		// S3格納フォルダ名定数
		public const string S3DownloadFolderName = "s3Download";
		
        public const string DecideFolderFile = "FolderName.tsv";

		public const string CommonFolder = "Common";

	    public const string iTechRegionZip = "iTechRegion.zip";

		// ローカルストレージフォルダ名定数
		public const string InitialDBFolderName = "InitialDB";

		public const string ModelDataFolderName = "ModelData";

		// アップロード準備フォルダ名定数
		public const string UploadFolderName = "s3Upload";

		public const string LogTroubleshootFolderName = "Troubleshoot";

		public const string LogFunctionFolderName = "Function";

		// 改行とTab
		public static string[] ReturnChar = { "\r\n" };

		public static char[] TabChar = { '\t' };

		/// <summary>
		/// Maps a culture name to that language's own display name, twelve entries in all; a code
		/// missing here has no entry to show.
		/// </summary>
		public static Dictionary<string, string> Languages = new Dictionary<string, string>
		{
			{ "en","English" },
			{ "zh-Hans","中文（简体）" },
			{ "zh-Hant","中文（繁體）" },
			{ "fr","Français" },
			{ "de","Deutsch" },
			{ "el","Ελληνικά" },
			{ "it","Italiano" },
			{ "pl","Polski" },
			{ "pt","Português" },
			{ "ru","Русский" },
			{ "es","Español" },
			{ "tr","Türkçe" },
		};

		#endregion

		#region User Application Properties Definition

		/// <summary>
		/// Prop_ strings are key names, separate from the fields they sit beside; GpsData uses
		/// Prop_GPSCountryCode and Prop_GPSStateCode as keys into Application.Current.Properties.
		/// </summary>
		public static readonly string Prop_DatabaseVersion = "DatabaseVersion";
        /// <summary>
        /// Application Use Database Version.
        /// </summary>
		public static int Use_Database_Version;

	    public static readonly string Prop_DatabaseVersionRegion = "DatabaseVersionRegion";
	    /// <summary>
	    /// Application Use Database Version.
	    /// </summary>
	    public static int Use_Database_Version_Region;

		public static readonly string Prop_LicensedPassword = "LicensedPassword";
		/// <summary>
		/// Wrok Password
		/// </summary>
		public static string LicensedPassword;

		public static readonly string Prop_Authenticated = "Authenticated";
		/// <summary>
		/// Completion of Licence Agreement.
		/// </summary>
		public static bool Authenticated;

	    /// <summary>
	    /// True:旧アプリのプロパティを引き継ぐ
	    /// </summary>
	    public static bool ImportOldProperty = false;

	    public static readonly string Prop_OldPropertyCopied = "OldPropertyCopied";
	    /// <summary>
	    /// Completion of Property copy from Old app
	    /// </summary>
	    public static bool OldPropertyCopied;

	    public static readonly string Prop_Tel = "TelNo";
		/// <summary>
		/// Participant's telephone number information.
		/// </summary>
		public static string TelNo;

		public static readonly string Prop_MailAddress = "MailAddress";
		/// <summary>
		/// Participant's email information.
		/// </summary>
		public static string MailAddress;

		public static readonly string Prop_AutoDataCheck = "AutoDataCheck";
		/// <summary>
		/// User selection setting of AutomaticDataChecking.
		/// </summary>
		public static AutoDataCheckMode AutoDataCheck;

		public static readonly string Prop_UseExternalStorage = "UseExternalStrage";
		/// <summary>
		/// User selection setting of Application SD Card using.
		/// </summary>
		public static bool UseExternalStorage;

		public static readonly string Prop_AutoDisplayAdvt = "AutoDisplayAdvt";
		/// <summary>
		/// User selection setting of AutomaticDisplayings of the Advertisements.
		/// </summary>
		public static bool AutoDisplayAdvt;
		public static readonly string Prop_UseTestServer = "UseTestServer";
		/// <summary>
		/// Test server uses or not
		/// </summary>
		public static bool UseTestServer;

		public static readonly string Prop_UseTestCommonFolder = "UseTestCommonFolder";
		/// <summary>
		/// Check common folder when using test server.
		/// </summary>
		public static bool UseTestCommonFolder;
        /// <summary>
        /// 作業用DB更新方法の変更に伴い不要になったプロパティだが、作業用DB更新方法の変更より前にリリースした実装との
        /// 整合性確保のため、補助フォルダ使用実装が一般化され不要になっても残しておく。
        /// </summary>
		public static readonly string Prop_UseTestRegionFolder = "UseTestRegionFolder";
		/// <summary>
		/// Check Region folder when using test server.
		/// </summary>
		public static bool UseTestRegionFolder;


		public static readonly string Prop_LastAppViewDate = "LastAppViewDate";
		/// <summary>
		/// When Application has been started.
		/// </summary>
		public static DateTime LastAppViewDate;

		public static readonly string Prop_LastUpdateDate = "LastUpdateDate";
		/// <summary>
		/// When Data update processing has been handled.
		/// </summary>
		public static DateTime LastUpdateDate;

		public static readonly string Prop_DisplayAdvtDate = "DisplayAdvtDate";
		/// <summary>
		/// When Advertisements display processing has been handled.
		/// </summary>
		public static DateTime DisplayAdvtDate;

        public static readonly string Prop_LatestDataUpdateFailed = "LatestDataUpdateFailed";
        /// <summary>
        /// Status of data updating.
        /// True:Failed.
        /// </summary>
        public static bool LatestDataUpdateFailed;

		// ユーザー画面操作より設定する
        // 国コード（小文字アルファベット2文字）
		public static string AdGPSCountryCode;
        // 州コード（Unitedstatesなら州）
	    public static string AdGPSStateCode;
		/// <summary>
		/// GpsData.SetGpsData writes both keys only while AdGPSCountryCode is still empty, so the
		/// first location received is the one stored.
		/// </summary>
		public static readonly string Prop_GPSCountryCode = "GPSCountryCode";
		public static readonly string Prop_GPSStateCode = "GPSStateCode";

		public static readonly string Prop_AdvtCountryCode = "AdvtCountryCode";
        public static readonly string Prop_AdvtAreaCode = "AdvtAreaCode";
        // AdvtAreaPageのTable.AreaName(表示用).を、唯一のAdea Selectionに表示する時に使用。
	    public static readonly string AdminAreaNone = "AdminAreaNone";

		/// <summary>
		/// One shared instance; Clear sets every property to string.Empty rather than null, so code
		/// reading it after a reset gets empty text.
		/// </summary>
		public static AdEntryData AdEntry = new AdEntryData();

		public class AdEntryData
		{
			public string CountryCode { get; set; }

			public string CountryName { get; set; }

			public string State { get; set; }

			public string DisplayState { get; set; }

			public string RegionURL { get; set; }

			public void Clear()
			{
				CountryCode = string.Empty;
				CountryName = string.Empty;
				State = string.Empty;
				DisplayState = string.Empty;
				RegionURL = string.Empty;
			}
		}

		public static readonly string Prop_UnitTemp = "TemperatureUnit";
		/// <summary>
		/// User selection setting of TemparatureUints.
		/// </summary>
		public static UnitTemperature UseTemperatureUnit;

		public static readonly string Prop_UnitPressure = "PressureUnit";
		/// <summary>
		/// User selection setting of PressureUnits.
		/// </summary>
		public static UnitPressure UsePressureUnit;

		public static readonly string Prop_LanguageCode = "LanguageCode";
		/// <summary>
		/// User selection setting of LanguageCode.
		/// </summary>
		public static string UseLanguageCode;

		public static readonly string Prop_RegionID = "RegionID";
		/// <summary>
		/// User selection setting of RegionID.
		/// </summary>
		public static string RegionID;

	    public static readonly string Prop_UserMailAddress = "UserMailAddress";
	    /// <summary>
	    /// User mail address.
	    /// </summary>
	    public static string UserMailAddress = string.Empty;

	    public static readonly string Prop_UserName = "UserName";

	    public static readonly string Prop_UserCompany = "UserCompany";

	    public static readonly string Prop_UserCountry = "UserCountry";

	    public static readonly string Prop_UserMailNews = "UserMailNews";

		public static readonly string Prop_UserGDPR = "UserGDPR";

	    public static readonly string Prop_UserCCPA = "UserCCPA";

        public static readonly string Prop_UserMinorsConfirmation = "UserMinorsConfirmation";

        public static readonly string Prop_UserID = "UserID";
	    /// <summary>
	    /// User ID.
	    /// </summary>
	    public static string UserID = "";

        public static readonly string Prop_UpdateCCPA = "UpdateCCPA";

        /// <summary>
        /// True:Update user's CCPA,False:Update in background.
        /// </summary>
        public static bool UpdateCCPA;

        /// <summary>
        /// Starts as Unconfirmed and stays there until something assigns one of the other two
        /// states.
        /// </summary>
        public static InitialDataDownloadStatus InitialDataUpdate = InitialDataDownloadStatus.Unconfirmed;

        public enum InitialDataDownloadStatus
		{
			Unconfirmed,
			DoNotDownload,
			Downloaded
		}

		#endregion

		public enum OsType
		{
			None,
			iOS,
			Android,
			Windows,
		}

		public static OsType DeviceOsType;
		public static bool IsFake = false;

		public static DBUtil DBConn = new DBUtil();

		/// <summary>
		/// Maps each ProductType to its localized resource name; a value outside the enum's members
		/// falls to the default and yields an empty string.
		/// </summary>
		public static string GetProductName(ProductType productType)
		{
			switch (productType)
			{

				case ProductType.RACPAC:
					return AppResources.RACPAC;

				case ProductType.VRF:
					return AppResources.VRF;

				case ProductType.WirelessLan:
					return AppResources.Wireless_LAN_Adaptor;

				case ProductType.ATW:
					return AppResources.ATW;

				case ProductType.RemoteController:
					return AppResources.RemoteController;

				default:
					return string.Empty;
			}
		}

		// The host sets these from MT_CONTENT_BASE_URL and MT_S3_SERVICE_URL (null: the AWS endpoints).
		public static string ContentBaseUrl = "https://";
		/// <summary>
		/// When null, both S3Client configurations use the accelerate endpoint with virtual-host
		/// addressing; when set, acceleration is off, path-style addressing is forced and this URL
		/// becomes the ServiceURL.
		/// </summary>
		public static string S3ServiceUrl = null;

		private static AmazonS3Client _s3Client = null;
		public const string AwsTestBucketName = "mt-test-server-bucket-v220";
		public const string AwsProductionBucketName = "mtech-product-server-v220";

		/// <summary>
		/// Built on first read and then reused, so UseTestServer and S3ServiceUrl are read only at
		/// that moment; changing them later has no effect until the cached client is replaced. Test
		/// mode uses the US West 2 region and production US East 1, both with a 60-second timeout
		/// and up to three retries.
		/// </summary>
		public static AmazonS3Client S3Client
		{
			get
			{
				if (_s3Client == null)
				{
					if (Globals.UseTestServer)
					{
						AmazonS3Config config = new AmazonS3Config()
						{
							RegionEndpoint = RegionEndpoint.USWest2,
							UseAccelerateEndpoint = S3ServiceUrl == null,
							ForcePathStyle = S3ServiceUrl != null,
							Timeout = System.TimeSpan.FromSeconds(60),
							MaxErrorRetry = 3,
						};
						if (S3ServiceUrl != null) config.ServiceURL = S3ServiceUrl;
						_s3Client = new AmazonS3Client("<TEST_ACCESS_KEY_ID>", "<TEST_SECRET_ACCESS_KEY>", config);

					}
					else
					{
						AmazonS3Config config = new AmazonS3Config()
						{
							RegionEndpoint = RegionEndpoint.USEast1,
							UseAccelerateEndpoint = S3ServiceUrl == null,
							ForcePathStyle = S3ServiceUrl != null,
							Timeout = System.TimeSpan.FromSeconds(60),
							MaxErrorRetry = 3,
						};
						if (S3ServiceUrl != null) config.ServiceURL = S3ServiceUrl;
						_s3Client = new AmazonS3Client("<PRODUCTION_ACCESS_KEY_ID>", "<PRODUCTION_SECRET_ACCESS_KEY>", config);
					}
				}
				return _s3Client;
			}

			// Assigning null clears the cache, so the next read builds a fresh client from the
			// current settings.
			set { _s3Client = value; }
		}

		private static AmazonS3Client _s3DownloadClient = null;

		/// <summary>
		/// Same lazy caching as S3Client, but both branches use US East 1 with acceleration off and
		/// ignore S3ServiceUrl; only the credentials differ between test and production.
		/// </summary>
		public static AmazonS3Client S3DownloadClient
		{
			get
			{
				if (_s3DownloadClient == null)
				{
					if (Globals.UseTestServer)
					{
						AmazonS3Config config = new AmazonS3Config()
						{
							RegionEndpoint = RegionEndpoint.USEast1,
							UseAccelerateEndpoint = false,
							Timeout = System.TimeSpan.FromSeconds(60),
							MaxErrorRetry = 3,
						};
						_s3DownloadClient = new AmazonS3Client("<TEST_DOWNLOAD_ACCESS_KEY_ID>", "<TEST_DOWNLOAD_SECRET_ACCESS_KEY>", config);
					}
					else
					{
						AmazonS3Config config = new AmazonS3Config()
						{
							RegionEndpoint = RegionEndpoint.USEast1,
							UseAccelerateEndpoint = false,
							Timeout = System.TimeSpan.FromSeconds(60),
							MaxErrorRetry = 3,
						};
						_s3DownloadClient = new AmazonS3Client("<PRODUCTION_DOWNLOAD_ACCESS_KEY_ID>", "<PRODUCTION_DOWNLOAD_SECRET_ACCESS_KEY>", config);
					}
				}
				return _s3DownloadClient;
			}

			set { _s3DownloadClient = value; }
		}

		public static CultureInfo BaseCulture;

		public static CultureInfo BaseCultureForCalendar;

		public static bool ApplicationUpdateNecessary;

		public static bool TableDataUpdateNecessary;

		public static SortedDictionary<string, DateTime> TableDataUpdateCommonNecessary;

		public static SortedDictionary<string, DateTime> TableDataUpdateRegionNecessary;

		public static bool TableDataUpdateModelNecessary;

		public static DateTime TableDataUpdateModelUpdateDate;

		public enum AutoDataCheckMode
		{
			WiFiOnly,
			Enable,
			Disable,
		}

		/// <summary>
		/// Date-only text, meaning no colon anywhere, gets " 00:00:00" appended so it matches the
		/// single "yyyy/MM/dd HH:mm:ss" format, giving midnight of that day. Any parse failure,
		/// including null input, is recorded in AppException and returns the current time instead
		/// of throwing.
		/// </summary>
		public static DateTime SQLiteTextToDateTime(string sqliteText)
		{
			try
			{
                // SQLite書式の日時値の値が日付のみの時の判定・補正
                if (sqliteText.IndexOf(":") < 0)
				{
                    sqliteText += " 00:00:00";
                }
                return DateTime.ParseExact(sqliteText, "yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
			}
			catch (System.Exception ex)
			{
				Globals.AppException.Ex = ex;
				return DateTime.Now;
			}
		}

		/// <summary>
		/// Produces the same invariant "yyyy/MM/dd HH:mm:ss" text that SQLiteTextToDateTime parses
		/// back; on failure it records the exception and returns an empty string.
		/// </summary>
		public static string DateTimeToSQLiteText(DateTime dt)
		{
			try
			{
				return dt.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
			}
			catch (System.Exception ex)
			{
				Globals.AppException.Ex = ex;
				return "";
			}
		}

		public static string GetTemparatureUnitText(UnitTemperature useUnit)
		{
			// 広告選択用としての使用のため、ここではenumの文言は返さず記号のみ返す。
			switch (useUnit)
			{
				// Only F yields the Fahrenheit sign; C and any other value fall to the Celsius
				// sign.
				case UnitTemperature.F:
					return "℉";

				default:
					return "℃";
			}
		}

		/// <summary>
		/// Rounds to one decimal with banker's rounding: 212 gives 100.0, and 100 gives 37.777…
		/// then 37.8.
		/// </summary>
		public static double ExchangeTempFtoC(double f)
		{
			return Math.Round((f - 32) / 1.8, 1, MidpointRounding.ToEven);
		}

		/// <summary>
		/// Example: 37.8 × 1.8 + 32 = 100.04, rounded to one decimal gives 100.0, so a round trip
		/// from 100 °F lands on 100.0.
		/// </summary>
		public static double ExchangeTempCtoF(double c)
		{
			return Math.Round(c * 1.8 + 32, 1, MidpointRounding.ToEven);
		}

		/// <summary>
		/// Mpa and any value not listed both give "MPa".
		/// </summary>
		public static string GetPressureUnitText(UnitPressure useUnit)
		{
			switch (useUnit)
			{
				case UnitPressure.kPa:
					return "kPa";
				case UnitPressure.bar:
					return "bar";
				case UnitPressure.psi:
					return "psi";
				default:
					return "MPa";
			}
		}

		/// <summary>
		/// MPa is the pivot unit for every pressure chain; this step alone does not round, so kPa
		/// results keep whatever precision the MPa value had.
		/// </summary>
		public static double ExchangePressureMpaToKpa(double mpa)
		{
			return mpa * 1000;
		}

		public static double ExchangePressureMpaToBar(double mpa)
		{
			// Example: 0.25 MPa gives 2.5 bar, rounded to five decimals.
			return Math.Round(mpa * 10, 5, MidpointRounding.ToEven);
		}

		/// <summary>
		/// Divides by the psi size in MPa: 1 MPa gives 145.03263 after five-decimal rounding.
		/// </summary>
		public static double ExchangePressureMpaToPsi(double mpa)
		{
			return Math.Round(mpa / 0.006895, 5, MidpointRounding.ToEven);
		}

		public static double ExchangePressureKpaToMpa(double kpa)
		{
			// Rounding to five decimals drops very small inputs: 0.004 kPa becomes 0.000004 MPa,
			// which rounds to 0.
			return Math.Round(kpa / 1000, 5, MidpointRounding.ToEven);
		}

		/// <summary>
		/// Goes through MPa, so both steps round: 250 kPa gives 0.25 MPa, then 2.5 bar.
		/// </summary>
		public static double ExchangePressureKpaToBar(double kpa)
		{
			return ExchangePressureMpaToBar(ExchangePressureKpaToMpa(kpa));
		}

		public static double ExchangePressureKpaToPsi(double kpa)
		{
			return ExchangePressureMpaToPsi(ExchangePressureKpaToMpa(kpa));
		}

		public static double ExchangePressureBarToMpa(double bar)
		{
			// Example: 2.5 bar gives 0.25 MPa.
			return Math.Round(bar / 10, 5, MidpointRounding.ToEven);
		}

		public static double ExchangePressureBarToKpa(double bar)
		{
			return ExchangePressureMpaToKpa(ExchangePressureBarToMpa(bar));
		}

		public static double ExchangePressureBarToPsi(double bar)
		{
			return ExchangePressureMpaToPsi(ExchangePressureBarToMpa(bar));
		}

		/// <summary>
		/// Multiplies by the same factor that MpaToPsi divides by: 100 psi gives 0.6895 MPa.
		/// </summary>
		public static double ExchangePressurePsiToMpa(double psi)
		{
			return Math.Round(psi / 1000000.0 * 6895, 5, MidpointRounding.ToEven);
		}

		public static double ExchangePressurePsiToKpa(double psi)
		{
			return ExchangePressureMpaToKpa(ExchangePressurePsiToMpa(psi));
		}

		public static double ExchangePressurePsiToBar(double psi)
		{
			return ExchangePressureMpaToBar(ExchangePressurePsiToMpa(psi));
		}

		/// <summary>
		/// The kPa case returns the input untouched; Mpa and any unlisted unit go to MPa.
		/// </summary>
		public static double ExchangePressureKpaToUseUnit(UnitPressure useUnit, double kpa)
		{
			switch (useUnit)
			{
				case UnitPressure.kPa:
					return kpa;
				case UnitPressure.bar:
					return ExchangePressureKpaToBar(kpa);
				case UnitPressure.psi:
					return ExchangePressureKpaToPsi(kpa);
				default:
					return ExchangePressureKpaToMpa(kpa);
			}
		}

		/// <summary>
		/// Mirror of the kPa dispatcher with MPa as the base; the default returns the input
		/// unchanged.
		/// </summary>
		public static double ExchangePressureMpaToUseUnit(UnitPressure useUnit, double mpa)
		{
			switch (useUnit)
			{
				case UnitPressure.kPa:
					return ExchangePressureMpaToKpa(mpa);
				case UnitPressure.bar:
					return ExchangePressureMpaToBar(mpa);
				case UnitPressure.psi:
					return ExchangePressureMpaToPsi(mpa);
				default:
					return mpa;
			}
		}

		/// <summary>
		/// Converts a value typed in the user's unit into kPa; for Mpa and unlisted units the input
		/// is treated as MPa.
		/// </summary>
		public static double ExchangePressureUseUnitToKpa(UnitPressure useUnit, double inputValue)
		{
			switch (useUnit)
			{
				case UnitPressure.kPa:
					return inputValue;
				case UnitPressure.bar:
					return ExchangePressureBarToKpa(inputValue);
				case UnitPressure.psi:
					return ExchangePressurePsiToKpa(inputValue);
				default:
					return ExchangePressureMpaToKpa(inputValue);
			}
		}

		/// <summary>
		/// Converts a typed value into MPa; the default treats the input as already being MPa.
		/// </summary>
		public static double ExchangePressureUseUnitToMpa(UnitPressure useUnit, double inputValue)
		{
			switch (useUnit)
			{
				case UnitPressure.kPa:
					return ExchangePressureKpaToMpa(inputValue);
				case UnitPressure.bar:
					return ExchangePressureBarToMpa(inputValue);
				case UnitPressure.psi:
					return ExchangePressurePsiToMpa(inputValue);
				default:
					return inputValue;
			}
		}

		/// <summary>
		/// Always converts into the current Globals.UsePressureUnit, going through kPa. Example:
		/// 2.5 in bar with psi selected gives 250 kPa, then 0.25 MPa, then 36.25816 psi.
		/// </summary>
		public static double ExchangePressureUseUnitToUseUnit(UnitPressure oldUnit, double inputValue)
		{
			var temp = ExchangePressureUseUnitToKpa(oldUnit, inputValue);
			return ExchangePressureKpaToUseUnit(Globals.UsePressureUnit, temp);
		}

		public static bool ValidateEmail(string email)
		{
			if (string.IsNullOrWhiteSpace(email)) return false;

			const string pattern = @"^[a-zA-Z0-9.!#$%&'*+/=?^_`{|}~-][a-zA-Z0-9 .!#$%&'*+/=?^_`{|}~-]*@([a-zA-Z0-9-]+)(\.[a-zA-Z0-9-]+)+$";

			return new Regex(pattern).IsMatch(email);
		}

		#region View Used Log

		/// <summary>
		/// Keeps one CSV per day per log kind, named yyyyMMdd.csv, in the Function and Troubleshoot
		/// subfolders of the upload folder. Function counters are cached in memory for the current
		/// day; uploads send every file except today's and then delete them locally.
		/// </summary>
		public static class UsedLog
		{
			private static SortedDictionary<int, int> _functionUserLog = null;
			private static string _functionUserLogDay = null;

			private static PCLStorage.IFolder _localStrage = null;
			private static PCLStorage.IFolder _uploadFolder = null;

			/// <summary>
			/// OpenIfExists makes this idempotent, so every caller can run it first just to obtain
			/// the static _uploadFolder handle.
			/// </summary>
			public static async Task MakeUploadFolders()
			{
				_localStrage = PCLStorage.FileSystem.Current.LocalStorage;
				_uploadFolder = await _localStrage.CreateFolderAsync(
					UploadFolderName,
					PCLStorage.CreationCollisionOption.OpenIfExists);

				// Function用フォルダ
				await _uploadFolder.CreateFolderAsync(LogFunctionFolderName, PCLStorage.CreationCollisionOption.OpenIfExists);

				// Troubleshoot用フォルダ
				await _uploadFolder.CreateFolderAsync(LogTroubleshootFolderName, PCLStorage.CreationCollisionOption.OpenIfExists);
			}

			/// <summary>
			/// On reload every FunctionPageId starts at zero, then today's file, if present,
			/// overwrites the counts by position. The file is one line of comma-separated counts,
			/// the first field for id 0, the next for id 1, and so on.
			/// </summary>
			private static async Task GetUsedFunctionCurrentLogDataAsync(FunctionPageId functionId)
			{
				// The counters are reloaded when they were never loaded, lack this id or were loaded
				// on an earlier day, so a new day's file starts from its own counts.
				if (_functionUserLog == null || !_functionUserLog.ContainsKey((int)functionId) || _functionUserLogDay != DateTime.Now.ToString("yyyyMMdd"))
				{
					_functionUserLog = new SortedDictionary<int, int>();

					foreach (Globals.FunctionPageId id in Enum.GetValues(typeof(Globals.FunctionPageId)))
					{
						_functionUserLog.Add((int)id, 0);
					}

					await MakeUploadFolders();
					var savedFolder = await _uploadFolder.GetFolderAsync(LogFunctionFolderName);

					var savedDate = DateTime.Now;
					string saveFileName = savedDate.ToString("yyyyMMdd") + ".csv";
					_functionUserLogDay = savedDate.ToString("yyyyMMdd");

					if (await savedFolder.CheckExistsAsync(saveFileName) == PCLStorage.ExistenceCheckResult.FileExists)
					{
						string saveFileText = await (await savedFolder.GetFileAsync(saveFileName)).ReadAllTextAsync();
						var counts = saveFileText.Split(',');
						// Fields beyond the known ids are ignored; a file written before an id
						// existed leaves that id at 0. For example, seven fields fill ids 0–6 and
						// ProductMaterials stays 0.
						for (int pf = 0; pf < counts.Length; pf++)
						{
							if (_functionUserLog.ContainsKey(pf))
							{
								_functionUserLog[pf] = int.Parse(counts[pf]);
							}
						}
					}
				}
			}

			/// <summary>
			/// Loads or refreshes today's counters, increments the one for this page, then rewrites
			/// the whole day's file from the in-memory dictionary.
			/// </summary>
			public static async Task FunctionWriteAsync(FunctionPageId functionId)
			{
				// 使用ログデータ枠を用意
				await GetUsedFunctionCurrentLogDataAsync(functionId);

				// 該当Functionページの「使用データ」数をインクリメント
					_functionUserLog[(int)functionId]++;

				// 準備フォルダ作成＆ファイル入力
				// Function用フォルダ
				await MakeUploadFolders();
				PCLStorage.IFile file = await (await _uploadFolder.GetFolderAsync(LogFunctionFolderName)).CreateFileAsync(DateTime.Now.ToString("yyyyMMdd") + ".csv", CreationCollisionOption.OpenIfExists);
					// SortedDictionary enumerates by ascending id, so field position equals the
					// FunctionPageId value. Example: Flashlight used twice and Wifi once gives
					// "2,0,0,0,0,1,0,0"; reordering the enum would shift counts already saved.
					var logData = string.Join(",", _functionUserLog.Values.ToArray());
					await file.WriteAllTextAsync(logData);
			}

			/// <summary>
			/// Appends one row to today's troubleshoot CSV by reading the whole file and writing it
			/// back with the new line added. It runs only while TSEntry.LogWriteNecessary is set.
			/// </summary>
			public static async Task TroubleshootErrorCodeWriteAsync(int? tsNo)
			{
                // No.014対応 NXNW未サポート
                if (!TSEntry.LogWriteNecessary)
				{
                    return;
                }
                // The flag is cleared before any writing, so a later call for the same entry
                // returns early, even when this call ends up writing nothing.
                TSEntry.LogWriteNecessary = false;
				var savedDate = DateTime.Now;

				// 準備フォルダ作成＆ファイル入力
				// Troubleshoot用フォルダ
				await MakeUploadFolders();
				var savedFolder = await _uploadFolder.GetFolderAsync(LogTroubleshootFolderName);

				string saveFileName = savedDate.ToString("yyyyMMdd") + ".csv";
				PCLStorage.IFile saveFile;
				if (await savedFolder.CheckExistsAsync(saveFileName) == PCLStorage.ExistenceCheckResult.FileExists)
				{
					saveFile = await savedFolder.GetFileAsync(saveFileName);
				}
				else
				{
					saveFile = await savedFolder.CreateFileAsync(saveFileName, CreationCollisionOption.OpenIfExists);
				}

				string saveFileText = await saveFile.ReadAllTextAsync();

				#region CSV DATA
				// Row layout: quoted time, quoted GPS country and state, product type as a number,
				// two quoted model columns, quoted error type, quoted error code, and an optional
				// unquoted troubleshoot number.
				StringBuilder insertCsv = new StringBuilder();
				insertCsv.Append(saveFileText);
				insertCsv.Append("\"" + savedDate.ToString("HH:mm:ss") + "\",");
				insertCsv.Append("\"" + GpsData.CountryCode + "\",\"" + GpsData.State + "\",");
				insertCsv.Append(((int)TSEntry.ProductType).ToString() + ",");
			// No.014 対応 Start
                switch (TSEntry.ProductType)
                {
			        case ProductType.RACPAC:
				        // Only RACPAC fills both model columns, with indoor and outdoor models;
				        // the other product types fill the first column and leave the second
				        // empty.
				        insertCsv.Append(("\"" + TSEntry.InnerModel + "\"" + ",\"" + TSEntry.OuterModel + "\",") );
				        break;
				    case ProductType.VRF:
					    insertCsv.Append("\"" + TSEntry.VrfID + "\",\"\",");
					    break;
                    case ProductType.WirelessLan:
                        insertCsv.Append("\"" + TSEntry.WirelessLanModel + "\",\"\",");
                        break;
                    case ProductType.ATW:
                        insertCsv.Append("\"" + TSEntry.AtwModel + "\",\"\",");
                        break;
                    // Any other product type, RemoteController included, returns without writing,
                    // so no row is added for it.
                    default:
					    return;
            }
			// No.014 対応 End
			insertCsv.Append("\"" + TSEntry.ErrorType.ToString() + "\",");
			insertCsv.Append("\"" + TSEntry.ErrorCode + "\"");
			// A null tsNo leaves the row ending at the error code, one field shorter than rows
			// that carry a number.
			if (tsNo != null)
			{
				insertCsv.Append("," + tsNo);
			}
			insertCsv.Append(ReturnChar[0]);
			#endregion

			var saveData = insertCsv.ToString();
			await saveFile.WriteAllTextAsync(saveData);
		}

			/// <summary>
			/// Skips today's file because it may still grow. Each older file is uploaded under
			/// "folder/date/UserID.csv" and deleted locally only if the upload reports success, so
			/// failed files are retried on a later call.
			/// </summary>
			public static async Task UploadAsync(string SavedFolderName)
			{
				await MakeUploadFolders();
				var savedFolder = await _uploadFolder.GetFolderAsync(SavedFolderName);

				var files = await savedFolder.GetFilesAsync();
				var todaysFileName = DateTime.Now.Date.ToString("yyyyMMdd");
				foreach (var file in files)
				{
					var logDate = Path.GetFileNameWithoutExtension(file.Path);
					if (logDate == todaysFileName)
					{
						continue;
					}

					if (await AwsUtility.S3UploadAsync(SavedFolderName + "/" + logDate + "/" + Globals.UserID + ".csv", Path.Combine(savedFolder.Path, logDate + ".csv")))
					{
						await (await savedFolder.GetFileAsync(logDate + ".csv")).DeleteAsync();
					}
				}
			}

			/// <summary>
			/// Keeps the seven newest day files by the date in the name and deletes the rest; at
			/// seven or fewer files nothing happens. Example: nine files means the two oldest dates
			/// are removed.
			/// </summary>
			public static async Task DeleteUnuseFilesAsync(string SavedFolderName)
			{
				await MakeUploadFolders();
				var savedFolder = await _uploadFolder.GetFolderAsync(SavedFolderName);

				var files = await savedFolder.GetFilesAsync();

				// 7件までを保管とする
				if (files.Count <= 7)
				{
					return;
				}

				List<DateTime> deleteFilesName = new List<DateTime>();
				foreach (var file in files)
				{
					var logDate = Path.GetFileNameWithoutExtension(file.Path);
					// The first eight characters of the name are read as year, month and day, so a
					// file in this folder with another name pattern makes int.Parse or the
					// DateTime constructor throw.
					var saveFileDate = new DateTime(int.Parse(logDate.Substring(0, 4)), int.Parse(logDate.Substring(4, 2)), int.Parse(logDate.Substring(6, 2)));
					deleteFilesName.Add(saveFileDate);
				}

				deleteFilesName.Sort();
				// 最新７件まで保管
				for (int i = 0; i < deleteFilesName.Count - 7; i++)
				{
					// The list is sorted oldest first, so the loop runs Count − 7 times and
					// removes only the earliest dates.
					var saveFileName = deleteFilesName[i].ToString("yyyyMMdd") + ".csv";
					await (await savedFolder.GetFileAsync(saveFileName)).DeleteAsync();
				}
			}
		}
		#endregion

		#region App Exception Setting

		/// <summary>
		/// Holds just the most recent exception and its time; each assignment replaces the previous
		/// one. The message builders read the stored exception directly, so they need Ex to have
		/// been set.
		/// </summary>
		public static class AppException
		{
			private static System.Exception ex;
			private static DateTime OccurDateTime;

			public static Exception Ex
			{
				private get
				{
					return ex;
				}
				set
				{
					ex = value;

					// An IOException whose message starts with "Disk full." is replaced by a new
					// one carrying only that text, so the displayed message is short and the
					// original details are dropped.
					if (ex is IOException && ex.Message.StartsWith("Disk full."))
					{
						ex = new IOException("Disk full.");
					}
					OccurDateTime = DateTime.Now;
				}
			}

			/// <summary>
			/// ポップアップ向け
			/// </summary>
			/// <param name="addReturnCode"></param>
			/// <returns></returns>
			public static string DisplayMessage(bool addReturnCode)
			{
				// The code is padded to four digits: ExCode 101 shows as "[AEC0101]", and the
				// default None, -1, shows as "[AEC-0001]". The type name and message follow on
				// separate lines.
				var message = "[AEC" + ((int)ExCode).ToString("0000") + "]" + ReturnChar[0]
								+ ex.GetType().ToString() + ReturnChar[0]
								+ ex.Message;

				if (addReturnCode)
				{
					return ReturnChar[0] + message;
				}
				return message;
			}

			/// <summary>
			/// メニュー起動時例外ラベル向け
			/// </summary>
			/// <returns></returns>
			public static string LabelMessage()
			{
				// Gives more detail than DisplayMessage: the occurrence time and ex.ToString(),
				// which includes the stack trace.
				return "[AEC" + ((int)ExCode).ToString("0000") + "]" + ReturnChar[0]
							+ OccurDateTime.ToString() + ReturnChar[0]
							+ ex.ToString();
			}

			/// <summary>
			/// Constructor名称起動向け
			/// </summary>
			/// <returns></returns>
			public static string AppInitialProcessTerminatedMessage()
			{
				// Returns only the bare message, with no code prefix.
				return ex.Message;
			}

			/// <summary>
			/// Set separately from Ex, so the code shown is whatever was assigned last, which may
			/// belong to an earlier failure.
			/// </summary>
			public static ExceptionCode ExCode { get; set; } = ExceptionCode.None;
		}

		/// <summary>
		/// Define of Application Exception Code
		/// </summary>
		public enum ExceptionCode
		{
			/// <summary>
			/// Codes are grouped by hundreds: app-level codes below 100, 1xx for AWS, 2xx for files
			/// and the local database, 3xx for Android and 4xx for iOS.
			/// </summary>
			None = -1,
			Unknown = 1,
			App_Initialize = 2,
			OS_Time_Changed = 3,
			Password_Disabled = 4,
			Password_Nothing = 5,
			Netowork_Disabled = 6,
			SdCard_Disabled = 7,
			License_Page = 8,

			Aws_Connect_Failed = 101,
			Aws_File_Not_Found = 102,
			Aws_Download_Failed = 103,
			Aws_Lambda_Failed = 104,

			File_Unzip_Failed = 201,
			File_Copy_Failed = 202,
			Folder_Make_Failed = 203,
			File_Make_Failed = 204,
			Folder_Not_Found = 205,
			File_Not_Found = 206,
			LocalDb_Make_Failed = 207,
			LocalDb_Update_Failed = 208,
			LocalDb_Delete_Failed = 209,
			LocalDb_Read_Failed = 210,
			File_Upload_Failed = 211,

			Android_Failed = 301,
			iOS_Failed = 401,
		}
		#endregion

		#region Flag and Status Enum

		public enum ProductType
		{
			RACPAC,
			VRF,
			WirelessLan,
			ATW,
			RemoteController
		}

		public enum UnitType
		{
			Unknown,
			IndoorUnit,
			OutdoorUnit,
		}

		/// <summary>
		/// Define of Status of External Strage
		/// </summary>
		public enum ExternalStorageStatus
		{
			OnlyInternal,
			CanUse,
			ReadOnly,
			Removed,
			Unmounted,
			Deny,
			Unknown,
		}

		public enum UnitTemperature
		{
			C,
			F,
		}

		public enum UnitPressure
		{
			Mpa,
			kPa,
			bar,
			psi,
		}

		public enum FunctionPageId
		{
			/// <summary>
			/// Each value is also the field position in the daily function usage CSV, so new
			/// members must be added at the end.
			/// </summary>
			Flashlight = 0,
			Thermistor,
			Pressure,
			Pt,
			VariousMaterials,
			Wifi,
			R32,
			ProductMaterials,//Release2.4から追加
		}

		#endregion

		#region Permission

		public enum PermissionID
		{
			Location = 1,
			Storage,
			Camera,
			All = 99
		}

		#endregion

		#region Troubleshoot Entry Data

		public enum UserRegistrationMode
		{
			NewRegistration,
			Update,
		}

		public static UserRegistrationMode UserRegistrationPageMode = UserRegistrationMode.NewRegistration;

		/// <summary>
		/// Troubleshootの画面center定義
		/// </summary>
		public static string ViewPdfFileFullPath;

		/// <summary>
		/// One shared instance read by the troubleshoot log writer; whatever the pages last set on
		/// it is what gets logged.
		/// </summary>
		public static TroubleshootEntryData TSEntry = new TroubleshootEntryData();

		public static bool FlashLightOperationStatus = false;

		public class TroubleshootEntryData
		{
			/// <summary>
			/// Selection fields start at NoSelect, while VrfID, the error fields and TSID start
			/// empty. LogWriteNecessary starts false, so no troubleshoot row is written until a
			/// page sets it.
			/// </summary>
			public TroubleshootEntryData()
			{
				InnerType = Globals.NoSelect;
				InnerModel = Globals.NoSelect;
				OuterModel = Globals.NoSelect;
                VrfSeriesName = Globals.NoSelect;
                VrfID = string.Empty;
				WirelessLanModel = Globals.NoSelect;
				AtwModel = Globals.NoSelect;
				AtwOutdoorModel = Globals.NoSelect;
				AtwOutdoorType = Globals.NoSelect;
				TSID = String.Empty;
				TSNoList = new List<int>();

				ErrorType = ErrorTypeID.Unknown;
				ErrorCode = string.Empty;
				ErrorLED = string.Empty;
				ErrorName = string.Empty;
				PDF = string.Empty;
				LogWriteNecessary = false;
				VrfCategoryID = 0;
			}

			public ProductType ProductType { get; set; }

			public string InnerType { get; set; }

			public string InnerModel { get; set; }

			public string OuterModel { get; set; }

			public string VrfSeriesName { get; set; }

			public string VrfID { get; set; }

			public string WirelessLanModel { get; set; }

			public string AtwOutdoorType { get; set; }

            public string AtwModel { get; set; }

			public string AtwOutdoorModel { get; set; }

            public string TSID { get; set; }

			/// <summary>
			/// エラーコードの判定用入力文字列(Viewのコンテンツ表示で使用)
			/// </summary>
			public int ErrorCodeType { get; set; }

			/// <summary>
			/// エラーコードの判定文字列(Viewのコンテンツ表示で使用)
			/// </summary>
			public ErrorTypeID ErrorType { get; set; }

			/// <summary>
			/// エラーコードの判定文字列のView表示向け
			/// </summary>
			public string ErrorTypeName { get; set; }

			// 各TS画面の判定用エラーコード(Viewのコンテンツ表示で使用)
			public string ErrorCode { get; set; }

			/// <summary>
			///  点灯・消灯含めたLED情報。
			/// </summary>
			public string ErrorLED { get; set; }

			public string ErrorName { get; set; }

			public List<int> TSNoList { get; set; }

			public string PDF { get; set; }


			/// <summary>
			///True:ログデータをerrorcode数テーブルへ記録する
			/// </summary>
			public bool LogWriteNecessary { get; set; }

			/// <summary>
			/// Mapping product type from selectd display name on unit page
			/// </summary>
			public int VrfCategoryID { get; set; }
		}

		#endregion

		#region GPS Log

		public static class GpsData
		{
			/// <summary>
			/// Stores the new location. If no country has been recorded yet, it copies the raw
			/// country and state to the ad globals and app properties. It then replaces the cached
			/// country and state with the admin-area table's values when exactly one row matches.
			/// </summary>
			public static async Task SetGpsData(LocationEventArgs lastGps)
			{
				_lastGps = lastGps;
				LastUpdate = DateTime.Now;

				if (string.IsNullOrEmpty(Globals.AdGPSCountryCode))
				{
					// These copies are taken before the table lookup below, so they hold the
					// location's own codes, not the normalized ones.
					Globals.AdGPSCountryCode = _lastGps.CountryCode;
					Globals.AdGPSStateCode = _lastGps.State;

					Application.Current.Properties[Globals.Prop_GPSCountryCode] = Globals.AdGPSCountryCode;
					Application.Current.Properties[Globals.Prop_GPSStateCode] = Globals.AdGPSStateCode;
				}

				AdminAreaDataRepository adminAreaTable = new AdminAreaDataRepository();
				var items = await adminAreaTable.GetItem(DeviceOsType, _lastGps.CountryCode, _lastGps.State);
				// Zero or several matches leave the location's own codes in place.
				if (items.Count == 1)
				{
					_lastGps.CountryCode = items[0].CountryCode;
					_lastGps.State = items[0].State;
				}
			}

			public static string CountryCode
			{
				get
				{
					// Null and empty both come back as empty text, so CSV rows and comparisons
					// never see null.
					if (string.IsNullOrEmpty(_lastGps.CountryCode))
					{
						return string.Empty;
					}

					return _lastGps.CountryCode;
				}

				// Overrides only the country while still stamping LastUpdate; State has no setter.
				set
				{
					LastUpdate = DateTime.Now;
					_lastGps.CountryCode = value;
				}
			}

			public static string State
			{
				get
				{
					if (string.IsNullOrEmpty(_lastGps.State))
					{
						return string.Empty;
					}

					return _lastGps.State;
				}
			}

			public static DateTime LastUpdate { get; set; }

			/// <summary>
			/// Starts as a new empty instance, so the getters can be read before any location
			/// arrives.
			/// </summary>
			private static LocationEventArgs _lastGps = new LocationEventArgs();
		}
		#endregion
	}
}
