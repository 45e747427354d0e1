/*
 * Shows the error types available for the current troubleshooting entry in `Globals.TSEntry`, so
 * the user can pick one before moving on to the error code page. The constructor styles the labels
 * and sets the row height, then starts the asynchronous list load and wires the tap handler. The
 * load gathers error code type items into a dictionary sorted by sort number and fetches the type
 * names for the current language. Each item then becomes a cell bound to the page. When the page
 * reappears after a language change, both the header text and the list are rebuilt.
 */
using MobileTechnician.Resx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static MobileTechnician.Globals;

namespace MobileTechnician
{
	public partial class TroubleshootSelectErrorTypePage : ContentPage
	{
        /// <summary>
        /// Language code the current texts were built with, compared in OnAppearing to detect a
        /// change.
        /// </summary>
        private string useLanguageCode;

        /// <summary>
        /// Keyed by ErrorTypeSortNo, so enumeration yields cells in ascending sort order; an item
        /// with an already used sort number replaces the earlier one.
        /// </summary>
        private SortedDictionary<int, ErrorCodeTypeItem> errorType = new SortedDictionary<int, ErrorCodeTypeItem>();
        private List<ErrorTypeNameItem> errorTypeName = new List<ErrorTypeNameItem>();

		public TroubleshootSelectErrorTypePage ()
		{
			InitializeComponent ();

            useLanguageCode = Globals.UseLanguageCode;

            BackgroundColor = Color.FromHex("#1450b3");
            Xamarin.Forms.NavigationPage.SetBackButtonTitle(this, "");
            lblSubTitle.Text = " ";
            lblSubTitle.FontSize = LabelFontSizeMedium;
            lblType1.FontSize = LabelFontSizeSmall;
            lblType1.TextColor = Color.FromHex("#1450b3");
            lblType2.FontSize = LabelFontSizeSmall;
            lblType2.TextColor = Color.FromHex("#1450b3");
            lblTypeName1.FontSize = LabelFontSizeSmall;
            lblTypeName1.TextColor = Color.FromHex("#1450b3");
            lblTypeName2.FontSize = LabelFontSizeSmall;
            lblTypeName2.TextColor = Color.FromHex("#1450b3");

            var width = 0.0;
            var height = 0.0;

            // The row height is taken from the pixel height of this image, as reported by the
            // platform service.
            DependencyService.Get<IGetImageSize>().GetSize("ls_in_led.png", out width, out height);

            list.RowHeight = (int)height;

            list.BackgroundColor = Color.FromHex("#1450b3");
            list.SeparatorColor = Color.White;

            // `SetListView` is async void, so the constructor continues before the list has
            // loaded.
            SetListView();

            // Disabling the list first keeps a second tap from pushing another page while this
            // push is in progress.
            list.ItemTapped += async (sender, e) => {
                list.IsEnabled = false;
                ((ListView)sender).SelectedItem = null;
                // Tag has the form "ErrorCodeType,ErrorType", for example "3,2" gives
                // ErrorCodeType 3 and ErrorType `(ErrorTypeID)2`.
                var str = (e.Item as CustomCellData).Tag.Split(',');
                Globals.TSEntry.ErrorCodeType = Int32.Parse(str[0]);
                Globals.TSEntry.ErrorType = (ErrorTypeID)Int32.Parse(str[1]);
                Globals.TSEntry.ErrorTypeName = (e.Item as CustomCellData).Title;
                await Navigation.PushAsync(new TroubleshootSelectErrorCodePage());
                // Runs after the push completes and turns the list back on half a second later.
                DelayListViewEnable();
            };

            SetControlText();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            if (useLanguageCode != Globals.UseLanguageCode) // if language has changed then refresh text
            {
                useLanguageCode = Globals.UseLanguageCode;

                SetControlText();
                SetListView();
            }
        }

        private async void SetListView()
        {
            try
            {
                TsRepository dbTs = new TsRepository();
                // Gets the error code type ids for this troubleshooting entry, then loads the
                // items for each id filtered by product type.
                List<int> errorCodeTypeId = await dbTs.GetErrorCodeTypeItems(Globals.TSEntry.TSID);

                ErrorCodeTypeRepository dbEct = new ErrorCodeTypeRepository();
                foreach (var id in errorCodeTypeId)
                {
                    List<ErrorCodeTypeItem> eItems = await dbEct.GetItems(Globals.TSEntry.ProductType, id);
					foreach (ErrorCodeTypeItem eI in eItems)
					{
						errorType[eI.ErrorTypeSortNo] = eI;
					}
                }

                ErrorTypeNameRepository dbEtn = new ErrorTypeNameRepository();
                errorTypeName = await dbEtn.GetItems(Globals.UseLanguageCode);

                // Cells are built only once both the items and the names for the language are in
                // memory.
                SetListItemText();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        private void SetControlText()
        {
            Title = AppResources.ErrorSearchMethod;
            // VRF uses a single label pair; the unused pair and unknown product types get a single
            // space as text.
            switch (Globals.TSEntry.ProductType)
            {
                case Globals.ProductType.RACPAC:
                    lblType1.Text = AppResources.IndoorUnit + ":";
                    lblTypeName1.Text = Globals.TSEntry.InnerModel;
                    lblType2.Text = AppResources.OutdoorUnit + ":";
                    lblTypeName2.Text = Globals.TSEntry.OuterModel;
                    break;
                case Globals.ProductType.VRF:
                    lblType1.Text = AppResources.VRFSeries + ":";
                    lblTypeName1.Text = Globals.TSEntry.VrfSeriesName;
                    lblType2.Text = " ";
                    lblTypeName2.Text = " ";
                    break;
                case Globals.ProductType.ATW:
                    lblType1.Text = AppResources.HydraulicIndoorUnit + ":";
                    lblTypeName1.Text = Globals.TSEntry.AtwModel;
                    lblType2.Text = AppResources.OutdoorUnit + ":";
                    lblTypeName2.Text = Globals.TSEntry.AtwOutdoorModel;
                    break;
                default:
                    lblType1.Text = AppResources.Unknown;
                    lblTypeName1.Text = " ";
                    lblType2.Text = " ";
                    lblTypeName2.Text = " ";
                    break;
            }
        }

        private void SetListItemText()
        {
            List<CustomCellData> source = new List<CustomCellData>();
            foreach (var item in errorType)
            {
                string _tag = item.Value.ErrorCodeType.ToString() + "," + ((int)item.Value.ErrorType).ToString();
                string _title;
                // Names are matched on ErrorType; the first match is used, and a type with no name
                // in this language shows `UnknownErrorCode`.
                List<ErrorTypeNameItem> listType = errorTypeName.Where(q => q.ErrorType == item.Value.ErrorType).ToList();
                if (listType.Count == 0)
                    _title = AppResources.UnknownErrorCode;
                else
                    _title = listType[0].ErrorTypeName;

                source.Add(new CustomCellData{
                    Image = item.Value.ErrorTypeImage,
                    Title = _title,
                    Disc = "disc.png",
                    Tag = _tag,
                    TitleFontSize = LabelFontSizeMedium
                });
            }
            // The whole cell list becomes the page's BindingContext, replacing any list from an
            // earlier build.
            BindingContext = source;
        }

        private async void DelayListViewEnable()
        {
            // Half a second of delay before taps are accepted again.
            await Task.Delay(500);
            list.IsEnabled = true;
        }

	}
}
