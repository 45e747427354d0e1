/*
 * These tests drive the Utility tab through a text-scripted phone host. Each test starts
 * UtilityMainPage, sends commands such as tap, type, pick and slide, and checks the screen text
 * returned after the last command. The language, units and region are shared static settings: the
 * constructor fixes them for every test, and Dispose puts them back. Where a tool needs rows, the
 * test imports its TSV first. The menu is built from the data present when it starts, so a test
 * that adds rows opens the menu again to see them.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SkiaSharp;
using Xunit;

namespace MobileTechnician.Tests
{
    /// <summary>The Utility tab: each tool opened from UtilityMainPage, on data loaded by the tables' TSV import.</summary>
    public class UtilityTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so these three hold the settings
        /// from before the test's overrides, and Dispose restores them.
        /// </summary>
        readonly Globals.UnitPressure pressureUnit = Globals.UsePressureUnit;
        readonly Globals.UnitTemperature temperatureUnit = Globals.UseTemperatureUnit;
        readonly string region = Globals.RegionID;

        public UtilityTests()
        {
            // Every expected string below assumes these values: en text, MPa, °C and the EU
            // region, for example "1.000" with three decimals in MPa.
            TestApp.Wipe();
            SetLanguage("en");
            Globals.UsePressureUnit = Globals.UnitPressure.Mpa;
            Globals.UseTemperatureUnit = Globals.UnitTemperature.C;
            Globals.RegionID = "EU";
        }

        public void Dispose()
        {
            // The language is reset to en rather than to a saved value; only units and region have
            // snapshots.
            SetLanguage("en");
            Globals.UsePressureUnit = pressureUnit;
            Globals.UseTemperatureUnit = temperatureUnit;
            Globals.RegionID = region;
        }

        /// <summary>
        /// The code is set first and the locale second, in one place, so a test can switch to de
        /// and get comma decimals in the output, as in "3,958".
        /// </summary>
        static void SetLanguage(string code)
        {
            Globals.UseLanguageCode = code;
            Localize.SetLocale();
        }

        /// <summary>
        /// The PT chart comes from a Common folder, unlike the standards, which are read per
        /// region.
        /// </summary>
        static Task LoadPtChart() => new PtChartRepository().InsertFromTsv(TestApp.Content("Common/v1/PtChart.tsv"));

        /// <summary>
        /// For "EU" this reads "EU/v1/IEC60335_2_40.tsv"; the JP test loads the same file name from
        /// "JP".
        /// </summary>
        static Task LoadStandards(string regionId) => new IEC60335_2_40_Repository().InsertFromTsv(TestApp.Content(regionId + "/v1/IEC60335_2_40.tsv"));

        /// <summary>The menu, then the commands; returns the last screen.</summary>
        static string FromMenu(params string[] commands)
        {
            var screen = PhoneHost.Host.Start(() => new UtilityMainPage());
            // With no commands the screen from Start is returned; otherwise it is the screen after
            // the last command run by TestApp.Do.
            return commands.Length == 0 ? screen : TestApp.Do(commands);
        }

        [Fact]
        public async Task MenuShowsVariousMaterialsOnlyWithRowsForTheLanguage()
        {
            var screen = FromMenu();
            Assert.Contains("1. row list: Thermistor value conversion", screen);
            Assert.Contains("4. row list: R32 calculation of allowable refrigerant capacity", screen);
            Assert.Contains("5. row list: Wi-Fi analyzer", screen);
            Assert.Contains("6. row list: Flashlight", screen);

            // A row only in de adds no menu entry under en, so Wi-Fi analyzer stays fifth.
            await new VariousMaterialsRepository().InsertFromTsv("guide.pdf\tde\t1\tLeitfaden\r\n");
            Assert.DoesNotContain("Various materials", FromMenu());

            // The de row is still stored; the new en row alone makes Various materials appear, and
            // it takes number 5.
            await new VariousMaterialsRepository().InsertFromTsv("guide.pdf\ten\t1\tGuide\r\n");
            Assert.Contains("5. row list: Various materials", FromMenu());
        }

        [Fact]
        public void ThermistorConvertsForEachSensor()
        {
            var screen = FromMenu("tap 1");
            Assert.Contains("13. row list: Outdoor air unit discharge air temperature", screen);

            // Room sensor at 25 °C: the other two boxes fill with 10.000 and 2.500.
            screen = TestApp.Do("tap 1", "type tempEntry 25");
            Assert.Contains("TermistorType: Room temperature", screen);
            Assert.Contains("resistorEntry: \"10.000\"", screen);
            Assert.Contains("voltageEntry: \"2.500\"", screen);

            // Back to the sensor list, third sensor, entered by resistance: 3.43 gives 100.0 with
            // one decimal and 3.956.
            screen = TestApp.Do("back", "tap 3", "type resistorEntry 3.43");
            Assert.Contains("TermistorType: Discharge temperature", screen);
            Assert.Contains("tempEntry: \"100.0\"", screen);
            Assert.Contains("voltageEntry: \"3.956\"", screen);
        }

        [Fact]
        public void PressureSensorConvertsInTheChosenUnit()
        {
            var screen = FromMenu("tap 2", "tap 1", "type pressureEntry 1");
            Assert.Contains("PressureType: Discharge pressure", screen);
            Assert.Contains("pressureEntry: \"1.000\"", screen);
            Assert.Contains("voltageEntry: \"1.300\"", screen);

            // The unit changes between pages, and the page opened afterwards shows kPa with no
            // decimals, where MPa showed three.
            Globals.UsePressureUnit = Globals.UnitPressure.kPa;
            screen = TestApp.Do("back", "tap 2", "type voltageEntry 2.265");
            Assert.Contains("PressureType: Suction pressure", screen);
            Assert.Contains("pressureUnit: kPa", screen);
            Assert.Contains("pressureEntry: \"1000\"", screen);
        }

        [Fact]
        public void AnEmptyEntryLeavesTheOutputsClear()
        {
            // Typing with no value empties the box, and the outputs from 25 °C are cleared instead
            // of kept.
            var screen = FromMenu("tap 1", "tap 1", "type tempEntry 25", "type tempEntry");
            Assert.Contains("tempEntry: \"\"", screen);
            Assert.Contains("resistorEntry: \"\"", screen);
            Assert.Contains("voltageEntry: \"\"", screen);

            // Two backs, from the thermistor page through its sensor list, reach the menu.
            screen = TestApp.Do("back", "back", "tap 2", "tap 1", "type voltageEntry 1.3", "type voltageEntry");
            Assert.Contains("pressureEntry: \"\"", screen);
            Assert.Contains("voltageEntry: \"\"", screen);
        }

        [Fact]
        public async Task PtChartConvertsBothWaysWithSliderStepsAndLiquidOrGas()
        {
            await LoadPtChart();
            var screen = FromMenu("tap 3");
            Assert.Contains("4. row list: R32", screen);

            // R410A is the second refrigerant: 10 °C reads 0.980 MPa.
            screen = TestApp.Do("tap 2", "type tempEntry 10");
            Assert.Contains("RefType: R410A", screen);
            Assert.Contains("presEntry: \"0.980\"", screen);

            // btnPlus steps the temperature by one degree to 11 and recomputes the pressure,
            // 1.012.
            screen = TestApp.Do("tap btnPlus");
            Assert.Contains("tempEntry: \"11\"", screen);
            Assert.Contains("presEntry: \"1.012\"", screen);

            screen = TestApp.Do("slide sliderPt 30");
            Assert.Contains("presEntry: \"1.789\"", screen);

            // Switching to Gas at 30 °C lowers the pressure from 1.789 to 1.783.
            screen = TestApp.Do("pick scType 1");
            Assert.Contains("presEntry: \"1.783\"", screen);

            // presTitle turns the tool around so pressure is the input: 1.010 lands on the 11 °C
            // row, whose pressure is 1.012.
            screen = TestApp.Do("tap presTitle", "type presEntry 1.010");
            Assert.Contains("tempEntry: \"11\"", screen);

            // In pressure mode btnMinus steps the pressure by 0.001, from 1.010 to 1.009.
            screen = TestApp.Do("tap btnMinus");
            Assert.Contains("presEntry: \"1.009\"", screen);

            screen = TestApp.Do("back", "tap 4");
            // For R32 only Liquid can be chosen.
            Assert.Contains("segments scType: 0 Liquid | 1 Gas (disabled)", screen);
        }

        [Fact]
        public async Task AFractionalTemperatureIsShownRoundedForTheUnitAndLiquidGasChanges()
        {
            await LoadPtChart();
            // The menu in a tab beside another, as in the app: leaving the tab and coming back shows the page again.
            PhoneHost.Host.Start(() => new Xamarin.Forms.Application { MainPage = new Xamarin.Forms.TabbedPage
                { Children = { new Xamarin.Forms.NavigationPage(new UtilityMainPage()), new Xamarin.Forms.ContentPage() } } });

            // 10.4 rounds to the slider's 10; back from another tab after the pressure unit changed.
            TestApp.Do("tap 3", "tap 2", "type tempEntry 10", "type tempEntry 10.4", "tab 2");
            // The unit is changed while the other tab is showing, so returning must redraw in kPa
            // without failing: the 10 °C row gives 980.
            Globals.UsePressureUnit = Globals.UnitPressure.kPa;
            var screen = TestApp.Do("tab 1");
            Assert.DoesNotContain("[crash]", screen);
            Assert.Contains("presEntry: \"980\"", screen);

            // R410A at 10 °C: gas 977 kPa, and the slider keeps the temperature range.
            screen = TestApp.Do("type tempEntry 10.4", "pick scType 1");
            Assert.Contains("presEntry: \"977\"", screen);
            Assert.Contains("sliderPt: 10 (-40..65)", screen);
        }

        [Fact]
        public async Task PressureToTemperatureTakesTheNearestRow()
        {
            // Nearest row: 1398 is 14 kPa from 1412 and 28 from 1370, giving 21; 1385 is 15 from
            // 1370 and 27 from 1412, giving 20.
            await LoadPtChart();
            Globals.UsePressureUnit = Globals.UnitPressure.kPa;
            FromMenu("tap 3", "tap 4", "tap presTitle");

            // R32 rows: 20 °C 1370 kPa, 21 °C 1412 kPa.
            Assert.Contains("tempEntry: \"21\"", TestApp.Do("type presEntry 1398"));
            Assert.Contains("tempEntry: \"20\"", TestApp.Do("type presEntry 1385"));
        }

        [Fact]
        public async Task R32ChargeForBothEditionsAndEachHeight()
        {
            // The asterisks mark the chosen item; Ed.5 is chosen at start and gives 3.958 kg for
            // 10 m², and Ed.6 gives 3.975.
            await LoadStandards("EU");
            var screen = FromMenu("tap 4", "type entryArea 10");
            Assert.Contains("pickerStandard: *0 IEC 60335-2-40 Ed.5* | 1 IEC 60335-2-40 Ed.6", screen);
            Assert.Contains("entryRef: \"3.958\"", screen);

            Assert.Contains("entryRef: \"3.975\"", TestApp.Do("pick pickerStandard 1"));

            // The second height preset fills in 1.8 m and recomputes the charge to 3.252.
            screen = TestApp.Do("pick pickerHeight 1");
            Assert.Contains("entryHeight: \"1.8\"", screen);
            Assert.Contains("entryRef: \"3.252\"", screen);

            // A typed height that matches no preset selects Manual input, index 3, and the charge
            // follows: 4.517.
            screen = TestApp.Do("type entryHeight 2.5");
            Assert.Contains("*3 Manual input*", screen);
            Assert.Contains("entryRef: \"4.517\"", screen);
        }

        [Fact]
        public async Task Edition6TakesTheSmallerChargeAndTheLargerArea()
        {
            await LoadStandards("EU");
            // 2.2 m, 4 m²: 0.23025 × 2.2 × 4 = 2.026 kg is below the formula's 2.510 kg.
            var screen = FromMenu("tap 4", "pick pickerStandard 1", "type entryArea 4");
            Assert.Contains("entryRef: \"2.026\"", screen);

            // Back from 2.026 kg: 2.026 / (0.23025 × 2.2) = 4.00 m² is above the formula's 2.61 m².
            Assert.Contains("entryArea: \"4.00\"", TestApp.Do("type entryRef 2.026"));
        }

        [Fact]
        public async Task TheAreaBoxLeftUneditedKeepsTheChargeWithoutRestriction()
        {
            await LoadStandards("EU");
            // The charge is typed first and the area box is then given the text Without
            // restriction; the charge must stay 1.000 rather than be recalculated.
            var screen = FromMenu("tap 4", "type entryRef 1", "type entryArea Without restriction");
            Assert.Contains("entryArea: \"Without restriction\"", screen);
            Assert.Contains("entryRef: \"1.000\"", screen);
        }

        [Fact]
        public async Task AnUnchangedPresetHeightStaysPresetUnderACommaDecimalDevice()
        {
            await LoadStandards("EU");
            FromMenu("tap 4");
            // The device's culture (de) on the main thread; the app's language stays en.
            await Xamarin.Forms.Device.InvokeOnMainThreadAsync(() => CultureInfo.CurrentCulture = new CultureInfo("de"));
            try
            {
                // 2.2 is the Cassette preset's value, so typing it must keep preset 0 selected
                // rather than switch to Manual input.
                Assert.Contains("*0 Cassette*", TestApp.Do("type entryHeight 2.2"));
            }
            finally
            {
                await Xamarin.Forms.Device.InvokeOnMainThreadAsync(() => CultureInfo.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture);
            }
        }

        [Fact]
        public async Task ClearAfterAFailedLoadOfTheStandards()
        {
            await LoadStandards("EU");
            FromMenu();
            // The table is gone after the menu counted its rows, so the page's own load throws.
            TestApp.Scalar<int>("iTechRegion.db3", "drop table IEC60335_2_40");
            // Clear must still empty the area box after that failure.
            Assert.Contains("entryArea: \"\"", TestApp.Do("tap 4", "tap buttonClear"));
        }

        [Fact]
        public async Task AStandardWithSortOrderMinusOneIsLeftOut()
        {
            // In the JP file, the edition with sort order -1 is dropped, leaving one item, so the
            // picker is disabled; for 10 m² it gives the same 3.975 as the EU's Ed.6.
            await LoadStandards("JP");
            var screen = FromMenu("tap 4", "type entryArea 10");
            Assert.Contains("picker pickerStandard: *0 IEC 60335-2-40 Ed.6* (disabled)", screen);
            Assert.Contains("entryRef: \"3.975\"", screen);
        }

        [Fact]
        public async Task TheEditionIsReadAlikeUnderACommaDecimalLanguage()
        {
            // The language is set before the import, so both reading the edition and showing the
            // result run under de; the value matches EU Ed.5's 3.958.
            SetLanguage("de");
            await LoadStandards("EU");
            Assert.Contains("entryRef: \"3,958\"", FromMenu("tap 4", "type entryArea 10"));
        }

        [Fact]
        public void WithoutStandardRowsTheMenuShowsTheAlertInsteadOfThePage()
        {
            // With no standard rows, the menu shows an alert with an empty title instead of the
            // page, and OK leaves the user on the Utility menu.
            var screen = FromMenu("tap 4");
            Assert.Contains("ALERT \"\": There is no data to calculate.", screen);
            screen = TestApp.Do("answer OK");
            Assert.Contains("== Utility ==", screen);
        }

        [Fact]
        public void FlashlightSwitchesOnAndOff()
        {
            var screen = FromMenu("tap 6", "tap buttonFlash");
            Assert.Contains("[flashlight] on", screen);
            Assert.Contains("lblStatus: ON", screen);

            // A second tap turns the light off again.
            screen = TestApp.Do("tap buttonFlash");
            Assert.Contains("[flashlight] off", screen);
            Assert.Contains("lblStatus: OFF", screen);
        }

        // Seven 2.4 GHz access points (the seventh gets the seventh colour, orange, alone on channel 13) and two with one SSID.
        const string Scan =
            "A\t02:00:00:00:00:01\t2412\t-40\t[ESS]\nB\t02:00:00:00:00:02\t2417\t-50\t[ESS]\nC\t02:00:00:00:00:03\t2422\t-60\t[ESS]\n" +
            "D\t02:00:00:00:00:04\t2427\t-70\t[ESS]\nE\t02:00:00:00:00:05\t2432\t-55\t[ESS]\nE\t02:00:00:00:00:06\t2432\t-75\t[ESS]\n" +
            "G\t02:00:00:00:00:07\t2472\t-45\t[ESS]\n";

        [Fact]
        public void WifiGraphDrawsEachAccessPointInItsColour()
        {
            // The scan file must exist before the page opens. Its frequencies map to channels as
            // (MHz − 2407) / 5: 2412 is channel 1, 2432 is 5 and 2472 is 13.
            File.WriteAllText(Path.Combine(TestApp.Data, "wifi.tsv"), Scan);
            var screen = FromMenu("tap 5");
            Assert.Contains("lblMessage: Last update", screen);
            // Single requires exactly one canvas line; the text after ": " is the path of the PNG
            // the canvas was drawn to.
            var png = screen.Split('\n').Single(l => l.Contains("canvas plotCanvasView:")).Split(": ")[1].Trim();

            // Alpha 77 is 30 % of 255 (76.5, rounded), and orange is 255, 165, 0; a tolerance of 2
            // on green and alpha allows for blending and rounding.
            using (var bitmap = SKBitmap.Decode(png))
                // Orange at 30 %: the fill under channel 13's outline, thousands of pixels.
                Assert.InRange(bitmap.Pixels.Count(p => p.Red == 255 && Math.Abs(p.Green - 165) <= 2 && p.Blue == 0 && Math.Abs(p.Alpha - 77) <= 2), 5000, int.MaxValue);
        }

        [Fact]
        public void WifiListShowsEachAccessPointByChannel()
        {
            File.WriteAllText(Path.Combine(TestApp.Data, "wifi.tsv"), Scan);
            // Both E access points are on 2432 MHz, so both fall under CH:5, each with its own
            // signal level; G at 2472 MHz forms CH:13.
            var screen = FromMenu("tap 5", "tap btnList");
            Assert.Contains("-- CH:5", screen);
            Assert.Contains("row list: E | -55 dBM", screen);
            Assert.Contains("row list: E | -75 dBM", screen);
            Assert.Contains("-- CH:13", screen);
        }
    }
}
