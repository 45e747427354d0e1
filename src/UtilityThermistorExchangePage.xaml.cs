/*
 * Converts between a thermistor's temperature, its resistance in kΩ and the voltage it produces in
 * a 5 V divider, for one thermistor type chosen by the integer passed to the constructor. Focusing
 * an entry marks it as the source value and highlights its row. Leaving the entry runs
 * TextCompleted, which checks that entry and then calls Calculation, which fills the other two
 * entries from it. selectValue is the shared state that tells both methods which entry to read.
 * Each computed value is formatted, written back and parsed again, so later steps use the rounded
 * figure shown on screen. OnAppearing reapplies texts and converts the temperature when the global
 * language or temperature unit changed while the page was hidden.
 */
using System;
using System.Globalization;
using Xamarin.Forms;
using MobileTechnician.Resx;

namespace MobileTechnician
{
    public partial class UtilityThermistorExchangePage : ContentPage
    {
        /// <summary>
        /// Language and temperature unit that were in effect when texts were last applied;
        /// OnAppearing compares them with the global settings to detect a change.
        /// </summary>
        private string useLanguageCode;
        private Globals.UnitTemperature useTemperatureUnit;

        /// <summary>
        /// Thermistor type fixed at construction; it selects both the label text in SetControlText
        /// and the model constants in Calculation.
        /// </summary>
        private THERMISTOR_TYPE _tNo;

        /// <summary>
        /// Which entry is the source of the conversion; Clear means none, and then TextCompleted
        /// returns without calculating.
        /// </summary>
        private SELECT_THERMISTOR selectValue = SELECT_THERMISTOR.Clear;

        /// <summary>
        /// The constructor casts its integer argument straight to this enum, so members must keep
        /// their declaration order: 0 is RoomTemperature and 12 is
        /// OutdoorairunitDischargeAirTemperature.
        /// </summary>
        private enum THERMISTOR_TYPE
        {
            RoomTemperature,
            IndoorUnitHEXTemperature,
            DischargeTemperature,
            CompressorTemperature,
            OutdoorUnitHEXTemperature,
            OutdoorTemperature,
            SuctionGasTemperature,//suction temperature
            twoway3way_Valve_Temperature,
            HeatSinkTemperature,
            SubCool_HEX_Gas_Temperature,
            LiquidPipeTemperature,
            OutdoorairunitSuctionAirTemperature,
            OutdoorairunitDischargeAirTemperature
        }
        /// <summary>
        /// Clear is set to -1 so that the three real selections take the values 0, 1 and 2.
        /// </summary>
        private enum SELECT_THERMISTOR
        {
            Clear = -1,
            Temperature,
            Resistor,
            Voltage,
        }

