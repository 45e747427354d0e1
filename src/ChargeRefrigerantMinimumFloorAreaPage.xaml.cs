/*
 * Converts between a floor area and a refrigerant mass for a chosen installation height, in either
 * direction, using formulas picked by the edition number of the selected standard. SetControlText
 * loads the standards from the repository into _standard, fills both pickers and the height box,
 * and attaches the picker handlers only once their items are in place. Focusing the area or charge
 * box sets _calcMode. Losing focus in any entry, or changing a picker, runs InputCompleted, which
 * reads the height, reformats the boxes and writes the result into the opposite box. OnAppearing
 * clears and reloads everything when the global update date or language code has changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MobileTechnician.Resx;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using UpdateMode = Xamarin.Forms.PlatformConfiguration.iOSSpecific.UpdateMode;

namespace MobileTechnician
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChargeRefrigerantMinimumFloorAreaPage : ContentPage
    {
        /// <summary>
        /// Maps each standard's display name to its edition number. Picker items are added by
        /// enumerating this dictionary, and ElementAt(SelectedIndex) reads it back in the same
        /// order, so picker index and entry stay matched.
        /// </summary>
        Dictionary<string, double> _standard = new Dictionary<string, double>();
        /// <summary>
        /// Read by the switches in InputCompleted. Only 5 and 6 have formulas; any other value
        /// leaves the coefficient and the result at 0, so the opposite box shows "0.000" or "0.00".
        /// </summary>
        double _edition = 5;
        /// <summary>
        /// Height presets keyed by display name. The last entry is manual input with value 0, and
        /// the code treats index Count - 1 as manual everywhere.
        /// </summary>
        Dictionary<string, double> _heights = new Dictionary<string, double>();
        /// <summary>
        /// Snapshot of the globals, compared in OnAppearing to detect a data update or language
        /// change.
        /// </summary>
        DateTime lastUpdateDate;
        string useLanguageCode;

        /// <summary>
        /// Height is only ever passed to ChangeSelectColor and is never stored in _calcMode.
        /// </summary>
        enum CalcMode {
            Clear,
            Area,
            Refrigerant,
            Height
        }
        /// <summary>
        /// Area means area to charge. Every other value means charge to area.
        /// </summary>
        CalcMode _calcMode;

        public ChargeRefrigerantMinimumFloorAreaPage()
        {
            InitializeComponent();
            lastUpdateDate = Globals.LastUpdateDate;
            useLanguageCode = Globals.UseLanguageCode;
            BackgroundColor = Color.FromHex("#1450b3");

            labelRefType.TextColor = Color.FromHex("#1450b3");
            labelRefType.FontSize = Globals.LabelFontSizeMedium;
            labelStandard.TextColor = Globals.LabelFontColor;

            labelHeight.TextColor = Globals.LabelFontColor;
            labelHeightUnit.TextColor = Globals.LabelFontColor;

            labelArea.TextColor = Globals.LabelFontColor;
            labelAreaUnit.TextColor = Globals.LabelFontColor;

            labelRef.TextColor = Globals.LabelFontColor;
            labelRefUnit.TextColor = Globals.LabelFontColor;

            labelNote.TextColor = Globals.LabelFontColor;
            labelNote2.TextColor = Globals.LabelFontColor;

            // iOS固有
            pickerStandard.On<Xamarin.Forms.PlatformConfiguration.iOS>().SetUpdateMode(UpdateMode.WhenFinished);
            pickerHeight.On<Xamarin.Forms.PlatformConfiguration.iOS>().SetUpdateMode(UpdateMode.WhenFinished);

            // SetControlText is async void and is not awaited, so the handlers below are attached
            // while the standards may still be loading.
            SetControlText();

            entryHeight.Focused += (sender, e) =>
            {
                ChangeSelectColor(CalcMode.Height);
            };
            entryHeight.Unfocused += (sender, e) =>
            {
                InputCompleted(entryHeight, e);
            };
            entryArea.Focused += (sender, e) =>
            {
                // Restores the normal size, because the no-restriction text is shown in this box
                // at micro size.
                entryArea.FontSize = Globals.LabelFontSizeMedium;
                _calcMode = CalcMode.Area;
                ChangeSelectColor(_calcMode);
            };
            entryArea.Unfocused += (sender, e) =>
            {
                InputCompleted(entryArea, e);
            };
            entryRef.Focused += (sender, e) =>
            {
                _calcMode = CalcMode.Refrigerant;
                ChangeSelectColor(_calcMode);
            };
            entryRef.Unfocused += (sender, e) =>
            {
                InputCompleted(entryRef, e);
            };

            buttonClear.Clicked += ButtonClearClicked;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (lastUpdateDate != Globals.LastUpdateDate || useLanguageCode != Globals.UseLanguageCode) {
                lastUpdateDate = Globals.LastUpdateDate;
                useLanguageCode = Globals.UseLanguageCode;
                // Clears before reloading, so results from the old data or language are not left
                // beside the new labels.
                ButtonClearClicked(this, null);

                SetControlText();
            }
        }

        void PickerStandardSelectedIndexChanged(object sender, EventArgs args)
        {
            // The index is -1 while the items are cleared, and ElementAt would throw on it.
            if (pickerStandard.SelectedIndex == -1) return;

            _edition = _standard.ElementAt(pickerStandard.SelectedIndex).Value;

            InputCompleted(pickerStandard, args);
        }

        void PickerHeightSelectedIndexChanged(object sender, EventArgs args)
        {
            // A preset copies its height into the box (for example, index 1 gives "1.8"). Manual
            // input keeps whatever the user typed.
            if (pickerHeight.SelectedIndex != _heights.Count - 1) {
                entryHeight.Text = _heights.ElementAt(pickerHeight.SelectedIndex).Value.ToString("f1", Globals.BaseCulture.NumberFormat);
            }
            // The picker is passed as sender, so the manual-switch check in InputCompleted does
            // not run.
            InputCompleted(pickerHeight, args);
        }

        void ButtonClearClicked(object sender, EventArgs args)
        {
            _calcMode = CalcMode.Clear;
            // Index 0 is the first height preset, and its value is copied into the box so height
            // is never empty after Clear. Before the presets are loaded (or when the load failed)
            // there is none to copy.
            pickerHeight.SelectedIndex = 0;
            if (_heights.Count != 0) {
                entryHeight.Text = _heights.ElementAt(0).Value.ToString("f1", Globals.BaseCulture.NumberFormat);
            }
            entryArea.Text = string.Empty;
            entryRef.Text = string.Empty;
            ChangeSelectColor(_calcMode);
        }

        void InputCompleted(object sender, EventArgs args)
        {
            try {

                // With no height, nothing is recalculated and both result boxes keep their text.
                if (string.IsNullOrEmpty(entryHeight.Text)) return;

                double height;
                // A failed parse leaves height at 0, and the box is rewritten as "0.0".
                double.TryParse(entryHeight.Text.Trim(),
                                NumberStyles.Any,
                                Globals.BaseCulture.NumberFormat,
                                out height);
                // Rounding to one decimal here means the preset comparison below is made on the
                // rounded value.
                entryHeight.Text = height.ToString("f1", Globals.BaseCulture.NumberFormat);

                var entry = sender as CustomNumberEntry;
                // Typing a height that differs from the selected preset switches the picker to
                // manual. That raises PickerHeightSelectedIndexChanged, which runs this method
                // inside that call before this call continues and calculates again.
                if (entry != null && entry == entryHeight) {
                    if (pickerHeight.SelectedIndex != _heights.Count - 1) {
                        // The picker items are the dictionary keys, so the selected item text
                        // works as a key.
                        var base_height = _heights[pickerHeight.SelectedItem.ToString()];
                        var input_height = double.Parse(entryHeight.Text, Globals.BaseCulture.NumberFormat);
                        if (base_height != input_height) {
                            pickerHeight.SelectedIndex = _heights.Count - 1;
                        }
                    }
                }

                // Example for edition 5 at 2.2 m: 0.306^1.25 ≈ 0.2276, so the coefficient ≈ 2.5 ×
                // 0.2276 × 2.2 ≈ 1.252. For edition 6 at 2.2 m it is ≈ 1.257.
                var coefficient = 0.0;
                switch (_edition) {
                    case 5:
                        coefficient = 2.5 * Math.Pow(0.306, 1.25) * height;
                        break;

                    case 6:
                        coefficient = 2.5 * Math.Pow(0.307, 1.25) * height;
                        break;
                }

                // Focusing the height box does not change _calcMode, so a height edit recalculates
                // in the last area or charge direction. Clear mode falls into the charge branch
                // and stops there while the charge box is empty. The no-restriction text in the
                // area box is no area, so it is calculated again from the charge.
                if (_calcMode == CalcMode.Area && entryArea.Text == AppResources.WithoutRestriction) {
                    _calcMode = CalcMode.Refrigerant;
                }
                var setting = 0.0;
                if (_calcMode == CalcMode.Area) {
                    // An empty area box stops here and leaves the charge box as it is.
                    if (string.IsNullOrEmpty(entryArea.Text)) return;
                    double Af;
                    double.TryParse(entryArea.Text.Trim(),
                                    NumberStyles.Any,
                                    Globals.BaseCulture.NumberFormat,
                                    out Af);
                    // The parsed value is written back, so an unparsable entry becomes "0.00".
                    entryArea.Text = Af.ToString("f2", Globals.BaseCulture.NumberFormat);

                    // Example with Af = 10 at 2.2 m: edition 5 gives 1.252 × √10 ≈ 3.959. Edition
                    // 6 computes ≈ 3.975 and 0.23025 × 2.2 × 10 ≈ 5.066, then takes the smaller,
                    // 3.975.
                    switch (_edition) {
                        case 5:
                            setting = coefficient * Math.Sqrt(Af);
                            break;

                        case 6:
                            var upper_limit = coefficient * Math.Sqrt(Af);  // 公式による計算
                            var lower_limit = 0.23025 * height * Af;        // 指定の計算

                            if (upper_limit <= lower_limit) {
                                setting = upper_limit;
                            }
                            else {
                                setting = lower_limit;
                            }
                            break;
                    }

                    entryRef.Text = setting.ToString("f3", Globals.BaseCulture.NumberFormat);
                }
                else {
                    // In charge direction, including Clear mode, an empty charge box ends the
                    // calculation here.
                    if (string.IsNullOrEmpty(entryRef.Text)) return;
                    double m;
                    double.TryParse(entryRef.Text.Trim(),
                                    NumberStyles.Any,
                                    Globals.BaseCulture.NumberFormat,
                                    out m);
                    entryRef.Text = m.ToString("f3", Globals.BaseCulture.NumberFormat);

                    switch (_edition) {
                        case 5:
                            // At or below this charge the area box gets the no-restriction text
                            // instead of a number, and the method returns before anything else is
                            // written.
                            if (m <= 1.224) {
                                entryArea.Text = AppResources.WithoutRestriction;
                                entryArea.FontSize = Globals.LabelFontSizeMicro;
                                return;
                            }
                            entryArea.FontSize = Globals.LabelFontSizeMedium;
                            // Inverse of the area formula. Example: m = 3 at 2.2 m gives (3 /
                            // 1.252)² ≈ 5.74.
                            setting = Math.Pow((m / coefficient), 2);
                            break;

                        case 6:
                            // Edition 6 uses its own threshold for the no-restriction text.
                            if (m <= 1.841) {
                                entryArea.Text = AppResources.WithoutRestriction;
                                entryArea.FontSize = Globals.LabelFontSizeMicro;
                                return;
                            }
                            entryArea.FontSize = Globals.LabelFontSizeMedium;
                            var upper_limit = Math.Pow((m / coefficient), 2d);
                            var lower_limit = m / (0.23025 * height);

                            // Takes the larger of the two areas. Example: m = 3 at 2.2 m gives (3
                            // / 1.257)² ≈ 5.70 and 3 / 0.5066 ≈ 5.92, so 5.92 is shown.
                            if (upper_limit > lower_limit) {
                                setting = upper_limit;
                            }
                            else {
                                setting = lower_limit;
                            }
                            break;
                    }

                    entryArea.Text = setting.ToString("f2", Globals.BaseCulture.NumberFormat);
                }
            }
            catch (Exception ex) {
                // Any exception only reaches debug output. Boxes already rewritten before the
                // throw keep their new text.
                System.Diagnostics.Debug.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// The darker colour marks the active row. The buttons are always transparent, and Clear,
        /// or any other mode, leaves every row in the base colour.
        /// </summary>
        void ChangeSelectColor(CalcMode inputMode)
        {
            if (inputMode == CalcMode.Area) {
                buttonHeight.BackgroundColor = Color.FromHex("#00000000");
                stackHeightLabel.BackgroundColor = Color.FromHex("#1450b3");
                stackHeight.BackgroundColor = Color.FromHex("#1450b3");
                buttonArea.BackgroundColor = Color.FromHex("#00000000");
                stackArea.BackgroundColor = Color.FromHex("#0d3673");
                buttonRef.BackgroundColor = Color.FromHex("#00000000");
                stackRef.BackgroundColor = Color.FromHex("#1450b3");
            }
            else if (inputMode == CalcMode.Refrigerant) {
                buttonHeight.BackgroundColor = Color.FromHex("#00000000");
                stackHeightLabel.BackgroundColor = Color.FromHex("#1450b3");
                stackHeight.BackgroundColor = Color.FromHex("#1450b3");
                buttonArea.BackgroundColor = Color.FromHex("#00000000");
                stackArea.BackgroundColor = Color.FromHex("#1450b3");
                buttonRef.BackgroundColor = Color.FromHex("#00000000");
                stackRef.BackgroundColor = Color.FromHex("#0d3673");
            }
            else if (inputMode == CalcMode.Height) {
                buttonHeight.BackgroundColor = Color.FromHex("#00000000");
                stackHeightLabel.BackgroundColor = Color.FromHex("#0d3673");
                stackHeight.BackgroundColor = Color.FromHex("#0d3673");
                buttonArea.BackgroundColor = Color.FromHex("#00000000");
                stackArea.BackgroundColor = Color.FromHex("#1450b3");
                buttonRef.BackgroundColor = Color.FromHex("#00000000");
                stackRef.BackgroundColor = Color.FromHex("#1450b3");
            }
            else {
                buttonHeight.BackgroundColor = Color.FromHex("#00000000");
                stackHeightLabel.BackgroundColor = Color.FromHex("#1450b3");
                stackHeight.BackgroundColor = Color.FromHex("#1450b3");
                buttonArea.BackgroundColor = Color.FromHex("#00000000");
                stackArea.BackgroundColor = Color.FromHex("#1450b3");
                buttonRef.BackgroundColor = Color.FromHex("#00000000");
                stackRef.BackgroundColor = Color.FromHex("#1450b3");
            }
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

			//	Android, WindowsPhoneの場合、
			//	Alert表示後WindowSizeがSetTextColorでデフォルトの100%に戻されるので、最小幅だけ決め打ちで指定
            buttonArea.WidthRequest = width + 16d;
            buttonArea.HeightRequest = 66;
            buttonRef.WidthRequest = width + 16d;
            buttonRef.HeightRequest = 66;
            buttonHeight.WidthRequest = width + 16d;
            buttonHeight.HeightRequest = 66;

            // Each row is split into a unit column of (width − 20) / 8, an entry of two units plus
            // 20, and a label that takes the rest. Example: width 340 gives 40, 100 and 180.
            labelAreaUnit.WidthRequest = (width - 20d) / 8d;
            entryArea.WidthRequest = labelAreaUnit.WidthRequest * 2 + 20d;
            labelArea.WidthRequest = width - (20d + labelAreaUnit.WidthRequest + entryArea.WidthRequest);

            // Every row reuses the area row's widths, so the columns line up.
            labelRefUnit.WidthRequest = labelAreaUnit.WidthRequest;
            entryRef.WidthRequest = entryArea.WidthRequest;
            labelRef.WidthRequest = labelArea.WidthRequest;

            labelClearUnit.WidthRequest = labelAreaUnit.WidthRequest;
            buttonClear.WidthRequest = entryArea.WidthRequest;
            labelClear.WidthRequest = labelArea.WidthRequest;

            labelHeightUnit.WidthRequest = labelAreaUnit.WidthRequest;
            entryHeight.WidthRequest = entryArea.WidthRequest;
            pickerHeight.WidthRequest = labelArea.WidthRequest;
        }

        async void SetControlText()
        {
            try {
                // The handlers are detached so that clearing and refilling the items, and setting
                // SelectedIndex, do not trigger calculations midway. They are reattached only
                // after the items are in place.
                this.pickerStandard.SelectedIndexChanged -= new EventHandler(this.PickerStandardSelectedIndexChanged);
                this.pickerHeight.SelectedIndexChanged -= new EventHandler(this.PickerHeightSelectedIndexChanged);

                Title = AppResources.AllowableRefrigerantChargingAmount;
                labelRefType.Text = TypeRefrigerant.R32.ToString();
                labelStandard.Text = AppResources.Select_the_version_of_the_standard;

                var iec = new IEC60335_2_40_Repository();
                List<IEC60335_2_40_Item> items = await iec.GetAllItems();
                _standard = new Dictionary<string, double>();
                // With no data, the page shows an alert and closes itself. The picker handlers
                // stay detached.
                if (items.Count == 0) {
                    await DisplayAlert("", AppResources.There_is_no_data_to_calculate + Globals.ReturnChar[0] + AppResources.Tap_the_Update_button_on_the_troubleshooting_page_to_get_the_data, AppResources.OK);
                    await Navigation.PopAsync();
                    return;
                }

                foreach (var ep in items) {
                    // Dictionary.Add throws on a duplicate name. The catch below then leaves the
                    // page with both handlers detached.
                    _standard.Add(ep.Name, ep.Edition);
                }

                int selectedStandardPickerIndex = 0;
                // On a reload the previous standard selection is kept. On the first load the first
                // standard is selected.
                if (pickerStandard.Items.Count != 0) {
                    selectedStandardPickerIndex = pickerStandard.SelectedIndex;
                }

                pickerStandard.Items.Clear();
                foreach (var s in _standard) {
                    pickerStandard.Items.Add(s.Key);
                }

                pickerStandard.SelectedIndex = selectedStandardPickerIndex;
                this.pickerStandard.SelectedIndexChanged += new EventHandler(this.PickerStandardSelectedIndexChanged);

                _edition = _standard.ElementAt(pickerStandard.SelectedIndex).Value;

                pickerStandard.IsEnabled = true;
                // A single standard cannot be switched, so the picker is disabled and its note
                // hidden below.
                if (_standard.Count <= 1) {
                    pickerStandard.IsEnabled = false;
                }

                labelHeight.Text = AppResources.Select_the_instration_height_of_the_applicance;
                // Keyed by localized names, so the presets are rebuilt on every call for the
                // current language. Manual input must stay last.
                _heights = new Dictionary<string, double>() {
                    {AppResources.Cassette, 2.2},
                    {AppResources.WallMounted, 1.8},
                    {AppResources.Floor, 0.6},
                    {AppResources.ManualInput, 0}
                };

                int selectedHeightPickerIndex = 0;
                // OnAppearing calls ButtonClearClicked first, which selects index 0, so a reload
                // normally keeps the first preset.
                if (pickerHeight.Items.Count != 0) {
                    selectedHeightPickerIndex = pickerHeight.SelectedIndex;
                }

                pickerHeight.Items.Clear();
                foreach (var s in _heights) {
                    pickerHeight.Items.Add(s.Key);
                }

                pickerHeight.SelectedIndex = selectedHeightPickerIndex;
                this.pickerHeight.SelectedIndexChanged += new EventHandler(this.PickerHeightSelectedIndexChanged);
                // Shows the selected preset's height. For manual input this is "0.0".
                entryHeight.Text = _heights.ElementAt(pickerHeight.SelectedIndex).Value.ToString("f1", Globals.BaseCulture.NumberFormat);
                labelHeightUnit.Text = "m";

                labelArea.Text = AppResources.MinimumFloorArea;
                labelAreaUnit.Text = "㎡";

                labelRef.Text = AppResources.MassOfRefrigerant;
                labelRefUnit.Text = "kg";

                buttonClear.Text = AppResources.Clear;

                labelNote.Text = AppResources.NoteConversion_is_approximate;
                labelNote2.Text = AppResources.Select_the_version_of_the_standard_according_to_the_state_of_compliance_of_subject_product;
                labelNote2.IsVisible = true;
                // Same rule as the picker above: the version note only matters when there is more
                // than one standard.
                if (_standard.Count <= 1) {
                    labelNote2.IsVisible = false;
                }
            }
            catch (Exception ex) {
                System.Diagnostics.Debug.WriteLine(ex.Message);
            }
        }
    }
}
