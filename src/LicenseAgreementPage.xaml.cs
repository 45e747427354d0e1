/*
 * Drives a first-run setup screen that walks through four panels on one page (terms of use,
 * privacy policy, password authentication, then language and region choice) by toggling which
 * StackLayout is visible. Accepting the terms clears and re-downloads the local data from S3
 * before the password panel appears. A correct password fills the language and region pickers,
 * which write Globals.UseLanguageCode and Globals.RegionID. The Done step copies these and other
 * settings into Application.Current.Properties, saves them and pops this modal page. Shared state
 * lives in Globals and in _regionItems, whose order must match pickerRegion's items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using System.IO;
using System.IO.Compression;
using SkiaSharp.Views.Forms;
using System.Threading.Tasks;
using PCLStorage;
using MobileTechnician.EffectHelpers;

using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Application = Xamarin.Forms.Application;

namespace MobileTechnician
{
	public partial class LicenseAgreementPage : ContentPage
	{
		/// <summary>
		/// Entered passwords are compared with this constant, and the same value is stored as
		/// Globals.LicensedPassword once setup finishes.
		/// </summary>
		private const string AuthenticationPassword = "<authentication-password>";

		/// <summary>
		/// Region rows for the current language, loaded in the same order as pickerRegion's items
		/// so that a picker index can be used directly as a list index.
		/// </summary>
		List<TroubleshootingRetionItem> _regionItems;

		/// <summary>
		/// Starts on the license panel with the other panels hidden, loads the localized texts and
		/// wires the handlers that move between panels.
		/// </summary>
		public LicenseAgreementPage()
		{
			InitializeComponent();

			BackgroundColor = Color.FromHex("#1450b3");
			stkLicense.IsVisible = true;
			stkAuth.IsVisible = false;
			stkLanguage.IsVisible = false;
			stkMain.IsVisible = true;
			stkPrivacyPolicy.IsVisible = false;
			lblTitleLicense.Text = Resx.AppResources.TermsOfUse;
			lblTitleLicense.FontSize = Globals.LabelFontSizeLarge;
			lblLicense.LinkTextColor = Color.FromRgb(255, 204, 0);
			lblPrivacyPolicy.LinkTextColor = Color.FromRgb(255, 204, 0);
			Stream license = null;
			Stream privacy = null;
			// Any code not listed here, including null, falls to the English texts.
			switch (Globals.UseLanguageCode)
			{
				case "de":
					license = MobileTechnician.Resources.LicenseAgreementDe;
					privacy = MobileTechnician.Resources.PrivacyPolicyDe;
					break;
				case "el":
					license = MobileTechnician.Resources.LicenseAgreementEl;
					privacy = MobileTechnician.Resources.PrivacyPolicyEl;
					break;
				case "es":
					license = MobileTechnician.Resources.LicenseAgreementEs;
					privacy = MobileTechnician.Resources.PrivacyPolicyEs;
					break;
				case "fr":
					license = MobileTechnician.Resources.LicenseAgreementFr;
					privacy = MobileTechnician.Resources.PrivacyPolicyFr;
					break;
				case "it":
					license = MobileTechnician.Resources.LicenseAgreementIt;
					privacy = MobileTechnician.Resources.PrivacyPolicyIt;
					break;
                case "pl":
                    license = MobileTechnician.Resources.LicenseAgreementPl;
                    privacy = MobileTechnician.Resources.PrivacyPolicyPl;
                    break;
                case "pt":
					license = MobileTechnician.Resources.LicenseAgreementPt;
					privacy = MobileTechnician.Resources.PrivacyPolicyPt;
					break;
				case "ru":
					license = MobileTechnician.Resources.LicenseAgreementRu;
					privacy = MobileTechnician.Resources.PrivacyPolicyRu;
					break;
				case "tr":
					license = MobileTechnician.Resources.LicenseAgreementTr;
					privacy = MobileTechnician.Resources.PrivacyPolicyTr;
					break;
				case "zh-Hans":
					license = MobileTechnician.Resources.LicenseAgreementZhHans;
					privacy = MobileTechnician.Resources.PrivacyPolicyZhHans;
					break;
				case "zh-Hant":
					license = MobileTechnician.Resources.LicenseAgreementZhHant;
					privacy = MobileTechnician.Resources.PrivacyPolicyZhHant;
					break;
				default:
					license = MobileTechnician.Resources.LicenseAgreementEn;
					privacy = MobileTechnician.Resources.PrivacyPolicyEn;
					break;
			}

			// Reads each embedded document whole into its label as plain text.
			using (StreamReader streamReader = new StreamReader(license))
			{
				lblLicense.Text = streamReader.ReadToEnd();
			}

			using (StreamReader streamReader = new StreamReader(privacy))
			{
				lblPrivacyPolicy.Text = streamReader.ReadToEnd();
			}
			license.Dispose();
			privacy.Dispose();

			btnAgree.Text = Resx.AppResources.Accept;

			lblPrivacyLink.FontSize = Globals.LabelFontSizeSmall;
			lblPrivacyLink.TextColor = Globals.LabelFontColor;
			// Underlined so the label reads as a tappable link; the tap handler below switches to
			// the privacy panel.
			lblPrivacyLink.Effects.Add(new UnderlineEffect());

			lblTitlePrivacyPolicy.Text = Resx.AppResources.Privacy_Policy;
			lblTitlePrivacyPolicy.FontSize = Globals.LabelFontSizeLarge;
			lblPrivacyLink.Text = Resx.AppResources.Refer_to_PrivacyPolicy;
			btnPrivacyPolicy.Text = Resx.AppResources.Close;

			var tapTermsGestureRecognizer = new TapGestureRecognizer();
			// Only hides the license panel; BtnPrivacyPolicyOnClick reverses this when the Close
			// button is pressed.
			tapTermsGestureRecognizer.Tapped += (sender, e) =>
			{
				//プライバシーポリシー表示
				stkLicense.IsVisible = false;
				stkPrivacyPolicy.IsVisible = true;
			};
			lblPrivacyLink.GestureRecognizers.Add(tapTermsGestureRecognizer);

			lblTitleAuth.FontSize = Globals.LabelFontSizeLarge;
			lblTitleAuth.TextColor = Globals.LabelFontColor;
			lblTitleAuth.Text = Resx.AppResources.Authentication;
			lblPassword.FontSize = Globals.LabelFontSizeSmall;
			lblPassword.TextColor = Globals.LabelFontColor;
			lblPassword.Text = Resx.AppResources.Password;
			entryPassword.Placeholder = Resx.AppResources.Password;
			btnOk.Text = Resx.AppResources.Login;
			btnRegister.Text = Resx.AppResources.NewRegistration;

			//iOSのピッカーが更新されない現象への対策、iOSでのピッカー変更時にUpdateModeをWhenFinishedにする
			pickerLanguage.On<iOS>().SetUpdateMode(UpdateMode.WhenFinished);

			labelTitleLanguage.FontSize = Globals.LabelFontSizeLarge;
			labelTitleLanguage.TextColor = Globals.LabelFontColor;

			labelLanguage.FontSize = Globals.LabelFontSizeSmall;
			labelLanguage.TextColor = Globals.LabelFontColor;
			pickerLanguage.FontSize = Globals.LabelFontSizeSmall;

			labelRegion.FontSize = Globals.LabelFontSizeSmall;
			labelRegion.TextColor = Globals.LabelFontColor;
			pickerRegion.FontSize = Globals.LabelFontSizeSmall;
			// Attached here so any region selection updates Globals.RegionID;
			// OnPickerLanguageSelectedIndexChanged detaches it temporarily while it rebuilds the
			// list.
			pickerRegion.SelectedIndexChanged += OnPickerReagionSelectedIndexChanged;

			buttonDone.TextColor = Globals.LabelFontColor;
			buttonDone.Clicked += OnButtonDoneClickedAsync;

			// The same label texts are set again after a language change, so they live in one
			// method.
			SetControlText();
		}

		protected override bool OnBackButtonPressed()
		{
			// Returning false tells Xamarin.Forms that this page did not handle the back press.
			return false;
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
			if (stkLicense.IsVisible)
			{
				// The reminder appears only while the license panel is still showing and the
				// stored licensed password holds the marker "Again".
				if (Globals.LicensedPassword == "Again")
				{
                    // Not awaited, so OnAppearing returns while the alert is still open.
                    LicenseAgainMessageAsync();
                }
			}
		}

        private async void LicenseAgainMessageAsync()
        {
            // Joins the four message parts with the first entry of Globals.ReturnChar so that each
            // part starts on its own line.
            string message = Resx.AppResources.LicenseAgain1 + Globals.ReturnChar[0] + Resx.AppResources.LicenseAgain2 + Globals.ReturnChar[0]
                + Resx.AppResources.LicenseAgain3 + Globals.ReturnChar[0]
                + Resx.AppResources.LicenseAgain4;
            await DisplayAlert(string.Empty, message, Resx.AppResources.OK);
        }
        /// <summary>
        /// 「同意する」ボタンの処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public async void BtnAgreeOnClick(object sender, EventArgs args)
		{
			// The button stays disabled and shows a wait text for the whole download, which blocks
			// repeated taps; every failure path below restores both.
			btnAgree.IsEnabled = false;
            btnAgree.Text = Resx.AppResources.PleaseWait;

            // Set before any download, so it is already true if a later step fails.
            Globals.Authenticated = true;

			//ダウンロードや端末内更新エラーのリトライのため、古いデータベースフォルダを取り除く
			try
			{
				string appDataDirectory = AwsUtility.GetLocalRootFolder();
				var rootFolder = await FileSystem.Current.GetFolderFromPathAsync(appDataDirectory);
				// Only a folder counts; the check result must be FolderExists, so a missing entry
				// skips the delete.
				if (await rootFolder.CheckExistsAsync("Databases") == ExistenceCheckResult.FolderExists)
				{
					var folder = await rootFolder.GetFolderAsync("Databases");
					await folder.DeleteAsync();
				}
				if (await rootFolder.CheckExistsAsync("PDF") == ExistenceCheckResult.FolderExists)
				{
					var folder = await rootFolder.GetFolderAsync("PDF");
					await folder.DeleteAsync();
				}

				//アップロード先フォルダ作成
				await Globals.UsedLog.MakeUploadFolders();

				//ダウンロードと端末内更新

				IFolder downloadRootFolder = await AwsUtility.GetS3DownloadFolder(rootFolder, true);

				//DBチェックファイルをダウンロードする
				string awsCommonFolderName = await AwsUtility.GetS3FolderName(downloadRootFolder, "Common");
				// A missing Common folder name means nothing can be downloaded; the user sees the
				// alert and stays on the license panel to try again.
				if (string.IsNullOrEmpty(awsCommonFolderName))
				{
					Globals.AppException.ExCode = Globals.ExceptionCode.License_Page;
					Globals.AppException.Ex = new Exception(Resx.AppResources.Download_Check_Failed);
                    await DisplayAlert(Resx.AppResources.Contact_your_service_personnel, Globals.AppException.DisplayMessage(false), Resx.AppResources.OK);
					btnAgree.IsEnabled = true;
                    btnAgree.Text = Resx.AppResources.Accept;
					return;
				}
				// Fetches the DB check file into downloadRootFolder, where
				// CheckLicenseNecessaryDateAsync reads it next.
				if (!(await AwsUtility.S3Download("Common/" + awsCommonFolderName, DbCheckRepository.FileName, downloadRootFolder, string.Empty)))
				{
					Globals.AppException.ExCode = Globals.ExceptionCode.License_Page;
					Globals.AppException.Ex = new Exception(Resx.AppResources.Download_Check_Failed);
                    await DisplayAlert(Resx.AppResources.Contact_your_service_personnel, Globals.AppException.DisplayMessage(false), Resx.AppResources.OK);
					btnAgree.IsEnabled = true;
                    btnAgree.Text = Resx.AppResources.Accept;
                    return;
				}
				DbCheckRepository commonDbCheck = new DbCheckRepository();

				//DBチェックファイルで認証する
				if (!(await commonDbCheck.CheckLicenseNecessaryDateAsync(downloadRootFolder)))
				{
					Globals.AppException.ExCode = Globals.ExceptionCode.License_Page;
					Globals.AppException.Ex = new Exception(Resx.AppResources.Download_Check_Failed);
                    await DisplayAlert(Resx.AppResources.Contact_your_service_personnel, Globals.AppException.DisplayMessage(false), Resx.AppResources.OK);
					btnAgree.IsEnabled = true;
                    btnAgree.Text = Resx.AppResources.Accept;
                    return;
				}

				//Tableを更新する（AWS上より新たにダウンロードして必要なものは古いものを取り除く）
				if (!(await commonDbCheck.TableUpdateAsync("Common/" + awsCommonFolderName, rootFolder)))
				{
					Globals.AppException.ExCode = Globals.ExceptionCode.License_Page;
					Globals.AppException.Ex = new Exception(Resx.AppResources.Download_Check_Failed);
                    await DisplayAlert(Resx.AppResources.Contact_your_service_personnel, Globals.AppException.DisplayMessage(false), Resx.AppResources.OK);
					btnAgree.IsEnabled = true;
                    btnAgree.Text = Resx.AppResources.Accept;
                    return;
				}
				// Reached only when every step above succeeded, so a failed run leaves the
				// previous update date in place.
				Globals.LastUpdateDate = DateTime.Now;
			}
			catch (Exception ex)
			{
				// The exception is recorded in Globals.AppException but not shown, and the code
				// goes on to the GPS request and the password panel.
				Globals.AppException.ExCode = Globals.ExceptionCode.License_Page;
				Globals.AppException.Ex = ex;
            }

			// Any subscriber registered for this page type and the "GetGpsLocationInfo" key runs
			// now.
			MessagingCenter.Send<LicenseAgreementPage>(this, "GetGpsLocationInfo");

            stkLicense.IsVisible = false;
			stkAuth.IsVisible = true;
		}

		/// <summary>
		/// プライバシーポリシー→使用許諾契約書表示
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="args"></param>
		private void BtnPrivacyPolicyOnClick(object sender, EventArgs args)
		{
			stkLicense.IsVisible = true;
			stkPrivacyPolicy.IsVisible = false;
		}

		private async void OnButtonOkClicked(object sender, EventArgs args)
		{
			btnOk.IsEnabled = false;
			// Any text other than the constant fails; the button comes back through BtnReEnable
			// after its delay.
			if (entryPassword.Text == "" || entryPassword.Text != AuthenticationPassword)
			{
				await DisplayAlert(Resx.AppResources.AuthenticationError, Resx.AppResources.Password_Is_Incorrect, Resx.AppResources.OK);
				BtnReEnable();
				return;
			}

			//使用言語選択部分、選択言語の入力
			pickerLanguage.Items.Clear();
			// Picks the picker row whose dictionary key equals the current language; for example,
			// with keys en, de and fr and a current code of fr, selectIndex ends at 2, and an
			// unmatched code keeps row 0.
			int selectIndex = 0;
			int j = 0;
			foreach (KeyValuePair<string, string> item in Globals.Languages)
			{
				pickerLanguage.Items.Add(item.Value);
				if (Globals.UseLanguageCode == item.Key)
				{
					selectIndex = j;
				}
				j++;
			}
			pickerLanguage.SelectedIndex = selectIndex;
			// Attached after SelectedIndex is set, so that filling the picker does not change the
			// locale.
			pickerLanguage.SelectedIndexChanged += OnPickerLanguageSelectedIndexChanged;

			//使用言語選択部分、選択地域の入力
			TroubleshootingRegionRepository repository = new TroubleshootingRegionRepository();
			// Regions are loaded in the current language, and pickerRegion shows their names in
			// list order.
			_regionItems = await repository.GetItems(Globals.UseLanguageCode);
			pickerRegion.Items.Clear();
			foreach (TroubleshootingRetionItem item in _regionItems)
			{
				pickerRegion.Items.Add(item.RegionName);
			}
			// The region handler is already attached, so this sets Globals.RegionID to the first
			// region's ID.
			pickerRegion.SelectedIndex = 0;
			// With one region there is nothing to choose, so setup finishes at once without
			// showing the language panel; the call is not awaited.
			if (_regionItems.Count == 1)
			{
				OnButtonDoneClickedAsync(sender, null);
			}
			else
			{
				//認証画面非表示
				stkAuth.IsVisible = false;
				//使用言語、地域選択画面表示
				stkLanguage.IsVisible = true;
			}
			BtnReEnable();
		}

		private async void OnButtonRegisterClicked(object sender, EventArgs args)
		{
            // Kept disabled until BtnReEnable2 runs after the registration page has been pushed.
            btnRegister.IsEnabled = false;
            Globals.UserRegistrationPageMode = Globals.UserRegistrationMode.NewRegistration;
			//CCPA開始リストの取得
			GDPRCountryRepository gdprCountryRepository = new GDPRCountryRepository();
			// Both country lists are loaded before navigation and handed to the registration page.
			List<GDPRCountryItem> gdprCountryList = await gdprCountryRepository.GetAllItems();
			CCPACountryRepository cpr = new CCPACountryRepository();
			List<CCPACountryItem> ccpaList = await cpr.GetAllItems();
			await Navigation.PushModalAsync(new UserRegistrationPage(gdprCountryList, ccpaList, false, false));
			BtnReEnable2();
		}

		private async void OnPickerLanguageSelectedIndexChanged(object sender, EventArgs args)
		{
			// The picker row is mapped back to a dictionary key by position, which relies on the
			// same enumeration order used when the picker was filled.
			Globals.UseLanguageCode = Globals.Languages.ElementAt(pickerLanguage.SelectedIndex).Key;
			// The locale is set before SetControlText below, so the labels pick up resources in
			// the new language.
			Localize.SetLocale();

			TroubleshootingRegionRepository repository = new TroubleshootingRegionRepository();
			_regionItems = await repository.GetItems(Globals.UseLanguageCode);
			// The region handler is detached while the list is rebuilt. Otherwise clearing and
			// refilling the items would fire it and overwrite Globals.RegionID with whatever index
			// the rebuilt list lands on. It is attached again before the saved region (or the
			// first one, when the saved region is not in the new list) is reselected, so
			// Globals.RegionID follows the shown region.
			pickerRegion.SelectedIndexChanged -= OnPickerReagionSelectedIndexChanged;
			pickerRegion.Items.Clear();
			// Keeps the saved region if it is in the new list; for example, when Globals.RegionID
			// matches the third row, selectIndex becomes 2, and otherwise row 0 is chosen.
			int selectIndex = 0;
			int j = 0;
			foreach (TroubleshootingRetionItem item in _regionItems)
			{
				pickerRegion.Items.Add(item.RegionName);
				if (item.RegionID == Globals.RegionID)
				{
					selectIndex = j;
				}
				j++;
			}
			SetControlText();
			pickerRegion.SelectedIndexChanged += OnPickerReagionSelectedIndexChanged;
			// Setting the index with the handler attached writes that region's ID to
			// Globals.RegionID.
			pickerRegion.SelectedIndex = selectIndex;
		}

		private void OnPickerReagionSelectedIndexChanged(object sender, EventArgs args)
		{
			// The index is -1 when the picker has no selection, for example right after
			// Items.Clear; returning avoids an out-of-range ElementAt.
			if (pickerRegion.SelectedIndex == -1)
			{
				return;
			}
			Globals.RegionID = _regionItems.ElementAt(pickerRegion.SelectedIndex).RegionID;
		}

		private async void OnButtonDoneClickedAsync(object sender, EventArgs e)
		{
			// These property writes are kept in memory until SavePropertiesAsync runs below, so
			// every branch of the prompt is saved together.
			Application.Current.Properties[Globals.Prop_LanguageCode] = Globals.UseLanguageCode;
			Application.Current.Properties[Globals.Prop_RegionID] = Globals.RegionID;
			Globals.Authenticated = true;
			Application.Current.Properties[Globals.Prop_Authenticated] = Globals.Authenticated;
			Globals.LicensedPassword = AuthenticationPassword;
			Application.Current.Properties[Globals.Prop_LicensedPassword] = Globals.LicensedPassword;
			// Records that the initial data has not been downloaded and flags the latest update as
			// failed before the user is asked about downloading.
			Globals.InitialDataUpdate = Globals.InitialDataDownloadStatus.DoNotDownload;
			Globals.LatestDataUpdateFailed = true;
			Application.Current.Properties[Globals.Prop_LatestDataUpdateFailed] = Globals.LatestDataUpdateFailed;
			// The ID is "ID" followed by a 17-digit UTC timestamp (4 year, 2 month, 2 day, 2 hour,
			// 2 minute, 2 second and 3 millisecond digits), 19 characters in all.
			Globals.UserID = "ID" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
			Application.Current.Properties[Globals.Prop_UserID] = Globals.UserID;
			Application.Current.Properties[Globals.Prop_UpdateCCPA] = false;

			// True means the user chose OK and wants the initial download now.
			if (await DisplayAlert("",
				Resx.AppResources.Initial_Data_Update_Start_Now + Globals.ReturnChar[0]
				+ Resx.AppResources.Initial_Data_Long_Time + Globals.ReturnChar[0] + Resx.AppResources.Initial_Data_Update_Later,
				Resx.AppResources.OK,
				Resx.AppResources.Cancel))
			{
				var gettingNetworkInfo = DependencyService.Get<IGetNetworkInfo>();
				// Reports whether any network is available and, through the out parameter, whether
				// it is Wi-Fi.
				var IsOn = gettingNetworkInfo.IsOnline(out bool isWiFi);
				if (!IsOn)
				{
					await DisplayAlert("",
						Resx.AppResources.Failed_Initial_Data_Update + Globals.ReturnChar[0] + Resx.AppResources.Network_Function_Is_Off + Globals.ReturnChar[0] + Resx.AppResources.Initial_Data_Update_Again, Resx.AppResources.OK);
					//空文字としていたため前回ダウンロード日が空文字のままとなっていたのでアプリ画面を開いた日（初期表示でのダウンロード日）とする
					Globals.LastAppViewDate = DateTime.Now.Date;
					// Stored as SQLite-formatted date text, the same conversion used in the other
					// two branches that skip the download.
					Application.Current.Properties[Globals.Prop_LastAppViewDate] = Globals.DateTimeToSQLiteText(Globals.LastAppViewDate);
				}
				else
				{
					if (!isWiFi)
					{
						// On a non-Wi-Fi connection the download only starts after a second
						// confirmation.
						var answer = await DisplayAlert("",
							Resx.AppResources.WiFi_Network_Is_Off + Globals.ReturnChar[0] + Resx.AppResources.ContinueProceed, Resx.AppResources.OK, Resx.AppResources.Cancel);
						if (answer)
						{
							// The download itself is left to whichever subscriber handles
							// "check_first_app"; this page only sends the request.
							MessagingCenter.Send<LicenseAgreementPage>(this, "check_first_app");
						}
						else
						{
							//空文字としていたため前回ダウンロード日が空文字のままとなっていたのでアプリ画面を開いた日（初期表示でのダウンロード日）とする
							Globals.LastAppViewDate = DateTime.Now.Date;
							Application.Current.Properties[Globals.Prop_LastAppViewDate] = Globals.DateTimeToSQLiteText(Globals.LastAppViewDate);
						}
					}
					else
					{
						MessagingCenter.Send<LicenseAgreementPage>(this, "check_first_app");
					}
				}
			}
			else
			{
				//空文字としていたため前回ダウンロード日が空文字のままとなっていたのでアプリ画面を開いた日（初期表示でのダウンロード日）とする
				Globals.LastAppViewDate = DateTime.Now.Date;
				Application.Current.Properties[Globals.Prop_LastAppViewDate] = Globals.DateTimeToSQLiteText(Globals.LastAppViewDate);
			}

			//メインページへナビゲート
			await Application.Current.SavePropertiesAsync();

            // This page was shown modally, so popping it returns to the page below; an
            // ObjectDisposedException at this point is ignored.
            try
			{
				await Navigation.PopModalAsync();
			}
			catch (ObjectDisposedException)
			{
				//NOP
			}
		}

		/// <summary>
		/// Only the language-panel texts depend on the chosen language after construction, so only
		/// they are refreshed here.
		/// </summary>
		private void SetControlText()
		{
			labelTitleLanguage.Text = Resx.AppResources.LanguageSetting;
			labelLanguage.Text = Resx.AppResources.Language;
            labelRegion.Text = Resx.AppResources.Troubleshooting_Area;
			buttonDone.Text = Resx.AppResources.Done;
		}
		/// <summary>
		/// Not awaited by callers, so the OK button turns back on 500 ms after the calling handler
		/// has returned.
		/// </summary>
		private async void BtnReEnable()
		{
			await Task.Delay(500);
			btnOk.IsEnabled = true;
		}

		/// <summary>
		/// Same delayed re-enable for the registration button.
		/// </summary>
		private async void BtnReEnable2()
		{
			await Task.Delay(500);
			btnRegister.IsEnabled = true;
		}
	}
}
