/*
 * Converts between a pressure reading and a sensor output voltage, using one of two linear sensor
 * formulas chosen by the integer passed to the constructor. Focusing an entry records it as the
 * source. Losing focus runs TextCompleted, which checks that entry and then lets Calculation fill
 * the other entry. Calculation goes through MPa by way of Globals, so the formulas hold whatever
 * pressure unit is shown. OnAppearing picks up language or pressure-unit changes made in Globals
 * while the page was hidden, and redoes the conversion in the new unit.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using MobileTechnician.Resx;


using Xamarin.Forms.Xaml;
using System.Globalization;
using System.Resources;

namespace MobileTechnician
{
    public partial class UtilityPressureExchangePage : ContentPage
    {

        #region PRESSURE_TYPE
        /// <summary>
        /// Matches the constructor's tNo. In Calculation, 0 selects the discharge formula and any
        /// other value selects the suction formula.
        /// </summary>
        private enum PRESSURE_TYPE
        {
            Clear = -1,
            DischargePressure = 0, 
            SuctionPressure = 1,
        };

        #endregion
        /// <summary>
        /// Values of the globals as of the last refresh. OnAppearing compares them with the current
        /// globals to detect changes.
        /// </summary>
        private string useLanguageCode;
        private Globals.UnitPressure usePressureUnit;
        /// <summary>
        /// Fixed for the page's lifetime. It picks both the formula in Calculation and the heading
        /// text in SetControlText.
        /// </summary>
        private PRESSURE_TYPE _tNo;
        #region SELECT_PRESSURE
        /// <summary>
        /// Records which entry the user focused last. That entry is the input, and the other entry
        /// is overwritten with the result.
        /// </summary>
        private enum SELECT_PRESSURE
        {
            Clear = -1,
            Pressure = 0,
            Voltage = 1,
        }

        #endregion
        /// <summary>
        /// Clear means no entry has been focused yet, so TextCompleted converts nothing.
        /// </summary>
        private SELECT_PRESSURE selectValue = SELECT_PRESSURE.Clear;

        public UtilityPressureExchangePage(int tNo)
        {
            InitializeComponent();
            
            useLanguageCode = Globals.UseLanguageCode;
            usePressureUnit = Globals.UsePressureUnit;
            BackgroundColor = Color.FromHex("#1450b3");
            // The integer is cast without a range check.
            _tNo = (PRESSURE_TYPE)tNo;
            SetControlText();
            PressureType.TextColor = Color.FromHex("#1450b3");
            PressureType.FontSize = Globals.LabelFontSizeMedium;
            PressureType.FontAttributes = FontAttributes.Bold;
            pressureEntry.FontSize = Globals.LabelFontSizeLarge;
            voltageEntry.FontSize = Globals.LabelFontSizeLarge;
            // Conversion runs when an entry loses focus, not on each keystroke. The Focused
            // handler has already set selectValue, so TextCompleted knows which entry was edited.
            pressureEntry.Focused += (sender, e) => PressureClicked(sender, e);
            pressureEntry.Unfocused += (sender, e) => TextCompleted(sender, e);
            voltageEntry.Focused += (sender, e) => VoltageClicked(sender, e);
            voltageEntry.Unfocused += (sender, e) => TextCompleted(sender, e);

            // Starts with both entries empty and neither row highlighted.
            BtnClearOnClicked(this, EventArgs.Empty);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (useLanguageCode != Globals.UseLanguageCode)
            {
                useLanguageCode = Globals.UseLanguageCode;
                SetControlText();
            }
            if (usePressureUnit != Globals.UsePressureUnit)
            {
                // A typed pressure is still in the old unit only when pressure was the source. It
                // is converted old unit to kPa to new unit, then shown with the new unit's
                // decimals. If voltage was the source, TextCompleted below recomputes the pressure
                // in the new unit instead.
                if (!String.IsNullOrEmpty(pressureEntry.Text) && selectValue == SELECT_PRESSURE.Pressure)//is After calculation "TextCompleted(null, null);"
                {
                    double workValue = Globals.ExchangePressureUseUnitToKpa(usePressureUnit, double.Parse(pressureEntry.Text, Globals.BaseCulture.NumberFormat));
                    workValue = Globals.ExchangePressureKpaToUseUnit(Globals.UsePressureUnit, workValue);
                    pressureEntry.Text = GetPressureText(workValue);
                }
                TextCompleted(null, null);
                // Updated only after the rescale, because the rescale reads the old unit from this
                // field.
                usePressureUnit = Globals.UsePressureUnit;
                pressureUnit.Text = Globals.GetPressureUnitText(Globals.UsePressureUnit);
            }
        }

        private void PressureClicked(object sender, EventArgs args)
        {
            selectValue = SELECT_PRESSURE.Pressure;
            ChangeSelectColor();
        }

        private void VoltageClicked(object sender, EventArgs args)
        {
            selectValue = SELECT_PRESSURE.Voltage;
            ChangeSelectColor();
        }

        /// <summary>
        /// Also called by the constructor to set the starting state.
        /// </summary>
        private void BtnClearOnClicked(Object sender, EventArgs args)
        {
            selectValue = SELECT_PRESSURE.Clear;
            pressureEntry.Text = "";
            voltageEntry.Text = "";
            
            ChangeSelectColor();
        }

        /// <summary>
        /// Empty or whitespace-only input in the source entry clears both entries, so no stale
        /// result remains. Text that cannot be parsed becomes "0" before Calculation runs. For
        /// example, a bad voltage on the discharge page gives (0 - 0.5) / 0.8 = -0.625 MPa,
        /// converted to the current unit.
        /// </summary>
        private void TextCompleted(object sender, EventArgs args)
        {
            try
            {
                double workD;
                string workS;

                if (selectValue == SELECT_PRESSURE.Pressure)
                {
                    if (!String.IsNullOrEmpty(pressureEntry.Text))
                    {
                        workS = pressureEntry.Text.Trim();
                        if (workS.Length == 0)
                        {
                            pressureEntry.Text = "";
                            voltageEntry.Text = "";
                            return;
                        }
                        if (!double.TryParse(workS, NumberStyles.Any, Globals.BaseCulture.NumberFormat, out workD))
                        {
                            pressureEntry.Text = "0";
                        }
                    }
                    else
                    {
                        pressureEntry.Text = "";
                        voltageEntry.Text = "";
                        return;
                    }
                }
                else if (selectValue == SELECT_PRESSURE.Voltage)
                {
                    if (!String.IsNullOrEmpty(voltageEntry.Text))
                    {
                        workS = voltageEntry.Text.Trim();
                        if (workS.Length == 0)
                        {
                            pressureEntry.Text = "";
                            voltageEntry.Text = "";
                            return;
                        }
                        if (!double.TryParse(workS, NumberStyles.Any, Globals.BaseCulture.NumberFormat, out workD))
                        {
                            voltageEntry.Text = "0";
                        }
                    }
                    else
                    {
                        pressureEntry.Text = "";
                        voltageEntry.Text = "";
                        return;
                    }
                }
                else
                {
                    // No entry has been focused, so there is nothing to convert.
                    return;
                }
                // Reached only when the source entry holds non-blank text.
                Calculation();
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// The source entry is first reformatted to its display precision and then parsed again.
        /// The result is therefore computed from the rounded value the user sees. Example: on the
        /// discharge page in MPa, input "1.23456" becomes "1.235", and the voltage is 0.8 * 1.235 +
        /// 0.5 = 1.488, shown as "1.488".
        /// </summary>
        private void Calculation()
        {
            try
            {
                if (selectValue == SELECT_PRESSURE.Pressure)
                {
                    double pressure;

                    double.TryParse(pressureEntry.Text, NumberStyles.Any, Globals.BaseCulture.NumberFormat, out pressure);
                    pressureEntry.Text = GetPressureText(pressure);

                    pressure = double.Parse(pressureEntry.Text, Globals.BaseCulture.NumberFormat);
                    double pressureMpa = Globals.ExchangePressureUseUnitToMpa(Globals.UsePressureUnit, pressure);
                    double voltage;
                    if (_tNo == PRESSURE_TYPE.DischargePressure)
                    {
                        // Linear model giving 0.5 V at 0 MPa. The slope is 0.8 V per MPa for
                        // discharge and 1.7647 V per MPa for suction.
                        voltage = 0.8 * pressureMpa + 0.5;
                    }
                    else // PRESSURE_TYPE.SuctionPressure
                    {
                        voltage = 1.7647 * pressureMpa + 0.5;
                    }
                    voltageEntry.Text = GetVoltageText(voltage);
                }
                else if (selectValue == SELECT_PRESSURE.Voltage)
                {
                    double voltage;
                    double.TryParse(voltageEntry.Text, NumberStyles.Any, Globals.BaseCulture.NumberFormat, out voltage);
                    voltageEntry.Text = GetVoltageText(voltage);

                    voltage = double.Parse(voltageEntry.Text, Globals.BaseCulture.NumberFormat);
                    double pressureMpa;

                    if (_tNo == PRESSURE_TYPE.DischargePressure)
                    {
                        // Inverse of the formulas above. Example: 2.9 V on the discharge page
                        // gives (2.9 - 0.5) / 0.8 = 3.0 MPa, which is then converted to the
                        // current unit.
                        pressureMpa = (voltage - 0.5) / 0.8;
                    }
                    else // PRESSURE_TYPE.SuctionPressure
                    {
                        pressureMpa = (voltage - 0.5) / 1.7647;
                    }
                    // The voltage entry was reformatted above, so the pressure comes from the
                    // three-decimal voltage shown.
                    double pressure = Globals.ExchangePressureMpaToUseUnit(Globals.UsePressureUnit, pressureMpa);
                    pressureEntry.Text = GetPressureText(pressure);
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Only the focused row's stack is drawn in the darker blue. Both buttons stay transparent
        /// in every state.
        /// </summary>
        private void ChangeSelectColor()
        {
            if (selectValue == SELECT_PRESSURE.Clear)
            {
                btnPressure.BackgroundColor = Color.FromHex("#00000000");
                pressureStack.BackgroundColor = Color.FromHex("#1450b3");
                btnVoltage.BackgroundColor = Color.FromHex("#00000000");
                voltageStack.BackgroundColor = Color.FromHex("#1450b3");
            }
            else if (selectValue == SELECT_PRESSURE.Pressure)
            {
                btnPressure.BackgroundColor = Color.FromHex("#00000000");
                pressureStack.BackgroundColor = Color.FromHex("#0d3673");
                btnVoltage.BackgroundColor = Color.FromHex("#00000000");
                voltageStack.BackgroundColor = Color.FromHex("#1450b3");
            }
            else if (selectValue == SELECT_PRESSURE.Voltage)
            {
                btnPressure.BackgroundColor = Color.FromHex("#00000000");
                pressureStack.BackgroundColor = Color.FromHex("#1450b3");
                btnVoltage.BackgroundColor = Color.FromHex("#00000000");
                voltageStack.BackgroundColor = Color.FromHex("#0d3673");
            }
        }

        /// <summary>
        /// Each row has three columns: the unit is one sixth of (width - 40), the entry is twice
        /// that plus 10, and the title takes the rest. Example: width 400 gives unit 60, entry 130
        /// and title 400 - (40 + 60 + 130) = 170. The voltage and clear rows reuse these widths so
        /// their columns line up.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            btnPressure.WidthRequest = width+16;
            btnPressure.HeightRequest = 66;
            btnVoltage.WidthRequest = width + 16;
            btnVoltage.HeightRequest = 66;
            pressureUnit.WidthRequest = (width - 40) / 6;
            pressureEntry.WidthRequest = (pressureUnit.WidthRequest * 2) + 10;
            pressureTitle.WidthRequest = width - (40 + pressureUnit.WidthRequest + pressureEntry.WidthRequest);
            voltageUnit.WidthRequest = pressureUnit.WidthRequest;
            voltageEntry.WidthRequest = pressureEntry.WidthRequest;
            voltageTitle.WidthRequest = pressureTitle.WidthRequest;
            clearUnit.WidthRequest = pressureUnit.WidthRequest;
            btnClear.WidthRequest = pressureEntry.WidthRequest;
            clearTitle.WidthRequest = pressureTitle.WidthRequest;
        }

        /// <summary>
        /// 用語文字列を言語で置き換えます.
        /// </summary>
        private void SetControlText()
        {
            this.Title = MobileTechnician.Resx.AppResources.PressureSensorValueConversion;
            // For a tNo other than 0 or 1, PressureType keeps whatever text it already had.
            switch (_tNo)
            {
                case PRESSURE_TYPE.DischargePressure:
                    PressureType.Text = MobileTechnician.Resx.AppResources.DischargePressure;
                    break;
                case PRESSURE_TYPE.SuctionPressure:
                    PressureType.Text = MobileTechnician.Resx.AppResources.SuctionPressure;
                    break;
            }
            pressureTitle.Text = MobileTechnician.Resx.AppResources.Pressure;
            // Shows the unit in force when the texts are refreshed. OnAppearing updates this label
            // separately when only the unit changes.
            pressureUnit.Text = Globals.GetPressureUnitText(Globals.UsePressureUnit);
            voltageTitle.Text = MobileTechnician.Resx.AppResources.Voltage;
            voltageUnit.Text = "V";
            btnClear.Text = MobileTechnician.Resx.AppResources.Clear;
            note.Text = MobileTechnician.Resx.AppResources.NoteConversion_is_approximate;
        }
        /// <summary>
        /// Number of decimals depends on the unit: none for kPa and psi, two for bar, and three for
        /// MPa or any other unit. BaseCulture is used so the text can be parsed back by Calculation
        /// and OnAppearing with the same number format.
        /// </summary>
        private string GetPressureText(double inputValue)
        {
            switch (Globals.UsePressureUnit)
            {
                case Globals.UnitPressure.kPa:
                    return inputValue.ToString("f0", Globals.BaseCulture.NumberFormat);
                case Globals.UnitPressure.bar:
                    return inputValue.ToString("f2", Globals.BaseCulture.NumberFormat);
                case Globals.UnitPressure.psi:
                    return inputValue.ToString("f0", Globals.BaseCulture.NumberFormat);
                default:
                    return inputValue.ToString("f3", Globals.BaseCulture.NumberFormat); // Globals.UnitPressure.MPa
            }
        }
        /// <summary>
        /// Voltages always show three decimals, so the value Calculation parses back is rounded to
        /// a thousandth of a volt.
        /// </summary>
        private string GetVoltageText(double inputValue)
        {
            return inputValue.ToString("f3", Globals.BaseCulture.NumberFormat);
        }
    }
}
