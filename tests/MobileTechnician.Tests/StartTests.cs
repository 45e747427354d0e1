/*
 * Checks the app's first start and the licence page: a fresh start shows the licence as a modal
 * over MainPage, accepting loads the licence tables and asks for a password, a failed check file
 * keeps the Accept button, and an offline start ends on the start-error page.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xunit;

namespace MobileTechnician.Tests
{
    /// <summary>The start: App, MainPage, the licence page and the start-error page.</summary>
    public class StartTests
    {
        /// <summary>
        /// Counts all rows, so a zero still shows that the bundled database was copied with that
        /// table.
        /// </summary>
        static int Count(string db, string table) => TestApp.Scalar<int>(db, "select count(*) from " + table);

        [Fact]
        public void FirstStartShowsTheLicenceOverTheTabsWithTheBundledDatabasesCopied()
        {
            var screen = TestApp.StartApp();
            Assert.Contains("btnAgree", screen);
            Assert.IsType<MainPage>(Application.Current.MainPage);
            Assert.IsType<LicenseAgreementPage>(Application.Current.MainPage.Navigation.ModalStack.Last());
            Assert.Equal(0, Count("iTech.db3", "ErrorName"));
            Assert.Equal(0, Count("iTechRegion.db3", "Ts"));
        }

        [Fact]
        public void AcceptLoadsTheLicenceTablesThenAWrongPasswordIsRefused()
        {
            TestApp.StartApp();

            var screen = TestApp.Do("tap btnAgree");
            Assert.Contains("entryPassword", screen);
            // Three rows per language; with four languages that is 12 rows.
            Assert.Equal(3 * Globals.Languages.Count, Count("iTech.db3", "TroubleshootingRegion"));
            Assert.True(Count("iTech.db3", "AdminArea") > 0);
            Assert.True(Count("iTech.db3", "GDPRCountry") > 0);
            Assert.True(Count("iTech.db3", "CCPACountry") > 0);

            screen = TestApp.Do("type entryPassword wrong", "tap btnOk");
            Assert.Contains("password is incorrect", screen);
            TestApp.Do("answer OK");
            Assert.IsType<LicenseAgreementPage>(Application.Current.MainPage.Navigation.ModalStack.Last());
        }

        [Fact]
        public void AnAcceptWhoseCheckFileFailsToLoadStaysOnTheLicenceWithItsAcceptButton()
        {
            TestApp.StartApp();
            var url = Globals.ContentBaseUrl;
            string screen;
            try
            {
                // A base URL whose path does not exist makes the check file fail; the finally
                // restores the URL even if the tap throws, so later tests use the normal one.
                Globals.ContentBaseUrl = url + "missing/";
                screen = TestApp.Do("tap btnAgree");
            }
            finally
            {
                Globals.ContentBaseUrl = url;
            }
            Assert.Contains(Resx.AppResources.Download_Check_Failed, screen);

            screen = TestApp.Do("answer OK");
            // The trailing newline makes the button's text exactly Accept.
            Assert.Contains("button btnAgree: " + Resx.AppResources.Accept + "\n", screen);
            Assert.DoesNotContain("entryPassword", screen);
        }

        [Fact]
        public void AnOfflineFirstStartShowsTheStartErrorPage()
        {
            TestApp.Wipe();
            // MT_ONLINE=0 makes the start offline; it is cleared right after, so later starts are
            // online again.
            Environment.SetEnvironmentVariable("MT_ONLINE", "0");
            var screen = PhoneHost.Host.Start(() => new App());
            Environment.SetEnvironmentVariable("MT_ONLINE", null);

            Assert.IsType<AppStartErrorPage>(Application.Current.MainPage);
            Assert.Contains("network function is off", screen);
            Assert.Contains("buttonBugReport", screen);
            // Back on this page must be handled by the page itself.
            Assert.DoesNotContain("not handled", TestApp.Do("back"));
        }
    }
}