        /// <summary>
        /// tNo is the thermistor index in THERMISTOR_TYPE order.
        /// </summary>
        public UtilityThermistorExchangePage(int tNo)
        {
            InitializeComponent();

            useLanguageCode = Globals.UseLanguageCode;
            useTemperatureUnit = Globals.UseTemperatureUnit;
            BackgroundColor = Color.FromHex("#1450b3");
            // Must be set before SetControlText, which reads it. An integer with no matching
            // member still casts; it then leaves the type label unset and all Calculation
            // constants at zero.
            _tNo = (THERMISTOR_TYPE)tNo;

            SetControlText();

            TermistorType.TextColor = Color.FromHex("#1450b3");
            TermistorType.FontSize = Globals.LabelFontSizeMedium;
            TermistorType.FontAttributes = FontAttributes.Bold;

            // set fontsize
            tempEntry.FontSize = Globals.LabelFontSizeLarge;
            resistorEntry.FontSize = Globals.LabelFontSizeLarge;
            voltageEntry.FontSize = Globals.LabelFontSizeLarge;

            // activate event functions
            tempEntry.Focused += (sender, e) =>
            {
                // Focus only records the source and highlights its row; no conversion happens
                // until the entry loses focus.
                TemperatureClicked(sender, e);
            };
            tempEntry.Unfocused += (sender, e) =>
            {
                // Losing focus triggers the conversion, using whichever entry is currently
                // selected as the source.
                TextCompleted(sender, e);
            };
            resistorEntry.Focused += (sender, e) =>
            {
                ResistorClicked(sender, e);
            };
            resistorEntry.Unfocused += (sender, e) =>
            {
                TextCompleted(sender, e);
            };
            voltageEntry.Focused += (sender, e) =>
            {
                VoltageClicked(sender, e);
            };
            voltageEntry.Unfocused += (sender, e) =>
            {
                TextCompleted(sender, e);
            };

            // Starts with all entries empty and no selection, so no row is highlighted and no
            // unfocus calculates until an entry is focused.
            BtnClearOnClicked(this, EventArgs.Empty);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Texts set in the constructor follow the language active at that time; this reapplies
            // them if the setting changed while another page was shown.
            if (useLanguageCode != Globals.UseLanguageCode)
            {
                useLanguageCode = Globals.UseLanguageCode;
                SetControlText();
            }
            if (useTemperatureUnit != Globals.UseTemperatureUnit)
            {
                double temp;
                // Only a temperature that parses is converted; empty or invalid text is left for
                // TextCompleted to handle.
                if (!string.IsNullOrEmpty(tempEntry.Text) &&
                 double.TryParse(tempEntry.Text, NumberStyles.Any, Globals.BaseCulture.NumberFormat, out temp))
                {
                    // The new unit decides the direction. For example, 77 shown while the unit was
                    // F becomes 25.0 after a switch to C.
                    if (Globals.UseTemperatureUnit == Globals.UnitTemperature.C)
                    {
                        temp = Globals.ExchangeTempFtoC(temp);
                    }
                    else
                    {
                        temp = Globals.ExchangeTempCtoF(temp);
                    }
                    tempEntry.Text = GetTemparatureText(temp);
                }
                // Runs after the temperature text is already in the new unit, so when temperature
                // is the source, Calculation reads it in the unit it now expects. With another
                // source, the temperature is recomputed in the new unit. With no selection,
                // nothing happens.
                TextCompleted(null, null);
                useTemperatureUnit = Globals.UseTemperatureUnit;
                // The unit label is refreshed here because SetControlText only runs again on a
                // language change.
                tempUnit.Text = Globals.GetTemparatureUnitText(Globals.UseTemperatureUnit);
            }
        }

        /// <summary>
        /// When the temperature is pressed
        /// </summary>
        private void TemperatureClicked(object sender, EventArgs args)
        {
            // From here on, TextCompleted and Calculation treat the temperature entry as the
            // input.
            selectValue = SELECT_THERMISTOR.Temperature;
            ChangeSelectColor();
        }

        /// <summary>
        /// When touching the Resistor
        /// </summary>
        private void ResistorClicked(object sender, EventArgs args)
        {
            // From here on, the resistance entry is the input for the conversion.
            selectValue = SELECT_THERMISTOR.Resistor;
            ChangeSelectColor();
        }

        /// <summary>
        /// When touching the Voltage
        /// </summary>
        private void VoltageClicked(object sender, EventArgs args)
        {
            // From here on, the voltage entry is the input for the conversion.
            selectValue = SELECT_THERMISTOR.Voltage;
            ChangeSelectColor();
        }

        /// <summary>
        /// When clear is pressed
        /// </summary>
        private void BtnClearOnClicked(object sender, EventArgs args)
        {
            // Resetting to Clear also makes the unfocus that follows a no-op, since TextCompleted
            // returns when nothing is selected.
            selectValue = SELECT_THERMISTOR.Clear;
            tempEntry.Text = "";
            resistorEntry.Text = "";
            voltageEntry.Text = "";
            ChangeSelectColor();
        }

