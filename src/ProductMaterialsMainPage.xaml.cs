/*
 * Lists technical-document categories, each a pair of product type and unit type, built from the
 * union of two product repositories, and opens ModelSelectorPage with the matching PageId when a
 * row is tapped. Each row's Tag holds the two enum values as integers joined by a comma, which
 * SetControlText writes and the tap handler parses back. The constructor snapshots the global
 * last-update date and language, builds the rows, and OnAppearing rebuilds them only when either
 * global has changed since. While a tap is handled the list is disabled, and EnableListAfterDelay
 * turns it back on 500 ms later.
 */
using System;
using MobileTechnician.Resx;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MobileTechnician
{
    public partial class ProductMaterialsMainPage : ContentPage
    {
        //==============================================================
        // 初期化
        //==============================================================
        private DateTime lastUpdateDate;
        private string useLanguageCode;
#pragma warning restore 169
        public ProductMaterialsMainPage()
        {
            InitializeComponent();

            // These snapshots are what OnAppearing compares against to decide whether the rows
            // must be rebuilt.
            lastUpdateDate = Globals.LastUpdateDate;
            useLanguageCode = Globals.UseLanguageCode;

            BackgroundColor = Color.FromHex("#1450b3");
            NavigationPage.SetBackButtonTitle(this, "");

            // イメージサイズを指定する
            double width, height;
            // The row height is taken from the pixel size that the platform service reports for
            // ls_vrf.png and truncated to an int, e.g. 88.7 gives 88.
            DependencyService.Get<IGetImageSize>().GetSize("ls_vrf.png", out width, out height);

            // サイズを設定
            list.RowHeight = (int)height;
            list.HasUnevenRows = true;
            list.BackgroundColor = Color.FromHex("#1450b3");
            list.SeparatorColor = Color.White;

            // アイテム操作
            list.ItemTapped += async (sender, e) =>
            {
                // 二度押し防止
                list.IsEnabled = false;
                ((ListView)sender).SelectedItem = null;

                // The usage log entry is awaited before any navigation, so it is written even for
                // a tag that leads to no page.
                await Globals.UsedLog.FunctionWriteAsync(Globals.FunctionPageId.ProductMaterials);

                // Idのチェック
                var cellData = e.Item as CustomCellData;
                // The Tag is produced in SetControlText as "(int)ProductType,(int)UnitType"; both
                // parts are needed to pick a target page.
                var buffArray = cellData.Tag.Split(',');

                if (buffArray.Length != 2) return;
                // The integers are cast back to the enums that SetControlText converted them from.
                var productTypeId = (Globals.ProductType)int.Parse(buffArray[0]);
                var unitTypeID = (Globals.UnitType)int.Parse(buffArray[1]);
                // Only the pairs that SetControlText can create are handled; any other product or
                // unit combination falls through with no navigation.
                switch (productTypeId)
                {
                    case Globals.ProductType.RACPAC:
                        if (unitTypeID == Globals.UnitType.IndoorUnit)
                        {
                            await Navigation.PushAsync(new ModelSelectorPage(ModelSelectorPage.PageId.RacPacIndoorDocuments, ""));
                        }
                        if (unitTypeID == Globals.UnitType.OutdoorUnit)
                        {
                            await Navigation.PushAsync(new ModelSelectorPage(ModelSelectorPage.PageId.RacPacOutdoorDocuments, ""));
                        }
                        break;
                    case Globals.ProductType.VRF:
                        if (unitTypeID == Globals.UnitType.IndoorUnit)
                        {
                            await Navigation.PushAsync(new ModelSelectorPage(ModelSelectorPage.PageId.VrfIndoorDocuments, ""));
                        }
                        if (unitTypeID == Globals.UnitType.OutdoorUnit)
                        {
                            await Navigation.PushAsync(new ModelSelectorPage(ModelSelectorPage.PageId.VrfOutdoorDocuments, ""));
                        }
                        break;
                    // Wireless LAN rows are always tagged with UnitType.Unknown, so that is the
                    // only unit accepted here.
                    case Globals.ProductType.WirelessLan:
                        if (unitTypeID == Globals.UnitType.Unknown)
                        {
                            await Navigation.PushAsync(new ModelSelectorPage(ModelSelectorPage.PageId.WirelessLanDocuments, ""));
                        }
                        break;
                    case Globals.ProductType.ATW:
                        if (unitTypeID == Globals.UnitType.IndoorUnit)
                        {
                            await Navigation.PushAsync(new ModelSelectorPage(ModelSelectorPage.PageId.AtwIndoorDocuments, ""));
                        }
                        if (unitTypeID == Globals.UnitType.OutdoorUnit)
                        {
                            await Navigation.PushAsync(new ModelSelectorPage(ModelSelectorPage.PageId.AtwOutdoorDocuments, ""));
                        }
                        break;
                }


                //レビューオーナー回答　遷移から復帰直後に
                // タップすると、CPU負荷が高い状態でページ遷移されてタップを受け付けてしまうことがある
                EnableListAfterDelay();
            };


            // テキスト設定
            SetControlText();
        }


        /// <summary>
        /// The first appearance after construction normally does nothing here, because the
        /// constructor has just taken the snapshots and built the rows.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Either a data refresh (new last-update date) or a language switch requires
            // rebuilding, since row titles are localized and row presence depends on the
            // repositories.
            if (lastUpdateDate != Globals.LastUpdateDate || useLanguageCode != Globals.UseLanguageCode)
            {
                lastUpdateDate = Globals.LastUpdateDate;
                useLanguageCode = Globals.UseLanguageCode;

                SetControlText();
            }
        }


        //==============================================================
        // 言語対応処理
        //==============================================================
        private void SetControlText()
        {

            try
            {

                //=================================
                // 商品後館数取得
                //=================================
                Title = AppResources.TechnicalDocuments;
                // Task.Run(...).Result blocks the calling UI thread until each repository returns;
                // an exception from either lands in the catch below, which leaves BindingContext
                // as it was.
                var normalProductList = Task.Run(new ProductMaterialsRepository().GetProducts).Result;
                var regionProductList = Task.Run(new RegionProductMaterialsRepository().GetProducts).Result;


                //=================================
                // 商品後館数マージ
                //=================================
                var mergeProductList = new SortedDictionary<Globals.ProductType, SortedDictionary<Globals.UnitType, bool>>();
                // Each group's key is a product type and its elements are unit types; all pairs
                // are collected into nested sorted dictionaries keyed by product and then unit.
                foreach (var productGroup in normalProductList)
                {
                    var productTypeId = productGroup.Key;
                    foreach (var unitTypeId in productGroup)
                    {
                        SortedDictionary<Globals.UnitType, bool> buffDictionary;
                        // An existing inner dictionary is reused so that unit types from several
                        // groups or both repositories accumulate under one product type.
                        if (mergeProductList.ContainsKey(productTypeId))
                        {
                            buffDictionary = mergeProductList[productTypeId];
                        }
                        else
                        {
                            buffDictionary = new SortedDictionary<Globals.UnitType, bool>();
                        }
                        // The bool is always true and only the key matters, so a duplicate pair
                        // just overwrites the same entry.
                        buffDictionary[unitTypeId] = true;
                        mergeProductList[productTypeId] = buffDictionary;
                    }
                }

                // The region products are merged into the same dictionary the same way, giving the
                // union of both sources; a pair present in either one yields a row.
                foreach (var productGroup in regionProductList)
                {
                    var productTypeId = productGroup.Key;
                    foreach (var unitTypeId in productGroup)
                    {
                        SortedDictionary<Globals.UnitType, bool> buffDictionary;
                        if (mergeProductList.ContainsKey(productTypeId))
                        {
                            buffDictionary = mergeProductList[productTypeId];
                        }
                        else
                        {
                            buffDictionary = new SortedDictionary<Globals.UnitType, bool>();
                        }
                        buffDictionary[unitTypeId] = true;
                        mergeProductList[productTypeId] = buffDictionary;
                    }
                }


                //=================================
                // 商品登録
                //=================================
                var list = new List<CustomCellData>();
                // Rows are added in a fixed order, RACPAC, VRF, Wireless LAN, ATW, and indoor
                // before outdoor, not in the sorted-key order of the merged dictionary. Within
                // this method the local list hides the ListView field of the same name.
                if (mergeProductList.ContainsKey(Globals.ProductType.RACPAC))
                {
                    if (mergeProductList[Globals.ProductType.RACPAC].ContainsKey(Globals.UnitType.IndoorUnit))
                    {
                        list.Add(new CustomCellData()
                        {
                            Image = "ls_wm.png",
                            Title = string.Concat(AppResources.RACPAC, "(", AppResources.IndoorUnit, ")"),
                            Disc = "disc.png",
                            Tag = string.Concat((int)Globals.ProductType.RACPAC, ",", (int)Globals.UnitType.IndoorUnit),
                            TitleFontSize = Globals.LabelFontSizeMedium
                        });
                    }
                    // Each row is added only if its exact pair is present, e.g. RACPAC with only
                    // IndoorUnit gives one RACPAC row.
                    if (mergeProductList[Globals.ProductType.RACPAC].ContainsKey(Globals.UnitType.OutdoorUnit))
                    {
                        list.Add(new CustomCellData()
                        {
                            Image = "ls_out.png",
                            Title = string.Concat(AppResources.RACPAC, "(", AppResources.OutdoorUnit, ")"),
                            Disc = "disc.png",
                            Tag = string.Concat((int)Globals.ProductType.RACPAC, ",", (int)Globals.UnitType.OutdoorUnit),
                            TitleFontSize = Globals.LabelFontSizeMedium
                        });
                    }
                }
                if (mergeProductList.ContainsKey(Globals.ProductType.VRF))
                {
                    if (mergeProductList[Globals.ProductType.VRF].ContainsKey(Globals.UnitType.IndoorUnit))
                    {
                        list.Add(new CustomCellData()
                        {
                            Image = "ls_vrf.png",
                            Title = string.Concat(AppResources.VRF, "(", AppResources.IndoorUnit, ")"),
                            Disc = "disc.png",
                            Tag = string.Concat((int)Globals.ProductType.VRF, ",", (int)Globals.UnitType.IndoorUnit),
                            TitleFontSize = Globals.LabelFontSizeMedium
                        });
                    }
                    if (mergeProductList[Globals.ProductType.VRF].ContainsKey(Globals.UnitType.OutdoorUnit))
                    {
                        list.Add(new CustomCellData()
                        {
                            Image = "ls_vrf.png",
                            Title = string.Concat(AppResources.VRF, "(", AppResources.OutdoorUnit, ")"),
                            Disc = "disc.png",
                            Tag = string.Concat((int)Globals.ProductType.VRF, ",", (int)Globals.UnitType.OutdoorUnit),
                            TitleFontSize = Globals.LabelFontSizeMedium
                        });
                    }
                }
                if (mergeProductList.ContainsKey(Globals.ProductType.WirelessLan))
                {
                    if (mergeProductList[Globals.ProductType.WirelessLan].ContainsKey(Globals.UnitType.Unknown))
                    {
                        list.Add(new CustomCellData()
                        {
                            Image = "ls_adapter.png",
                            Title = AppResources.Wireless_LAN_Adaptor,
                            Disc = "disc.png",
                            Tag = string.Concat((int)Globals.ProductType.WirelessLan, ",", (int)Globals.UnitType.Unknown),
                            TitleFontSize = Globals.LabelFontSizeMedium
                        });
                    }
                }
                if (mergeProductList.ContainsKey(Globals.ProductType.ATW))
                {
                    if (mergeProductList[Globals.ProductType.ATW].ContainsKey(Globals.UnitType.IndoorUnit))
                    {
                        list.Add(new CustomCellData()
                        {
                            Image = "ls_atw.png",
                            Title = string.Concat(AppResources.ATW, "(", AppResources.IndoorUnit, ")"),
                            Disc = "disc.png",
                            Tag = string.Concat((int)Globals.ProductType.ATW, ",", (int)Globals.UnitType.IndoorUnit),
                            TitleFontSize = Globals.LabelFontSizeMedium
                        });
                    }
                    if (mergeProductList[Globals.ProductType.ATW].ContainsKey(Globals.UnitType.OutdoorUnit))
                    {
                        list.Add(new CustomCellData()
                        {
                            Image = "ls_out.png",
                            Title = string.Concat(AppResources.ATW, "(", AppResources.OutdoorUnit, ")"),
                            Disc = "disc.png",
                            Tag = string.Concat((int)Globals.ProductType.ATW, ",", (int)Globals.UnitType.OutdoorUnit),
                            TitleFontSize = Globals.LabelFontSizeMedium
                        });
                    }
                }
                // A new list object replaces the page's binding context as a whole on each
                // rebuild.
                BindingContext = list;

            }
            catch (Exception)
            {
                // The rows are read again when the page next appears.
                lastUpdateDate = DateTime.MinValue;
            }
        }
        //レビューオーナー回答　遷移から復帰直後にタップすると
        // ページ遷移大量発生して、クラッシュすることがあるために仕掛け
        private async void EnableListAfterDelay()
        {
            // The caller does not await this async void method, so the tap handler finishes at
            // once and the list stays disabled for 500 ms after navigation has been started.
            await Task.Delay(500);
            list.IsEnabled = true;
        }
    }
}
