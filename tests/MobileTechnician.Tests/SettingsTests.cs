/*
 * Gives the tab tests a common start and clean-up, then drives the Settings tab by text commands
 * and checks the application properties, the Globals, files on disk and what later shows on tabs
 * 1, 3 and 5. Start puts the app past the licence check and loads the data. xUnit calls Dispose
 * after each test; it clears the environment variables the tests set, restores the device language
 * and resets the Globals that the settings change.
 */
using System;
using System.IO;
using System.Linq;
using Xamarin.Forms;
using Xunit;

namespace MobileTechnician.Tests
{
    /// <summary>
    /// The tabs behind the licence check, from a new phone whose licence page the test closes: the test itself marks the phone authenticated for EU with the minors confirmation given, counts the
    /// initial data as downloaded, and loads the tables with the update button. Dispose puts back what the
    /// jobs change.
    /// </summary>
    public abstract class TabTests : IDisposable
    {
        /// <summary>
        /// Sets the Globals and the minors property directly, skipping the password and
        /// registration pages, then taps update and answers its question; any alert in the result
        /// fails the test early.
        /// </summary>
        protected static string Start()
        {
            TestApp.StartApp();
            TestApp.CloseLicence();
            Globals.Authenticated = true;
            Globals.RegionID = "EU";
            Globals.InitialDataUpdate = Globals.InitialDataDownloadStatus.Downloaded;
            Application.Current.Properties[Globals.Prop_UserMinorsConfirmation] = true;
            var screen = TestApp.Do("tap btnUpdate", "answer OK");
            Assert.DoesNotContain("ALERT", screen);
            return screen;
        }

        /// <summary>The lines of the list rows on a screen, without their numbers.</summary>
        protected static string[] Rows(string screen) =>
            screen.Split('\n').Where(l => l.Contains(". row ")).Select(l => l.Substring(l.IndexOf(": ") + 2).Trim()).ToArray();

        /// <summary>
        /// Returns null for a key that was never stored, so a test can assert that a property is
        /// absent with Assert.Null.
        /// </summary>
        protected static object Property(string key) =>
            Application.Current.Properties.TryGetValue(key, out var value) ? value : null;

        public void Dispose()
        {
            foreach (var key in new[] { "MT_LOCATION", "MT_SD_CARD" })
                Environment.SetEnvironmentVariable(key, null);
            // The locale is reset on the main thread, and Wait blocks until that is done, so the
            // next test starts in the device language.
            Device.InvokeOnMainThreadAsync(() =>
            {
                Globals.UseLanguageCode = DependencyService.Get<ILocalize>().GetLanguageCode();
                Localize.SetLocale();
            }).Wait();
            Globals.Authenticated = false;
            Globals.RegionID = string.Empty;
            Globals.InitialDataUpdate = Globals.InitialDataDownloadStatus.Unconfirmed;
            Globals.UseExternalStorage = Globals.UseTestCommonFolder = Globals.UseTestRegionFolder = Globals.UseTestServer = false;
            Globals.UseTemperatureUnit = Globals.UnitTemperature.C;
            Globals.UsePressureUnit = Globals.UnitPressure.Mpa;
            Globals.AutoDataCheck = Globals.AutoDataCheckMode.WiFiOnly;
            Globals.AutoDisplayAdvt = true;
        }
    }

    /// <summary>Tab 4, Settings, and the advertisement.</summary>
    public class SettingsTests : TabTests
    {
        // The index of a country in the settings' and the registration's country pickers (after their first item).
        static int Country(string code) =>
            DependencyService.Get<IGetCountryList>().GetCountryList().OrderBy(c => c.CountryName).ToList().FindIndex(c => c.CountryCode == code) + 1;

        [Fact]
        public void ContactNumbersAreKeptAndTheDistributorLinkOpens()
        {
            Start();
            TestApp.Do("tab 4", "type entryTel +49 30 5550101", "type entryMail service@example.com");
            Assert.Equal("+49 30 5550101", Property(Globals.Prop_Tel));
            Assert.Equal("service@example.com", Property(Globals.Prop_MailAddress));

            var screen = TestApp.Do("tap buttonDistributor");
            Assert.Contains("[open] https://www.mt-content.example/distributors/", screen);
        }

        [Fact]
        public void UnitsAreShownAgainOnTheNextStart()
        {
            Start();
            TestApp.Do("tab 4", "pick scTemp 1", "pick scPressure 3", "tab 1");

            // Starting a new App without wiping keeps the stored properties, so the tab shows the
            // units picked before, with asterisks marking the selected segments.
            PhoneHost.Host.Start(() => new App());
            TestApp.CloseLicence();
            var screen = TestApp.Do("tab 4");
            Assert.Contains("scTemp: 0 °C | *1 °F*", screen);
            Assert.Contains("scPressure: 0 MPa | 1 kPa | 2 bar | *3 psi*", screen);
        }

