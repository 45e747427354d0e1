/*
 * Walks the Troubleshooting tab through the host's text commands, from the product menu to the PDF
 * view, and checks the screen text each step returns. The Downloaded fixture runs once per class:
 * it wipes the data folder and uses one throwaway instance to tap Update, so every test shares the
 * downloaded EU tables and model files. Each test's constructor restarts the app, sets the globals
 * of a licensed EU user and closes the licence page. Dispose answers any leftover alert and puts
 * the saved globals back. Rows are found by parsing the numbered lines of the latest screen, so
 * commands go through Do to keep screen current.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PhoneHost;
using Xamarin.Forms;
using Xunit;

namespace MobileTechnician.Tests
{
    /// <summary>
    /// The Troubleshooting tab's lookups, from its menu to the PDF view, on the EU content that the tab's
    /// Update button downloads from the server stand-in once for the class.
    /// </summary>
    public sealed class TroubleshootTests : IClassFixture<TroubleshootTests.Downloaded>, IDisposable
    {
        /// <summary>A new phone whose tab has run Update: common tables, VrfOutdoor, ModelCheck and the model zips.</summary>
        public sealed class Downloaded
        {
            public Downloaded()
            {
                TestApp.Wipe();
                // The constructor never reads its argument, so null is enough. The using block
                // runs Dispose, which restores the globals the constructor changed.
                using (var tab = new TroubleshootTests(null))
                {
                    // Update asks for confirmation, so OK must follow. Both product rows must then
                    // appear in the menu.
                    var screen = tab.Do("tap btnUpdate", "answer OK");
                    Assert.Contains("row list: RAC/PAC", screen);
                    Assert.Contains("row list: ATW", screen);
                }
            }
        }

        /// <summary>
        /// As a field initialiser this runs before the constructor body overwrites these globals,
        /// and Dispose assigns the tuple back in the same order.
        /// </summary>
        readonly (bool, string, string, DateTime, Globals.InitialDataDownloadStatus, string, string) saved =
            (Globals.Authenticated, Globals.RegionID, Globals.UseLanguageCode, Globals.LastAppViewDate, Globals.InitialDataUpdate, Globals.MailAddress, Globals.TelNo);
        string screen;

        /// <summary>
        /// Starts the app and, behind the licence check, as a licensed, registered user of region EU whose initial data
        /// is in, shows tab 1.
        /// </summary>
        public TroubleshootTests(Downloaded data)
        {
            Host.Start(() => new App());
            Globals.Authenticated = true;
            Globals.RegionID = "EU";
            Globals.UseLanguageCode = "en";
            Globals.LastAppViewDate = DateTime.Now.Date;
            Globals.InitialDataUpdate = Globals.InitialDataDownloadStatus.Downloaded;
            // Sets the minors confirmation directly, instead of going through registration.
            Application.Current.Properties[Globals.Prop_UserMinorsConfirmation] = true;
            TestApp.CloseLicence();
            // Every test starts from this screen, which the Item lookups read.
            screen = Host.Execute("tab 1");
        }

        public void Dispose()
        {
            // A test that failed at an alert leaves it open: answered here, or its pending wait slows every later command.
            if (screen.Contains("\nALERT "))
                TestApp.Do("back");
            (Globals.Authenticated, Globals.RegionID, Globals.UseLanguageCode, Globals.LastAppViewDate, Globals.InitialDataUpdate, Globals.MailAddress, Globals.TelNo) = saved;
        }

        // The number of the first screen line holding text (plus offset: a VRF row's button follows its label).
        int Item(string text, int offset = 0)
        {
            // Only lines that begin with a number and a dot count as rows, and First throws if
            // none of them contains the text. For "12. label: For Europe" with offset 1, the
            // result is 13, the button on the line after the label.
            var line = screen.Split('\n').First(l => Regex.IsMatch(l, @"^\d+\. ") && l.Contains(text));
            return int.Parse(line.Substring(0, line.IndexOf('.'))) + offset;
        }

        string Do(params string[] commands) => screen = TestApp.Do(commands);

        string Tap(string text, int offset = 0) => Do("tap " + Item(text, offset));

        // Picker i's up button (the first buttons showing btn_up).
        string Up(int i) => Do("tap " + screen.Split('\n').Where(l => l.Contains("btn_up")).Select(l => l.Substring(0, l.IndexOf('.'))).ElementAt(i));

        /// <summary>
        /// The expected web-view line: the PDF's full path under the data folder's ModelData,
        /// followed by the host's (exists) marker.
        /// </summary>
        static string Pdf(string path) => "web cwvPdf: " + Path.Combine(TestApp.Data, "ModelData", path) + " (exists)";

        [Fact]
        public void RacPacTypeAndModelsThenErrorCodeGiveTheNameTheItemAndThePdfWithItsToolbar()
        {
            // Set here because the PDF toolbar's mail and phone buttons use them. Dispose restores
            // the saved values.
            Globals.MailAddress = "service@example.com";
            Globals.TelNo = "0123456789";
            Tap("RAC/PAC");
            Tap("Indoor unit type");
            Assert.Contains("row list: Duct", screen);
            Tap("Wall mounted");
            Tap("Indoor unit |");
            // Typing filters the model list, so ASE09A must drop out before ASE12A is tapped.
            Do("type entrySearch ase1");
            Assert.DoesNotContain("ASE09A", screen);
            Tap("ASE12A");
            Tap("Outdoor unit |");
            Assert.Contains("Outdoor unit | AOE12A", Tap("AOE12A"));
            Do("tap btnDone");
            Tap("Outdoor unit error code");
            Assert.Contains("lblErrorName: Room temperature sensor error", screen);

            // Up(2) is the third picker's up button. It must leave the entry at 2, and the shown
            // error name follows the code.
            Up(2);
            Assert.Contains("entry: \"2\"", screen);
            Assert.Contains("lblErrorName: Heat exchanger sensor error", screen);
            Do("tap btnDone");
            Assert.Contains("row list: Room temperature sensor", screen);
            Tap("Heat exchanger sensor");
            Assert.Contains(Pdf("RACPAC/R100/R100_02.pdf"), screen);

            // The mail names the PDF's full path. Its body, built from the chosen models and the
            // error code, shows with escaped line breaks.
            Assert.Contains("[mail] to=service@example.com subject=Troubleshooting pdf=" + Path.Combine(TestApp.Data, "ModelData/RACPAC/R100/R100_02.pdf"), Tap("pdf_mail"));
            Assert.Contains("Indoor unit: ASE12A\\nOutdoor unit: AOE12A\\n\\nError code: E12", screen);
            Assert.Contains("[phone] dial 0123456789", Tap("pdf_tel"));
            // The same button toggles: the first tap turns the flashlight on and the second turns
            // it off.
            Assert.Contains("[flashlight] on", Tap("pdf_light"));
            Assert.Contains("[flashlight] off", Tap("pdf_light"));
        }

        [Fact]
        public void AnOldRacPacModelOpensItsOwnPdf()
        {
            Tap("RAC/PAC");
            Tap("Indoor unit |");
            Do("type entrySearch ase07");
            Tap("ASE07X");
            // This older model goes from Done straight to its own PDF.
            Assert.Contains(Pdf("RACPAC/R900/R900.pdf"), Do("tap btnDone"));
        }

        [Fact]
        public void VrfByCategoryAndSeriesPrefersTheAreaPdf()
        {
            Tap("VRF");
            // Offset 1 taps the button on the line after the matching label.
            Tap("label: For Europe", 1);
            Tap("label: Large series", 1);
            Tap("Outdoor unit error code");
            Assert.Contains("lblErrorName: Compressor overcurrent", screen);
            Do("tap btnDone");
            // The error row opens the area PDF rather than a series one.
            Assert.Contains(Pdf("VRF/VT01/VRB_Europe_01.pdf"), Tap("Compressor"));
        }

        [Fact]
        public void VrfByOutdoorModelFindsItsSeries()
        {
            Tap("VRF");
            Tap("label: Select the outdoor unit model name", 1);
            Assert.DoesNotContain("AJY090", Do("type entrySearch ajy07"));
            Tap("AJY072");
            // Choosing the outdoor model fills in its series, with no category or series step.
            Assert.Contains("lblTypeName1: Mini series", screen);
            Tap("Remote controller error code");
            Assert.Contains("lblErrorName: Remote controller communication error", screen);
            Do("tap btnDone");
            Assert.Contains(Pdf("VRF/VT01/VRA_02.pdf"), Tap("High pressure switch"));
        }

        [Fact]
        public void AnOldVrfSeriesOutdoorModelOpensTheSeriesPdfAndIsLoggedUnderTheSeries()
        {
            Tap("VRF");
            Tap("label: For Europe", 1);
            Tap("label: Mini series", 1);
            // Goes back one screen to choose another series.
            Do("back");
            Tap("label: J-series", 1);
            Assert.Contains("row list: AJ072J", screen);
            Assert.Contains(Pdf("RACPAC/RJ01/RJ01.pdf"), Tap("AJ090J"));

            // Today's troubleshoot log. Its last line must name the series and not the tapped
            // model.
            var log = File.ReadAllLines(Path.Combine(TestApp.Data, "s3Upload", "Troubleshoot", DateTime.Now.ToString("yyyyMMdd") + ".csv"));
            Assert.EndsWith(",1,\"AS-J-series\",\"\",\"Unknown\",\"---\"", log.Last());
        }

        [Fact]
        public void AWirelessLanAdaptorLedPatternGivesItsErrorAndPdf()
        {
            Tap("Wireless LAN adaptor");
            Do("type entrySearch wla-1");
            Tap("WLA-100");
            Assert.Contains("lblErrorName: Server not reachable", screen);
            // Up(0) steps the first picker, the LED pattern, to Unlit, and the shown error
            // follows.
            Up(0);
            Assert.Contains("entry: \"Unlit\"", screen);
            Assert.Contains("lblErrorName: Adaptor registration error", screen);
            Do("tap btnDone");
            Assert.Contains(Pdf("WirelessLan/W100/W100_02.pdf"), Tap("Internet connection"));
        }

        [Fact]
        public void AtwCodesAreNamedFromItsOwnErrorNames()
        {
            Tap("ATW");
            Tap("Hydraulic indoor unit |");
            Tap("WSA100");
            Tap("Outdoor unit |");
            Tap("WOA100");
            Do("tap btnDone");
            Tap("Outdoor unit error code");
            // "12" is also a remote controller code in ErrorName.
            Assert.Contains("lblErrorName: Water pump error", screen);
            // Up(1) steps the second picker of the code.
            Up(1);
            Assert.Contains("lblErrorName: Water flow switch error", screen);
            Do("tap btnDone");
            Assert.Contains(Pdf("ATW/A100/A100_01.pdf"), Tap("Water flow"));
        }

        [Fact]
        public void ACodeWithoutAnErrorNameShowsUnknownErrorCode()
        {
            Tap("RAC/PAC");
            Tap("Indoor unit |");
            Tap("ASE09A");
            Do("tap btnDone");
            Tap("Outdoor unit error code");
            // Moving to 9 reaches a code with no error name row.
            Up(1);
            Assert.Contains("entry: \"9\"", screen);
            Assert.Contains("lblErrorName: Unknown error code", screen);
        }

        [Fact]
        public void AMissingPdfShowsNotFoundPdfAndTheAdvisedUpdateDownloadsItAgain()
        {
            // Deleting the PDF this lookup opens makes the view raise its not-found alert.
            // Answering OK must reset ModelCheck's date, so the next Update finds newer data and
            // fetches the PDF again.
            File.Delete(Path.Combine(TestApp.Data, "ModelData/RACPAC/R100/R100_02.pdf"));
            Assert.Contains("ALERT \"\": The PDF was not found.\\nDownload again", LookUpHeatExchangerSensorOfAse09A());
            Do("answer OK");
            Assert.Equal("1900/01/01 00:00:00", TestApp.Scalar<string>("iTechRegion.db3", "select UpdateDate from RegionDBCheck where TableName = ?", "ModelCheck"));

            // Four backs return from the PDF to the tab's menu, where btnUpdate is.
            Do("back", "back", "back", "back");
            Assert.Contains("New data exists", Do("tap btnUpdate"));
            Do("answer OK");
            Assert.Contains(Pdf("RACPAC/R100/R100_02.pdf"), LookUpHeatExchangerSensorOfAse09A());
        }

        string LookUpHeatExchangerSensorOfAse09A()
        {
            Tap("RAC/PAC");
            Tap("Indoor unit |");
            Tap("ASE09A");
            Tap("Outdoor unit |");
            Tap("AOE09A");
            Do("tap btnDone");
            Tap("Outdoor unit error code");
            Up(2);
            Assert.Contains("lblErrorName: Heat exchanger sensor error", screen);
            Do("tap btnDone");
            return Tap("Heat exchanger sensor");
        }

        [Fact]
        public void SetTabPageShowsSettingsAfterTheUserTappedAnotherTab()
        {
            // With an empty region, the '*4 ' marker must show tab 4 as the current tab after the
            // second Update, even though the test moved to tab 1 in between.
            Globals.RegionID = "";
            Do("tap btnUpdate", "answer OK");
            Assert.Contains("*4 ", Do("tab 1", "tap btnUpdate", "answer OK"));
        }

        [Fact]
        public void AnUpdateWithoutItsStorageCardAsksForTheCardAndTheNextUpdateStillRuns()
        {
            // Reset in finally because it is a global. The next Update must then reach the
            // checking progress instead of the card prompt.
            Globals.UseExternalStorage = true;
            try
            {
                Assert.Contains(Resx.AppResources.Sd_Not_Found, Do("tap btnUpdate"));
                Do("answer OK");
            }
            finally
            {
                Globals.UseExternalStorage = false;
            }
            Assert.Contains("[progress] " + Resx.AppResources.Now_Checking, Do("tap btnUpdate"));
        }

        [Fact]
        public void ADailyCheckWhoseTableFailsToLoadShowsTheFailure()
        {
            // Scalar runs the update statement here. Backdating AdUrl and deleting its server file
            // makes the next check find AdUrl newer and then fail to download it.
            TestApp.Scalar<int>("iTechRegion.db3", "update RegionDBCheck set UpdateDate = ? where TableName = ?", "1900/01/01 00:00:00", "AdUrl");
            Globals.S3Client.DeleteObjectAsync("cdn.mt-content.example", "EU/v1/AdUrl.tsv").Wait();
            try
            {
                // Backdating both dates to yesterday makes the tab switch run the daily check.
                Globals.LastAppViewDate = Globals.LastUpdateDate = DateTime.Now.Date.AddDays(-1);
                Assert.Contains(Resx.AppResources.New_data_exist_download, Do("tab 2", "tab 1"));
                Assert.Contains(Resx.AppResources.Failed_Download, Do("answer OK"));
                Assert.Contains("update2.png", Do("answer OK"));
            }
            finally
            {
                // Puts the server file back from the content tree and clears the error code, so
                // later tests do not inherit this failure.
                TestApp.Put("EU/v1/AdUrl.tsv", System.Text.Encoding.UTF8.GetBytes(TestApp.Content("EU/v1/AdUrl.tsv")));
                Globals.AppException.ExCode = Globals.ExceptionCode.None;
            }
        }
    }
}
