/*
 * Builds the settings page: the constructor styles each area, wires its handlers and then copies
 * stored Globals values into the controls, and OnAppearing re-syncs pickers when
 * Globals.LastUpdateDate or Globals.UseLanguageCode changed while the page was away. Handlers
 * write each choice to Globals and to Application.Current.Properties, and OnDisappearing flushes
 * those writes with SavePropertiesAsync. Pickers whose row index maps into a backing list are
 * rebuilt with their SelectedIndexChanged handler detached and then reattached, so refilling Items
 * does not run the user-change logic. Changing the troubleshooting region or the storage location
 * runs multi-step flows through the parent MainPage (its tmPage and spinner dialog) and PCLStorage
 * folders. Two keyword values typed into the mail field reveal the hidden bug-report and admin
 * areas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;
using MobileTechnician.DBModels;
using MobileTechnician.Resx;
using System.Runtime.InteropServices.ComTypes;
using Xamarin.Forms.PlatformConfiguration;
using System.Windows.Input;
using PCLStorage;
using PCLStorage.Exceptions;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Application = Xamarin.Forms.Application;
using FileAccess = PCLStorage.FileAccess;


namespace MobileTechnician
{
    public partial class SettingMainPage : ContentPage
    {
        /// <summary>
        /// Platform services resolved through DependencyService in the constructor; they must be
        /// assigned before the SetArea calls run, because SetAdCountryPicker uses ICountryList and
        /// SetBugReportArea uses IAppInfo.
        /// </summary>
        IExternalStorage IExStrage;
        IApplicationInfo IAppInfo;
        MobileTechnician.Interfaces.IDeviceInfo IDeviceInfo;
        IGetCountryList ICountryList;

        /// <summary>
        /// Backing lists for the country, area and troubleshooting pickers. Picker indexes are used
        /// directly as indexes into these lists, so each list and its picker's Items are rebuilt
        /// together in the same order; in both ad lists, index 0 is a "---" placeholder row.
        /// </summary>
        List<OsCountryItems> _osCountryItems;
        readonly AdUrlRepository _dbRDM = new AdUrlRepository();
        List<AdUrlItem> _adUrlItems;
        List<TroubleshootingRetionItem> _tsRegionItems;
        /// <summary>
        /// Set while GetFolderName runs, so an overlapping call from an admin toggle returns at
        /// once instead of rewriting the labels twice.
        /// </summary>
        bool _duringGetDownloadFolderPath = false;
        /// <summary>
        /// Snapshots of Globals.LastUpdateDate and Globals.UseLanguageCode taken when the page is
        /// built; OnAppearing and the language handler compare them with the current globals to
        /// detect changes made elsewhere and refresh only then.
        /// </summary>
        DateTime lastUpdateDate;
        string useLanguageCode;

        public SettingMainPage()
        {          
            // Must run first so the named XAML controls exist before any SetArea call styles them
            // or attaches handlers.
            InitializeComponent();

            IExStrage = DependencyService.Get<IExternalStorage>();
            IAppInfo = DependencyService.Get<IApplicationInfo>();
            IDeviceInfo = DependencyService.Get<MobileTechnician.Interfaces.IDeviceInfo>();
            ICountryList = DependencyService.Get<IGetCountryList>();
            lastUpdateDate = Globals.LastUpdateDate;
            useLanguageCode = Globals.UseLanguageCode;

            this.BackgroundColor = Color.FromHex("#1450b3");

            SetAreaTechnicalSupport();

            SetAreaGeneral();

            SetAreaDownloadData();
            SetAreaUserRegistration();


            // Fills the country and area pickers at once through DefaultCountryCodeState, which is
            // why ICountryList must already be resolved above.
            SetAreaAdvertisement();
            lblAppVersion.TextColor = Color.White;
            lblAppVersion.FontSize = Globals.LabelFontSizeMicro;
            SetBugReportArea();

            SetAreaAdmin();
            // Sets the segment texts that the value-changed handlers compare SelectedValue
            // against, and starts the troubleshooting-region load, so it runs before
            // SetDisplayData selects the stored values.
            SetControlText();
            // Setting picLang.SelectedItem in here fires the language handler wired in
            // SetAreaGeneral; because useLanguageCode already equals Globals.UseLanguageCode, only
            // the locale and property write run, not its refresh branch.
            SetDisplayData();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Re-evaluated on each appearance so the external-storage switch matches the current
            // HasExternalStarage status.
            SetExternalStorageDisplay();

            // An empty advertisement country means no area has been applied yet, so the pickers
            // are rebuilt from the fallback chain in DefaultCountryCodeState.
            if (String.IsNullOrEmpty(Globals.AdEntry.CountryCode))
            {
                var countryCode = DefaultCountryCodeState(out string state);
                SetAdCountryPicker(countryCode, state);
            }

            // A different LastUpdateDate means data was refreshed elsewhere, so the country/area
            // pickers and troubleshooting regions are reloaded from the repositories, and the
            // admin update-date list too when the admin area is visible.
            if (lastUpdateDate != Globals.LastUpdateDate)
            {
                lastUpdateDate = Globals.LastUpdateDate;
                var countryCode = DefaultCountryCodeState(out string state);                
                SetAdCountryPicker(countryCode, state);
                SetTroubleshootingRegion();

                if (stackAdminArea.IsVisible == true)
                {
                    GetUpdateDate();
                }
            }

            if (useLanguageCode != Globals.UseLanguageCode)
            {
                // Updated before picLang.SelectedItem is assigned, so the language handler fired
                // by that assignment sees no change and does not repeat the refresh done here:
                // region names, country list and all labels are rebuilt in the new language.
                useLanguageCode = Globals.UseLanguageCode;
                if (Globals.Languages.ContainsKey(Globals.UseLanguageCode))
                {
                    picLang.SelectedItem = Globals.Languages[Globals.UseLanguageCode];
                }
                SetTroubleshootingRegion();
                var countryCode = DefaultCountryCodeState(out string state);
                SetAdCountryPicker(countryCode, state);
                SetControlText();
            }

            // Refreshes the exception summary while the bug area is open, since
            // Globals.AppException may have been set since it was last shown.
            if (stackBugArea.IsVisible == true)
            {
                if (Globals.AppException.ExCode == Globals.ExceptionCode.None)
                {
                    lblBugReportBody.Text = AppResources.NoException;
                }
                else
                {
                    lblBugReportBody.Text = Globals.AppException.LabelMessage();
                }                
            }

            labelUserId.Text = Globals.UserID;
        }

        /// <summary>
        /// Handlers only write into Application.Current.Properties; this flush is what persists
        /// those writes, for example the phone number and the unit choices, when the user leaves
        /// the page.
        /// </summary>
        protected override async void OnDisappearing()
        {
            base.OnDisappearing();
            await Application.Current.SavePropertiesAsync();
        }

        private void SetAreaTechnicalSupport()
        {
            lblTechSC.FontSize = Globals.LabelFontSizeMedium;
            lblTechSC.TextColor = Color.White;

            btnInfo.Image = "info";
            btnInfo.BackgroundColor = Color.FromHex("#1450b3");
            // The button is disabled while the alert is raised and re-enabled 500 ms later, which
            // absorbs repeated taps; DisplayAlert is not awaited, so the delay starts at once.
            btnInfo.Clicked += (object sender, EventArgs e) =>
            {
                btnInfo.IsEnabled = false;
                DisplayAlert(AppResources.For_what_will_these_be_used,
                             AppResources.TEL_No__EMail_address_set_here_will_be_used_for_communicating_while_trouble_shooting,
                             AppResources.OK);
                ReenableInfoButton();
            };

            lblTel.FontSize = Globals.LabelFontSizeMedium;
            lblTel.TextColor = Color.White;

            entryTel.BackgroundColor = Color.FromHex("#ffffff");
            // The phone number is committed on focus loss rather than per keystroke; the property
            // write becomes durable at the next SavePropertiesAsync, such as the one in
            // OnDisappearing.
            entryTel.Unfocused += (object sender, FocusEventArgs e) =>
            {
                Globals.TelNo = entryTel.Text;
                Application.Current.Properties[Globals.Prop_Tel] = Globals.TelNo;
            };

            lblMail.FontSize = Globals.LabelFontSizeMedium;
            lblMail.TextColor = Color.White;

            entryMail.BackgroundColor = Color.FromHex("#ffffff");
            entryMail.Unfocused += EntryMailUnfocused;

            lblDistributorList.FontSize = Globals.LabelFontSizeSmall;
            lblDistributorList.TextColor = Color.White;

            var onMailAddrGestureRecognizer = new TapGestureRecognizer();
            // Looks up the URL stored under the key "Distributor"; anything other than exactly one
            // match, none or several, re-enables the label at once and opens nothing.
            onMailAddrGestureRecognizer.Tapped += async (sender, e) =>
            {
                lblDistributorList.IsEnabled = false;
                var dbRDM = new GlobalUrlRepository();
                var globalUrlItem = await dbRDM.GetItem("Distributor");
                if (globalUrlItem.Count != 1)
                {
                    lblDistributorList.IsEnabled = true;
                    return;
                }
                // Device.OpenUri hands the stored URL to the platform; the label's enable flag
                // comes back 500 ms later through ReenableDistributorListLabel.
                Device.OpenUri(new Uri(globalUrlItem[0].Url));
                ReenableDistributorListLabel();
            };
            lblDistributorList.GestureRecognizers.Add(onMailAddrGestureRecognizer);

            buttonDistributor.Image = "document_ex.png";
            // Same lookup as the label tap above, guarded by the button's own enable flag, so both
            // entry points behave alike.
            buttonDistributor.Clicked += async (object sender, EventArgs e) =>
            {
                buttonDistributor.IsEnabled = false;
                var dbRDM = new GlobalUrlRepository();
                var globalUrlItem = await dbRDM.GetItem("Distributor");
                if (globalUrlItem.Count != 1)
                {
                    buttonDistributor.IsEnabled = true;
                    return;
                }
                Device.OpenUri(new Uri(globalUrlItem[0].Url));
                ReenableDistributorButton();
            };
        }

        /// <summary>
        /// Two keyword values act as switches instead of addresses: each clears the field so it is
        /// not saved as Globals.MailAddress, and reveals a hidden area. Any other text, empty
        /// included, is stored as the mail address and written to Properties.
        /// </summary>
        async void EntryMailUnfocused(object sender, System.EventArgs args)
        {
            if (entryMail.Text == "@Report")
            {
                entryMail.Text = "";
                stackBugArea.IsVisible = true;

                if (Globals.AppException.ExCode == Globals.ExceptionCode.None)
                {
                    lblBugReportBody.Text = AppResources.NoException;
                }
                else
                {
                    lblBugReportBody.Text = Globals.AppException.LabelMessage();
                }
            }
            else if (entryMail.Text == "@Daltetra")
            {
                entryMail.Text = "";
                // The admin area is made visible before loading, and its toggles check that
                // visibility; folder names are awaited first, then the update-date list is started
                // without waiting.
                stackAdminArea.IsVisible = true;
                
                await GetFolderName();
                GetUpdateDate();
            }
            else
            {
                Globals.MailAddress = entryMail.Text;
                Application.Current.Properties[Globals.Prop_MailAddress] = Globals.MailAddress;
            }
        }

        private void SetAreaGeneral()
        {
            lblGSetting.FontSize = Globals.LabelFontSizeMedium;
            lblGSetting.TextColor = Color.White;

            lblUnit.FontSize = Globals.LabelFontSizeMedium;
            lblUnit.TextColor = Color.White;
            // Handlers are attached here; SetDisplayData later selects the stored segments.
            scTemp.ValueChanged += CallBackTempEventValueChanged;
            scPressure.ValueChanged += CallBackPressureEventValueChanged;

            lblLanguage.FontSize = Globals.LabelFontSizeMedium;
            lblLanguage.TextColor = Color.White;

            // With UpdateMode.WhenFinished, iOS raises SelectedIndexChanged only when the picker
            // is dismissed, so scrolling through rows does not switch locale on every row.
            picLang.On<iOS>().SetUpdateMode(UpdateMode.WhenFinished);
            picLang.HeightRequest = 45.0;
            // Items follow Globals.Languages enumeration order, and the handler maps SelectedIndex
            // back with ElementAt on the same dictionary, so both orders must stay aligned.
            // Example: keys en, de with row 1 chosen give the code de.
            foreach(var item in Globals.Languages.Values)
            {
                picLang.Items.Add(item);
            }

            picLang.SelectedIndexChanged += (object sender, EventArgs e) =>
            {
                Globals.UseLanguageCode = Globals.Languages.ElementAt(picLang.SelectedIndex).Key;
                Application.Current.Properties[Globals.Prop_LanguageCode] = Globals.UseLanguageCode;
                Localize.SetLocale();
                // Only a real change refreshes dependent content. The Parent.Parent cast expects
                // this page to sit two levels below a MainPage, whose tab titles are then
                // retranslated.
                if(useLanguageCode != Globals.UseLanguageCode)
                {
                    useLanguageCode = Globals.UseLanguageCode;
                    SetTroubleshootingRegion();
                    var countryCode = DefaultCountryCodeState(out string state);
                    SetAdCountryPicker(countryCode, state);
                    SetDataUpdatePicker();
                    SetControlText();
                    (this.Parent.Parent as MainPage).SetTablText();
                }
            };

            lblTsArea.FontSize = Globals.LabelFontSizeMedium;
            lblTsArea.TextColor = Color.White;

            pickerTsArea.On<iOS>().SetUpdateMode(UpdateMode.WhenFinished);
            pickerTsArea.HeightRequest = 45.0;
        }

        /// <summary>
        /// async void, so callers continue before items arrive. The selection handler is detached
        /// while items are cleared and added, so rebuilding cannot trigger the region-change
        /// dialog. Example: RegionIDs [A, B, C] with Globals.RegionID B give SelectedIndex 1; with
        /// no match the index is -1 and the stored RegionID is cleared. A single region hides the
        /// label and picker and leaves the handler detached. Exceptions are swallowed, which also
        /// leaves the handler detached.
        /// </summary>
        private async void SetTroubleshootingRegion()
        {
            try
            {
                pickerTsArea.SelectedIndexChanged -= OnPickerTsAreaSelectedindexChanged;
                pickerTsArea.Items.Clear();
                TroubleshootingRegionRepository regionRepo = new TroubleshootingRegionRepository();
                _tsRegionItems = await regionRepo.GetItems(Globals.UseLanguageCode);
                var index = 0;
                var currentIndex = -1;
                foreach (var item in _tsRegionItems)
                {
                    pickerTsArea.Items.Add(item.RegionName);
                    if (item.RegionID == Globals.RegionID)
                    {
                        currentIndex = index;
                    }
                    index++;
                }
                pickerTsArea.SelectedIndex = currentIndex;
                if (currentIndex == -1)
                {
                    Globals.RegionID = string.Empty;
                    Application.Current.Properties[Globals.Prop_RegionID] = Globals.RegionID;
                }
                if(_tsRegionItems.Count == 1)
                {
                    lblTsArea.IsVisible = false;
                    pickerTsArea.IsVisible = false;
                }
                else
                {
                    lblTsArea.IsVisible = true;
                    pickerTsArea.IsVisible = true;
                    pickerTsArea.SelectedIndexChanged += OnPickerTsAreaSelectedindexChanged;
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Index -1 arises when Items are cleared or no region matches, and is ignored. Picking the
        /// current region does nothing. Otherwise the user must confirm deleting the current area
        /// data; on cancel, or when deletion fails, the picker is set back to the row of the
        /// current RegionID, which re-enters this handler, matches, and returns.
        /// </summary>
        private async void OnPickerTsAreaSelectedindexChanged(object sender, System.EventArgs args)
        {
            if (pickerTsArea.SelectedIndex == -1)
            {
                return;
            }
            if (_tsRegionItems[pickerTsArea.SelectedIndex].RegionID != Globals.RegionID)
            {
                if (await DisplayAlert("", AppResources.The_area_data_currently_used_will_be_deleted,
                                             AppResources.OK, AppResources.Cancel) == true)
                {
                    // The parent MainPage supplies the spinner and tmPage, which performs the
                    // deletion and the data update below.
                    MainPage masterPage = (this.Parent.Parent as MainPage);

                    string appFolderPath = AwsUtility.GetLocalRootFolder();

                    // The external-storage check runs only when GetLocalRootFolder returns an
                    // empty path; if external storage is chosen but not usable, the spinner is
                    // hidden, the user is asked to insert a card, and RegionID stays unchanged.
                    if (String.IsNullOrEmpty(appFolderPath))
                    {
                        if ((Globals.UseExternalStorage == true) &&
                            (DependencyService.Get<IExternalStorage>().HasExternalStarage() != Globals.ExternalStorageStatus.CanUse))
                        {
                            masterPage.ShowSpinnerProgressDialog(false, "");
                            string message = AppResources.Sd_Not_Found + Globals.ReturnChar[0] + AppResources.Insert_Sd_Card;
                            await DisplayAlert("", message, AppResources.OK);
                            return;
                        }
                    }

                    await PCLStorage.FileSystem.Current.GetFolderFromPathAsync(appFolderPath);

                    // 地域コード変更した場合のみ「今使っているデータを削除され的な」ｗ
                    if (!await masterPage.tmPage.DeleteRegionDataAsync())
                    {
                        var index = 0;
                        var currentIndex = -1;
                        foreach (var item in _tsRegionItems)
                        {
                            if (item.RegionID == Globals.RegionID)
                            {
                                currentIndex = index;
                                break;
                            }
                            index++;
                        }
                        pickerTsArea.SelectedIndex = currentIndex;
                        return;
                    }
                    // RegionID is stored and flushed before UpdateCheck, so the new region is
                    // already in Globals and persisted when the update runs, and the choice
                    // survives a restart even if the update fails.
                    Globals.RegionID = _tsRegionItems[pickerTsArea.SelectedIndex].RegionID;
                    Application.Current.Properties[Globals.Prop_RegionID] = Globals.RegionID;
                    await Application.Current.SavePropertiesAsync();
                    var updateResult = await masterPage.tmPage.UpdateCheck(false);
                    // Persists Globals.LatestDataUpdateFailed as UpdateCheck left it, whether or
                    // not the update succeeded.
                    Application.Current.Properties[Globals.Prop_LatestDataUpdateFailed] = Globals.LatestDataUpdateFailed;
                    if (!updateResult)
                    {
                        // Failure text joins resource lines with Globals.ReturnChar[0] and ends
                        // with the recorded exception message; the new region stays selected and
                        // saved.
                        string message = AppResources.Failed_Initial_Data_Update + Globals.ReturnChar[0] +
                                         AppResources.Initial_Data_Update_Again + Globals.ReturnChar[0] + 
                                         AppResources.If_Not_Use_Pdf + Globals.ReturnChar[0] +
                                         Globals.AppException.DisplayMessage(false);
                        await DisplayAlert("", message, AppResources.OK);
                        return;
                    }
                }
                else
                {
                    var index = 0;
                    var currentIndex = -1;
                    foreach (var item in _tsRegionItems)
                    {
                        if (item.RegionID == Globals.RegionID)
                        {
                            currentIndex = index;
                            break;
                        }
                        index++;
                    }
                    pickerTsArea.SelectedIndex = currentIndex;
                }
            }
        }

        /// <summary>
        /// Anything other than the F segment maps to Celsius; the enum is persisted as its int
        /// value.
        /// </summary>
        private void CallBackTempEventValueChanged(object sender, System.EventArgs args)
        {
            if ((sender as SegmentedControl).SelectedValue == scTempF.Text)
            {
                Globals.UseTemperatureUnit = Globals.UnitTemperature.F;
            }
            else
            {
                Globals.UseTemperatureUnit = Globals.UnitTemperature.C;
            }
            Application.Current.Properties[Globals.Prop_UnitTemp] = (int)Globals.UseTemperatureUnit;
        }

        /// <summary>
        /// Checks psi, kPa and bar in turn and treats any other value as MPa, the same fallback
        /// SetDisplayData uses. Persisted as the enum's int value.
        /// </summary>
        private void CallBackPressureEventValueChanged(object sender, System.EventArgs args)
        {
            if ((sender as SegmentedControl).SelectedValue == scPressurepsi.Text)
            {
                Globals.UsePressureUnit = Globals.UnitPressure.psi;
            }
            else if ((sender as SegmentedControl).SelectedValue == scPressurekPa.Text)
            {
                Globals.UsePressureUnit = Globals.UnitPressure.kPa;
            }
            else if ((sender as SegmentedControl).SelectedValue == scPressurebar.Text)
            {
                Globals.UsePressureUnit = Globals.UnitPressure.bar;
            }
            else
            {
                Globals.UsePressureUnit = Globals.UnitPressure.Mpa;
            }
            Application.Current.Properties[Globals.Prop_UnitPressure] = (int)Globals.UsePressureUnit;
        }

        // データダウンロード設定 Download data setting

        private void SetAreaDownloadData()
        {
            lblDSetting.FontSize = Globals.LabelFontSizeMedium;
            lblDSetting.TextColor = Color.White;

            lblDataUpdate.FontSize = Globals.LabelFontSizeMedium;
            lblDataUpdate.TextColor = Color.White;

            picDataUpdate.On<iOS>().SetUpdateMode(UpdateMode.WhenFinished);
            picDataUpdate.HeightRequest = 45.0f;
            SetDataUpdatePicker();

            picDataUpdate.SelectedIndexChanged += (object sender, EventArgs e) =>
            {
                // Skips the -1 raised when SetDataUpdatePicker clears Items, which would otherwise
                // be cast to an invalid mode and stored.
                if (picDataUpdate.SelectedIndex >= 0)
                {
                    Globals.AutoDataCheck = (Globals.AutoDataCheckMode)picDataUpdate.SelectedIndex;
                    Application.Current.Properties[Globals.Prop_AutoDataCheck] = (int)Globals.AutoDataCheck;
                }
            };

            lblUseExternalStrage.FontSize = Globals.LabelFontSizeMedium;
            lblUseExternalStrage.TextColor = Color.White;

            scUseExternalStrage.ValueChanged += CallBackUseExternalStrageEventValueChanged;
        }

        /// <summary>
        /// Item order doubles as the enum mapping: SelectedIndex is cast to and from
        /// Globals.AutoDataCheckMode, so the Wi-Fi-only row is value 0, enable 1 and disable 2.
        /// Called again after a language change to retranslate; clearing first produces the -1 case
        /// the handler skips.
        /// </summary>
        private void SetDataUpdatePicker()
        {
            picDataUpdate.Items.Clear();
            picDataUpdate.Items.Add(AppResources.WiFiOnly);
            picDataUpdate.Items.Add(AppResources.Enable);
            picDataUpdate.Items.Add(AppResources.Disable);
            picDataUpdate.SelectedIndex = (int)Globals.AutoDataCheck;
        }

        /// <summary>
        /// Three outcomes: OnlyInternal hides the switch; CanUse shows and enables it; any other
        /// status shows it disabled, so the current choice stays visible but cannot be changed.
        /// </summary>
        private void SetExternalStorageDisplay()
        {
            var status = IExStrage.HasExternalStarage();
            if(status == Globals.ExternalStorageStatus.OnlyInternal)
            {
                lblUseExternalStrage.IsVisible = false;
                scUseExternalStrage.IsVisible = false;
            }
            else
            {
                lblUseExternalStrage.IsVisible = true;
                scUseExternalStrage.IsVisible = true;
                if(status == Globals.ExternalStorageStatus.CanUse)
                {
                    scUseExternalStrage.IsEnabled = true;
                }
                else
                {
                    scUseExternalStrage.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Moves all downloaded data between app-local storage and the external folder. Matching
        /// the segment text gives the target; equal to the current setting means nothing to do.
        /// Order: confirm, delete stale copies at the target, copy, switch and persist
        /// Globals.UseExternalStorage, then delete the source. The flag flips only after a complete
        /// copy, so a failed copy leaves the app on the original location.
        /// </summary>
        private async void CallBackUseExternalStrageEventValueChanged(object sender, System.EventArgs args)
        {
            bool newExternalStrage;
            if ((sender as SegmentedControl).SelectedValue == scUseExternalStrageUse.Text)
            {
                newExternalStrage = true;
            }
            else
            {
                newExternalStrage = false;
            }

            if (Globals.UseExternalStorage != newExternalStrage)
            {
                // 確認
                if (await DisplayAlert("", AppResources.Change_Saved_Folder, AppResources.OK, AppResources.Cancel) == false)
                {
                    // On cancel the segments are set back to the current setting (index 1 = use, 0
                    // = not use); if that raises ValueChanged again, the equality check above ends
                    // it.
                    if (Globals.UseExternalStorage == true)
                    {
                        scUseExternalStrage.SelectedIndex = 1;
                        scUseExternalStrage.SelectedValue = scUseExternalStrageUse.Text;
                    }
                    else
                    {
                        scUseExternalStrage.SelectedIndex = 0;
                        scUseExternalStrage.SelectedValue = scUseExternalStrageNotuse.Text;
                    }
                    return;
                }

                MainPage masterPage = (this.Parent.Parent as MainPage);
                masterPage.ShowSpinnerProgressDialog(true, AppResources.Changing_Saved_Folder + Globals.ReturnChar[0] +
                                                           AppResources.Data_Copying);

                IFolder inputRootFolder = null;
                IFolder outputRootFolder = null;
                try
                {
                    // 対象フォルダーを取得（フォルダーが無かったら作る）
                    var externalFolderPath = IExStrage.GetExternalStrageFolderName();

                    // コピー元とコピー先フォルダーを設定
                    if (newExternalStrage == true)
                    {
                        // Direction picks which root is read and which written: LocalStorage is
                        // PCLStorage's app-local folder, the other is the external path from the
                        // platform service.
                        inputRootFolder = FileSystem.Current.LocalStorage;
                        outputRootFolder = await FileSystem.Current.GetFolderFromPathAsync(externalFolderPath);
                    }
                    else
                    {
                        inputRootFolder = await FileSystem.Current.GetFolderFromPathAsync(externalFolderPath);
                        outputRootFolder = FileSystem.Current.LocalStorage;
                    }

                    // フォルダーが存在していたら、データを削除
                    foreach (var tableName in DbCheckRepository.DbCheckList.Keys)
                    {
                        // Target folders named after each common and region table, plus ModelData,
                        // are deleted first so the copy does not merge with leftovers from an
                        // earlier move.
                        if (await outputRootFolder.CheckExistsAsync(tableName) == ExistenceCheckResult.FolderExists)
                        {
                            IFolder outputFolder = await outputRootFolder.GetFolderAsync(tableName);
                            await outputFolder.DeleteAsync();
                        }
                    }
                    foreach (var tableName in RegionDbCheckRepository.DbCheckList.Keys)
                    {
                        if (await outputRootFolder.CheckExistsAsync(tableName) == ExistenceCheckResult.FolderExists)
                        {
                            IFolder outputFolder = await outputRootFolder.GetFolderAsync(tableName);
                            await outputFolder.DeleteAsync();
                        }
                    }
                    if (await outputRootFolder.CheckExistsAsync("ModelData") == ExistenceCheckResult.FolderExists)
                    {
                        IFolder outputFolder = await outputRootFolder.GetFolderAsync("ModelData");
                        await outputFolder.DeleteAsync();
                    }

                    // データを「Xamarin.Forms.MobileTechnician/コンテンツ名」フォルダーにコピー
                    foreach (var tableName in DbCheckRepository.DbCheckList.Keys)
                    {
                        // Only folders present in the source are copied; CreateFolderAsync with
                        // ReplaceExisting gives an empty target folder that FilesCopy then fills.
                        if (await inputRootFolder.CheckExistsAsync(tableName) == ExistenceCheckResult.FolderExists)
                        {
                            IFolder inputFolder = await inputRootFolder.GetFolderAsync(tableName);
                            IFolder outputFolder = await outputRootFolder.CreateFolderAsync(tableName, CreationCollisionOption.ReplaceExisting);
                            await FilesCopy(inputFolder, outputFolder);
                        }
                    }
                    foreach (var tableName in RegionDbCheckRepository.DbCheckList.Keys)
                    {
                        if (await inputRootFolder.CheckExistsAsync(tableName) == ExistenceCheckResult.FolderExists)
                        {
                            IFolder inputFolder = await inputRootFolder.GetFolderAsync(tableName);
                            IFolder outputFolder = await outputRootFolder.CreateFolderAsync(tableName, CreationCollisionOption.ReplaceExisting);
                            await FilesCopy(inputFolder, outputFolder);
                        }
                    }

                    // データを「Xamarin.Forms.MobileTechnician/ModelData」フォルダーにコピー
                    if (await inputRootFolder.CheckExistsAsync("ModelData") == ExistenceCheckResult.FolderExists)
                    {
                        IFolder inputFolder = await inputRootFolder.GetFolderAsync("ModelData");
                        IFolder outputFolder = await outputRootFolder.CreateFolderAsync("ModelData", CreationCollisionOption.ReplaceExisting);
                        await FilesCopy(inputFolder, outputFolder);
                    }
                }
                catch (System.Exception exception)
                {
                    // Recorded in Globals.AppException so the alert and the bug-report area can
                    // show it; partial copies at the target are then removed, and errors during
                    // that cleanup are ignored.
                    Globals.AppException.ExCode = Globals.ExceptionCode.File_Copy_Failed;
                    Globals.AppException.Ex = exception;
                    try
                    {
                        // コピー先に作ったファイルを削除
                        if (outputRootFolder != null)
                        {
                            foreach (var tableName in DbCheckRepository.DbCheckList.Keys)
                            {
                                if (await outputRootFolder.CheckExistsAsync(tableName) == ExistenceCheckResult.FolderExists)
                                {
                                    IFolder outputFolder = await outputRootFolder.GetFolderAsync(tableName);
                                    await outputFolder.DeleteAsync();
                                }
                            }
                            foreach (var tableName in RegionDbCheckRepository.DbCheckList.Keys)
                            {
                                if (await outputRootFolder.CheckExistsAsync(tableName) == ExistenceCheckResult.FolderExists)
                                {
                                    IFolder outputFolder = await outputRootFolder.GetFolderAsync(tableName);
                                    await outputFolder.DeleteAsync();
                                }
                            }
                            if (await outputRootFolder.CheckExistsAsync("ModelData") == ExistenceCheckResult.FolderExists)
                            {
                                IFolder outputFolder = await outputRootFolder.GetFolderAsync("ModelData");
                                await outputFolder.DeleteAsync();
                            }
                        }
                    }
                    catch (System.Exception)
                    {
                    }

                    masterPage.ShowSpinnerProgressDialog(false, "");
                    await DisplayAlert("", AppResources.Move_Data_Faild + Globals.AppException.DisplayMessage(true), AppResources.OK);
                    // The setting did not change, so the segments revert to it.
                    if (Globals.UseExternalStorage == true)
                    {
                        scUseExternalStrage.SelectedIndex = 1;
                        scUseExternalStrage.SelectedValue = scUseExternalStrageUse.Text;
                    }
                    else
                    {
                        scUseExternalStrage.SelectedIndex = 0;
                        scUseExternalStrage.SelectedValue = scUseExternalStrageNotuse.Text;
                    }
                    return;
                }

                // The copy is complete, so the new storage is used even if deleting the source fails below.
                Globals.UseExternalStorage = newExternalStrage;
                Application.Current.Properties[Globals.Prop_UseExternalStorage] = Globals.UseExternalStorage;
                // Flushed immediately rather than at OnDisappearing, so a restart after this point
                // already uses the new location.
                await Application.Current.SavePropertiesAsync();

                masterPage.ShowSpinnerProgressDialog(true, AppResources.Changing_Saved_Folder + Globals.ReturnChar[0] +
                                                           AppResources.Data_Deleting);
                try
                {
                    // データを「移動元」フォルダーから削除
                    foreach (var tableName in DbCheckRepository.DbCheckList.Keys)
                    {
                        // Source deletion. If it fails, the alert is shown but the new location
                        // stays in effect, since the flag was already switched and saved.
                        if (await inputRootFolder.CheckExistsAsync(tableName) == ExistenceCheckResult.FolderExists)
                        {
                            IFolder inputFolder = await inputRootFolder.GetFolderAsync(tableName);
                            await inputFolder.DeleteAsync();
                        }
                    }
                    foreach (var tableName in RegionDbCheckRepository.DbCheckList.Keys)
                    {
                        if (await inputRootFolder.CheckExistsAsync(tableName) == ExistenceCheckResult.FolderExists)
                        {
                            IFolder inputFolder = await inputRootFolder.GetFolderAsync(tableName);
                            await inputFolder.DeleteAsync();
                        }
                    }
                    if (await inputRootFolder.CheckExistsAsync("ModelData") == ExistenceCheckResult.FolderExists)
                    {
                        IFolder inputFolder = await inputRootFolder.GetFolderAsync("ModelData");
                        await inputFolder.DeleteAsync();
                    }

                }
                catch (System.Exception)
                {
                    // ダウンロードフォルダー削除できない
                    masterPage.ShowSpinnerProgressDialog(false, "");
                    await DisplayAlert("", AppResources.Move_Data_Faild, AppResources.OK);
                    return;
                }

                // 正常終了
                if (Globals.UseExternalStorage == true)
                {
                    // Success path: the segments are re-applied to match the new flag before the
                    // spinner closes.
                    scUseExternalStrage.SelectedIndex = 1;
                    scUseExternalStrage.SelectedValue = scUseExternalStrageUse.Text;
                }
                else
                {
                    scUseExternalStrage.SelectedIndex = 0;
                    scUseExternalStrage.SelectedValue = scUseExternalStrageNotuse.Text;
                }
                masterPage.ShowSpinnerProgressDialog(false, "");
            }
        }

        /// <summary>
        /// Recursive copy: files directly in inputTopFolder first, then each subfolder is created
        /// in the target and copied the same way, depth first. Example: a.bin and sub/b.bin yield
        /// a.bin, then folder sub, then sub/b.bin. ReplaceExisting overwrites same-named files and
        /// folders; an empty source folder still yields an empty target folder.
        /// </summary>
        private async Task FilesCopy(IFolder inputTopFolder, IFolder outputTopFolder)
        {
             // フォルダー直下のファイルをコピー
            var inputFiles = await inputTopFolder.GetFilesAsync();
            foreach (var inputFile in inputFiles)
            {
                // The using blocks dispose both streams after each file, so one input and one
                // output stream are open at a time.
                using (var inStream = await inputFile.OpenAsync(FileAccess.Read))
                {
                    using (System.IO.Stream outStream = await (await outputTopFolder.CreateFileAsync(inputFile.Name, CreationCollisionOption.ReplaceExisting)).OpenAsync(FileAccess.ReadAndWrite))
                    {
                        await inStream.CopyToAsync(outStream);
                    }
                }
            }

            // フォルダーもコピー
            var inputFolders = await inputTopFolder.GetFoldersAsync();
            foreach (var inputFolder in inputFolders)
            {
                var outputFolder = await outputTopFolder.CreateFolderAsync(inputFolder.Name, CreationCollisionOption.ReplaceExisting);
                await FilesCopy(inputFolder, outputFolder);
            }
        }

        // ユーザー登録 Registration

        private void SetAreaUserRegistration()
        {
            lblRegist.FontSize = Globals.LabelFontSizeMedium;
            lblRegist.TextColor = Color.White;

            btnRegist.Clicked += async delegate (object s, EventArgs e)
            {
                // The registration page is opened in Update mode and needs the GDPR and CCPA
                // country lists, loaded before it is pushed modally; the button re-enables 500 ms
                // after the push completes.
                btnRegist.IsEnabled = false;
                Globals.UserRegistrationPageMode = Globals.UserRegistrationMode.Update;
                var dbRDM = new GDPRCountryRepository();
                var gdprCountryList = await dbRDM.GetAllItems();
                var dbCcpaRDM = new CCPACountryRepository();
                var ccpaCountryList = await dbCcpaRDM.GetAllItems();
                var pageRegister = new UserRegistrationPage(gdprCountryList, ccpaCountryList);
                await Navigation.PushModalAsync(pageRegister);
                ReenableRegistButton();
            };
        }

        // 広告設定 Advertisement setting

        private void SetAreaAdvertisement()
        {
            lblADSetting.FontSize = Globals.LabelFontSizeMedium;
            lblADSetting.TextColor = Color.White;

            btnLocation.Clicked += BtnLocOnClicked;                

            lblAdCountry.FontSize = Globals.LabelFontSizeMedium;
            lblAdCountry.TextColor = Color.White;

            picAdCountry.On<iOS>().SetUpdateMode(UpdateMode.WhenFinished);
            picAdCountry.HeightRequest = 45.0;

            lblAdState.FontSize = Globals.LabelFontSizeMedium;
            lblAdState.TextColor = Color.White;

            picAdState.On<iOS>().SetUpdateMode(UpdateMode.WhenFinished);
            picAdState.HeightRequest = 45.0;

            var countryCode = DefaultCountryCodeState(out string state);
            SetAdCountryPicker(countryCode, state);

            layNoArea.IsVisible = false;
            lblNoArea.FontSize = Globals.LabelFontSizeSmall;
            lblNoArea.TextColor = Color.Yellow;
            lblNoArea.VerticalOptions = LayoutOptions.Center;
            lblNoArea.IsVisible = false;

            imgAdAttention.Source = "caution";
            imgAdAttention.VerticalOptions = LayoutOptions.Center;
            lblAdAttention.FontSize = Globals.LabelFontSizeSmall;
            lblAdAttention.TextColor = Color.White;
            lblAdAttention.VerticalOptions = LayoutOptions.Center;
            // The attention icon and text show whenever Globals.AdEntry.RegionURL is empty, the
            // same rule the area handler and URL entry apply later.
            if (String.IsNullOrEmpty(Globals.AdEntry.RegionURL))
            {
                imgAdAttention.IsVisible = true;
                lblAdAttention.IsVisible = true;
            }
            else
            {
                imgAdAttention.IsVisible = false;
                lblAdAttention.IsVisible = false;
            }

            lblDisplayAd.FontSize = Globals.LabelFontSizeMedium;
            lblDisplayAd.TextColor = Color.White;
            scDisplayAd.ValueChanged += CallBackDisplayAdEventValueChanged;
        }

        /// <summary>
        /// Fallback order for the ad country: the saved AdEntry country with its state; else the
        /// stored user country with no state; else the GPS country and state captured by the
        /// location button; else the ISO code from IGeoLocator with no state. Example: with no
        /// AdEntry country, no stored user country and GPS codes US and CA, it returns US with
        /// state CA.
        /// </summary>
        private string DefaultCountryCodeState(out string state)
        {
            state = String.Empty;

            if(!String.IsNullOrEmpty(Globals.AdEntry.CountryCode))
            {
                state = Globals.AdEntry.State;
                return Globals.AdEntry.CountryCode;
            }
            else if (Application.Current.Properties.ContainsKey(Globals.Prop_UserCountry) == true)
            {
                 return Application.Current.Properties[Globals.Prop_UserCountry].ToString();
            }
            else
            {
                if (!String.IsNullOrEmpty(Globals.AdGPSCountryCode))
                {
                    state = Globals.AdGPSStateCode;
                    return Globals.AdGPSCountryCode;
                }
                else
                {
                    return DependencyService.Get<IGeoLocator>().GetIsoCountryCode();
                }
            }
        }
           
        /// <summary>
        /// Detaches the country handler while rebuilding so filling Items does not reload areas on
        /// its own. The list is sorted by name with a "---" row at index 0, keeping _osCountryItems
        /// aligned with picker rows. An unknown or empty code leaves index 0 and loads an empty
        /// area list; with duplicate codes the last match wins. The handler is reattached at the
        /// end.
        /// </summary>
        private void SetAdCountryPicker(string countryCode, string state)
        {
            this.picAdCountry.SelectedIndexChanged -= OnPickerAdCountrySelectedindexChanged;

            _osCountryItems = ICountryList.GetCountryList();

            _osCountryItems = _osCountryItems.OrderBy(m => m.CountryName).ToList();
            var osCountryItem = new OsCountryItems { CountryCode = string.Empty, CountryName = "---" };
            _osCountryItems.Insert(0, osCountryItem);

            this.picAdCountry.Items.Clear();
            var currentIndex = 0;
            var index = 0;
            foreach (var item in _osCountryItems)
            {
                this.picAdCountry.Items.Add(item.CountryName);
                if (item.CountryCode == countryCode)
                {
                    currentIndex = index;
                }
                index++;
            }
            this.picAdCountry.SelectedIndex = currentIndex;
            if(currentIndex == 0)
            {
                SetAdStatePicker(string.Empty, string.Empty);
            }
            else
            {
                SetAdStatePicker(countryCode, state);
            }
            this.picAdCountry.SelectedIndexChanged += OnPickerAdCountrySelectedindexChanged;
        }

        /// <summary>
        /// async void: the caller's next lines run before areas load. Areas for the country come
        /// from AdUrlRepository, sorted by DisplayState, with a "---" row of empty State and Url at
        /// index 0. The row whose State equals the given state is chosen, the last if several
        /// match; an empty state chooses the placeholder unless a real row also has an empty State.
        /// The state handler is called directly because it is detached, so Globals.AdEntry and the
        /// ad message follow the rebuild.
        /// </summary>
        private async void SetAdStatePicker(string countryCode, string state)
        {
            this.picAdState.SelectedIndexChanged -= OnPickerAdStateSelectedindexChanged;

            _adUrlItems = await _dbRDM.GetItems(countryCode);
            _adUrlItems = _adUrlItems.OrderBy(m => m.DisplayState).ToList();
            var adUrlItem = new AdUrlItem { CountryCode = string.Empty, State = string.Empty, DisplayState = "---", Url = string.Empty };
            _adUrlItems.Insert(0, adUrlItem);

            this.picAdState.Items.Clear();
            var currentIndex = 0;
            var index = 0;
            foreach (var item in _adUrlItems)
            {
                this.picAdState.Items.Add(item.DisplayState);
                if (item.State == state)
                {
                    currentIndex = index;
                }
                index++;
            }
            this.picAdState.SelectedIndex = currentIndex;
            OnPickerAdStateSelectedindexChanged(this, null);
            this.picAdState.SelectedIndexChanged += OnPickerAdStateSelectedindexChanged;
        }
        
        /// <summary>
        /// Aborts only when AvailableGps returns false and also reports GPS disabled. After
        /// confirmation the page is disabled and a five-second timer is scheduled;
        /// GetGpsLocationInfo on MainPage is started just after, and the timer then reads whatever
        /// Globals.GpsData holds, stores the GPS country and state, rebuilds the pickers from them
        /// and re-enables the page.
        /// </summary>
        private async void BtnLocOnClicked(object sender, System.EventArgs args)
        {
            btnLocation.IsEnabled = false;
            var gPSenabled = false;
            if (DependencyService.Get<IGeoLocator>().AvailableGps(out gPSenabled) == false && gPSenabled == false)
            {
                await DisplayAlert("", AppResources.Location_Service_Not_Working, AppResources.OK);
                ReenableLocationButton();
                return;
            }
            if (await DisplayAlert("", AppResources.Get_the_current_location_to_fill_in_the_contact_information_automatically,
                                         AppResources.OK, AppResources.Cancel) == true)
            {
                try
                {
                    IsEnabled = false;
                    btnLocation.Text = AppResources.PleaseWait;

                    Device.StartTimer(TimeSpan.FromSeconds(5), () =>
                    {                        
                        Globals.AdGPSCountryCode = Globals.GpsData.CountryCode;
                        Globals.AdGPSStateCode = Globals.GpsData.State;
                        Application.Current.Properties[Globals.Prop_GPSCountryCode] = Globals.AdGPSCountryCode;
                        Application.Current.Properties[Globals.Prop_GPSStateCode] = Globals.AdGPSStateCode;
                        lblGPSCountry.Text = "GPS Country = " + Globals.AdGPSCountryCode;
                        lblGPSAdminArea.Text = "GPS Admin Area = " + Globals.AdGPSStateCode;

                        SetAdCountryPicker(Globals.AdGPSCountryCode, Globals.AdGPSStateCode);
                        // Same hint rule as the area handler, evaluated on the area picker as it
                        // stands at this moment.
                        if ((picAdState.SelectedIndex == 0) && (picAdState.Items.Count > 1))
                        {
                            layNoArea.IsVisible = true;
                            lblNoArea.IsVisible = true;
                        }
                        btnLocation.Text = AppResources.Get_current_location;
                        btnLocation.IsEnabled = true;
                        IsEnabled = true;
                        // Returning false stops the timer, so the callback runs once.
                        return false;
                    });

                    (this.Parent.Parent as MainPage).GetGpsLocationInfo();
                }
                catch (Exception)
                {
                    btnLocation.Text = AppResources.Get_current_location;
                    btnLocation.IsEnabled = true;
                    IsEnabled = true;
                }

            }
            ReenableLocationButton();
        }

        /// <summary>
        /// A new country resets the area to the placeholder by passing an empty state.
        /// </summary>
        private void OnPickerAdCountrySelectedindexChanged(object sender, System.EventArgs args)
        {
            var countryCode = _osCountryItems[picAdCountry.SelectedIndex].CountryCode;
            SetAdStatePicker(countryCode, string.Empty);
        }

        /// <summary>
        /// The hint shows when the placeholder is chosen but real areas exist: rows ["---", North,
        /// South] at index 0 show it; only ["---"] hides it. Index -1 stops here. Otherwise the
        /// chosen country and area fill Globals.AdEntry; only the country and area codes are
        /// persisted, and whether the URL is empty decides the ad-enabled message to subscribers.
        /// </summary>
        private void OnPickerAdStateSelectedindexChanged(object sender, System.EventArgs args)
        {
            if ((picAdState.SelectedIndex == 0) && (picAdState.Items.Count > 1))
            {
                layNoArea.IsVisible = true;
                lblNoArea.IsVisible = true;
            }
            else
            {
                layNoArea.IsVisible = false;
                lblNoArea.IsVisible = false;
            }
            if(picAdState.SelectedIndex == -1)
            {
                return;
            }
            Globals.AdEntry.CountryCode = _osCountryItems[picAdCountry.SelectedIndex].CountryCode;
            Globals.AdEntry.State = _adUrlItems[picAdState.SelectedIndex].State;
            Globals.AdEntry.DisplayState = _adUrlItems[picAdState.SelectedIndex].DisplayState;
            Globals.AdEntry.RegionURL = _adUrlItems[picAdState.SelectedIndex].Url;
            Application.Current.Properties[Globals.Prop_AdvtCountryCode] = Globals.AdEntry.CountryCode;
            Application.Current.Properties[Globals.Prop_AdvtAreaCode] = Globals.AdEntry.State;
            entryRegionURL.Text = Globals.AdEntry.RegionURL;

            // 広告を表示するかの説明の表示を、贈る
            if (String.IsNullOrEmpty(Globals.AdEntry.RegionURL))
            {
                imgAdAttention.IsVisible = true;
                lblAdAttention.IsVisible = true;
                MessagingCenter.Send<SettingMainPage, bool>(this, "SettingMainPage_AdEnabled", false);
            }
            else
            {
                imgAdAttention.IsVisible = false;
                lblAdAttention.IsVisible = false;
                MessagingCenter.Send<SettingMainPage, bool>(this, "SettingMainPage_AdEnabled", true);
            }
        }

        private void CallBackDisplayAdEventValueChanged(object sender, System.EventArgs args)
        {
            // Any segment other than ON turns automatic ad display off; stored as a bool.
            if ((sender as SegmentedControl).SelectedValue == scDisplayAdON.Text)
            {
                Globals.AutoDisplayAdvt = true;
            }
            else
            {
                Globals.AutoDisplayAdvt = false;
            }
            Application.Current.Properties[Globals.Prop_AutoDisplayAdvt] = Globals.AutoDisplayAdvt;
        }

        // 不具合情報 Bug report

        private void SetBugReportArea()
        {
            lblBugReportTitle.TextColor = Color.White;

            lblBuildVersion.TextColor = Color.White;
            lblBuildVersion.FontSize = Globals.LabelFontSizeMicro;
            lblBuildVersion.Text = "Build Version: " + IAppInfo.GetBuildVersion();

            lblBugReportBody.TextColor = Color.White;
            lblBugReportBody.FontSize = Globals.LabelFontSizeMicro;
            

            buttonBugReport.Text = AppResources.Copy_bug_report_to_clipboard;
            // Report lines are joined with Globals.ReturnChar[0]: build version, OS and its
            // version, manufacturer, model, a blank line, then the exception summary currently
            // shown in the body label.
            buttonBugReport.Clicked += (object s, EventArgs e) =>
            {
                var bugBody = lblBuildVersion.Text + Globals.ReturnChar[0];
                bugBody += "OS: " + Device.RuntimePlatform + " " + IDeviceInfo.GetDeviceVersion() + Globals.ReturnChar[0];
                bugBody += "Manufacture Name: " + IDeviceInfo.GetManufacturerName() + Globals.ReturnChar[0];
                bugBody += "Model Name: " + IDeviceInfo.GetModelName() + Globals.ReturnChar[0] + Globals.ReturnChar[0];
                bugBody += lblBugReportBody.Text;
                DependencyService.Get<IClipBoardService>().Copy(AppResources.ExceptionInformation, bugBody);
            };
        }

        // 管理者設定を

        private void SetAreaAdmin()
        {
            // Initial segment states are set before the ValueChanged handlers are attached, so
            // loading the stored flags does not run the handlers' refresh and save logic.
            if (Globals.UseTestCommonFolder == true)
            {
                scCommonFolder.SelectedIndex = 1;
                scCommonFolder.SelectedValue = scCommonTestFolder.Text;
            }
            else
            {
                scCommonFolder.SelectedIndex = 0;
                scCommonFolder.SelectedValue = scCommonProductionFolder.Text;
            }

            scCommonFolder.ValueChanged += CallBackCommonFolderEventValueChangedAsync;

            if (Globals.UseTestRegionFolder == true)
            {
                scRegionFolder.SelectedIndex = 1;
                scRegionFolder.SelectedValue = scRegionTestFolder.Text;
            }
            else
            {
                scRegionFolder.SelectedIndex = 0;
                scRegionFolder.SelectedValue = scRegionProductionFolder.Text;
            }

            scRegionFolder.ValueChanged += CallBackRegionFolderEventValueChangedAsync;

            // アプリ初期化
            btnAppReset.Clicked += async (object sender, EventArgs e) =>
            {
                // Clears authentication, password, initial-download status and region, empties
                // every application property, then deletes region data and the common DB. The
                // cleared properties reach storage at the next SavePropertiesAsync, such as the
                // one in OnDisappearing.
                btnAppReset.IsEnabled = false;
                Globals.Authenticated = false;
                Globals.LicensedPassword = string.Empty;
                Globals.InitialDataUpdate = Globals.InitialDataDownloadStatus.Unconfirmed;
                Globals.RegionID = string.Empty;
                Application.Current.Properties.Clear();
                await (this.Parent.Parent as MainPage).tmPage.DeleteRegionDataAsync();
                await DBUtil.DeleteDBCommon();
                await DisplayAlert("アプリ初期化完了", "アプリを再起動してください。", AppResources.OK);
                ReenableAppResetButton();
            };

            // TestAdServer
            scTestAdServer.SelectedIndex = 0;
            scTestAdServer.SelectedValue = scProductionAd.Text;
            scTestAdServer.ValueChanged += CallBackTestAdServerEventValueChanged;

            entryRegionURL.BackgroundColor = Color.FromHex("#ffffff");
            entryRegionURL.Text = Globals.AdEntry.RegionURL;
            entryRegionURL.Unfocused += EntryRegionURLUnfocused;

            lblGPSCountry.Text = "GPS Country = " + Globals.AdGPSCountryCode;
            lblGPSAdminArea.Text = "GPS Admin Area = " + Globals.AdGPSStateCode;

            if (Globals.UseTestServer == true)
            {
                scTestServer.SelectedIndex = 1;
                scTestServer.SelectedValue = scTest.Text;
            }
            else
            {
                scTestServer.SelectedIndex = 0;
                scTestServer.SelectedValue = scProduction.Text;
            }

            scTestServer.ValueChanged += CallBackTestServerEventValueChangedAsync;

            // DBコピー
            btnDBGet.Clicked += async (object sender, EventArgs e) =>
            {
                // An empty result from DbCopy is treated as failure; otherwise the returned text
                // is shown. Both paths re-enable the button after 500 ms.
                btnDBGet.IsEnabled = false;
                var result = await DependencyService.Get<ISQLiteConn>().DbCopy();
                if(String.IsNullOrEmpty(result))
                {
                    await DisplayAlert("DB取得失敗",
                                         "Android 6.0以上の場合で、起動時にストレージの書込みに対して「拒否」をした場合は、OSの設定→アプリ情報→許可を確認してください。", AppResources.OK);
                    ReenableDbGetButton();
                }
                else
                {
                    await DisplayAlert("DB取得完了", result, AppResources.OK);
                    ReenableDbGetButton();
                }
            };
        }

        /// <summary>
        /// Rebuilds the admin list of update times: one label per common table in DbCheckList key
        /// order, a divider, then one per region table. A table without a check record shows only
        /// its name and " = ". Errors are swallowed, leaving whatever labels were added so far.
        /// </summary>
        private async void GetUpdateDate()
        {
            try
            {
                stkDbUpdateDate.Children.Clear();
                var dbRDM = new DbCheckRepository();
                List<DbCheckItem> dbCheckItemList = await dbRDM.GetAllItems();

                //Common
                foreach (var tableName in DbCheckRepository.DbCheckList.Keys)
                {
                    Label tmpLabel = new Label
                    {
                        Margin = new Thickness(20, 0, 0, 0),
                        VerticalTextAlignment = TextAlignment.Center,
                        FontSize = Globals.LabelFontSizeMicro,
                        TextColor = Globals.LabelFontColor,
                        Text = tableName + " = "
                    };
                    if (DbCheckRepository.ContainsKey(dbCheckItemList, tableName))
                    {
                        tmpLabel.Text = tmpLabel.Text + DbCheckRepository.GetUpdateDate(dbCheckItemList, tableName, DateTime.MinValue).ToString();
                    }

                    stkDbUpdateDate.Children.Add(tmpLabel);
                }

                Label dividerLabel = new Label
                {
                    Margin = new Thickness(20, 0, 0, 0),
                    VerticalTextAlignment = TextAlignment.Center,
                    FontSize = Globals.LabelFontSizeMicro,
                    TextColor = Globals.LabelFontColor,
                    Text = " - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - "
                };
                stkDbUpdateDate.Children.Add(dividerLabel);

                //Region
                var regionDbRDM = new RegionDbCheckRepository();
                List<RegionDbCheckItem> regionDbCheckItemList = await regionDbRDM.GetAllItems();

                foreach (var tableName in RegionDbCheckRepository.DbCheckList.Keys)
                {
                    Label tmpLabel = new Label
                    {
                        Margin = new Thickness(20, 0, 0, 0),
                        VerticalTextAlignment = TextAlignment.Center,
                        FontSize = Globals.LabelFontSizeMicro,
                        TextColor = Globals.LabelFontColor,
                        Text = tableName + " = "
                    };
                    if (RegionDbCheckRepository.ContainsKey(regionDbCheckItemList, tableName))
                    {
                        tmpLabel.Text = tmpLabel.Text + RegionDbCheckRepository.GetUpdateDate(regionDbCheckItemList, tableName, DateTime.MinValue).ToString();
                    }

                    stkDbUpdateDate.Children.Add(tmpLabel);
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// The flag changes at once, but the folder-name refresh, the DBTestMode_Change message and
        /// the property write happen only while the admin area is visible.
        /// </summary>
        private async void CallBackCommonFolderEventValueChangedAsync(object sender, System.EventArgs args)
        {
            if ((sender as SegmentedControl).SelectedValue == scCommonTestFolder.Text)
            {
                Globals.UseTestCommonFolder = true;
            }
            else
            {
                Globals.UseTestCommonFolder = false;
            }

            // 管理者設定画面がアクティブな時だけ
            if (stackAdminArea.IsVisible == true)
            {
                await GetFolderName();
                MessagingCenter.Send(this, "DBTestMode_Change");
                Application.Current.Properties[Globals.Prop_UseTestCommonFolder] = Globals.UseTestCommonFolder;
            }
        }

        /// <summary>
        /// Same pattern as the common-folder toggle, for the region-folder flag.
        /// </summary>
        private async void CallBackRegionFolderEventValueChangedAsync(object sender, System.EventArgs args)
        {
            if ((sender as SegmentedControl).SelectedValue == scRegionTestFolder.Text)
            {
                Globals.UseTestRegionFolder = true;
            }
            else
            {
                Globals.UseTestRegionFolder = false;
            }

            // 管理者設定画面がアクティブな時だけ
            if (stackAdminArea.IsVisible == true)
            {
                await GetFolderName();
                MessagingCenter.Send(this, "DBTestMode_Change");
                Application.Current.Properties[Globals.Prop_UseTestRegionFolder] = Globals.UseTestRegionFolder;
            }
        }

        /// <summary>
        /// Test mode substitutes a fixed test URL, enables manual editing and reports ads enabled.
        /// Production disables the field and reruns the area handler, which restores the URL from
        /// the selected area row and resends the message.
        /// </summary>
        private void CallBackTestAdServerEventValueChanged(object sender, System.EventArgs args)
        {
            if ((sender as SegmentedControl).SelectedValue == scTestAd.Text)
            {
                entryRegionURL.Text = "http://ad-test-server.example/AD/";
                Globals.AdEntry.RegionURL = entryRegionURL.Text;
                entryRegionURL.IsEnabled = true;
                if (!String.IsNullOrEmpty(Globals.AdEntry.RegionURL))
                {
                    MessagingCenter.Send<SettingMainPage, bool>(this, "SettingMainPage_AdEnabled", true);
                }
            }
            else
            {
                entryRegionURL.IsEnabled = false;
                OnPickerAdStateSelectedindexChanged(this, null);
            }

        }

        private void EntryRegionURLUnfocused(object sender, System.EventArgs args)
        {
            // The edited URL replaces Globals.AdEntry.RegionURL in memory only and is not written
            // to Properties; empty text sends ads-disabled, any other text ads-enabled.
            Globals.AdEntry.RegionURL = entryRegionURL.Text;
            // 広告を表示するかの説明の表示を、贈る
            if (String.IsNullOrEmpty(Globals.AdEntry.RegionURL))
            {
                imgAdAttention.IsVisible = true;
                lblAdAttention.IsVisible = true;
                MessagingCenter.Send<SettingMainPage, bool>(this, "SettingMainPage_AdEnabled", false);
            }
            else
            {
                imgAdAttention.IsVisible = false;
                lblAdAttention.IsVisible = false;
                MessagingCenter.Send<SettingMainPage, bool>(this, "SettingMainPage_AdEnabled", true);
            }                
        }

        private async void CallBackTestServerEventValueChangedAsync(object sender, System.EventArgs args)
        {
            // Same admin-only guard as the folder toggles; subscribers receive
            // DBTestServer_Change.
            if ((sender as SegmentedControl).SelectedValue == scTest.Text)
            {
                Globals.UseTestServer = true;
            }
            else
            {
                Globals.UseTestServer = false;
            }
            // 管理者設定画面がアクティブな時だけ
            if (stackAdminArea.IsVisible == true)
            {
                await GetFolderName();
                MessagingCenter.Send(this, "DBTestServer_Change");
                Application.Current.Properties[Globals.Prop_UseTestServer] = Globals.UseTestServer;
            }
        }
        
        private void SetControlText()
        {
            // Reapplies every localized text after a language change. Segment texts are set before
            // SelectedValue because the value handlers compare SelectedValue with these texts;
            // SetTroubleshootingRegion reloads region names in the new language.
            this.Title = AppResources.Setting;
            lblTechSC.Text = AppResources.TechnicalSupportContact;
            lblTel.Text = AppResources.TelephoneNumber;
            lblMail.Text = AppResources.EmailAddress;
            lblDistributorList.Text = "*" +  AppResources.Refer_to_Distributor_List;
            lblGSetting.Text = AppResources.General_Setting;
            lblUnit.Text = AppResources.UnitSetting;
            lblLanguage.Text = AppResources.LanguageSetting;
            lblTsArea.Text = AppResources.Troubleshooting_Area;
            SetTroubleshootingRegion();

            lblDSetting.Text = AppResources.Download_Data_Setting;
            lblDataUpdate.Text = AppResources.Automatic_data_check;


            lblUseExternalStrage.Text = AppResources.Use_External_Strage;
            scUseExternalStrageNotuse.Text = AppResources.Not_Use;
            scUseExternalStrageUse.Text = AppResources.Use;
            if (Globals.UseExternalStorage == true)
            {
                scUseExternalStrage.SelectedValue = scUseExternalStrageUse.Text;
            }
            else
            {
                scUseExternalStrage.SelectedValue = scUseExternalStrageNotuse.Text;
            }

            lblRegist.Text = AppResources.UserRegistration;
            btnRegist.Text = AppResources.GoToRegistration;

            lblADSetting.Text = AppResources.Advertisement_Setting;
            btnLocation.Text = AppResources.Get_current_location;

            lblAdCountry.Text = AppResources.Country + "/" + AppResources.Region;
            lblNoArea.Text = AppResources.Set_Manually;
            lblAdState.Text = AppResources.Area;

            lblAdAttention.Text = AppResources.Outside_Advertisement;

            lblDisplayAd.Text = AppResources.Display_advertisement_automatically;
            scDisplayAdON.Text = AppResources.Enable;
            scDisplayAdOFF.Text = AppResources.Disable;
            if (Globals.AutoDisplayAdvt == true)
            {
                scDisplayAd.SelectedValue = scDisplayAdON.Text;
            }
            else
            {
                scDisplayAd.SelectedValue = scDisplayAdOFF.Text;
            }

            lblAppVersion.Text = AppResources.Version + ": " + IAppInfo.GetApplicationVersion();
        }

        private void SetDisplayData()
        {
            // Pushes stored Globals into the controls. Pressure segment order is MPa 0, kPa 1, bar
            // 2, psi 3; any unit other than kPa, bar or psi shows MPa. The area picker is matched
            // by display text rather than code.
            entryTel.Text = Globals.TelNo;
            entryMail.Text = Globals.MailAddress;
            if (Globals.UseTemperatureUnit == Globals.UnitTemperature.C)
            {
                scTemp.SelectedIndex = 0;
                scTemp.SelectedValue = scTempC.Text;
            }
            else
            {
                scTemp.SelectedIndex = 1;
                scTemp.SelectedValue = scTempF.Text;
            }

            if (Globals.UsePressureUnit == Globals.UnitPressure.kPa)
            {
                scPressure.SelectedIndex = 1;
                scPressure.SelectedValue = scPressurekPa.Text;
            }
            else if (Globals.UsePressureUnit == Globals.UnitPressure.bar)
            {
                scPressure.SelectedIndex = 2;
                scPressure.SelectedValue = scPressurebar.Text;
            }
            else if (Globals.UsePressureUnit == Globals.UnitPressure.psi)
            {
                scPressure.SelectedIndex = 3;
                scPressure.SelectedValue = scPressurepsi.Text;
            }
            else
            {
                scPressure.SelectedIndex = 0;
                scPressure.SelectedValue = scPressureMPa.Text;
            }

            if (Globals.Languages.ContainsKey(Globals.UseLanguageCode))
            {
                picLang.SelectedItem = Globals.Languages[Globals.UseLanguageCode];
            }

            if (Globals.UseExternalStorage == true)
            {
                scUseExternalStrage.SelectedIndex = 1;
                scUseExternalStrage.SelectedValue = scUseExternalStrageUse.Text;
            }
            else
            {
                scUseExternalStrage.SelectedIndex = 0;
                scUseExternalStrage.SelectedValue = scUseExternalStrageNotuse.Text;
            }

            picAdState.SelectedItem = Globals.AdEntry.DisplayState;

            if (Globals.AutoDisplayAdvt == true)
            {
                scDisplayAd.SelectedIndex = 1;
                scDisplayAd.SelectedValue = scDisplayAdON.Text;
            }
            else
            {
                scDisplayAd.SelectedIndex = 0;
                scDisplayAd.SelectedValue = scDisplayAdOFF.Text;
            }

            labelStoreAppValue.Text = Globals.IsFake.ToString();
        }

        // ダウンロードフォルダー名取得

        private async Task GetFolderName()
        {
            // Reentrancy guard: a second call while one runs returns before touching the labels,
            // and the finally block clears the flag on every path.
            if (_duringGetDownloadFolderPath)
            {
                return;
            }
            _duringGetDownloadFolderPath = true;
            lblTestModeCommonFolderName.Text = "取得中";
            lblTestModeRegionFolderName.Text = "取得中";
            try
            {
                // Looks up folder names via AwsUtility.GetS3FolderName for "Common" and for the
                // current RegionID under the local root. On an exception, only labels still
                // showing the text set at the start receive the empty-result text, so a name
                // already found is kept.
                var appFolderPath = AwsUtility.GetLocalRootFolder();
                var appRootFolder = await FileSystem.Current.GetFolderFromPathAsync(appFolderPath);

                var folderName = await AwsUtility.GetS3FolderName(appRootFolder, "Common");
                if (String.IsNullOrEmpty(folderName))
                {
                    lblTestModeCommonFolderName.Text = "取得失敗";
                }
                else
                {
                    lblTestModeCommonFolderName.Text = "取得元フォルダ名：" + folderName;
                }

                folderName = await AwsUtility.GetS3FolderName(appRootFolder, Globals.RegionID);
                if (string.IsNullOrEmpty(folderName))
                {
                    lblTestModeRegionFolderName.Text = "取得失敗";
                }
                else
                {
                    lblTestModeRegionFolderName.Text = "取得元フォルダ名：" + Globals.RegionID + "/" + folderName;
                }
            }
            catch (System.Exception)
            {
                if (lblTestModeCommonFolderName.Text == "取得中")
                {
                    lblTestModeCommonFolderName.Text = "取得失敗";
                }
                if (lblTestModeRegionFolderName.Text == "取得中")
                {
                    lblTestModeRegionFolderName.Text = "取得失敗";
                }
            }
            finally
            {
                _duringGetDownloadFolderPath = false;
            }
        }

        /// <summary>
        /// Each helper restores one control 500 ms after a tap disabled it, absorbing double taps;
        /// async void, so callers do not wait for it.
        /// </summary>
        async void ReenableInfoButton() { await Task.Delay(500); btnInfo.IsEnabled = true; }
        async void ReenableDistributorListLabel() { await Task.Delay(500); lblDistributorList.IsEnabled = true; }
        async void ReenableDistributorButton() { await Task.Delay(500); buttonDistributor.IsEnabled = true; }
        async void ReenableRegistButton() { await Task.Delay(500); btnRegist.IsEnabled = true; }
        async void ReenableLocationButton() { await Task.Delay(500); btnLocation.IsEnabled = true; }
        async void ReenableAppResetButton() { await Task.Delay(500); btnAppReset.IsEnabled = true; }
        async void ReenableDbGetButton() { await Task.Delay(500); btnDBGet.IsEnabled = true; }
    }
}
