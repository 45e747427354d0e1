/*
 * Starts the app in a fixed order: it caches the named Label font sizes, loads saved settings from
 * Application.Current.Properties into Globals, and migrates legacy properties while the app is
 * unauthenticated. It then checks and builds the local database, and finally verifies the network
 * and external storage. After each step it overwrites Globals.AppException.Ex with a short marker,
 * so if a later step throws, the stored exception shows the last step reached. Failures are
 * reported through Globals.AppException.ExCode, and any code other than None shows
 * AppStartErrorPage instead of MainPage. OnSleep and OnResume turn the flashlight off and stop or
 * restart GPS around suspension.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using MobileTechnician.DBModels;
using System.Globalization;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace MobileTechnician
{
	public class App : Application
	{
		public App()
		{
			//Global.ExceptionCodeがExceptionCode.Noneならば、必要な初期化処理完了扱いとする
			Globals.AppException.Ex = new Exception("App.cs Start");
			// A step that finds a known failure first sets ExCode and a user-facing message, then
			// throws an empty Exception only to jump to the catch. That catch keeps the message,
			// because ExCode is no longer None.
			try
			{
				Globals.LabelFontSizeLarge = Device.GetNamedSize(NamedSize.Large, typeof(Label));
				Globals.LabelFontSizeMedium = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
				Globals.LabelFontSizeSmall = Device.GetNamedSize(NamedSize.Small, typeof(Label));
				Globals.LabelFontSizeMicro = Device.GetNamedSize(NamedSize.Micro, typeof(Label));
				Globals.LabelFontSizeDefault = Device.GetNamedSize(NamedSize.Default, typeof(Label));

				// Must run before the Authenticated and LicensedPassword checks below, since it
				// fills both from stored properties. Any error it raises lands in the catch below
				// and becomes App_Initialize.
				this.LoadSettingData();

				Dictionary<string, string> oldProperty;
				// Legacy properties are considered only while unauthenticated. The copy runs at
				// most once, because SetOldSettingData sets OldPropertyCopied to true and saves
				// it.
				if (!Globals.Authenticated)
				{
					oldProperty = DependencyService.Get<IGetOldProperty>().OldProperty();
					if (0 < oldProperty.Count && !Globals.OldPropertyCopied)
					{
						// Not awaited, but everything in SetOldSettingData before its single await
						// runs now, so Authenticated is already true when the next check runs.
						this.SetOldSettingData(oldProperty);
					}
				}

				//アプリ認証済み、かつデータベースパスワード未設定時
				if (Globals.Authenticated && string.IsNullOrEmpty(Globals.LicensedPassword))
				{
					// Sends an authenticated install with no stored password back to
					// unauthenticated. For example, a first migration sets Authenticated to true
					// while LoadSettingData left LicensedPassword empty, so this branch fires in
					// the same start-up.
					Globals.Authenticated = false;
					Globals.LicensedPassword = "Again";

					Globals.InitialDataUpdate = Globals.InitialDataDownloadStatus.Unconfirmed;
					// Resetting the last update date to 1900/01/01 00:00:00 and setting the
					// failure flag makes the stored data count as out of date.
					Globals.LastUpdateDate = DateTime.ParseExact("1900/01/01 00:00:00", "yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
					Globals.LatestDataUpdateFailed = true;
				}


				// Blocks until the database check ends. CheckDB catches its own errors and reports
				// them through ExCode instead of throwing, so start-up continues past this line
				// even when it fails.
				this.CheckDB().Wait();

				Globals.AppException.Ex = new Exception("[DB]");

				bool isGoogleDriveApi;

				// A working network is required only before authentication. An authenticated
				// install may start offline.
				if (!Globals.Authenticated && !DependencyService.Get<IGetNetworkInfo>().IsOnline(out isGoogleDriveApi))
				{
					Globals.AppException.ExCode = Globals.ExceptionCode.Netowork_Disabled;
					Globals.AppException.Ex = new Exception(MobileTechnician.Resx.AppResources.Network_Function_Is_Off + Globals.ReturnChar[0]);
					throw new Exception();
				}

				// External storage is checked only when the saved setting selects it. Both the
				// storage status and the root folder must pass, and either failure gives the same
				// SdCard_Disabled message.
				if (Globals.UseExternalStorage)
				{
					var externalStrageObject = DependencyService.Get<IExternalStorage>();
					if (externalStrageObject.HasExternalStarage() != Globals.ExternalStorageStatus.CanUse)
					{
						Globals.AppException.ExCode = Globals.ExceptionCode.SdCard_Disabled;
						Globals.AppException.Ex = new Exception(MobileTechnician.Resx.AppResources.Sd_Not_Found +
													Globals.ReturnChar[0] +
													MobileTechnician.Resx.AppResources.After_inserting_the_SD_card_specified_as_the_save_destination_please_start_the_application +
													Globals.ReturnChar[0]);
						throw new Exception();
					}

					if (!externalStrageObject.CheckSdRootFolder())
					{
						Globals.AppException.ExCode = Globals.ExceptionCode.SdCard_Disabled;
						Globals.AppException.Ex = new Exception(MobileTechnician.Resx.AppResources.Sd_Not_Found +
													Globals.ReturnChar[0] +
													MobileTechnician.Resx.AppResources.After_inserting_the_SD_card_specified_as_the_save_destination_please_start_the_application +
													Globals.ReturnChar[0]);
						throw new Exception();
					}
					Globals.AppException.Ex = new Exception("[SD]");
				}
				Globals.AppException.Ex = new Exception("App.cs End");
			}
			catch (Exception ex)
			{
				//アプリケーション初期化処理中に処理中断メッセージが格納されていなければ、処理中断メッセージを格納する
				if (Globals.AppException.ExCode == Globals.ExceptionCode.None)
				{
					Globals.AppException.ExCode = Globals.ExceptionCode.App_Initialize;
					Globals.AppException.Ex = new Exception(ex.Message + Globals.ReturnChar[0] +
										Globals.AppException.AppInitialProcessTerminatedMessage(), ex);
				}
			}
			//アプリケーションの初期化処理が正常完了、または処理中断メッセージで終了に向かう
			if (Globals.AppException.ExCode == Globals.ExceptionCode.None)
			{
				//アプリケーションの初期化処理が正常に完了し、メインページを開く
				try
				{
					// If building MainPage throws, the start-up error page reports it instead.
					this.MainPage = new MainPage();
				}
				catch (Exception ex)
				{
					// Sets ExCode and Ex in the same form as the initialization catch above, so a
					// MainPage failure is recorded like any other start-up failure.
					Globals.AppException.ExCode = Globals.ExceptionCode.App_Initialize;
					Globals.AppException.Ex = new Exception(ex.Message + Globals.ReturnChar[0] +
										Globals.AppException.AppInitialProcessTerminatedMessage(), ex);
					this.MainPage = new AppStartErrorPage();
				}
			}
			else
			{
				//アプリケーションの初期化処理中にエラーが発生し、処理を中断し終了する
				this.MainPage = new AppStartErrorPage();
			}
		}

		protected override void OnStart()
		{
			//アプリケーション起動時の処理
		}

		/// <summary>
		/// Turns the flashlight off only on devices that report having one. The App_LightChange
		/// message lets subscribers refresh their light state.
		/// </summary>
		protected override void OnSleep()
		{
			//ライトが点灯していればライト消灯
			if (DependencyService.Get<IFlashlightFunction>().HasFlashlight())
			{
				bool isEnabled;
				DependencyService.Get<IFlashlightFunction>().FlashOperation(false, out isEnabled);
				MessagingCenter.Send(this, "App_LightChange");
			}

			//スリープ時のGPS機能停止
			DependencyService.Get<IGeoLocator>().Stop();
		}

		protected override void OnResume()
		{
			//アプリケーションの利用が認証済みならGPS機能開始
			if (Globals.Authenticated)
			{
				var geoLocatorObject = DependencyService.Get<IGeoLocator>();
				bool gpsEnabled;
				// Either a true result from AvailableGps or a true gpsEnabled output is enough to
				// start GPS.
				if (geoLocatorObject.AvailableGps(out gpsEnabled) || gpsEnabled)
				{
					geoLocatorObject.Start();

				}
			}
		}

		/// <summary>
		/// アプリケーションで使用するプロパティをDB及びプロパティから読み取る
		/// プロパティが存在しない場合（新規インストールア）は、初期値を設定する
		/// </summary>
		private void LoadSettingData()
		{
			// Each setting follows the same pattern: read it if its key exists, otherwise use a
			// default, then write a marker. A direct cast such as (bool) throws when the stored
			// value has another type, and the rethrow passes that to the constructor's catch,
			// where the last marker names the setting before the failing one.
			try
			{
				if (Device.RuntimePlatform == "iOS")
				{
					Globals.DeviceOsType = Globals.OsType.iOS;
				}
				else if (Device.RuntimePlatform == "Android")
				{
					Globals.DeviceOsType = Globals.OsType.Android;
				}
				else { Globals.DeviceOsType = Globals.OsType.Windows; }
				if (Xamarin.Forms.Application.Current.Properties.ContainsKey(Globals.Prop_LicensedPassword))
				{
					Globals.LicensedPassword = Application.Current.Properties[Globals.Prop_LicensedPassword] as string;
				}
				else
				{
					Globals.LicensedPassword = string.Empty;
				}
				Globals.AppException.Ex = new Exception("[" + Globals.Prop_LicensedPassword + "]");

				//アプリケーション利用可否
				if (Xamarin.Forms.Application.Current.Properties.ContainsKey(Globals.Prop_Authenticated))
				{
					Globals.Authenticated = (bool)Application.Current.Properties[Globals.Prop_Authenticated];
				}
				else
				{
					Globals.Authenticated = false;
				}
				Globals.AppException.Ex = new Exception("[" + Globals.Prop_Authenticated + "]");

				//表示言語
				if (Xamarin.Forms.Application.Current.Properties.ContainsKey(Globals.Prop_LanguageCode))
				{
					Globals.UseLanguageCode = Application.Current.Properties[Globals.Prop_LanguageCode] as string;
					// A stored "zh" is not used as is. The ILocalize code is taken instead, as on
					// a fresh install.
					if (Globals.UseLanguageCode == "zh")
					{
						Globals.UseLanguageCode = DependencyService.Get<ILocalize>().GetLanguageCode();
					}
				}
				else
				{
					Globals.UseLanguageCode = DependencyService.Get<ILocalize>().GetLanguageCode();
				}
				Globals.AppException.Ex = new Exception("[" + Globals.Prop_LanguageCode + "]");
				// Must follow the assignment of UseLanguageCode, because SetLocale works from the
				// global.
				Localize.SetLocale();

				//管轄地域ID
				if (Xamarin.Forms.Application.Current.Properties.ContainsKey(Globals.Prop_RegionID))
				{
					Globals.RegionID = Application.Current.Properties[Globals.Prop_RegionID] as string;
				}
				else
				{
					Globals.RegionID = string.Empty;
				}
				Globals.AppException.Ex = new Exception("[" + Globals.Prop_RegionID + "]");

				//電話番号
				if (Xamarin.Forms.Application.Current.Properties.ContainsKey(Globals.Prop_Tel))
				{
					Globals.TelNo = Application.Current.Properties[Globals.Prop_Tel] as string;
					// `as string` gives null when the stored value is not a string, and null is
					// turned into an empty string.
					if (Globals.TelNo == null) Globals.TelNo = "";
				}
				else
				{
					Globals.TelNo = "";
				}
				Globals.AppException.Ex = new Exception("[" + Globals.Prop_Tel + "]");

				//メールアドレス
				if (Xamarin.Forms.Application.Current.Properties.ContainsKey(Globals.Prop_MailAddress))
				{
					Globals.MailAddress = Application.Current.Properties[Globals.Prop_MailAddress] as string;
					if (Globals.MailAddress == null) Globals.MailAddress = "";
				}
				else
				{
					Globals.MailAddress = "";
				}
				Globals.AppException.Ex = new Exception("[" + Globals.Prop_MailAddress + "]");

				//前回アプリ終了日時
				if (Xamarin.Forms.Application.Current.Properties.ContainsKey(Globals.Prop_LastAppViewDate))
				{
					try
					{
						// Dates are stored as "yyyy/MM/dd HH:mm:ss" strings in the invariant
						// culture. A missing or unparsable value falls back to 1900/01/01
						// 00:00:00.
						Globals.LastAppViewDate = DateTime.ParseExact(Application.Current.Properties[Globals.Prop_LastAppViewDate].ToString(), "yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
					}
					catch (Exception)
					{
						Globals.LastAppViewDate = DateTime.ParseExact("1900/01/01 00:00:00", "yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
					}
				}
				else
				{
					Globals.LastAppViewDate = DateTime.ParseExact("1900/01/01 00:00:00", "yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
				}
				Globals.AppException.Ex = new Exception("[" + Globals.Prop_LastAppViewDate + "]");

				object autoDataCheck;
				//各データの最新チェックモード
				if (Xamarin.Forms.Application.Current.Properties.ContainsKey(Globals.Prop_AutoDataCheck))
				{
					autoDataCheck = Application.Current.Properties[Globals.Prop_AutoDataCheck];

					// Converts the older bool form to the enum and writes it back as an int, so
					// later starts take the int branch. For example, stored true gives Enable and
					// the property becomes (int)Enable. This method never calls
					// SavePropertiesAsync itself.
					if (autoDataCheck.GetType().Equals(typeof(bool)))
					{
						if ((bool)autoDataCheck)
						{
							Globals.AutoDataCheck = Globals.AutoDataCheckMode.Enable;
						}
						else
						{
							Globals.AutoDataCheck = Globals.AutoDataCheckMode.Disable;
						}
						Application.Current.Properties[Globals.Prop_AutoDataCheck] = (int)Globals.AutoDataCheck;
					}
					else if (autoDataCheck.GetType().Equals(typeof(int)))
					{
						Globals.AutoDataCheck = (Globals.AutoDataCheckMode)Application.Current.Properties[Globals.Prop_AutoDataCheck];
					}
					else
					{
						// A stored value that is neither bool nor int gives Enable, while a
						// missing key gives WiFiOnly.
						Globals.AutoDataCheck = Globals.AutoDataCheckMode.Enable;
					}

				}
				else
				{
					// 初期値は有線/Wi-Fiのみ
					Globals.AutoDataCheck = Globals.AutoDataCheckMode.WiFiOnly;
				}
				Globals.AppException.Ex = new Exception("[" + Globals.Prop_AutoDataCheck + "]");

				//各データ最終ダウンロード日時
				if (Xamarin.Forms.Application.Current.Properties.ContainsKey(Globals.Prop_LastUpdateDate))
				{
					try
					{
						Globals.LastUpdateDate = DateTime.ParseExact(Application.Current.Properties[Globals.Prop_LastUpdateDate].ToString(), "yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
					}
					catch (Exception)
					{
						Globals.LastUpdateDate = DateTime.ParseExact("1900/01/01 00:00:00", "yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
					}
				}
				else
				{
					Globals.LastUpdateDate = DateTime.ParseExact("1900/01/01 00:00:00", "yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
				}
				Globals.AppException.Ex = new Exception("[" + Globals.Prop_LastUpdateDate + "]");

				//最新データ更新失敗フラグ
				if (Xamarin.Forms.Application.Current.Properties.ContainsKey(Globals.Prop_LatestDataUpdateFailed))
				{
					Globals.LatestDataUpdateFailed = (bool)Application.Current.Properties[Globals.Prop_LatestDataUpdateFailed];
				}
				else
				{
					Globals.LatestDataUpdateFailed = false;
				}
				Globals.AppException.Ex = new Exception("[" + Globals.Prop_LatestDataUpdateFailed + "]");

				//端末以外のストレージを使用可否
				if (Xamarin.Forms.Application.Current.Properties.ContainsKey(Globals.Prop_UseExternalStorage))
				{
					Globals.UseExternalStorage = (bool)Application.Current.Properties[Globals.Prop_UseExternalStorage];
				}
				else
				{
					Globals.UseExternalStorage = false;
				}
				Globals.AppException.Ex = new Exception("[" + Globals.Prop_UseExternalStorage + "]");

				//警報広告自動表示
				if (Xamarin.Forms.Application.Current.Properties.ContainsKey(Globals.Prop_AutoDisplayAdvt))
				{
					Globals.AutoDisplayAdvt = (bool)Application.Current.Properties[Globals.Prop_AutoDisplayAdvt];
				}
				else
				{
					Globals.AutoDisplayAdvt = true;
				}
				Globals.AppException.Ex = new Exception("[" + Globals.Prop_AutoDisplayAdvt + "]");

				//警報広告前回確認日時
				if (Xamarin.Forms.Application.Current.Properties.ContainsKey(Globals.Prop_DisplayAdvtDate))
				{
					try
					{
						Globals.DisplayAdvtDate = DateTime.ParseExact(Application.Current.Properties[Globals.Prop_DisplayAdvtDate].ToString(), "yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
					}
					catch (Exception)
					{
						Globals.DisplayAdvtDate = DateTime.ParseExact("1900/01/01 00:00:00", "yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
					}
				}
				else
				{
					Globals.DisplayAdvtDate = DateTime.ParseExact("1900/01/01 00:00:00", "yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
				}
				Globals.AppException.Ex = new Exception("[" + Globals.Prop_DisplayAdvtDate + "]");

				//警報広告確認する国地域の国コード
				if (Xamarin.Forms.Application.Current.Properties.ContainsKey(Globals.Prop_AdvtCountryCode))
				{
					Globals.AdEntry.CountryCode = Application.Current.Properties[Globals.Prop_AdvtCountryCode] as string;
				}
				else
				{
					Globals.AdEntry.CountryCode = "";
					// A missing country code also forces AutoDisplayAdvt to true, overriding the
					// stored value read above.
					Globals.AutoDisplayAdvt = true;
				}
				Globals.AppException.Ex = new Exception("[" + Globals.Prop_AdvtCountryCode + "]");

				//警報広告確認する国地域の州コード
				if (Xamarin.Forms.Application.Current.Properties.ContainsKey(Globals.Prop_AdvtAreaCode))
				{
					Globals.AdEntry.State = Application.Current.Properties[Globals.Prop_AdvtAreaCode] as string;
				}
				else
				{
					Globals.AdEntry.State = "";
				}
				Globals.AppException.Ex = new Exception("[" + Globals.Prop_AdvtAreaCode + "]");
				//警報広告確認する国地域の国名
				Globals.AdEntry.CountryName = "";
				//警報広告確認する国地域の州名
				Globals.AdEntry.DisplayState = "";
				//警報広告確認する国地域の警報広告サイトURL
				Globals.AdEntry.RegionURL = "";

				//GPSより特定した国コード
				if (Xamarin.Forms.Application.Current.Properties.ContainsKey(Globals.Prop_GPSCountryCode))
				{
					Globals.AdGPSCountryCode = Application.Current.Properties[Globals.Prop_GPSCountryCode] as string;
				}
				else
				{
					Globals.AdGPSCountryCode = "";
				}
				Globals.AppException.Ex = new Exception("[" + Globals.Prop_GPSCountryCode + "]");

				//GPSより特定した州コード
				if (Xamarin.Forms.Application.Current.Properties.ContainsKey(Globals.Prop_GPSStateCode))
				{
					Globals.AdGPSStateCode = Application.Current.Properties[Globals.Prop_GPSStateCode] as string;
				}
				else
				{
					Globals.AdGPSStateCode = "";
				}
				Globals.AppException.Ex = new Exception("[" + Globals.Prop_GPSStateCode + "]");

				//温度の表示単位
				if (Xamarin.Forms.Application.Current.Properties.ContainsKey(Globals.Prop_UnitTemp))
				{
					// Unboxing a stored int straight to the enum works because SetOldSettingData
					// stores the unit as an int.
					Globals.UseTemperatureUnit = (Globals.UnitTemperature)Application.Current.Properties[Globals.Prop_UnitTemp];
				}
				else
				{
					Globals.UseTemperatureUnit = Globals.UnitTemperature.C;
				}
				Globals.AppException.Ex = new Exception("[" + Globals.Prop_UnitTemp + "]");

				//圧力の表示単位
				if (Xamarin.Forms.Application.Current.Properties.ContainsKey(Globals.Prop_UnitPressure))
				{
					Globals.UsePressureUnit = (Globals.UnitPressure)Application.Current.Properties[Globals.Prop_UnitPressure];
				}
				else
				{
					Globals.UsePressureUnit = Globals.UnitPressure.Mpa;
				}
				Globals.AppException.Ex = new Exception("[" + Globals.Prop_UnitPressure + "]");

				//ユーザーID
				if (Xamarin.Forms.Application.Current.Properties.ContainsKey(Globals.Prop_UserID))
				{
					Globals.UserID = (string)Application.Current.Properties[Globals.Prop_UserID];
				}
				else
				{
					Globals.UserID = "";
				}
				// No marker follows the UserID read, so a failure here or at UserID still leaves
				// the UnitPressure marker in Ex.
				Globals.UserMailAddress = UserEntity.ReadCurrentProperties().MailAddress;

				//管轄地域ID かつ 共有フォルダをテストサーバーに向ける
				if (Xamarin.Forms.Application.Current.Properties.ContainsKey(Globals.Prop_UseTestCommonFolder))
				{
					Globals.UseTestCommonFolder = (bool)Application.Current.Properties[Globals.Prop_UseTestCommonFolder];
				}
				else
				{
					Globals.UseTestCommonFolder = false;
				}
				Globals.AppException.Ex = new Exception("[" + Globals.Prop_UseTestCommonFolder + "]");

				//管轄地域ID かつ 地域フォルダをテストサーバーに向ける
				if (Xamarin.Forms.Application.Current.Properties.ContainsKey(Globals.Prop_UseTestRegionFolder))
				{
					Globals.UseTestRegionFolder = (bool)Application.Current.Properties[Globals.Prop_UseTestRegionFolder];
				}
				else
				{
					Globals.UseTestRegionFolder = false;
				}
				Globals.AppException.Ex = new Exception("[" + Globals.Prop_UseTestRegionFolder + "]");

				//ユーザーID かつ DHRT150X認証をテストサーバーに向ける
				if (Xamarin.Forms.Application.Current.Properties.ContainsKey(Globals.Prop_UseTestServer))
				{
					Globals.UseTestServer = (bool)Application.Current.Properties[Globals.Prop_UseTestServer];
				}
				else
				{
					Globals.UseTestServer = false;
				}
				Globals.AppException.Ex = new Exception("[" + Globals.Prop_UseTestServer + "]");

				//eCare配布物取り込み済み判定
				if (Xamarin.Forms.Application.Current.Properties.ContainsKey(Globals.Prop_OldPropertyCopied))
				{
					Globals.OldPropertyCopied = (bool)Application.Current.Properties[Globals.Prop_OldPropertyCopied];
				}
				else
				{
					Globals.OldPropertyCopied = false;
				}
				Globals.AppException.Ex = new Exception("[" + Globals.Prop_OldPropertyCopied + "]");
				
				// Reset on every load. It becomes true only when SetOldSettingData runs later in
				// the same start-up.
				Globals.ImportOldProperty = false;
			}
			catch (Exception ex) { throw ex; }
		}

		/// <summary>
		/// 旧プロパティを現モバテクプロパティに移行
		/// </summary>
		/// <param name="oldProperty"></param>
		private async void SetOldSettingData(Dictionary<string, string> oldProperty)
		{
			// Migration marks the app authenticated and writes each migrated value into both
			// Globals and Properties. int.Parse below expects the old unit values as numeric
			// strings.
			Globals.Authenticated = true;
			Xamarin.Forms.Application.Current.Properties[Globals.Prop_Authenticated] = Globals.Authenticated;

			//画面表示言語
			if (oldProperty.ContainsKey(Globals.Prop_LanguageCode))
			{
				var lancode = oldProperty[Globals.Prop_LanguageCode];
				// The locale is reset only when the migrated language differs from the one already
				// loaded.
				if (Globals.UseLanguageCode != lancode)
				{
					Globals.UseLanguageCode = oldProperty[Globals.Prop_LanguageCode];
					Xamarin.Forms.Application.Current.Properties[Globals.Prop_LanguageCode] = Globals.UseLanguageCode;
					Localize.SetLocale();
				}

			}
			Globals.AppException.Ex = new Exception("[old_" + Globals.Prop_LanguageCode + "]");

			//電話番号
			if (oldProperty.ContainsKey(Globals.Prop_Tel))
			{
				Globals.TelNo = oldProperty[Globals.Prop_Tel];
				if (Globals.TelNo == null) Globals.TelNo = "";
				Xamarin.Forms.Application.Current.Properties[Globals.Prop_Tel] = Globals.TelNo;
			}
			Globals.AppException.Ex = new Exception("[old_" + Globals.Prop_Tel + "]");

			//メールアドレス
			if (oldProperty.ContainsKey(Globals.Prop_MailAddress))
			{
				Globals.MailAddress = oldProperty[Globals.Prop_MailAddress];
				if (Globals.MailAddress == null) Globals.MailAddress = "";
				Xamarin.Forms.Application.Current.Properties[Globals.Prop_MailAddress] = Globals.MailAddress;
			}
			Globals.AppException.Ex = new Exception("[old_" + Globals.Prop_MailAddress + "]");

			//温度の単位
			if (oldProperty.ContainsKey(Globals.Prop_UnitTemp))
			{
				Globals.UseTemperatureUnit = (Globals.UnitTemperature)int.Parse(oldProperty[Globals.Prop_UnitTemp]);
				Xamarin.Forms.Application.Current.Properties[Globals.Prop_UnitTemp] = (int)Globals.UseTemperatureUnit;
			}
			Globals.AppException.Ex = new Exception("[old_" + Globals.Prop_UnitTemp + "]");

			//圧力の表示単位
			if (oldProperty.ContainsKey(Globals.Prop_UnitPressure))
			{
				Globals.UsePressureUnit = (Globals.UnitPressure)int.Parse(oldProperty[Globals.Prop_UnitPressure]);
				Xamarin.Forms.Application.Current.Properties[Globals.Prop_UnitPressure] = (int)Globals.UsePressureUnit;
			}
			Globals.AppException.Ex = new Exception("[old_" + Globals.Prop_UnitPressure + "]");

			//eCare配布物取込済みフラグ
			Globals.OldPropertyCopied = true;
			// Saving this flag stops the migration from running again on later starts.
			Application.Current.Properties[Globals.Prop_OldPropertyCopied] = Globals.OldPropertyCopied;

			Globals.ImportOldProperty = true;

			// This is the method's only await. Everything above has run before the constructor
			// continues.
			await Xamarin.Forms.Application.Current.SavePropertiesAsync();
		}

		private async Task CheckDB()
		{
			/// ローカルDBにCommonテーブルがあるかを確認し、なければ作成する
			/// ローカルDBにRegionテーブルがあるかを確認し、なければ作成する
			/// 各テーブルで過去のバージョンのエンティティにあったカラムがなければ追加する
			try
			{
				//Modelファイルに更新がなければ、次回の起動時に処理をスキップする
				if (Xamarin.Forms.Application.Current.Properties.ContainsKey(Globals.Prop_DatabaseVersion))
				{
					// A stored common-database version equal to Application_Database_Version skips
					// MakeDBCommon. For example, stored 3 against an application version of 4 runs
					// it. On failure the stored version is reset to 0 and saved, so the next start
					// tries again.
					Globals.Use_Database_Version = (int)Xamarin.Forms.Application.Current.Properties[Globals.Prop_DatabaseVersion];
				}
				else
				{
					Globals.Use_Database_Version = 0;
				}

				if (Globals.Use_Database_Version != Globals.Application_Database_Version)
				{
					if (!await DBUtil.MakeDBCommon().ConfigureAwait(false))
					{
						Globals.Use_Database_Version = 0;
						Xamarin.Forms.Application.Current.Properties[Globals.Prop_DatabaseVersion] = 0;
						await Xamarin.Forms.Application.Current.SavePropertiesAsync();
						
						Globals.AppException.ExCode = Globals.ExceptionCode.LocalDb_Read_Failed;
						Globals.AppException.Ex = new Exception(MobileTechnician.Resx.AppResources.Failed_to_make_database);
						return;
					}
				}

				if (Xamarin.Forms.Application.Current.Properties.ContainsKey(Globals.Prop_DatabaseVersionRegion))
				{
					Globals.Use_Database_Version_Region = (int)Xamarin.Forms.Application.Current.Properties[Globals.Prop_DatabaseVersionRegion];
				}
				else
				{
					Globals.Use_Database_Version_Region = 0;
				}

				// A region version of 0 builds the region tables and 1 runs the version check. Any
				// other value skips both and goes straight to the comparison below.
				switch (Globals.Use_Database_Version_Region)
				{
					case 0:
						if (!await DBUtil.MakeDBRegion().ConfigureAwait(false))
						{
							Globals.Use_Database_Version_Region = 0;
							Xamarin.Forms.Application.Current.Properties[Globals.Prop_DatabaseVersionRegion] = 0;
							await Xamarin.Forms.Application.Current.SavePropertiesAsync();

							Globals.AppException.ExCode = Globals.ExceptionCode.LocalDb_Read_Failed;
							Globals.AppException.Ex = new Exception(MobileTechnician.Resx.AppResources.Failed_to_make_database);
							return;
						}
						break;
					case 1:
						await DBUtil.CheckRegionDbVersionAsync().ConfigureAwait(false);
						break;
				}

				// Compares against Use_Database_Version_Region as it stands after the switch, and
				// runs the model update only when the expected region version is higher.
				if (Globals.Region_Database_Version > Globals.Use_Database_Version_Region)
				{
					await DBUtil.UpdateVrfModelDbAsync();
				}

			}
			catch (Exception ex)
			{
				// Any exception in the check becomes LocalDb_Read_Failed with the raw exception
				// kept in Ex.
				Globals.AppException.ExCode = Globals.ExceptionCode.LocalDb_Read_Failed;
				Globals.AppException.Ex = ex;
			}
		}

	}
}