        [Fact]
        public void ALanguageChangeShowsItsLabelsKeepsTheAreaAndRefiltersTheOtherTabs()
        {
            Start();
            var screen = TestApp.Do("tab 4", "pick picLang 4");
            // German is picked here; the labels and tab titles follow it, while the chosen area
            // and RegionID stay EU.
            Assert.Equal("de", Property(Globals.Prop_LanguageCode));
            Assert.Contains("label lblLanguage: Spracheinstellung", screen);
            Assert.Contains("*4 Einstellungen*", screen);
            Assert.Contains("picker pickerTsArea: *0 Europa*", screen);
            Assert.Equal("EU", Globals.RegionID);

            // The information rows of the language (and of ALL), newest first, with German dates.
            var rows = Rows(TestApp.Do("tab 5"));
            // The information dates follow the new locale, with the day first and dots between.
            Assert.StartsWith("05.04.2024 Neue Dokumente für Europa |", rows[0]);
            Assert.Contains("01.02.2024 Service hotline | +00 000 0000 000 (Mon-Fri 8:00-18:00)", rows);
        }

        [Fact]
        public void DataCheckModeDisableSkipsTheDailyCheckAndEnableRunsIt()
        {
            Start();
            TestApp.Do("tab 4", "pick picDataUpdate 2");
            // The picker stores the mode as its int value; a last update dated yesterday makes the
            // daily check due, so only the mode decides whether tab 1 shows the progress.
            Assert.Equal((int)Globals.AutoDataCheckMode.Disable, Property(Globals.Prop_AutoDataCheck));
            Globals.LastUpdateDate = DateTime.Now.AddDays(-1);

            Assert.DoesNotContain("[progress]", TestApp.Do("tab 1"));
            TestApp.Do("tab 4", "pick picDataUpdate 1");
            Assert.Contains("[progress] Now checking", TestApp.Do("tab 1"));
        }

        [Fact]
        public void TheDataMovesToTheSdCardAndBack()
        {
            // A fresh folder beside the data folder serves as the card; MT_SD_CARD is set before
            // Start so the app finds it, and Dispose clears it again.
            var card = TestApp.Data + "-sd";
            if (Directory.Exists(card))
                Directory.Delete(card, true);
            Directory.CreateDirectory(card);
            Environment.SetEnvironmentVariable("MT_SD_CARD", card);
            Start();
            var onCard = Path.Combine(card, "Android", "data", "mobiletechnician", "files", "ProductMaterials", "PM_VX-28C_IM.pdf");
            var local = Path.Combine(TestApp.Data, "ProductMaterials", "PM_VX-28C_IM.pdf");

            // After the confirmation, the files move: the PDF exists on the card and no longer
            // locally, yet it opens by the same relative path.
            TestApp.Do("tab 4", "pick scUseExternalStrage 1", "answer OK");
            Assert.True(File.Exists(onCard));
            Assert.False(File.Exists(local));
            var screen = TestApp.Do("tab 3", "tap 3", "tap 2", "tap 2");
            Assert.Contains("web cwvPdf: ProductMaterials/PM_VX-28C_IM.pdf", screen);

            // Back leaves the PDF view; switching storage off moves the files back and stores
            // false.
            TestApp.Do("back", "tab 4", "pick scUseExternalStrage 0", "answer OK");
            Assert.True(File.Exists(local));
            Assert.False(File.Exists(onCard));
            Assert.Equal(false, Property(Globals.Prop_UseExternalStorage));
        }

        [Fact]
        public void TheRegisterButtonUpdatesTheUser()
        {
            Start();
            var screen = TestApp.Do("tab 4", "tap btnRegist");
            // The register button opens the registration page in its update form, which asks for a
            // new address.
            Assert.Contains("New e-mail address (Required)", screen);

            screen = TestApp.Do("type entryName Lena Hartmann", "type entryMail lena@example.com", "type entryMailAgain lena@example.com",
                "pick pickerCountry " + Country("AT"), "tap btnRegister");
            Assert.Contains("Your user information has been updated.", screen);
            screen = TestApp.Do("answer OK");
            // After the OK, the Settings page shows again with the name, address and country code
            // stored.
            Assert.Contains("== Setting ==", screen);
            Assert.Equal("Lena Hartmann", Property(Globals.Prop_UserName));
            Assert.Equal("lena@example.com", Property(Globals.Prop_UserMailAddress));
            Assert.Equal("AT", Property(Globals.Prop_UserCountry));
        }

