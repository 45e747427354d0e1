/*
 * Shows a list of thermistor positions, and tapping one opens UtilityThermistorExchangePage for
 * the chosen entry. The constructor styles the page and list, builds the localized entries and
 * wires the tap handler. OnAppearing rebuilds the entries only when the app language has changed
 * since they were last built.
 */
using MobileTechnician.Resx;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace MobileTechnician
{
    public partial class UtilityThermistorSelectPage : ContentPage
    {
        /// <summary>
        /// Language code in effect when the entry text was last built; OnAppearing compares it with
        /// Globals.UseLanguageCode.
        /// </summary>
        string useLanguageCode;

        public UtilityThermistorSelectPage()
        {
            InitializeComponent();
            useLanguageCode = Globals.UseLanguageCode;

            // Background color
            this.BackgroundColor = Color.FromHex("#1450b3");

            // Not display the text of the back button
            NavigationPage.SetBackButtonTitle(this, "");

            // Divider height
            double imgW, imgH;
            // Row height is taken from the pixel height of the list_space.png image that each row
            // shows, reported by the platform service.
            DependencyService.Get<IGetImageSize>().GetSize("list_space.png", out imgW, out imgH);
            list.RowHeight = (int)imgH;

            // The background color of ListView
            list.BackgroundColor = Color.FromHex("#1450b3");

            // Divider color
            list.SeparatorColor = Color.White;

            //Set control text
            SetControlText();

            // Item selection event
            list.ItemTapped += async (sender, e) =>
            {
                // Item lock
                list.IsEnabled = false;

                // Deselect
                ((ListView)sender).SelectedItem = null;

                // Move to next page
                await Navigation.PushAsync(new UtilityThermistorExchangePage((e.Item as CustomCellData).Index));

                // Item unlock
                EnableControlSetting();
            };
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Rebuilds the text only if the language was changed while another page was on top.
            if (useLanguageCode != Globals.UseLanguageCode)
            {
                useLanguageCode = Globals.UseLanguageCode;
                SetControlText();
            }
        }

        /// <summary>
        /// Set control text
        /// </summary>
        private void SetControlText()
        {
            Title = AppResources.ThermistorSelection;
            // Thirteen entries with indexes 0 to 12, given in display order; each index is the
            // value handed to the exchange page.
            List<CustomCellData> data = new List<CustomCellData>{
                new CustomCellData { Image = "list_space.png", Title = AppResources.RoomTemperature, Disc = "disc.png", Index = 0, TitleFontSize = Globals.LabelFontSizeMedium },
                new CustomCellData { Image = "list_space.png", Title = AppResources.IndoorUnitHEXTemperature, Disc = "disc.png", Index = 1, TitleFontSize = Globals.LabelFontSizeMedium },
                new CustomCellData { Image = "list_space.png", Title = AppResources.DischargeTemperature, Disc = "disc.png", Index = 2, TitleFontSize = Globals.LabelFontSizeMedium },
                new CustomCellData { Image = "list_space.png", Title = AppResources.CompressorTemperature, Disc = "disc.png", Index = 3, TitleFontSize = Globals.LabelFontSizeMedium },
                new CustomCellData { Image = "list_space.png", Title = AppResources.OutdoorUnitHEXTemperature, Disc = "disc.png", Index = 4, TitleFontSize = Globals.LabelFontSizeMedium },
                new CustomCellData { Image = "list_space.png", Title = AppResources.OutdoorTemperature, Disc = "disc.png", Index = 5, TitleFontSize = Globals.LabelFontSizeMedium },
                new CustomCellData { Image = "list_space.png", Title = AppResources.SuctionGasTemperature, Disc = "disc.png", Index = 6, TitleFontSize = Globals.LabelFontSizeMedium },
                new CustomCellData { Image = "list_space.png", Title = AppResources.twoway3way_Valve_Temperature, Disc = "disc.png", Index = 7, TitleFontSize = Globals.LabelFontSizeMedium },
                new CustomCellData { Image = "list_space.png", Title = AppResources.HeatSinkTemperature, Disc = "disc.png", Index = 8, TitleFontSize = Globals.LabelFontSizeMedium },
                new CustomCellData { Image = "list_space.png", Title = AppResources.SubCool_HEX_Gas_Temperature, Disc = "disc.png", Index = 9, TitleFontSize = Globals.LabelFontSizeMedium },
                new CustomCellData { Image = "list_space.png", Title = AppResources.LiquidPipeTemperature, Disc = "disc.png", Index = 10, TitleFontSize = Globals.LabelFontSizeMedium },
                new CustomCellData { Image = "list_space.png", Title = AppResources.OutdoorairunitSuctionAirTemperature, Disc = "disc.png", Index = 11, TitleFontSize = Globals.LabelFontSizeMedium },
                new CustomCellData { Image = "list_space.png", Title = AppResources.OutdoorairunitDischargeAirTemperature, Disc = "disc.png", Index = 12, TitleFontSize = Globals.LabelFontSizeMedium },
            };
            // Setting a new list as BindingContext replaces the whole set of entries, which is how
            // a language change refreshes the text.
            BindingContext = data;
        }

        private async void EnableControlSetting()
        {
            // The 500 ms wait keeps the list off a little longer after navigation, absorbing taps
            // made while the new page was opening.
            await Task.Delay(500);
            list.IsEnabled = true;
        }
    }
}
