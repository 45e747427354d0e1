/*
 * Shows the PDF materials for one product model as a single list and opens a tapped entry in a
 * modal PDF viewer. The constructor styles the page, sizes rows from list_space.png, fills the
 * list through SetControlText and wires the tap handler. SetControlText merges the common items
 * from ProductMaterialsRepository with the region items from RegionProductMaterialsRepository,
 * tagging each row with its PDF file name and its source. The tap handler turns that tag and
 * source into a relative PDF path, which it passes through Globals.ViewPdfFileFullPath.
 * OnAppearing rebuilds the list when the global update date or language code has changed since the
 * last build.
 */
using System;
using System.Collections.Generic;
using MobileTechnician.Resx;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Threading.Tasks;
using System.IO;


namespace MobileTechnician
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProductMaterials : ContentPage
    {
        // 言語変更時の画面遷移用に使用
        private DateTime lastUpdateDate;
        /// <summary>
        /// Snapshot of the language code, compared in OnAppearing together with lastUpdateDate and
        /// passed to both repositories as the query language.
        /// </summary>
        private string useLanguageCode;

        /// <summary>
        /// Fixed at construction and used for the title and for both repository queries.
        /// </summary>
        private Globals.ProductType _productID;
        private string _modelName;


        public ProductMaterials(Globals.ProductType productID, string modelName)
        {
            InitializeComponent();

            lastUpdateDate = Globals.LastUpdateDate;
            useLanguageCode = Globals.UseLanguageCode;

            _productID = productID;
            _modelName = modelName;

            BackgroundColor = Color.FromHex("#1450b3");

            NavigationPage.SetBackButtonTitle(this, "");


            labelModelName.TextColor = Color.FromHex("#1450b3");
            labelModelName.FontSize = Globals.LabelFontSizeMedium;
            labelModelName.FontAttributes = FontAttributes.Bold;

            labelModelName.Text = _modelName;


            double w, h;
            // Row height comes from the pixel size of list_space.png, reported by a platform
            // service, so rows match that placeholder image; the height is truncated to int below.
            DependencyService.Get<IGetImageSize>().GetSize("list_space.png", out w, out h);

            list.HasUnevenRows = true;
            list.RowHeight = (int)h;
            list.BackgroundColor = Color.FromHex("#1450b3");
            list.SeparatorColor = Color.White;

            // SetControlText is async void, so the constructor returns before the list is filled;
            // BindingContext is set only after both repository queries finish.
            SetControlText();

            // Disabling the list first makes a second tap ignored while the check, alert or
            // navigation is pending; every exit path calls EnableListLater, which re-enables it
            // 500 ms later.
            list.ItemTapped += async (sender, e) =>
            {
                // リストの操作を不可
                list.IsEnabled = false;

                ((ListView)sender).SelectedItem = null;

                string pdfFileName = (e.Item as CustomCellData).Tag;

                pdfFileName = pdfFileName + ".pdf";


                string folderName = "RegionProductMaterials";

                // Only common rows carry "Common", while region rows carry Globals.RegionID, so
                // any other value selects the region folder; e.g. Tag "abc" with "Common" gives
                // ProductMaterials/abc.pdf.
                if ((e.Item as CustomCellData).SubTitle == "Common")
                {
                    folderName = "ProductMaterials";
                }

                // The viewer reads the path from this global rather than from a parameter, so it
                // must be set before CheckPdfFile and the push.
                Globals.ViewPdfFileFullPath = Path.Combine(folderName, pdfFileName);


                PdfViewPage pvPage = new PdfViewPage();
                // A non-empty result is an error message to show, and the viewer is not opened.
                string res = await pvPage.CheckPdfFile(folderName);

                if (!String.IsNullOrEmpty(res))
                {
                    await DisplayAlert("", res, AppResources.OK);
                    EnableListLater();
                    return;
                }

                await this.Navigation.PushModalAsync(new NavigationPage(pvPage)
                {
                    BarBackgroundColor = Color.Black,
                    BarTextColor = Color.White
                });

                EnableListLater();
                return;
            };
        }


        //-------------------------------------------
        // Function
        // Life Cycle
        //-------------------------------------------
        protected override void OnAppearing()
        {
            base.OnAppearing();


            // 言語がかわっていたら画面を更新
            if (lastUpdateDate != Globals.LastUpdateDate || useLanguageCode != Globals.UseLanguageCode)
            {
                // Snapshots are updated before rebuilding so the next appearance does not rebuild
                // again for the same change.
                lastUpdateDate = Globals.LastUpdateDate;
                useLanguageCode = Globals.UseLanguageCode;

                SetControlText();
            }
        }


        //-------------------------------------------
        // Load Text
        //-------------------------------------------
        private async void SetControlText()
        {
            // タイトル設定
            Title = Globals.GetProductName(_productID);


            // 一覧作成
            List<CustomCellData> listItems = new List<CustomCellData>();

            ProductMaterialsRepository productMaterialsRepository = new ProductMaterialsRepository();
            // Common items are added before region items, so all common rows come first in the
            // list.
            List<ProductMaterialsItem> itemsCommon = await productMaterialsRepository.GetItems(_productID, _modelName, useLanguageCode);

            RegionProductMaterialsRepository regionProductMaterialsRepository = new RegionProductMaterialsRepository();
            List<RegionProductMaterialsItem> items = await regionProductMaterialsRepository.GetItems(_productID, _modelName, useLanguageCode);

            foreach (var data in itemsCommon)
            {
                listItems.Add(new CustomCellData()
                {
                    Image = "list_space.png",
                    Title = data.MaterialName + "(PDF)",
                    SubTitle = "Common",
                    Disc = "disc.png",
                    Tag = data.PdfFileName,
                    TitleFontSize = Globals.LabelFontSizeMedium
                });
            }

            foreach (var data in items)
            {
                listItems.Add(new CustomCellData()
                {
                    Image = "list_space.png",
                    Title = data.MaterialName + "(PDF)",
                    SubTitle = Globals.RegionID,
                    Disc = "disc.png",
                    Tag = data.PdfFileName,
                    TitleFontSize = Globals.LabelFontSizeMedium
                });
            }


            // The whole list is replaced on each call rather than edited in place.
            BindingContext = listItems;
        }


        //-------------------------------------------
        // Function
        // etc.
        //-------------------------------------------

        async void EnableListLater()
        {
            // 暫くしてから
            await Task.Delay(500);

            // リストの操作を可能にする
            list.IsEnabled = true;
        }
    }
}
