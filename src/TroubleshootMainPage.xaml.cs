/*
 * Drives the troubleshooting home tab: it lists the product families that have local model data,
 * sends taps to the matching product page, and runs the data-update cycle against S3. On each
 * appearance, OnAppearing gates on minors confirmation and authentication, then calls
 * ApplicationStartUpCheck at most once per calendar day. ApplicationStartUpCheck and the Update
 * button both go through UpdateCheck. UpdateCheck may run InitialDataDownload first, then runs
 * CheckS3 and then UpdateAllData, which reads the S3 folder names that CheckS3 stored.
 * _nowCheckingDownloadData keeps these paths from overlapping, and many outcomes are kept as
 * Globals values mirrored into Application.Current.Properties.
 */
using MobileTechnician.DBModels;
using MobileTechnician.Resx;
using PCLStorage;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace MobileTechnician
{
    public partial class TroubleshootMainPage : ContentPage
    {
        /// <summary>
        /// Cached MainPage, resolved lazily from the grandparent, because Parent is not yet set in
        /// the constructor. It stays null when the grandparent is not a MainPage, so every use is
        /// null-checked except the ad and location calls.
        /// </summary>
        MainPage masterPage;
        /// <summary>
        /// Re-entrancy guard shared by the Update button, ApplicationStartUpCheck and UpdateCheck.
        /// UpdateCheck clears it in its finally block, and also on its no-storage early return.
        /// </summary>
        bool _nowCheckingDownloadData = false;
        /// <summary>
        /// Set only by the "check_first_app" message. While it is true, ApplicationStartUpCheck
        /// downloads the initial data without asking and then stops.
        /// </summary>
        bool _isReallyFirstCheck = false;
        XMLLoader xmlLoader;

        /// <summary>
        /// These four flags are written by UpdateAllData from the table names it is about to
        /// refresh, and read afterwards by UpdateCheck to decide which follow-up checks to run.
        /// </summary>
        bool _downloadInformation = false;
        bool _downloadGDPRCountry = false;
        bool _downloadCCPACountry = false;
        bool _downloadTroubleshootingRegion = false;
        /// <summary>
        /// Start and end of the last InitialDataDownload run. This page only writes them.
        /// </summary>
        DateTime _initialDataDownloadStartDate;
        DateTime _initialDataDownloadEndDate;
        /// <summary>
        /// Dated S3 folder names that CheckS3 resolves for the common data and for the selected
        /// region. UpdateAllData and DownloadModelData build their S3 paths from these, so CheckS3
        /// must have succeeded on this instance first.
        /// </summary>
        string _awsCommonFolder = null;
        string _awsRegionFolder = null;

        //言語切り替え用
        DateTime lastUpdateDate;
        /// <summary>
        /// Snapshot of the language and last-update globals. OnAppearing compares the globals
        /// against it to decide whether the list and labels must be rebuilt.
        /// </summary>
        string useLanguageCode;


        /// <summary>
        /// Builds the page once and wires its handlers. The MessagingCenter subscriptions let other
        /// pages trigger the startup check, toggle the ad button or refresh the text without
        /// holding a reference to this page.
        /// </summary>
        public TroubleshootMainPage()
        {
            xmlLoader = new XMLLoader();
            InitializeComponent();

            //言語切り替え用
            lastUpdateDate = Globals.LastUpdateDate;
            useLanguageCode = Globals.UseLanguageCode;

            BackgroundColor = Color.FromHex("#1450b3");
            NavigationPage.SetBackButtonTitle(this, "");
            lblDataUpdate.FontSize = Globals.LabelFontSizeMedium;
            lblDataUpdate.TextColor = Color.White;
            btnUpdate.BackgroundColor = Color.FromHex("#1450b3");
            Double iwidth;
            Double iheight;
            // Row height is taken from the pixel height of the VRF icon through a platform
            // service, so rows fit the icons; uneven rows are still allowed below.
            DependencyService.Get<IGetImageSize>().GetSize("ls_vrf.png", out iwidth, out iheight);
            list.RowHeight = (int)iheight;

            //for uneven height
            list.HasUnevenRows = true;

            list.BackgroundColor = Color.FromHex("#1450b3");
            list.SeparatorColor = Color.White;
            // Tapping a row disables the list until the delayed re-enable, which stops a double
            // tap from pushing two pages.
            list.ItemTapped += (sender, e) =>
            {
                list.IsEnabled = false;
                ((ListView)sender).SelectedItem = null;
                // Tag holds the enum's integer value as text, written by SetControlText, so
                // parsing it and casting it back recovers the same ProductType.
                var productType = (Globals.ProductType)int.Parse((e.Item as CustomCellData).Tag);
                Globals.TSEntry.ProductType = productType;
                PageMove(productType);
                DelayListViewEnable();
            };

            // The constructor starts the list build, but does not wait for it, because
            // SetControlText is async void and queries the repositories.
            SetControlText();

            // Sent after the license agreement on first launch; it forces a start-up check in
            // which the initial download begins without the usual prompt.
            MessagingCenter.Subscribe<LicenseAgreementPage>(this, "check_first_app", async (LicenseAgreementPage) =>
            {
                _isReallyFirstCheck = true;
                if (masterPage == null && this.Parent != null && this.Parent.Parent != null)
                {
                    masterPage = this.Parent.Parent as MainPage;
                }
                await ApplicationStartUpCheck();
            });

            // The settings page pushes the ad-enabled state directly, overriding the
            // RegionURL-based choice made in SetControlText.
            MessagingCenter.Subscribe<SettingMainPage, bool>(this, "SettingMainPage_AdEnabled", (SettingMainPage, displayAD) =>
            {
                btnDisplayAd.IsEnabled = displayAD;
            });

            // A change of test server or test mode alters the label suffixes and possibly the
            // available data, so the whole list and label set is rebuilt.
            MessagingCenter.Subscribe<SettingMainPage>(this, "DBTestServer_Change", (SettingMainPage) =>
            {
                SetControlText();
            });

            MessagingCenter.Subscribe<SettingMainPage>(this, "DBTestMode_Change", (SettingMainPage) =>
            {
                SetControlText();
            });

            MessagingCenter.Subscribe<UserRegistrationPage>(this, "ShowMinorsConfirmation", (UserRegistrationPage) =>
            {
                // Re-runs the appearance logic so the minors-confirmation gate is evaluated again
                // right after registration reports back.
                this.OnAppearing();
            });

        }

        /// <summary>
        /// Runs on every appearance. The order matters: the minors gate and the authentication gate
        /// return before the daily check, the language refresh and the CCPA prompt.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            if (masterPage == null && this.Parent != null && this.Parent.Parent != null)
            {
                masterPage = this.Parent.Parent as MainPage;
            }

            // Read fresh each time, because the registration page can change the stored user
            // between appearances.
            var user = UserEntity.ReadCurrentProperties();

            // 未成年確認必須だが未確認
            if (user.MinorsConfirmation == false && Globals.Authenticated == true)
            {
                await DisplayAlert("", MobileTechnician.Resx.AppResources.Minors_Confirmation_Required, MobileTechnician.Resx.AppResources.OK);
                // A user without a country has never registered, so the registration page opens in
                // new-registration mode; otherwise it opens in update mode.
                if (string.IsNullOrEmpty(user.Country))
                {
                    Globals.UserRegistrationPageMode = Globals.UserRegistrationMode.NewRegistration;
                }
                else
                {
                    Globals.UserRegistrationPageMode = Globals.UserRegistrationMode.Update;
                }

                // The registration page needs the GDPR and CCPA country lists to decide which
                // consent controls to show, so both are loaded before it is pushed.
                GDPRCountryRepository dbGDPRCountryRepository = new GDPRCountryRepository();
                CCPACountryRepository dbCCPACountryRepository = new CCPACountryRepository();
                var gdprCountryList = await dbGDPRCountryRepository.GetAllItems();
                var ccpaCountryList = await dbCCPACountryRepository.GetAllItems();

                // 登録情報画面へ遷移
                await this.Navigation.PushModalAsync(new UserRegistrationPage(gdprCountryList, ccpaCountryList, false, true));
                return;
            }

            // When not authenticated, the update icon is set to its needs-update variant and
            // nothing else runs.
            if (Globals.Authenticated == false)
            {
                btnUpdate.Image = "update2.png";
                return;
            }

            // LastAppViewDate is stamped only at the end of ApplicationStartUpCheck or when the
            // initial download is declined. An earlier return leaves it at an older date, so the
            // next appearance on the same day tries again.
            if (Globals.LastAppViewDate.Date < DateTime.Now.Date)
            {
                await ApplicationStartUpCheck();
            }

            //言語切り替え用
            if (lastUpdateDate != Globals.LastUpdateDate || useLanguageCode != Globals.UseLanguageCode)
            {
                // Takes a new snapshot before rebuilding, so the rebuild happens once per change
                // and not on every appearance.
                lastUpdateDate = Globals.LastUpdateDate;
                useLanguageCode = Globals.UseLanguageCode;
                SetControlText();
            }

            // The icon mirrors the last update outcome: update2.png means new data is still
            // pending or the last attempt failed.
            if (Globals.LatestDataUpdateFailed == true)
            {
                btnUpdate.Image = "update2.png";
            }
            else
            {
                btnUpdate.Image = "update.png";
            }

            var updateCCPA = false;
            // The property may be missing on a fresh install, and then it counts as false.
            if (Xamarin.Forms.Application.Current.Properties.ContainsKey(Globals.Prop_UpdateCCPA))
            {
                updateCCPA = (bool)Xamarin.Forms.Application.Current.Properties[Globals.Prop_UpdateCCPA];
            }

            if (updateCCPA == true)
            {
                // The flag is cleared and saved before the prompt, so the CCPA check runs once per
                // time the flag is raised, even if the user leaves registration without finishing.
                Xamarin.Forms.Application.Current.Properties[Globals.Prop_UpdateCCPA] = false;
                await Xamarin.Forms.Application.Current.SavePropertiesAsync();

                var ue = UserEntity.ReadCurrentProperties();

                var dbCCPACountryRepository = new CCPACountryRepository();
                // The prompt shows only when the user's country has CCPA rows and the stored user
                // has not yet given CCPA consent.
                if ((await dbCCPACountryRepository.GetItems(ue.Country)).Count != 0 && ue.CCPA == false)
                {

                    await DisplayAlert("", MobileTechnician.Resx.AppResources.Transition_to_User_Registration, MobileTechnician.Resx.AppResources.OK);
                    Globals.UserRegistrationPageMode = Globals.UserRegistrationMode.Update;

                    var dbGDPRCountryRepository = new GDPRCountryRepository();
                    var gdprCountryList = await dbGDPRCountryRepository.GetAllItems();
                    var ccpaCountryList = await dbCCPACountryRepository.GetAllItems();

                    // 画面遷移
                    await this.Navigation.PushModalAsync(new UserRegistrationPage(gdprCountryList, ccpaCountryList, true, false));
                }
            }
        }

        /// <summary>
        /// Resets the troubleshooting-entry fields that belong to the chosen family to "---" before
        /// pushing its first page, so values from an earlier session do not carry over. Any other
        /// ProductType value does nothing.
        /// </summary>
        async void PageMove(Globals.ProductType productType)
        {
            switch (productType)
            {
                case Globals.ProductType.RACPAC:
                    // RACPAC also clears the outer model and inner type, because its flow picks
                    // both again.
                    Globals.TSEntry.InnerType = "---";
                    Globals.TSEntry.InnerModel = "---";
                    Globals.TSEntry.OuterModel = "---";
                    await this.Navigation.PushAsync(new TroubleshootRacPacMainPage());
                    break;
                case Globals.ProductType.VRF:
                    Globals.TSEntry.InnerModel = "---";
                    Globals.TSEntry.VrfSeriesName = "---";
                    await this.Navigation.PushAsync(new TroubleshootVrfMainPage());
                    break;
                case Globals.ProductType.WirelessLan:
                    Globals.TSEntry.InnerModel = "---";
                    Globals.TSEntry.WirelessLanModel = "---";
                    // Wireless LAN has no dedicated main page and goes straight to the model
                    // selector.
                    await this.Navigation.PushAsync(new ModelSelectorPage(ModelSelectorPage.PageId.WirelessLan, ""));
                    break;
                case Globals.ProductType.ATW:
                    Globals.TSEntry.InnerModel = "---";
                    Globals.TSEntry.AtwModel = "---";
                    Globals.TSEntry.AtwOutdoorModel = "---";
                    Globals.TSEntry.AtwOutdoorType = "---";
                    await this.Navigation.PushAsync(new TroubleshootAtwMainPage());
                    break;
            }
        }

        /// <summary>
        /// Shows the current advertisement on demand. The button is disabled at once and re-enabled
        /// after a delay on the normal paths.
        /// </summary>
        async void BtnADOnClicked(object sender, EventArgs args)
        {
            btnDisplayAd.IsEnabled = false;

            // Without a region ad URL the button stays disabled. It becomes enabled again only
            // through SetControlText or the settings message.
            if (string.IsNullOrEmpty(Globals.AdEntry.RegionURL))
            {
                btnDisplayAd.IsEnabled = false;
                return;
            }
            bool isWifi;
            var getNetwork = DependencyService.Get<IGetNetworkInfo>();
            // IsOnline reports whether any network is up and, through isWifi, whether that network
            // is Wi-Fi. Here only reachability matters.
            if (!getNetwork.IsOnline(out isWifi))
            {
                await DisplayAlert("", MobileTechnician.Resx.AppResources.Network_Function_Is_Off, MobileTechnician.Resx.AppResources.OK);
                DelayBtnADEnable();
                return;
            }

            // ReadXML fetches the region's ad descriptor. Only an Enable result shows the dialog,
            // which then uses the link and image name that XMLLoader exposes through UseAdData.
            if (await xmlLoader.ReadXML(Globals.AdEntry.RegionURL) == XMLLoaderReturnValue.Enable)
            {
                //Advt.rt1... OK
                (this.Parent.Parent as MainPage).ShowAdDialog(XMLLoader.UseAdData.LinkURL, XMLLoader.UseAdData.ServerImageFileName);
            }
            else
            {
                await DisplayAlert("", MobileTechnician.Resx.AppResources.There_are_currently_no_ads_to_show, MobileTechnician.Resx.AppResources.OK);
            }
            DelayBtnADEnable();
        }


        /// <summary>
        /// Manual data update. It checks the region, the network and Wi-Fi consent, then runs
        /// UpdateCheck with manually set to true, so an up-to-date result is reported to the user.
        /// </summary>
        async private void BtnUpdateClicked(object sender, EventArgs args)
        {
            btnUpdate.IsEnabled = false;

            // A region is needed to build every regional S3 path, so without one the user is sent
            // to the Setting tab.
            if (string.IsNullOrEmpty(Globals.RegionID))
            {
                await DisplayAlert("", MobileTechnician.Resx.AppResources.Troubleshooting_region_is_unselected, MobileTechnician.Resx.AppResources.OK);
                if (masterPage != null)
                {
                    masterPage.SetTabPage(MainPage.TabId.Setting);
                }
                DelayBtnUpdateEnable();
                return;
            }

            try
            {
                bool isWifi;
                var getNetwork = DependencyService.Get<IGetNetworkInfo>();
                if (!getNetwork.IsOnline(out isWifi))
                {
                    await DisplayAlert("", MobileTechnician.Resx.AppResources.Network_Function_Is_Off, MobileTechnician.Resx.AppResources.OK);
                    DelayBtnUpdateEnable();
                    return;
                }

                // On mobile data the user must confirm before downloading; Cancel aborts with no
                // change.
                if (!isWifi)
                {
                    if (!await DisplayAlert("", MobileTechnician.Resx.AppResources.WiFi_Network_Is_Off + Globals.ReturnChar[0] + MobileTechnician.Resx.AppResources.ContinueProceed, MobileTechnician.Resx.AppResources.OK, MobileTechnician.Resx.AppResources.Cancel))
                    {
                        DelayBtnUpdateEnable();
                        return;
                    }
                }

                // When an automatic check is already running, the tap only re-enables the button.
                // UpdateCheck's finally block clears the guard set here.
                if (!_nowCheckingDownloadData)
                {
                    _nowCheckingDownloadData = true;
                    await UpdateCheck(true);
                    // Only the in-memory Properties entry is updated here; it reaches storage at
                    // the next SavePropertiesAsync, which UpdateCheck may already have done.
                    Xamarin.Forms.Application.Current.Properties[Globals.Prop_LatestDataUpdateFailed] = Globals.LatestDataUpdateFailed;
                }
                DelayBtnUpdateEnable();
            }
            catch (Exception)
            {
                // An unexpected exception re-enables the button at once instead of after the
                // delay.
                btnUpdate.IsEnabled = true;
            }
        }

        /// <summary>
        /// Rebuilds localized texts and the product list. It is async void and wrapped in a
        /// catch-all, so a repository failure leaves the earlier list and labels in place with no
        /// message.
        /// </summary>
        private async void SetControlText()
        {
            try
            {
                Title = MobileTechnician.Resx.AppResources.Troubleshooting;
                lblDataUpdate.Text = MobileTechnician.Resx.AppResources.Data_Update;

                // Test-mode suffixes are appended in a fixed order. With test server, test common
                // folder and test region folder all on, the label reads the localized "Data
                // Update" followed by " TstSrv/CT/RT".
                if (Globals.UseTestServer)
                {
                    lblDataUpdate.Text += " TstSrv";
                }
                if (Globals.UseTestCommonFolder)
                {
                    lblDataUpdate.Text += "/CT";
                }
                if (Globals.UseTestRegionFolder)
                {
                    lblDataUpdate.Text += "/RT";
                }


                // A family is listed only when its local model table has rows, so right after a
                // region reset or before the initial download the list can be empty. The order is
                // fixed: RACPAC, VRF, wireless LAN, ATW.
                var listItems = new List<CustomCellData>();

                var modelRacPacRepository = new ModelRacPacRepository();
                // RACPAC is checked with GetItems while the other families use GetAllItems.
                if ((await modelRacPacRepository.GetItems()).Count != 0)
                {
                    listItems.Add(new CustomCellData { Image = "ls_wm.png", Title = MobileTechnician.Resx.AppResources.RACPAC, Disc = "disc.png", Tag = ((int)Globals.ProductType.RACPAC).ToString(), TitleFontSize = Globals.LabelFontSizeMedium });
                }

                var modelVrfRepository = new ModelVrfRepository();
                if ((await modelVrfRepository.GetAllItems()).Count != 0)
                {
                    listItems.Add(new CustomCellData { Image = "ls_vrf.png", Title = MobileTechnician.Resx.AppResources.VRF, Disc = "disc.png", Tag = ((int)Globals.ProductType.VRF).ToString(), TitleFontSize = Globals.LabelFontSizeMedium });
                }

                var modelWirelessLanRepository = new ModelWirelessLanRepository();
                if ((await modelWirelessLanRepository.GetAllItems()).Count != 0)
                {
                    listItems.Add(new CustomCellData { Image = "ls_adapter.png", Title = MobileTechnician.Resx.AppResources.Wireless_LAN_Adaptor, Disc = "disc.png", Tag = ((int)Globals.ProductType.WirelessLan).ToString(), TitleFontSize = Globals.LabelFontSizeMedium });
                }

                var modelAtwRepository = new ModelAtwRepository();
                if ((await modelAtwRepository.GetAllItems()).Count != 0)
                {
                    listItems.Add(new CustomCellData { Image = "ls_atw.png", Title = MobileTechnician.Resx.AppResources.ATW, Disc = "disc.png", Tag = ((int)Globals.ProductType.ATW).ToString(), TitleFontSize = Globals.LabelFontSizeMedium });
                }

                // The list of cells becomes the page's BindingContext for the list view to bind
                // to.
                BindingContext = listItems;

                btnDisplayAd.Text = MobileTechnician.Resx.AppResources.Display_advertisement;
                // The ad button follows whether a region ad URL is known.
                if (string.IsNullOrEmpty(Globals.AdEntry.RegionURL))
                {
                    btnDisplayAd.IsEnabled = false;
                }
                else
                {
                    btnDisplayAd.IsEnabled = true;
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Daily start-up routine: it uploads nothing itself, but cleans up logs, runs the initial
        /// or daily data check, and shows the daily ad. Each early return leaves LastAppViewDate
        /// unchanged, except the declined initial-download prompt.
        /// </summary>
        public async Task ApplicationStartUpCheck()
        {
            // 未認証
            if (Globals.Authenticated == false)
            {
                return;
            }

            // リージョン未選択
            if (string.IsNullOrEmpty(Globals.RegionID))
            {
                return;
            }

            // 未成年確認必須
            var user = UserEntity.ReadCurrentProperties();
            // A user who still needs minors confirmation is handled by OnAppearing's modal flow,
            // so the check waits until that is done.
            if (user.MinorsConfirmation == false)
            {
                return;
            }


            // The guard is set before any await, so a second trigger arriving during the awaits
            // below returns here.
            if (_nowCheckingDownloadData)
            {
                return;
            }
            _nowCheckingDownloadData = true;

            // Location lookup starts here, through the MainPage, which assumes masterPage was
            // resolved before this call.
            masterPage.StartGetLocationInfo();

            // Functionのゴミ削除
            await Globals.UsedLog.DeleteUnuseFilesAsync("Function");
            // Removes leftover usage-log files for both categories before any upload happens in
            // UpdateCheck.
            await Globals.UsedLog.DeleteUnuseFilesAsync("Troubleshoot");

            ////データ更新の自動チェック：しない
            if (Globals.AutoDataCheck == Globals.AutoDataCheckMode.Disable)
            {
                // With automatic checking off, the routine stops before the network check.
                _nowCheckingDownloadData = false;
                return;
            }

            //通信できない
            bool Wifi;
            // Wifi is captured here and used later for the WiFiOnly rule.
            var getNetwork = DependencyService.Get<IGetNetworkInfo>();
            if (!getNetwork.IsOnline(out Wifi))
            {
                _nowCheckingDownloadData = false;
                return;
            }

            // 初期データ情報が無い場合、判定しておく
            if (Globals.InitialDataUpdate == Globals.InitialDataDownloadStatus.Unconfirmed)
            {
                // Decides, from the InitialData table, whether the initial data is complete before
                // branching on it.
                await CheckInitialDataAsync();
            }

            //初期データ未ダウンロード
            if (Globals.InitialDataUpdate == Globals.InitialDataDownloadStatus.DoNotDownload)
            {

                bool downloadInitialData = false;
                // Outside the first launch the user is asked first, because the initial download
                // is long.
                if (_isReallyFirstCheck == false)
                {
                    downloadInitialData = await DisplayAlert("", MobileTechnician.Resx.AppResources.Initial_Data_Update_Start_Now + Globals.ReturnChar[0] + MobileTechnician.Resx.AppResources.Initial_Data_Long_Time, MobileTechnician.Resx.AppResources.OK, MobileTechnician.Resx.AppResources.Cancel);
                    if (downloadInitialData == false)
                    {
                        // Declining stamps today as viewed, so the prompt does not return until
                        // tomorrow.
                        Globals.LastAppViewDate = System.DateTime.Now.Date;
                        Xamarin.Forms.Application.Current.Properties[Globals.Prop_LastAppViewDate] = Globals.DateTimeToSQLiteText(Globals.LastAppViewDate);
                        _nowCheckingDownloadData = false;
                        return;
                    }
                }
                // UpdateCheck runs InitialDataDownload itself while the status is DoNotDownload,
                // so this one call covers the initial download and the following data check.
                if (_isReallyFirstCheck || downloadInitialData)
                {

                    // 初めてのアプリ起動であるか、上記ダイアログで「始める」をタップされた場合の処理
                    var isFinishCheck = await UpdateCheck(false);
                    Xamarin.Forms.Application.Current.Properties[Globals.Prop_LatestDataUpdateFailed] = Globals.LatestDataUpdateFailed;
                    // On failure UpdateCheck has already shown its dialog and cleared the guard in
                    // its finally block; only the first-launch flag is left to reset.
                    if (isFinishCheck == false)
                    {
                        _isReallyFirstCheck = false;
                        return;
                    }
                }
                // After a successful first-launch download, the routine ends without the daily
                // check, ads or the view-date stamp.
                if (_isReallyFirstCheck)
                {
                    _nowCheckingDownloadData = false;
                    _isReallyFirstCheck = false;
                    return;
                }
            }

            // データのWiFi時の自動更新チェック
            if (Globals.AutoDataCheck == Globals.AutoDataCheckMode.WiFiOnly)
            {
                //WiFiでない
                if (!Wifi)
                {
                    // In WiFiOnly mode a mobile connection skips the daily data check and the ads,
                    // and leaves the view date unstamped, so the check is tried again on a later
                    // appearance.
                    _nowCheckingDownloadData = false;
                    return;
                }
            }


            // 最終更新が本日のものではない
            if (Globals.LastUpdateDate.Date < DateTime.Now.Date)
            {

                // データチェック
                await UpdateCheck(false);
                // The update outcome is mirrored into Properties; the save at the end of this
                // method persists it.
                Xamarin.Forms.Application.Current.Properties[Globals.Prop_LatestDataUpdateFailed] = Globals.LatestDataUpdateFailed;

            }
            // Cleared again here because UpdateCheck is skipped when the data was already
            // refreshed today.
            _nowCheckingDownloadData = false;

            // 広告
            if (Globals.AutoDisplayAdvt == true)
            {
                // 広告の本日の実行はしていない
                if (Globals.DisplayAdvtDate.Date < DateTime.Now.Date)
                {

                    // The region ad URL is looked up lazily from the country and state. It is
                    // cached in the global and reused until it is replaced.
                    if (!string.IsNullOrEmpty(Globals.AdEntry.CountryCode) && string.IsNullOrEmpty(Globals.AdEntry.RegionURL))
                    {
                        Globals.AdEntry.RegionURL = await GetAdUrl(Globals.AdEntry.CountryCode, Globals.AdEntry.State);
                    }
                    if (!string.IsNullOrEmpty(Globals.AdEntry.CountryCode) && !string.IsNullOrEmpty(Globals.AdEntry.RegionURL))
                    {
                        // DisplayAdvtDate is stamped only when an ad is actually shown, so a day
                        // with no ad is retried on the next start-up check.
                        if (await xmlLoader.ReadXML(Globals.AdEntry.RegionURL) == XMLLoaderReturnValue.Enable)
                        {
                            //Advt.rt1... OK
                            masterPage.ShowAdDialog(XMLLoader.UseAdData.LinkURL, XMLLoader.UseAdData.ServerImageFileName);
                            Globals.DisplayAdvtDate = DateTime.Now.Date;
                            Xamarin.Forms.Application.Current.Properties[Globals.Prop_DisplayAdvtDate] = Globals.DateTimeToSQLiteText(Globals.DisplayAdvtDate);
                        }
                    }
                }
            }

            // Marks today as handled; OnAppearing compares this date to skip further start-up
            // checks today.
            Globals.LastAppViewDate = System.DateTime.Now.Date;
            Xamarin.Forms.Application.Current.Properties[Globals.Prop_LastAppViewDate] = Globals.DateTimeToSQLiteText(Globals.LastAppViewDate);
            // One save persists every Properties entry written above.
            await Xamarin.Forms.Application.Current.SavePropertiesAsync();
        }


        /// <summary>
        /// Runs a full data check. A set manually value only adds the "latest state" message when
        /// nothing changed. It returns true when the data ends up current or a region reset was
        /// handled, and false on failure, on cancel, or when an app update is needed.
        /// </summary>
        public async Task<bool> UpdateCheck(bool manually)
        {
            // 未認証
            if (Globals.Authenticated == false)
            {
                // This return comes before the try block and does not clear
                // _nowCheckingDownloadData.
                return false;
            }

            // ダウンロードのルート
            var localRootFolder = AwsUtility.GetLocalRootFolder();
            // An empty root means no storage location is available. The early return happens
            // before the try, so this path skips the finally block and clears
            // _nowCheckingDownloadData itself.
            if (string.IsNullOrEmpty(localRootFolder))
            {
                if (masterPage != null)
                {
                    masterPage.ShowSpinnerProgressDialog(false, "");
                }
                var dialogMessage = MobileTechnician.Resx.AppResources.Sd_Not_Found + Globals.ReturnChar[0] + MobileTechnician.Resx.AppResources.Insert_Sd_Card;
                await DisplayAlert("", dialogMessage, MobileTechnician.Resx.AppResources.OK);
                _nowCheckingDownloadData = false;
                return false;
            }

            // appRootFolder is the download root that every S3 step below writes into.
            var appRootFolder = await FileSystem.Current.GetFolderFromPathAsync(localRootFolder);

            // 初期データ更新日を変更するかどうかの確認で「更新する」を指定した
            bool initialDataDownloaded = false;



            try
            {
                // 初期データ情報が無い場合、判定しておく
                if (Globals.InitialDataUpdate == Globals.InitialDataDownloadStatus.Unconfirmed)
                {
                    // The initial-data status is settled here too, because the Update button can
                    // call this method without ApplicationStartUpCheck running first.
                    await CheckInitialDataAsync();
                }

                // 初期データ未ダウンロード
                if (Globals.InitialDataUpdate == Globals.InitialDataDownloadStatus.DoNotDownload)
                {
                    // Initial data must be complete before any regular check. A partial run
                    // resumes from the per-item dates that InitialDataDownload stores.
                    var downloadInitialData = await InitialDataDownload(appRootFolder);
                    if (downloadInitialData == false)
                    {
                        var dialogMessage = AppResources.Failed_Initial_Data_Update + Globals.ReturnChar[0]
                            + AppResources.Initial_Data_Update_Again + Globals.ReturnChar[0]
                            + AppResources.If_Not_Use_Pdf + Globals.ReturnChar[0]
                            + Globals.AppException.DisplayMessage(false);
                        await DisplayAlert("", dialogMessage, AppResources.OK);
                        return false;
                    }
                    // Remembered for three things below: the new-data prompt is skipped, the user
                    // is sent to the Setting tab, and the up-to-date message is suppressed.
                    initialDataDownloaded = true;
                }



                if (masterPage != null)
                {
                    // The spinner covers the log uploads and the S3 checks; the finally block
                    // hides it.
                    masterPage.ShowSpinnerProgressDialog(true, AppResources.Now_Checking);
                }

                // s3 Check
                await Globals.UsedLog.UploadAsync("Function");
                // Usage logs for both categories are uploaded before the version and data checks.
                await Globals.UsedLog.UploadAsync("Troubleshoot");

                var application = DependencyService.Get<IApplicationInfo>();
                // The build version feeds the sideloaded-version comparison and is passed to the
                // common DbCheck comparison.
                var buildVersion = application.GetBuildVersion();

                string fakeWebUrl = string.Empty;
                // Builds flagged IsFake compare against a published version file, from the test
                // server or from two GlobalUrl rows, instead of relying on a store.
                if (Globals.IsFake)
                {
                    var versionUrl = string.Empty;
                    if (Globals.UseTestServer)
                    {
                        versionUrl = "http://mt-web-test-server.example/APK/";
                        fakeWebUrl = "http://mt-web-test-server.example/APK/APK.html";
                    }
                    else
                    {
                        var dbGlobalUrl = new GlobalUrlRepository();
                        var urls = await dbGlobalUrl.GetItem("FGCAApkVersion");
                        // Each GlobalUrl key must match exactly one row; zero or several matches
                        // leave the URL empty and skip the version check.
                        if (urls.Count == 1)
                        {
                            versionUrl = urls[0].Url;
                        }
                        urls = await dbGlobalUrl.GetItem("FGCAApkSite");
                        if (urls.Count == 1)
                        {
                            fakeWebUrl = urls[0].Url;
                        }
                    }

                    //fakeApkのバージョンチェック
                    if (!string.IsNullOrEmpty(versionUrl) && !string.IsNullOrEmpty(fakeWebUrl))
                    {
                        //Versionを得る
                        if (await AwsUtility.WebDownload(versionUrl, "Version.txt", appRootFolder, string.Empty))
                        {
                            var versionFile = await appRootFolder.GetFileAsync("Version.txt");
                            var versionText = await versionFile.ReadAllTextAsync();
                            // int.TryParse accepts surrounding whitespace, so "13" followed by a
                            // newline parses as 13. Non-numeric text skips the comparison.
                            if (!string.IsNullOrEmpty(versionText))
                            {
                                int publishedVersion;
                                // Example: with build 12 and a published version of 13, the user
                                // is asked; OK opens the download site and stops, while Cancel
                                // continues with the normal check.
                                if (int.TryParse(versionText, out publishedVersion))
                                {
                                    //バージョンが上がっているなら
                                    if (buildVersion < publishedVersion)
                                    {
                                        var dialogMssage = AppResources.Apply_Versionup_Necessary + Globals.ReturnChar[0]
                                            + AppResources.Get_New_Version + "(" + AppResources.The_website_will_open + ")";
                                        if (await DisplayAlert("", dialogMssage, AppResources.OK, AppResources.Cancel))
                                        {
                                            Device.OpenUri(new Uri(fakeWebUrl));
                                            return false;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // CheckS3 sets TableDataUpdateNecessary and the related globals that the branches
                // below read.
                var checkResult = await CheckS3(appRootFolder, buildVersion);

                if (masterPage != null)
                {
                    masterPage.ShowSpinnerProgressDialog(false, "");
                }

                if (checkResult == false)
                {
                    await DisplayAlert("", AppResources.Download_Check_Failed + Globals.ReturnChar[0]
                        + Globals.AppException.DisplayMessage(false), AppResources.OK);
                    return false;
                }

                // Saves Properties right after CheckS3 so the flags it produced survive even if a
                // later step stops early.
                await Xamarin.Forms.Application.Current.SavePropertiesAsync(); // ApplicationUpdateNecessary・TableDataUpdateNecessaryを保存したい...

                // An app update takes priority over table data. The icon is set to current here,
                // and the method returns false whether or not the user opens the store.
                if (Globals.ApplicationUpdateNecessary)
                {
                    Globals.LatestDataUpdateFailed = false;
                    btnUpdate.Image = "update.png";
                    string dialogMssage = AppResources.Apply_Versionup_Necessary + Globals.ReturnChar[0]
                        + AppResources.Get_New_Version + "(" + AppResources.Will_Open_Store + ")";
                    if (!await DisplayAlert("", dialogMssage, AppResources.OK, AppResources.Cancel))
                    {
                        return false;
                    }
                    string storeUrl = string.Empty;
                    if (Globals.IsFake)
                    {
                        storeUrl = fakeWebUrl;
                    }
                    else
                    {
                        // The store link is chosen per platform; on other platforms storeUrl stays
                        // empty.
                        switch (Device.RuntimePlatform)
                        {
                            case Xamarin.Forms.Device.iOS:
                                storeUrl = "https://itunes.apple.com/app/idYOUR_APP_STORE_ID";
                                break;
                            case Xamarin.Forms.Device.Android:
                                storeUrl = "https://play.google.com/store/apps/details?id=YOUR_PACKAGE_NAME";
                                break;
                        }
                    }
                    Device.OpenUri(new System.Uri(storeUrl));
                    return false;
                }

                if (Globals.TableDataUpdateNecessary)
                {
                    // Set to failed before the update and cleared only after a successful pass, so
                    // any early return below leaves the needs-update icon state.
                    Globals.LatestDataUpdateFailed = true;

                    // After a fresh initial download the table update runs without asking, because
                    // the user already agreed to download.
                    if (initialDataDownloaded == false)
                    {
                        // 初期ダウンロードを済ませていないのであれば、↓のダイアログを表示しアップデートの有無を確認する
                        if (await DisplayAlert("", MobileTechnician.Resx.AppResources.New_data_exist_download, MobileTechnician.Resx.AppResources.OK, MobileTechnician.Resx.AppResources.Cancel) == false)
                        {
                            btnUpdate.Image = "update2.png";
                            return false;
                        }
                    }

                    // UpdateAllData refreshes the common, region and model tables as the check
                    // flagged them, and sets the _download* flags read below.
                    var updateResult = await UpdateAllData(appRootFolder);
                    // A failed update, manual or automatic, shows the failure dialog and returns
                    // early.
                    if (updateResult == false)
                    {
                        await DisplayAlert("", MobileTechnician.Resx.AppResources.Failed_Download + Globals.ReturnChar[0] + Globals.AppException.DisplayMessage(false), MobileTechnician.Resx.AppResources.OK);
                        btnUpdate.Image = "update2.png";
                        return false;
                    }
                    // Unread counts are read from the refreshed information tables. Example: 2
                    // common and 3 regional items set a badge of 5 on the Information tab, while 0
                    // leaves the badge unchanged.
                    if (_downloadInformation == true)
                    {
                        // 更新されたので、データベースから未読情報件数を確認し再設定
                        var dbInformationRepository = new InformationRepository();
                        var commonCount = await dbInformationRepository.GetUpdateItems(Globals.DeviceOsType, Globals.UseLanguageCode);
                        var dbRegionInformationRepository = new RegionInformationRepository();
                        var regionCount = await dbRegionInformationRepository.GetUpdateItems(Globals.DeviceOsType, Globals.UseLanguageCode);

                        if ((commonCount + regionCount) != 0)
                        {
                            if (masterPage != null)
                            {
                                masterPage.SetTabBadge(MainPage.TabId.Information, (commonCount + regionCount));
                            }
                        }
                    }

                    // 更新されたので表示しているCountryCodeが削除されたかをチェック
                    if (_downloadGDPRCountry == true)
                    {
                        // A GDPR row for the user's country with State "ALL" means the whole
                        // country is covered. The stored name, company, mail address, mail-news
                        // choice and registration date are then cleared and saved.
                        var user = UserEntity.ReadCurrentProperties();
                        var dbGDPRCountryRepository = new GDPRCountryRepository();
                        var countryList = await dbGDPRCountryRepository.GetItems(user.Country);
                        if (countryList.Count != 0)
                        {
                            // 該当がすべての地域を含んでいるかどうか
                            foreach (GDPRCountryItem item in countryList)
                            {
                                if (item.State == "ALL")
                                {
                                    user.Name = "";
                                    user.Company = "";
                                    user.MailAddress = "";
                                    user.MailNews = false;
                                    user.RegistrationDate = "";
                                    UserEntity.WriteCurrentProperties(user);
                                    Globals.UserMailAddress = user.MailAddress;
                                    await Xamarin.Forms.Application.Current.SavePropertiesAsync();
                                    break;
                                }
                            }
                        }
                    }

                    //GDPRCountryと同じでCCPACountryが削除されたかをチェック
                    //CCPACountryは一つにつき、Stateは1レコードとして作成されている必要がある
                    bool isCcpaTargetCountry = false;
                    // The registration prompt is deferred to the end of the method. It depends on
                    // the user's country being in the updated CCPA table while the user has no
                    // CCPA consent.
                    if (_downloadCCPACountry == true)
                    {
                        var user = UserEntity.ReadCurrentProperties();
                        var dbCCPACountryRepository = new CCPACountryRepository();
                        if ((await dbCCPACountryRepository.GetItems(user.Country)).Count != 0 && user.CCPA == false)
                        {
                            isCcpaTargetCountry = true;
                        }

                        // The pending-CCPA property is consumed here, so OnAppearing does not show
                        // the same prompt again.
                        Xamarin.Forms.Application.Current.Properties[Globals.Prop_UpdateCCPA] = false;
                        await Xamarin.Forms.Application.Current.SavePropertiesAsync();

                    }



                    //TroubleShootingRegionが変更されたのなら
                    if (_downloadTroubleshootingRegion == true)
                    {
                        // The flag is reset at once, so a later update that does not touch the
                        // region table skips this block.
                        _downloadTroubleshootingRegion = false;
                        var dbTroubleshootingRegionRepository = new TroubleshootingRegionRepository();
                        var trbList = await dbTroubleshootingRegionRepository.GetItem(Globals.RegionID, Globals.UseLanguageCode);
                        // No row for the selected region in the current language means the region
                        // was removed from the updated table.
                        if (trbList.Count == 0)
                        {
                            //選択している地域が削除されたので、設定を修正してほしい・新しいものをアサインして保存
                            Globals.RegionID = string.Empty;
                            // The region is cleared and stored first, so a failure further on does
                            // not leave the removed region selected.
                            Xamarin.Forms.Application.Current.Properties[Globals.Prop_RegionID] = Globals.RegionID;

                            //地域項目が変更されると、ローカルデータベースをすべて削除
                            await DeleteRegionDataAsync();
                            // DeleteRegionDataAsync has marked the data as failed, and the icon is
                            // updated to match.
                            btnUpdate.Image = "update2.png";

                            trbList = await dbTroubleshootingRegionRepository.GetItems(Globals.UseLanguageCode);
                            // Exactly one remaining region is taken as the default, and the user
                            // is told to tap Update to fetch its data. Any other count sends the
                            // user to settings.
                            if (trbList.Count == 1)
                            {
                                Globals.RegionID = trbList[0].RegionID;
                                Xamarin.Forms.Application.Current.Properties[Globals.Prop_RegionID] = Globals.RegionID;

                                await DisplayAlert("", MobileTechnician.Resx.AppResources.The_selected_troubleshooting_region_was_deleted + Globals.ReturnChar[0] +
                                                   MobileTechnician.Resx.AppResources.We_have_set_default_value_for_Troubleshooting_Region + Globals.ReturnChar[0] +
                                                   MobileTechnician.Resx.AppResources.Tap_the_Update_button_on_the_troubleshooting_page_to_get_the_data, MobileTechnician.Resx.AppResources.OK);
                            }
                            else
                            {
                                await DisplayAlert("", MobileTechnician.Resx.AppResources.The_selected_troubleshooting_region_was_deleted + Globals.ReturnChar[0] +
                                                   MobileTechnician.Resx.AppResources.On_the_setting_screen_select_the_troubleshooting_region, MobileTechnician.Resx.AppResources.OK);
                            }

                            // Returns without the success reset below, so LatestDataUpdateFailed
                            // stays true until the new region's data is downloaded.
                            return true;
                        }
                    }

                    Globals.LatestDataUpdateFailed = false;
                    btnUpdate.Image = "update.png";
                    // After a first download the user is sent to settings to confirm the region
                    // that came with the initial data.
                    if (initialDataDownloaded && masterPage != null)
                    {
                        //初回ダウンロードの場合、取得したRegionIDが本当のものかを教えるために設定に移動させる
                        masterPage.SetTabPage(MainPage.TabId.Setting);
                    }
                    else
                    {

                        // The list is rebuilt because refreshed tables can add or remove product
                        // families.
                        SetControlText();
                        if (isCcpaTargetCountry)
                        {
                            await DisplayAlert("", MobileTechnician.Resx.AppResources.Transition_to_User_Registration, MobileTechnician.Resx.AppResources.OK);
                            Globals.UserRegistrationPageMode = Globals.UserRegistrationMode.Update;

                            var dbGDPRCountryRepository = new GDPRCountryRepository();
                            var gdprCountryList = await dbGDPRCountryRepository.GetAllItems();

                            var dbCCPACountryRepository = new CCPACountryRepository();
                            var ccpaCountryList = await dbCCPACountryRepository.GetAllItems();

                            // 画面遷移
                            await this.Navigation.PushModalAsync(new UserRegistrationPage(gdprCountryList, ccpaCountryList, true, false));
                        }
                    }

                    return true;
                }

                // Only a manual check with no new data and no initial download reports "latest
                // state"; automatic checks stay silent.
                if (Globals.TableDataUpdateNecessary == false && manually == true && initialDataDownloaded == false)
                {
                    // メニューで最新の状態であるかチェックで、データの更新がなくアプリ確認もしていない
                    await DisplayAlert("", MobileTechnician.Resx.AppResources.Latest_State, MobileTechnician.Resx.AppResources.OK);
                    Globals.LatestDataUpdateFailed = false;
                    btnUpdate.Image = "update.png";
                    return true;
                }

                Globals.LatestDataUpdateFailed = false;
                btnUpdate.Image = "update.png";
                return true;

            }
            catch (Exception ex)
            {
                // The exception is stored for callers. This method shows no dialog for it and only
                // returns false.
                Globals.AppException.ExCode = Globals.ExceptionCode.Unknown; //エラー発生場所を特定すると、ロケーション数が多くなるため保存しないでエラーを表示する
                Globals.AppException.Ex = ex;
                return false;
            }
            finally
            {
                if (masterPage != null)
                {
                    masterPage.ShowSpinnerProgressDialog(false, string.Empty);
                }
                // Clearing the guard here covers every return inside the try, including the
                // app-update and cancel paths.
                _nowCheckingDownloadData = false;
            }
        }

        /// <summary>
        /// Looks up the ad URL for a country and state. It returns the first matching row's Url, or
        /// an empty string when the country is empty, nothing matches, or an exception occurs.
        /// </summary>
        private async Task<string> GetAdUrl(string countrycode, string state)
        {
            string strRet = string.Empty;
            try
            {
                // A null country code throws here; the catch turns that into an empty result.
                if (countrycode.Length > 0)
                {
                    var dbAdUrlRepository = new AdUrlRepository();
                    var items = await dbAdUrlRepository.GetItem(countrycode, state);
                    if (items.Count > 0)
                    {
                        strRet = items[0].Url;
                    }
                }
            }
            catch (Exception)
            { }
            return strRet;

        }

        /// <summary>
        /// Downloads and unpacks the initial data. First, when the InitialData table is empty, it
        /// fetches and unpacks the region bundle and builds the region database. It then downloads
        /// and unzips each listed archive, stamping dates per item so a failed run resumes where it
        /// stopped.
        /// </summary>
        private async Task<bool> InitialDataDownload(IFolder appRootFolder)
        {
            if (masterPage == null && this.Parent != null && this.Parent.Parent != null)
            {
                masterPage = this.Parent.Parent as MainPage;
            }

            try
            {
                // ReplaceExisting empties the staging folder, so archives downloaded by an earlier
                // run are gone. Items that still lack an unzip date must therefore be downloaded
                // again.
                var downloadFolder = await appRootFolder.CreateFolderAsync("s3Download", CreationCollisionOption.ReplaceExisting);

                // ろーディング開始時刻
                _initialDataDownloadStartDate = DateTime.Now;

                // s3から国番リージョンData取得
                InitialDataRepository dbInitialDataRepository = new InitialDataRepository();
                List<InitialDataItem> initialItems = await dbInitialDataRepository.GetAllItems();

                // An empty table means the region bundle has not been set up yet. Its archive
                // comes from "<RegionID>/InitialData".
                if (initialItems.Count == 0)
                {
                    // ログ更新
                    if (masterPage != null)
                    {
                        masterPage.ShowSpinnerProgressDialog(true, AppResources.Initial_Data_Downloading);
                    }

                    var awsMasterFolderName = Globals.RegionID + "/" + @"InitialData";
                    string downloadFileName = "iTechRegion.zip";
                    bool downloadSuccess = await AwsUtility.S3Download(awsMasterFolderName, downloadFileName, appRootFolder, downloadFolder.Path);
                    if (downloadSuccess == false)
                    {
                        return false;
                    }

                    // ログ更新
                    if (masterPage != null)
                    {
                        masterPage.ShowSpinnerProgressDialog(true, AppResources.Initial_Data_Updating);
                    }

                    // The region database file lives in app local storage under InitialDB,
                    // separate from the download root.
                    IFolder initialDbdownloadFromS3Folder = await FileSystem.Current.LocalStorage.CreateFolderAsync("InitialDB", CreationCollisionOption.OpenIfExists);
                    // ローカルストレージに初期Regionファイルを保存するパス
                    string initialDbfileFromS3ToSave = Path.Combine(initialDbdownloadFromS3Folder.Path, "iTechRegion.db3");

                    // The region archive is unpacked into InitialDB, and the region database is
                    // then built by DBUtil.MakeDBRegion before the table is read again.
                    bool extractLocalfolderSuccess = await AwsUtility.UnzipToLocalfolder(appRootFolder, downloadFolder, downloadFileName, initialDbdownloadFromS3Folder, true);
                    if (extractLocalfolderSuccess == false)
                    {
                        return false;
                    }

                    // ローカルストレージから持ってくるのでここもローカルストレージパス指定
                    if (await DBUtil.MakeDBRegion().ConfigureAwait(false) == false)
                    {
                        return false;
                    }
                }

                // ローディング
                initialItems = await dbInitialDataRepository.GetAllItems();
                // Counter for the progress text. With 5 items, the third shows "(3/5)" in both the
                // downloading and the updating message.
                int cnt = 1;
                // Every item archive is unpacked into the shared ModelData folder under the
                // download root.
                var modelDataFolder = await appRootFolder.CreateFolderAsync("ModelData", CreationCollisionOption.OpenIfExists);
                foreach (var item in initialItems)
                {
                    // ログ更新
                    if (masterPage != null)
                    {
                        masterPage.ShowSpinnerProgressDialog(true, AppResources.Initial_Data_Downloading
                            + " (" + cnt.ToString() + "/" + initialItems.Count.ToString() + ")");
                    }

                    // ダウンロードしていないなら
                    if (String.IsNullOrEmpty(item.DownloadDate))
                    {
                        // Only items with no download date are fetched; the date is saved right
                        // after a successful download, so a crash later keeps it.
                        var awsMasterFolderName = Globals.RegionID + "/" + @"InitialData";
                        bool success = await AwsUtility.S3Download(awsMasterFolderName, item.DownloadFileName, appRootFolder, downloadFolder.Path);
                        if (success == false)
                        {
                            return false;
                        }

                        item.DownloadDate = Globals.DateTimeToSQLiteText(System.DateTime.Now.Date);
                        await dbInitialDataRepository.SaveItem(item);
                    }

                    // ログ更新
                    if (masterPage != null)
                    {
                        masterPage.ShowSpinnerProgressDialog(true, AppResources.Initial_Data_Updating
                            + " (" + cnt.ToString() + "/" + initialItems.Count.ToString() + ")");
                    }

                    // 展開する
                    if (String.IsNullOrEmpty(item.UnzipDate))
                    {
                        // A failed unzip clears the download date, so the next run downloads the
                        // archive again into the emptied staging folder.
                        bool success = await AwsUtility.UnzipToLocalfolder(appRootFolder, downloadFolder, item.DownloadFileName, modelDataFolder, true);
                        if (success == false)
                        {
                            item.DownloadDate = string.Empty;
                            await dbInitialDataRepository.SaveItem(item);
                            return false;
                        }
                        // An item with both dates set is skipped entirely on later runs.
                        item.UnzipDate = Globals.DateTimeToSQLiteText(System.DateTime.Now.Date);
                        await dbInitialDataRepository.SaveItem(item);
                    }
                    cnt += 1;
                }

                // Downloaded is set only after every item has passed both steps.
                Globals.InitialDataUpdate = Globals.InitialDataDownloadStatus.Downloaded;
                // ローディング所用時間を取得
                _initialDataDownloadEndDate = DateTime.Now;

                return true;
            }
            catch (Exception ex)
            {
                Globals.AppException.ExCode = Globals.ExceptionCode.Unknown; //エラー発生場所を特定すると、ロケーション数が多くなるため保存しないでエラーを表示する
                Globals.AppException.Ex = ex;
                return false;
            }
            finally
            {
                if (masterPage != null)
                {
                    // The spinner is hidden on every exit, while UpdateCheck's own spinner
                    // handling runs around this call.
                    masterPage.ShowSpinnerProgressDialog(false, "");
                }
            }

        }

        /// <summary>
        /// Finds the current dated S3 folders for the common and regional data, downloads each
        /// one's check file, and lets the check repositories compare it with local data. The folder
        /// names are kept in fields for UpdateAllData and DownloadModelData.
        /// </summary>
        private async Task<bool> CheckS3(IFolder downloadRootFolder, double buildVersion)
        {
            try
            {
                // Reset first so a value left from an earlier run cannot trigger an update.
                // Afterwards it is true only if one of the check calls below sets it.
                Globals.TableDataUpdateNecessary = false;

                // common フォルダが何日前に更新されたかを取得
                _awsCommonFolder = await AwsUtility.GetS3FolderName(downloadRootFolder, "Common");
                // An empty folder name means the lookup failed. The dialog shown here is followed
                // by UpdateCheck's own failure dialog.
                if (string.IsNullOrEmpty(_awsCommonFolder))
                {
                    if (masterPage != null)
                    {
                        masterPage.ShowSpinnerProgressDialog(false, "");
                    }

                    await DisplayAlert("", AppResources.Failed_Download + Globals.ReturnChar[0] + Globals.AppException.DisplayMessage(false), AppResources.OK);

                    return false;
                }

                // common dbCheck
                var downloadSuccess = await AwsUtility.S3Download("Common/" + _awsCommonFolder, DbCheckRepository.FileName, downloadRootFolder, string.Empty);
                // The common check file is saved at the download root, where CheckLocalDateAsync
                // reads it.
                if (downloadSuccess == false)
                {
                    return false;
                }

                var dbCheck = new DbCheckRepository();
                // The build version is passed into the common check, which also evaluates whether
                // an app update is required.
                var isSuccess = await dbCheck.CheckLocalDateAsync(downloadRootFolder, buildVersion);
                if (isSuccess == false)
                {
                    return false;
                }

                // 国コードリージョン checkは国コード更新しないことにしたので確認しない


                _awsRegionFolder = await AwsUtility.GetS3FolderName(downloadRootFolder, Globals.RegionID);
                // The regional folder is looked up under the selected RegionID with the same
                // empty-means-failure rule.
                if (string.IsNullOrEmpty(_awsRegionFolder))
                {
                    if (masterPage != null)
                    {
                        masterPage.ShowSpinnerProgressDialog(false, "");
                    }

                    await DisplayAlert("", AppResources.Failed_Download + Globals.ReturnChar[0] + Globals.AppException.DisplayMessage(false), AppResources.OK);
                    return false;
                }

                downloadSuccess = await AwsUtility.S3Download(Globals.RegionID + "/" + _awsRegionFolder, RegionDbCheckRepository.FileName, downloadRootFolder, string.Empty);
                if (downloadSuccess == false)
                {
                    return false;
                }

                var regionDbCheck = new RegionDbCheckRepository();
                // The regional check takes no build version; only the common check uses it.
                isSuccess = await regionDbCheck.CheckLocalDateAsync(downloadRootFolder);
                if (isSuccess == false)
                {
                    return false;
                }

                return true;
            }

            catch (Exception ex)
            {
                // The exception is recorded for the dialog UpdateCheck shows on a false result.
                Globals.AppException.ExCode = Globals.ExceptionCode.Unknown; //エラー発生場所を特定すると、ロケーション数が多くなるため保存しないでエラーを表示する
                Globals.AppException.Ex = ex;
                return false;
            }

        }

        public async Task<bool> UpdateAllData(IFolder appRootFolder)
        {
            // Applies the updates that CheckS3 flagged: common tables, then regional tables, then
            // model data. Any failing stage returns false, and later stages are not tried.
            if (masterPage != null)
            {
                masterPage.ShowSpinnerProgressDialog(true, AppResources.Now_Updating);
            }

            try
            {
                // The follow-up flags are reset each run so UpdateCheck only acts on tables
                // refreshed in this pass.
                _downloadInformation = false;
                _downloadGDPRCountry = false;
                _downloadCCPACountry = false;
                _downloadTroubleshootingRegion = false;

                // The common update dictionary's keys are table names; four of them trigger
                // follow-up work in UpdateCheck.
                if (Globals.TableDataUpdateCommonNecessary.Count != 0)
                {
                    if (Globals.TableDataUpdateCommonNecessary.ContainsKey("Information"))
                    {
                        _downloadInformation = true;
                    }
                    if (Globals.TableDataUpdateCommonNecessary.ContainsKey("GDPRCountry"))
                    {
                        _downloadGDPRCountry = true;
                    }
                    if (Globals.TableDataUpdateCommonNecessary.ContainsKey("CCPACountry"))
                    {
                        _downloadCCPACountry = true;
                    }
                    if (Globals.TableDataUpdateCommonNecessary.ContainsKey("TroubleshootingRegion"))
                    {
                        _downloadTroubleshootingRegion = true;
                    }

                    var dbCheck = new DbCheckRepository();
                    // The common tables are refreshed from "Common/<dated folder>", which CheckS3
                    // stored.
                    if (await dbCheck.TableUpdateAsync("Common/" + _awsCommonFolder, appRootFolder) == false)
                    {
                        if (masterPage != null)
                        {
                            masterPage.ShowSpinnerProgressDialog(false, "");
                        }
                        return false;
                    }
                }
                if (Globals.TableDataUpdateRegionNecessary.Count != 0)
                {
                    // A regional information update also raises the unread-badge refresh.
                    if (Globals.TableDataUpdateRegionNecessary.ContainsKey("RegionInformation"))
                    {
                        _downloadInformation = true;
                    }

                    // 国番リージョン check
                    var regionDbCheck = new RegionDbCheckRepository();
                    if (await regionDbCheck.TableUpdateAsync(Globals.RegionID + "/" + _awsRegionFolder, appRootFolder) == false)
                    {
                        if (masterPage != null)
                        {
                            masterPage.ShowSpinnerProgressDialog(false, "");
                        }
                        return false;
                    }
                }
                // Model updates first download the model check file into the staging folder, then
                // extract the changed model data and update the model tables.
                if (Globals.TableDataUpdateModelNecessary)
                {
                    var downloadFolder = await appRootFolder.CreateFolderAsync("s3Download", CreationCollisionOption.OpenIfExists);
                    bool downloadSuccess = await AwsUtility.S3Download(Globals.RegionID + "/" + _awsRegionFolder, ModelCheckRepository.FileName, downloadFolder, string.Empty);
                    if (downloadSuccess == false)
                    {
                        return false;
                    }
                    var modelCheck = new ModelCheckRepository();
                    if (await modelCheck.ExtractUpdateModelData(appRootFolder) == false)
                    {
                        if (masterPage != null)
                        {
                            masterPage.ShowSpinnerProgressDialog(false, "");
                        }
                        return false;
                    }

                    // masterPage is passed so the model table update can drive the spinner itself.
                    if (await modelCheck.TableUpdateAsync(appRootFolder, masterPage) == false)
                    {
                        if (masterPage != null)
                        {
                            masterPage.ShowSpinnerProgressDialog(false, "");
                        }
                        return false;
                    }
                }
                // Success clears the pending flag and stamps the full date and time.
                // ApplicationStartUpCheck compares only the date part to decide on today's check.
                Globals.TableDataUpdateNecessary = false;
                Globals.LastUpdateDate = System.DateTime.Now;
                Xamarin.Forms.Application.Current.Properties[Globals.Prop_LastUpdateDate] = Globals.DateTimeToSQLiteText(Globals.LastUpdateDate);
                await Xamarin.Forms.Application.Current.SavePropertiesAsync();
                return true;
            }
            catch (Exception ex)
            {
                // Failures here are recorded as a local database update failure rather than
                // Unknown.
                Globals.AppException.ExCode = Globals.ExceptionCode.LocalDb_Update_Failed; //エラー発生場所を特定すると、ロケーション数が多くなるため保存しないでエラーを表示する
                Globals.AppException.Ex = ex;
                return false;
            }
            finally
            {
                if (masterPage != null)
                {
                    masterPage.ShowSpinnerProgressDialog(false, "");
                }
            }
        }

        /// <summary>
        /// Fetches one troubleshooting archive on demand. It downloads "&lt;TSID&gt;.zip" from the
        /// product's ModelData folder in the current regional S3 folder and unpacks it into
        /// ModelData/&lt;product&gt;/&lt;TSID&gt;. It depends on _awsRegionFolder having been set
        /// by CheckS3 on this instance.
        /// </summary>
        public async Task<bool> DownloadModelData(IFolder appRootFolder, Globals.ProductType productType, string TSID)
        {
            try
            {
                // Example path: RegionID "R1", folder "F", product VRF and TSID "X" give
                // "R1/F/ModelData/VRF" with the file "X.zip".
                var awsMasterFolderName = Globals.RegionID + "/" + _awsRegionFolder + "/" + @"ModelData/" + productType.ToString();

                //モデル名-T/SのZipと、Versionを得る
                var downloadRootFolder = await appRootFolder.CreateFolderAsync("s3Download", CreationCollisionOption.OpenIfExists);

                //モデルDataをダウンロードするフォルダを作成する
                var modelDownloadFolder = await downloadRootFolder.CreateFolderAsync("ModelData", CreationCollisionOption.OpenIfExists);
                bool downloadSuccess = await AwsUtility.S3Download(awsMasterFolderName, TSID + ".zip", downloadRootFolder, "ModelData");
                if (downloadSuccess == false)
                {
                    return false;
                }

                //モデルフォルダを作成するパスを指定する
                var modelDataLocalFolder = await appRootFolder.CreateFolderAsync("ModelData", CreationCollisionOption.OpenIfExists);
                var modelDataLocalTypeFolder = await modelDataLocalFolder.CreateFolderAsync(productType.ToString(), CreationCollisionOption.OpenIfExists);
                // ReplaceExisting empties the model's folder, so files from an older version of
                // the archive do not remain after unzipping.
                var modelDataLocalTypeNameFolder = await modelDataLocalTypeFolder.CreateFolderAsync(TSID, CreationCollisionOption.ReplaceExisting);

                //Zipファイルを解凍し、上記パスを格納する
                return await AwsUtility.UnzipToLocalfolder(appRootFolder, modelDownloadFolder, TSID + ".zip", modelDataLocalTypeNameFolder, true);
            }
            catch (Exception ex)
            {
                Globals.AppException.ExCode = Globals.ExceptionCode.Unknown; //エラー発生場所を特定すると、ロケーション数が多くなるため保存しないでエラーを表示する
                Globals.AppException.Ex = ex;
                return false;
            }
        }

        /// <summary>
        /// Wipes the regional data when the selected region disappears. It removes the region table
        /// folders, ModelData and the InitialDB database, resets the status flags and rebuilds an
        /// empty region database. Exceptions return false without recording AppException.
        /// </summary>
        public async Task<bool> DeleteRegionDataAsync()
        {
            try
            {
                if (masterPage != null)
                {
                    masterPage.ShowSpinnerProgressDialog(true, AppResources.Data_Deleting);
                }

                // 地域項目が変更されると、ローカルデータベースをすべて削除
                var localRootFolder = AwsUtility.GetLocalRootFolder();
                // Assumes a usable storage root; an empty root throws and falls into the catch.
                var appRootFolder = await FileSystem.Current.GetFolderFromPathAsync(localRootFolder);

                //フラグも元に戻す
                Globals.InitialDataUpdate = Globals.InitialDataDownloadStatus.Unconfirmed;
                // Unconfirmed makes the next check recount the InitialData table, so the initial
                // download runs again for the new region. The failed flag keeps the update icon in
                // its needs-update state.
                Globals.LatestDataUpdateFailed = true;
                Xamarin.Forms.Application.Current.Properties[Globals.Prop_LatestDataUpdateFailed] = Globals.LatestDataUpdateFailed;

                // Each regional table is stored in a folder named after its key in DbCheckList; a
                // folder that does not exist is skipped.
                foreach (var tableName in RegionDbCheckRepository.DbCheckList.Keys)
                {
                    if ((await appRootFolder.CheckExistsAsync(tableName)) == ExistenceCheckResult.FolderExists)
                    {
                        var folder = await appRootFolder.GetFolderAsync(tableName);
                        await folder.DeleteAsync();
                    }
                }

                //ほかの項目も削除する
                // ModelDataディレクトリ
                if ((await (appRootFolder.CheckExistsAsync("ModelData"))) == ExistenceCheckResult.FolderExists)
                {
                    // All extracted model archives are removed, because they belong to the old
                    // region.
                    var dicFolder = await appRootFolder.GetFolderAsync("ModelData");
                    await dicFolder.DeleteAsync();
                }

                //localStorageのInitialDBの削除 DBも再度作成する(RegionIDチェック)
                IFolder localStrageFolder = FileSystem.Current.LocalStorage;

                if ((await (localStrageFolder.CheckExistsAsync("InitialDB"))) == ExistenceCheckResult.FolderExists)
                {
                    var dicFolder = await localStrageFolder.GetFolderAsync("InitialDB");
                    await dicFolder.DeleteAsync();
                }

                // The region database is rebuilt after InitialDB is deleted, so the repositories
                // have a database to open.
                if (await DBUtil.MakeDBRegion().ConfigureAwait(false) == false)
                {
                    return false;
                }

            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (masterPage != null)
                {
                    masterPage.ShowSpinnerProgressDialog(false, "");
                }
            }
            return true;
        }



        /// <summary>
        /// Sets InitialDataUpdate from the InitialData table: an empty table or any item missing a
        /// download or unzip date gives DoNotDownload and marks the data as failed. Otherwise the
        /// status is Downloaded and the failed flag is cleared in memory only.
        /// </summary>
        private async Task CheckInitialDataAsync()
        {
            var dbInitialDataRepository = new InitialDataRepository();
            var list = await dbInitialDataRepository.GetAllItems();
            if (list.Count == 0)
            {
                Globals.InitialDataUpdate = Globals.InitialDataDownloadStatus.DoNotDownload;
                Globals.LatestDataUpdateFailed = true;
                Xamarin.Forms.Application.Current.Properties[Globals.Prop_LatestDataUpdateFailed] = Globals.LatestDataUpdateFailed;
            }
            else
            {
                // あくまでもすべてObsoleteを設定している前提でいる
                Globals.InitialDataUpdate = Globals.InitialDataDownloadStatus.Downloaded;
                Globals.LatestDataUpdateFailed = false;
                foreach (var item in list)
                {
                    // Example: with three rows where the second lacks UnzipDate, the loop stops at
                    // the second row and the status becomes DoNotDownload.
                    if (String.IsNullOrEmpty(item.DownloadDate) || String.IsNullOrEmpty(item.UnzipDate))
                    {
                        Globals.InitialDataUpdate = Globals.InitialDataDownloadStatus.DoNotDownload;
                        Globals.LatestDataUpdateFailed = true;
                        Xamarin.Forms.Application.Current.Properties[Globals.Prop_LatestDataUpdateFailed] = Globals.LatestDataUpdateFailed;
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// These three helpers re-enable a control 500 ms after a tap, which absorbs repeated taps.
        /// Being async void, they are started without being awaited.
        /// </summary>
        private async void DelayListViewEnable()
        {
            await Task.Delay(500);
            list.IsEnabled = true;
        }
        private async void DelayBtnADEnable()
        {
            await Task.Delay(500);
            btnDisplayAd.IsEnabled = true;
        }
        private async void DelayBtnUpdateEnable()
        {
            await Task.Delay(500);
            btnUpdate.IsEnabled = true;
        }
    }
}
