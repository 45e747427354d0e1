/*
 * Lists the troubleshooting entries for the current TSEntry and, when one is tapped, checks that
 * its PDF exists before opening a viewer modally. SetListView loads the rows from
 * TsNameRepository. SetControlText turns them into CustomCellData bound through BindingContext,
 * and it runs again whenever the language changes. A tapped tag is padded to two digits and built
 * into a file name whose form depends on whether the product is VRF; if the check returns a
 * message, an alert is shown instead of the viewer. The usage log records the error code when a
 * PDF opens and a null code when the page disappears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;

namespace MobileTechnician
{
    public partial class TroubleshootPdfSelectPage : ContentPage
    {
        /// <summary>
        /// This holds the language used for the last text render; OnAppearing compares it with the
        /// current one to detect a change.
        /// </summary>
        string useLanguageCode;

        List<TsNameItem> dbItems = new List<TsNameItem>();

        /// <summary>
        /// The flag is static, so it is shared by every instance and outlives the page. It is set
        /// when a PDF is opened and is never cleared in this class.
        /// </summary>
        static bool viewedPdf;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public TroubleshootPdfSelectPage()
        {
            this.InitializeComponent();
            useLanguageCode = Globals.UseLanguageCode;

            BackgroundColor = Color.FromHex("#1450b3");

            NavigationPage.SetBackButtonTitle(this, "");

            double width, height;
            Xamarin.Forms.DependencyService.Get<IGetImageSize>().GetSize("list_space.png", out width, out height);
            // The row height equals the height of the spacer image, truncated to an int.
            list.RowHeight = (int)height;
            list.BackgroundColor = Color.FromHex("#1450b3");
            list.SeparatorColor = Color.White;

            // SetListView is async void and is not awaited, so the code below runs before the rows
            // arrive; SetListView renders again once the data is loaded.
            SetListView();      // 表示データを作成

            // The list is disabled at the start of a tap to block repeated taps, and each exit
            // path below enables it again.
            list.ItemTapped += async (sender, e) =>
            {
                ((ListView)sender).IsEnabled = false;

                //反転の楯を取る
                ((ListView)sender).SelectedItem = null;

                var item = e.Item as CustomCellData;
                var tsNo = item.Tag;

                // A one-character tag is zero-padded, so "7" becomes "07" while "12" stays
                // unchanged.
                if (tsNo.Length == 1)
                {
                    tsNo = "0" + tsNo;
                }

                var pvPage = new TroubleshootPdfViewPage();
                string retMessage;
                if (Globals.TSEntry.ProductType == Globals.ProductType.VRF)
                {
                    // The category is read in "en" so the area name is English; a name such as
                    // "For X" becomes "X".
                    var vrfCategoryRepo = new VrfCategoryRepository();
                    List<VrfCategoryItem> dbVcItems = await vrfCategoryRepo.GetItem(Globals.TSEntry.VrfCategoryID, "en");
                    // Both the category lookup and the model lookup must return exactly one row;
                    // otherwise the list is re-enabled and nothing is shown.
                    if (dbVcItems.Count() != 1)
                    {
                        ((ListView)sender).IsEnabled = true;
                        return;
                    }
                    var areaName = dbVcItems[0].CategoryName.Replace("For ", "");

                    var modelVrfRepo = new ModelVrfRepository();
                    var dbVrfItems = await modelVrfRepo.GetItem(Globals.TSEntry.VrfID);
                    if (dbVrfItems.Count() != 1)
                    {
                        ((ListView)sender).IsEnabled = true;
                        return;
                    }
                    var filePath = dbVrfItems[0].PrefixName + "_" + tsNo + ".pdf";
                    // The alternate name puts the area between the prefix and the number. For
                    // example, prefix P, area A and number 07 give P_A_07.pdf next to P_07.pdf.
                    var altFilePath = dbVrfItems[0].PrefixName + "_" + areaName + "_" + tsNo + ".pdf";     // Ver6.0の暫定対応
                    retMessage = await pvPage.CheckVrfPdfFile(filePath, altFilePath);
                    if (!string.IsNullOrEmpty(retMessage))
                    {
                        await DisplayAlert("", retMessage, Resx.AppResources.OK);

                        // The short delay before re-enabling keeps a tap made while the alert
                        // closes from starting another lookup.
                        await Task.Delay(500);
                        ((ListView)sender).IsEnabled = true;

                        return;
                    }
                }
                else
                {
                    var filePath = Globals.TSEntry.TSID + "_" + tsNo + ".pdf";

                    retMessage = await pvPage.CheckPdfFile(filePath);

                    if (!string.IsNullOrEmpty(retMessage))
                    {
                        await DisplayAlert("", retMessage, Resx.AppResources.OK);

                        await Task.Delay(500);
                        ((ListView)sender).IsEnabled = true;

                        return;
                    }
                }

                Globals.TSEntry.LogWriteNecessary = true;
                // Int32.Parse turns the padded tag back into a number, so "07" is logged as 7.
                await Globals.UsedLog.TroubleshootErrorCodeWriteAsync(Int32.Parse(tsNo));
                viewedPdf = true;

                // A fresh view page is created for display; pvPage is used only for the file
                // checks above.
                var viewPage = new TroubleshootPdfViewPage();

                var subPage = new NavigationPage(viewPage)
                {
                    BarBackgroundColor = Color.Black,
                    BarTextColor = Color.White,
                };
                await Navigation.PushModalAsync(subPage);

                await Task.Delay(500);
                ((ListView)sender).IsEnabled = true;
            };
            SetControlText();
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();

            if (useLanguageCode != Globals.UseLanguageCode)
            {
                useLanguageCode = Globals.UseLanguageCode;
                SetControlText();
            }

            // Until a PDF has been opened, each appearance marks the log write as necessary again.
            if (viewedPdf == false)
            {
                Globals.TSEntry.LogWriteNecessary = true;
            }
        }

        protected override async void OnDisappearing()
        {
            base.OnDisappearing();
            await Globals.UsedLog.TroubleshootErrorCodeWriteAsync(null);
        }

        /// <summary>
        /// ListViewに表示するデータを作成する
        /// </summary>
        private async void SetListView()
        {
            try
            {
                var mstRepo = new TsNameRepository();
                dbItems = await mstRepo.GetItems(Globals.TSEntry.TSID, Globals.TSEntry.TSNoList.ToArray());
                SetControlText();
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// テキストの表示
        /// </summary>
        private void SetControlText()
        {
            Title = Resx.AppResources.SuspectedError;

            // This local has the same name as the ListView field but is a separate list that
            // becomes the binding source.
            List<CustomCellData> list = new List<CustomCellData>();

            foreach (var item in dbItems)
            {
                list.Add(new CustomCellData()
                {
                    Image = "list_space.png",
                    Title = item.TSName,
                    Disc = "disc.png",
                    Tag = item.TSNumber.ToString(),
                    TitleFontSize = Globals.LabelFontSizeSmall,
                });
            }
            BindingContext = list;
        }
    }


}