        /// <summary>
        /// When the enter key is pressed
        /// </summary>
        private void TextCompleted(object sender, EventArgs args)
        {
            // Any exception from the checks or from Calculation is caught and dropped, leaving the
            // entries as they stand at that moment.
            try
            {
                double value;
                string text;
                /// Entered text
                if (selectValue == SELECT_THERMISTOR.Temperature)
                {
                    // An empty entry, or one holding only whitespace (Length 0 after Trim), clears
                    // all three entries and skips calculation, so no derived value stays next to
                    // an empty source.
                    if (!string.IsNullOrEmpty(tempEntry.Text))
                    {
                        text = tempEntry.Text.Trim();
                        if (text.Length <= 0)
                        {
                            tempEntry.Text = "";
                            resistorEntry.Text = "";
                            voltageEntry.Text = "";
                            return;
                        }
                        // Text that does not parse under the base culture is replaced by 0, and
                        // conversion then proceeds from 0.
                        if (!double.TryParse(text, NumberStyles.Any, Globals.BaseCulture.NumberFormat, out value))
                        {                            
                            tempEntry.Text = "0";
                        }
                        
                    }
                    else
                    {
                        tempEntry.Text = "";
                        resistorEntry.Text = "";
                        voltageEntry.Text = "";
                        return;
                    }
                }
                else if (selectValue == SELECT_THERMISTOR.Resistor)
                {
                    // Same empty and parse checks as for temperature, applied to the resistance
                    // entry.
                    if (!string.IsNullOrEmpty(resistorEntry.Text))
                    {
                        text = resistorEntry.Text.Trim();
                        if (text.Length <= 0)
                        {
                            tempEntry.Text = "";
                            resistorEntry.Text = "";
                            voltageEntry.Text = "";
                            return;
                        }
                        if (!double.TryParse(text, NumberStyles.Any, Globals.BaseCulture.NumberFormat, out value))
                        {
                            resistorEntry.Text = "0";
                        }
                    }
                    else
                    {
                        tempEntry.Text = "";
                        resistorEntry.Text = "";
                        voltageEntry.Text = "";
                        return;
                    }
                }
                else if (selectValue == SELECT_THERMISTOR.Voltage)
                {
                    // Same empty and parse checks, applied to the voltage entry.
                    if (!string.IsNullOrEmpty(voltageEntry.Text))
                    {
                        text = voltageEntry.Text.Trim();

                        if (text.Length <= 0)
                        {
                            tempEntry.Text = "";
                            resistorEntry.Text = "";
                            voltageEntry.Text = "";
                            return;
                        }
                        if (!double.TryParse(text, NumberStyles.Any, Globals.BaseCulture.NumberFormat, out value))
                        {
                            voltageEntry.Text = "0";
                        }
                    }
                    else
                    {
                        tempEntry.Text = "";
                        resistorEntry.Text = "";
                        voltageEntry.Text = "";
                        return;
                    }
                }
                else
                {
                    // With no entry selected there is nothing to convert.
                    return;
                }

                // Calculation processing
                Calculation();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// calculation method
        /// </summary>
        private void Calculation()
        {
            // Uses the B-parameter thermistor model, with the thermistor in series with a fixed
            // resistor R fed from E. Resistances are in kΩ and temperatures in °C internally; °F
            // only appears on screen.
            double temp = 0;
            double temperatureURC = 0;      // Tu
            double resistorVal = 0;         // Rt
            double resistorURC = 0;         // Ru
            double resistorR = 0;           // R
            double voltage = 0;

            // E is the divider supply. The output is the drop across R: V = E*R/(Rt+R).
            int baseVoltage = 5;            // E
            int tempBk = 0;                 // B
            // Subtracting C from a °C value gives kelvin, e.g. 25 - (-273.15) = 298.15.
            double tempC = -273.15;         // C

            try
            {
                /// Determine the thermistor of the measuring device
                /// -> Set the value to the dedicated variable for calculation
                switch (_tNo)
                {
                    // Each group sets Tu in °C, Ru in kΩ at Tu, the series R in kΩ and B. Types
                    // that share a case share all four constants.
                    case THERMISTOR_TYPE.RoomTemperature:
                    case THERMISTOR_TYPE.OutdoorairunitSuctionAirTemperature:
                    case THERMISTOR_TYPE.OutdoorairunitDischargeAirTemperature:
                        temperatureURC = 25;
                        resistorURC = 10;
                        resistorR = 10;
                        tempBk = 3950;
                        break;
                    case THERMISTOR_TYPE.IndoorUnitHEXTemperature:
                    case THERMISTOR_TYPE.twoway3way_Valve_Temperature:
                        temperatureURC = 55;
                        resistorURC = 14.05;
                        resistorR = 49.9;
                        tempBk = 4120;
                        break;
                    // Discharge and compressor thermistors share Tu, Ru and R and differ only in
                    // B.
                    case THERMISTOR_TYPE.DischargeTemperature:
                        temperatureURC = 100;
                        resistorURC = 3.43;
                        resistorR = 13;
                        tempBk = 4012;
                        break;
                    case THERMISTOR_TYPE.CompressorTemperature:
                        temperatureURC = 100;
                        resistorURC = 3.43;
                        resistorR = 13;
                        tempBk = 3970;
                        break;
                    case THERMISTOR_TYPE.OutdoorUnitHEXTemperature:
                    case THERMISTOR_TYPE.SuctionGasTemperature:
                    case THERMISTOR_TYPE.HeatSinkTemperature:
                    case THERMISTOR_TYPE.SubCool_HEX_Gas_Temperature:
                    case THERMISTOR_TYPE.LiquidPipeTemperature:
                        temperatureURC = 0;
                        resistorURC = 16.05;
                        resistorR = 4.75;
                        tempBk = 3873;
                        break;
                    case THERMISTOR_TYPE.OutdoorTemperature:
                        temperatureURC = 25;
                        resistorURC = 10;
                        resistorR = 38.3;
                        tempBk = 4100;
                        break;
                    // Any other value keeps all four constants at zero.
                    default:
                        break;
                }

                // Temperature source: Rt = Ru*exp(B*(1/T - 1/Tu)) with T and Tu in kelvin. For
                // RoomTemperature at 25.0 °C the exponent is 0, so Rt = 10.000 kΩ and V =
                // 5*10/(10+10) = 2.500 V.
                if (selectValue == SELECT_THERMISTOR.Temperature)
                {
                    // Set the input value in Double
                    double.TryParse(tempEntry.Text, NumberStyles.Any, Globals.BaseCulture.NumberFormat, out temp);
                    // Formatting to one decimal and parsing back makes the computation use exactly
                    // the value displayed, e.g. 24.96 becomes 25.0.
                    tempEntry.Text = GetTemparatureText(temp);
                    // Set the input value in Double
                    temp = double.Parse(tempEntry.Text, Globals.BaseCulture.NumberFormat);
                    // The entry stays in °F on screen, but the formula needs °C, so only the local
                    // value is converted.
                    if (Globals.UseTemperatureUnit == Globals.UnitTemperature.F)
                    {
                        temp = Globals.ExchangeTempFtoC(temp);
                    }

                    // Calculation formula conforming to Thermistor identifier
                    /// Rt -> Resistor
                    resistorVal = resistorURC * Math.Exp(tempBk * ((1 / (temp - tempC)) - (1 / (temperatureURC - tempC))));
                    // Set the calculation result in the designated place
                    resistorEntry.Text = GetResistorText(resistorVal);

                    // Set the input value in Double
                    resistorVal = double.Parse(resistorEntry.Text, Globals.BaseCulture.NumberFormat);

                    /// Volts -> Voltage
                    voltage = (baseVoltage * resistorR) / (resistorVal + resistorR);
                    // Set the calculation result in the designated place
                    voltageEntry.Text = GetVoltageText(voltage);
                }
                else if (selectValue == SELECT_THERMISTOR.Resistor)
                {
                    // Set the input value in Double
                    double.TryParse(resistorEntry.Text, NumberStyles.Any, Globals.BaseCulture.NumberFormat, out resistorVal);
                    // A floor of 0.001 kΩ keeps Math.Log below finite. Zero or a negative value,
                    // including the 0 that TryParse yields on failure, would otherwise give an
                    // infinite or undefined temperature.
                    if (resistorVal < 0.001) resistorVal = 0.001;
                    resistorEntry.Text = GetResistorText(resistorVal);
                    // Parsing the three-decimal text back makes temperature and voltage follow the
                    // resistance as displayed.
                    resistorVal = double.Parse(resistorEntry.Text, Globals.BaseCulture.NumberFormat);

                    // Calculation formula conforming to Thermistor identifier
                    /// Temperature -> Temperature
                    temp = ((tempBk * (temperatureURC - tempC)) / ((temperatureURC - tempC) *
                      (Math.Log(resistorVal) - Math.Log(resistorURC)) + tempBk)) + tempC;
                    // The temperature above inverts the model: T = B*Tk/(Tk*(ln Rt - ln Ru) + B) -
                    // 273.15, where Tk = Tu + 273.15. When Rt equals Ru the log term is 0 and T
                    // equals Tu, e.g. 10 kΩ on RoomTemperature gives 25.0. The result is in °C and
                    // is converted to °F here only for display.
                    if (Globals.UseTemperatureUnit == Globals.UnitTemperature.F)
                    {
                        temp = Globals.ExchangeTempCtoF(temp);
                    }
                    // Set the calculation result in the designated place
                    tempEntry.Text = GetTemparatureText(temp);
                    temp = double.Parse(tempEntry.Text, Globals.BaseCulture.NumberFormat);

                    /// Volts -> Voltage
                    voltage = (baseVoltage * resistorR) / (resistorVal + resistorR);
                    // Set the calculation result in the designated place
                    voltageEntry.Text = GetVoltageText(voltage);
                }
                else if (selectValue == SELECT_THERMISTOR.Voltage)
                {
                    // Set the input value in Double
                    double.TryParse(voltageEntry.Text, NumberStyles.Any, Globals.BaseCulture.NumberFormat, out voltage);
                    // Negative voltages are raised to 0 before the divider is inverted.
                    if (voltage < 0) voltage = 0;
                    // Capping just below E keeps the derived Rt positive for the log. With R = 10,
                    // 4.999 V gives Rt = 50/4.999 - 10 ≈ 0.002 kΩ, while 5 V would give 0.
                    if (voltage > 4.999) voltage = 4.999;
                    // Set the calculation result in the designated place
                    voltageEntry.Text = GetVoltageText(voltage);
                    // Set the input value in Double
                    voltage = double.Parse(voltageEntry.Text, Globals.BaseCulture.NumberFormat);

                    // Calculation formula conforming to Thermistor identifier
                    /// Rt -> Resistor
                    resistorVal = (baseVoltage * resistorR) / voltage - resistorR;
                    // Set the calculation result in the designated place
                    resistorEntry.Text = GetResistorText(resistorVal);
                    // Set the input value in Double
                    resistorVal = double.Parse(resistorEntry.Text, Globals.BaseCulture.NumberFormat);

                    /// Temperature -> Temperature
                    temp = ((tempBk * (temperatureURC - tempC)) / ((temperatureURC - tempC) * (Math.Log(resistorVal) - Math.Log(resistorURC)) + tempBk)) + tempC;
                    // Rt comes from inverting the divider, Rt = E*R/V - R, and T from the same
                    // inverse model as the resistance branch. For example, 2.500 V on
                    // RoomTemperature gives Rt = 50/2.5 - 10 = 10.000 kΩ and 25.0 °C before this
                    // °F conversion.
                    if (Globals.UseTemperatureUnit == Globals.UnitTemperature.F)
                    {
                        temp = Globals.ExchangeTempCtoF(temp);
                    }
                    // Set the calculation result in the designated place
                    tempEntry.Text = GetTemparatureText(temp);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Change the color
        /// </summary>
        private void ChangeSelectColor()
        {
            // The selected row's stack gets the darker #0d3673 and the others the page colour
            // #1450b3, while the buttons stay fully transparent in every state. Clear leaves every
            // row at the page colour.
            if (selectValue == SELECT_THERMISTOR.Clear)
            {
                btnTemp.BackgroundColor = Color.FromHex("#00000000");
                tempStack.BackgroundColor = Color.FromHex("#1450b3");
                btnResistor.BackgroundColor = Color.FromHex("#00000000");
                resistorStack.BackgroundColor = Color.FromHex("#1450b3");
                btnVoltage.BackgroundColor = Color.FromHex("#00000000");
                voltageStack.BackgroundColor = Color.FromHex("#1450b3");
            }
            else if (selectValue == SELECT_THERMISTOR.Temperature)
            {
                btnTemp.BackgroundColor = Color.FromHex("#00000000");
                tempStack.BackgroundColor = Color.FromHex("#0d3673");
                btnResistor.BackgroundColor = Color.FromHex("#00000000");
                resistorStack.BackgroundColor = Color.FromHex("#1450b3");
                btnVoltage.BackgroundColor = Color.FromHex("#00000000");
                voltageStack.BackgroundColor = Color.FromHex("#1450b3");
            }
            else if (selectValue == SELECT_THERMISTOR.Resistor)
            {
                btnTemp.BackgroundColor = Color.FromHex("#00000000");
                tempStack.BackgroundColor = Color.FromHex("#1450b3");
                btnResistor.BackgroundColor = Color.FromHex("#00000000");
                resistorStack.BackgroundColor = Color.FromHex("#0d3673");
                btnVoltage.BackgroundColor = Color.FromHex("#00000000");
                voltageStack.BackgroundColor = Color.FromHex("#1450b3");
            }
            else if (selectValue == SELECT_THERMISTOR.Voltage)
            {
                btnTemp.BackgroundColor = Color.FromHex("#00000000");
                tempStack.BackgroundColor = Color.FromHex("#1450b3");
                btnResistor.BackgroundColor = Color.FromHex("#00000000");
                resistorStack.BackgroundColor = Color.FromHex("#1450b3");
                btnVoltage.BackgroundColor = Color.FromHex("#00000000");
                voltageStack.BackgroundColor = Color.FromHex("#0d3673");
            }
        }

        /// <summary>
        /// This event is executed immediately after switching.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            // Buttons span the full width plus 16 with a fixed height of 66.
            base.OnSizeAllocated(width, height);
            btnTemp.WidthRequest = width + 16;
            btnTemp.HeightRequest = 66;
            btnResistor.WidthRequest = width + 16;
            btnResistor.HeightRequest = 66;
            btnVoltage.WidthRequest = width + 16;
            btnVoltage.HeightRequest = 66;

            /// Set the row width: 1/6 of display 1 row width
            tempUnit.WidthRequest = (width-40) / 6;
            // Each row is split from the width less 40: the unit column takes one sixth, the entry
            // twice that plus 10, and the title the rest. With a width of 400: unit 60, entry 130,
            // title 400 - (40 + 60 + 130) = 170.
            tempEntry.WidthRequest = tempUnit.WidthRequest * 2 + 10;
            tempTitle.WidthRequest = width - (40 + tempUnit.WidthRequest + tempEntry.WidthRequest);
            // The resistance, voltage and clear rows copy the temperature row's widths so their
            // columns line up.
            resistorUnit.WidthRequest = tempUnit.WidthRequest;
            resistorEntry.WidthRequest = tempEntry.WidthRequest;
            resistorTitle.WidthRequest = tempTitle.WidthRequest;
            voltageUnit.WidthRequest = tempUnit.WidthRequest;
            voltageEntry.WidthRequest = tempEntry.WidthRequest;
            voltageTitle.WidthRequest = tempTitle.WidthRequest;
            clearUnit.WidthRequest = tempUnit.WidthRequest;
            btnClear.WidthRequest = tempEntry.WidthRequest;
            clearTitle.WidthRequest = tempTitle.WidthRequest;
        }

        /// <summary>
        /// Set the character string
        /// </summary>
        private void SetControlText()
        {
            // Called from the constructor and again from OnAppearing after a language change, so
            // every localised text is re-read here.
            Title = AppResources.ThermistorValueConVersion;
            // A type without a case leaves the label text as it was.
            switch (_tNo)
            {
                case THERMISTOR_TYPE.RoomTemperature:
                    TermistorType.Text = AppResources.RoomTemperature;
                    break;
                case THERMISTOR_TYPE.IndoorUnitHEXTemperature:
                    TermistorType.Text = AppResources.IndoorUnitHEXTemperature;
                    break;
                case THERMISTOR_TYPE.DischargeTemperature:
                    TermistorType.Text = AppResources.DischargeTemperature;
                    break;
                case THERMISTOR_TYPE.CompressorTemperature:
                    TermistorType.Text = AppResources.CompressorTemperature;
                    break;
                case THERMISTOR_TYPE.OutdoorUnitHEXTemperature:
                    TermistorType.Text = AppResources.OutdoorUnitHEXTemperature;
                    break;
                case THERMISTOR_TYPE.OutdoorTemperature:
                    TermistorType.Text = AppResources.OutdoorTemperature;
                    break;
                case THERMISTOR_TYPE.SuctionGasTemperature:
                    TermistorType.Text = AppResources.SuctionGasTemperature;
                    break;
                case THERMISTOR_TYPE.twoway3way_Valve_Temperature:
                    TermistorType.Text = AppResources.twoway3way_Valve_Temperature;
                    break;
                case THERMISTOR_TYPE.HeatSinkTemperature:
                    TermistorType.Text = AppResources.HeatSinkTemperature;
                    break;
                case THERMISTOR_TYPE.SubCool_HEX_Gas_Temperature:
                    TermistorType.Text = AppResources.SubCool_HEX_Gas_Temperature;
                    break;
                case THERMISTOR_TYPE.LiquidPipeTemperature:
                    TermistorType.Text = AppResources.LiquidPipeTemperature;
                    break;
                case THERMISTOR_TYPE.OutdoorairunitSuctionAirTemperature:
                    TermistorType.Text = AppResources.OutdoorairunitSuctionAirTemperature;
                    break;
                case THERMISTOR_TYPE.OutdoorairunitDischargeAirTemperature:
                    TermistorType.Text = AppResources.OutdoorairunitDischargeAirTemperature;
                    break;
                default:
                    break;
            }

            tempTitle.Text = AppResources.Temperature;
            tempUnit.Text = Globals.GetTemparatureUnitText(Globals.UseTemperatureUnit);
            resistorTitle.Text = AppResources.Resistor;
            // Fixed unit labels that match the kΩ and volt scale Calculation works in.
            resistorUnit.Text = "kΩ";
            voltageTitle.Text = AppResources.Voltage;
            voltageUnit.Text = "V";
            btnClear.Text = AppResources.Clear;
            note.Text = AppResources.NoteConversion_is_approximate;
        }
        
        /// <summary>
        /// Convert temperature to string
        /// Temperature: 1 decimal place
        /// </summary>
        private string GetTemparatureText(double inputValue)
        {
            // Uses the same base culture that every parse uses, so Calculation can read these
            // strings back; temperature keeps one decimal.
            return inputValue.ToString("f1",
                Globals.BaseCulture.NumberFormat);
        }

        /// <summary>
        /// Convert resistor to string
        /// Resistor: 3 places after the decimal point
        /// </summary>
        private string GetResistorText(double inputValue)
        {
            // Three decimals, so the smallest displayed step is 0.001 kΩ, matching the floor
            // Calculation applies to resistance input.
            return inputValue.ToString("f3",
                Globals.BaseCulture.NumberFormat);
        }

        /// <summary>
        /// Convert voltage to string
        /// Voltage: 3 decimal place
        /// </summary>
        private string GetVoltageText(double inputValue)
        {
            // Three decimals, so the 4.999 V ceiling from Calculation is shown and parsed back
            // unchanged.
            return inputValue.ToString("f3",
                Globals.BaseCulture.NumberFormat);
        }
    }
}