        [Fact]
        public void TheCurrentLocationSetsTheAreaAndItsAdShowsOnceADay()
        {
            Start();
            // The variable supplies a location with country code DE and a state; tapping the
            // location button and confirming selects DE in the country picker and item 1 in the
            // state picker.
            Environment.SetEnvironmentVariable("MT_LOCATION", "48.14,11.58,DE,Bayern");
            var screen = TestApp.Do("tab 4", "tap btnLocation", "answer OK");
            Assert.Contains("*" + Country("DE") + " ", screen);
            Assert.Contains("picAdState: 0 --- | *1 Bavaria*", screen);

            // The first appearance of tab 1 today runs the daily check, which shows the area's ad; the next one does not.
            screen = TestApp.Do("tab 1");
            Assert.Contains("[ad] image=" + Globals.ContentBaseUrl + "cdn.mt-content.example/Ad/EU/DE-BY/bavaria.png link=https://www.mt-content.example/campaign/bavaria", screen);
            // Leaving and reopening tab 1 on the same day shows no ad again.
            Assert.DoesNotContain("[ad]", TestApp.Do("tab 4", "tab 1"));
        }

        [Fact]
        public void WithoutAutoDisplayTheAdShowsOnlyFromTheAdButton()
        {
            Start();
            TestApp.Do("tab 4", "pick picAdCountry " + Country("DE"), "pick picAdState 1", "pick scDisplayAd 0");
            Assert.Equal(false, Property(Globals.Prop_AutoDisplayAdvt));

            Assert.DoesNotContain("[ad]", TestApp.Do("tab 1"));
            Assert.Contains("[ad] image=" + Globals.ContentBaseUrl + "cdn.mt-content.example/Ad/EU/DE-BY/bavaria.png", TestApp.Do("tap btnDisplayAd"));
        }

        [Fact]
        public void AnAreaWithoutAUrlIsOutsideTheAdvertisement()
        {
            Start();
            var screen = TestApp.Do("tab 4", "pick picAdCountry " + Country("DE"), "pick picAdState 3");
            // Item 3 has no ad URL: the page warns, and tab 1 shows no ad and a disabled ad
            // button.
            Assert.Contains("picAdState: 0 --- | 1 Bavaria | 2 Berlin | *3 Hamburg*", screen);
            Assert.Contains("Advertisements are not shown outside the set area.", screen);

            screen = TestApp.Do("tab 1");
            Assert.DoesNotContain("[ad]", screen);
            Assert.Contains("btnDisplayAd: Display advertisement (disabled)", screen);
        }

        [Fact]
        public void AnAreaWhoseAdsAreOutOfTheirDatesHasNoAdToShow()
        {
            Start();
            // The ads of item 2 are outside their dates, so the button finds nothing to show.
            TestApp.Do("tab 4", "pick picAdCountry " + Country("DE"), "pick picAdState 2");

            var screen = TestApp.Do("tab 1", "tap btnDisplayAd");
            Assert.DoesNotContain("[ad]", screen);
            Assert.Contains("ALERT \"\": There are currently no ads to show.", screen);
            TestApp.Do("answer OK");
        }

        [Fact]
        public void ReportAsMailShowsTheBugReportWhichIsCopied()
        {
            Start();
            // The @Report keyword is not stored as the mail address; it reveals the bug report
            // button, whose text goes to the clipboard.
            var screen = TestApp.Do("tab 4", "type entryMail @Report");
            Assert.Contains("buttonBugReport", screen);
            Assert.Null(Property(Globals.Prop_MailAddress));

            screen = TestApp.Do("tap buttonBugReport");
            Assert.Contains("[clipboard] Exception information: Build Version: 1", screen);
            Assert.Contains("Model Name: Phone", screen);
            Assert.Contains("No exception", screen);
        }

        [Fact]
        public void AdminSwitchesFoldersShowsDbDatesCopiesTheDbAndResetsTheApp()
        {
            Start();
            // The @Daltetra keyword shows the admin controls with the source folder name and the
            // database dates.
            var screen = TestApp.Do("tab 4", "type entryMail @Daltetra");
            Assert.Contains("lblTestModeCommonFolderName: 取得元フォルダ名：v1", screen);
            Assert.Contains("label: RegionProductMaterials = 4/5/2024 9:00:00", screen);

            screen = TestApp.Do("pick scCommonFolder 1");
            Assert.Contains("lblTestModeCommonFolderName: 取得元フォルダ名：v1test", screen);
            // Picking the test folder changes the folder name and adds /CT to the data update
            // label on tab 1.
            Assert.Contains("lblDataUpdate: Data update/CT", TestApp.Do("tab 1"));

            screen = TestApp.Do("tab 4", "tap btnDBGet");
            Assert.Contains("[db] copied", screen);
            Assert.True(File.Exists(Path.Combine(TestApp.Data, "Download", "iTechRegion.db3")));
            TestApp.Do("answer OK");

            // After the reset alert's OK, the authentication flag, the main database and the
            // stored region are all gone.
            screen = TestApp.Do("tap btnAppReset");
            Assert.Contains("ALERT \"アプリ初期化完了\"", screen);
            TestApp.Do("answer OK");
            Assert.False(Globals.Authenticated);
            Assert.False(File.Exists(Path.Combine(TestApp.Data, "iTech.db3")));
            Assert.Null(Property(Globals.Prop_RegionID));
        }
    }
}
