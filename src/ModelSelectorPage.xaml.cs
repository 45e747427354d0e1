/*
 * Shows a searchable list of equipment model names for one product and unit type, picked by a
 * PageId, and acts on the model the user taps. The constructor styles the page, fills the list
 * through SetListView and wires up tapping and search typing. SetListView loads modelItems once
 * through GetListViewAsync, filters them by the typed prefix and assigns CustomCellData rows as
 * the BindingContext. A tap runs GotoNextPageAsync, which does one of three things: stores the
 * model in the shared Globals.TSEntry and pops back, looks up troubleshooting data and pushes the
 * next page, or opens a product materials page. On the VrfOutdoor page, old-series entries from
 * oldModelItems are listed too, and oldModelDictionary, filled while rows are built, decides which
 * path a tap takes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using MobileTechnician.Resx;

namespace MobileTechnician
{
    public partial class ModelSelectorPage : ContentPage
    {
        /// <summary>
        /// Each value decides what GetListViewAsync loads, what a tap does in GotoNextPageAsync and
        /// which title SetControlText sets. The values ending in Documents merge model names from
        /// two materials repositories and open a ProductMaterials page on tap, while the other
        /// values pick a model for troubleshooting.
        /// </summary>
        public enum PageId
        {
            RacPacIndoor,
            RacPacOutdoor,
            VrfIndoor,
            VrfOutdoor,
            WirelessLan,
            AtwIndoor,
            AtwOutdoor,
            RacPacIndoorDocuments,
            RacPacOutdoorDocuments,
            VrfIndoorDocuments,
            VrfOutdoorDocuments,
            WirelessLanDocuments,
            AtwIndoorDocuments,
            AtwOutdoorDocuments,
            OldVrfOutdoor
        }

        /// <summary>
        /// Language code in effect when the title was last set. OnAppearing compares it with
        /// Globals.UseLanguageCode to refresh the title, and the VRF series lookup passes it on.
        /// </summary>
        private string useLanguageCode;
        
        private PageId _pageId;
        /// <summary>
        /// Model whose row the list scrolls to once built. It is compared with exact,
        /// case-sensitive string equality against each row's name.
        /// </summary>
        private string _selectmodel;

        /// <summary>
        /// Model names for the current page, loaded once. While it stays empty, every refresh calls
        /// GetListViewAsync again.
        /// </summary>
        private List<string> modelItems = new List<string>();

        /// <summary>
        /// Old-series rows used only by the VrfOutdoor page. They are listed after the current
        /// models and searched by OutdoorModelName.
        /// </summary>
        private List<ModelRacPacItem> oldModelItems = new List<ModelRacPacItem>();
        /// <summary>
        /// Maps an old outdoor model name to its ModelName. It is filled while SetListView builds
        /// rows and read on tap to choose between the old-series path and the current VRF path. For
        /// a duplicated name, the first entry wins.
        /// </summary>
        private Dictionary<string, string> oldModelDictionary = new Dictionary<string, string>();

        public ModelSelectorPage(PageId pageId, string selectmodel = "")
        {
            InitializeComponent();

            // Captured here so OnAppearing can tell whether the language changed while another
            // page was on top.
            useLanguageCode = Globals.UseLanguageCode;

            _pageId = pageId;
            BackgroundColor = Color.FromHex("#1450b3");
            NavigationPage.SetBackButtonTitle(this, "");
            _selectmodel = selectmodel;

            entrySearch.BackgroundColor = Color.White;
            entrySearch.TextColor = Color.Black;

            double imageWidth;
            double imageHeight;
            // The platform IGetImageSize service reports the size of the spacer image that every
            // row shows, and the row height follows its height. The int cast drops any fraction,
            // so 44.7 becomes 44.
            DependencyService.Get<IGetImageSize>().GetSize("list_space.png", out imageWidth, out imageHeight);
            list.RowHeight = (int)imageHeight;

            list.BackgroundColor = Color.FromHex("#1450b3");
            list.SeparatorColor = Color.White;
            
            SetControlText();

            // SetListView is async void, so the constructor returns before any models are loaded;
            // the rows appear later when the BindingContext is assigned.
            SetListView();

            // Disabling the list stops further taps while this one is handled. Clearing the
            // selection keeps the tapped row from staying highlighted and lets the same row be
            // tapped again.
            list.ItemTapped += async (sender, e) => {
		        //リストの無効化
		        list.IsEnabled = false;

                ((ListView)sender).SelectedItem = null;
                // Re-enabling waits for this call. HideMe inside it is not awaited, so a pop may
                // still be running when the delay starts.
                await GotoNextPageAsync(sender, e);

                //リストの有効化
                ReListEnableAsync();
            };

            // Each keystroke rebuilds the rows from the cached modelItems. Repositories are
            // queried again only while that list is empty.
            entrySearch.TextChanged += (sender, e) => {
                EntrySearchOnTextChanged(sender, e);
            };
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // A language change refreshes only the title; the model rows are not reloaded.
            if (useLanguageCode != Globals.UseLanguageCode)
            {
                useLanguageCode = Globals.UseLanguageCode;
                SetControlText();
            }
        }

        /// <summary>
        /// Rebuilds and binds the rows from modelItems and the search text. It is async void, so
        /// callers never wait for it.
        /// </summary>
        private async void SetListView()
        {
            try
            {
                // Only the first call, or a call while the list is still empty, queries the
                // repositories.
                if (modelItems.Count == 0)
                {
                    await GetListViewAsync();
                }

                var inputModel = string.Empty;
                if (entrySearch.Text != null)
                {
                    // Upper-casing both sides makes the prefix match case-insensitive. Typing "ab"
                    // keeps "AB-10" and "Ab7" but not "XAB", and an empty search matches every
                    // model.
                    inputModel = entrySearch.Text.ToUpper();
                }

                List<string> filteredModelItems = modelItems.Where(model => model.ToUpper().StartsWith(inputModel)).ToList();

                List<CustomCellData> items = new List<CustomCellData>();
                // Index of the row for _selectmodel, or -1 when none matches. A later row with the
                // same name overwrites it.
                int select = -1;

                // No current model matched. VrfOutdoor may still have old-series matches, while
                // the other pages show a single message row.
                if (filteredModelItems.Count == 0)
                {
                    if (_pageId == PageId.VrfOutdoor)
                    {
                        // All old items pass through here, matched or not, so oldModelDictionary
                        // can resolve any old name later on tap.
                        foreach (var item in oldModelItems)
                        {
                            string discImageFile = ("disc.png");
                            if (item.OutdoorModelName.ToUpper().StartsWith(inputModel))
                            {
                                items.Add(new CustomCellData
                                {
                                    Image         = "list_space.png",
                                    Title         = item.OutdoorModelName,
                                    Disc          = discImageFile,
                                    Tag           = item.OutdoorModelName,
                                    TitleFontSize = Globals.LabelFontSizeMedium
                                });

                                // The index is taken just after the add, so items.Count - 1 is the
                                // row just added.
                                if (item.OutdoorModelName == _selectmodel)
                                {
                                    select = items.Count - 1;
                                }
                            }

                            if (!oldModelDictionary.ContainsKey(item.OutdoorModelName))
                            {
                                oldModelDictionary.Add(item.OutdoorModelName, item.ModelName);
                            }
                        }

                        // The Tag is empty, so GotoNextPageAsync ignores a tap on this message
                        // row.
                        if (items.Count == 0)
                        {
                            items.Add(new CustomCellData
                            {
                                Image         = "list_space.png",
                                Title         = AppResources.The_model_you_are_looking_for_is_not_supported_by_this_application,
                                Tag           = string.Empty,
                                TitleFontSize = Globals.LabelFontSizeMedium
                            });
                        }
                    }
                    else
                    {
                        // Same message row as above, which cannot be tapped through.
                        items.Add(new CustomCellData
                        {
                            Image         = "list_space.png",
                            Title = AppResources.The_model_you_are_looking_for_is_not_supported_by_this_application,
                            Tag           = string.Empty,
                            TitleFontSize = Globals.LabelFontSizeMedium
                        });
                    }
                }
                else {
                    string discImageFile;
                    // Pages that only return a model to the previous page show no disc image. The
                    // pages that open further pages show disc.png.
                    if (_pageId == PageId.RacPacIndoor || _pageId == PageId.RacPacOutdoor || _pageId == PageId.AtwIndoor || _pageId == PageId.AtwOutdoor) {
                        discImageFile = "";
                    } else {
                        discImageFile = ("disc.png");
                    }
                    // Rows keep the order of modelItems, which is sorted only for the documents
                    // pages.
                    foreach (var item in filteredModelItems)
                    {
                        items.Add(new CustomCellData
                        {
                            Image         = "list_space.png",
                            Title         = item,
                            Disc          = discImageFile,
                            Tag           = item,
                            TitleFontSize = Globals.LabelFontSizeMedium
                        });

                        if (item == this._selectmodel)
                        {
                            select = items.Count - 1;
                        }
                    }
                    // On VrfOutdoor, matching old-series models follow the current ones. With
                    // search "A", current ["A1"] and old ["A9"], the rows are A1 then A9, and both
                    // get disc.png.
                    if (_pageId == PageId.VrfOutdoor)
                    {
                        foreach (var item in oldModelItems)
                        {
                            if (item.OutdoorModelName.ToUpper().StartsWith(inputModel))
                            {
                                items.Add(new CustomCellData
                                {
                                    Image         = "list_space.png",
                                    Title         = item.OutdoorModelName,
                                    Disc          = discImageFile,
                                    Tag           = item.OutdoorModelName,
                                    TitleFontSize = Globals.LabelFontSizeMedium
                                });

                                if (item.OutdoorModelName == _selectmodel)
                                {
                                    select = items.Count - 1;
                                }
                            }

                            // Repeats the dictionary fill from the no-match branch, so the map is
                            // complete whichever branch ran.
                            if (!oldModelDictionary.ContainsKey(item.OutdoorModelName))
                            {
                                oldModelDictionary.Add(item.OutdoorModelName, item.ModelName);
                            }
                        }
                    }
                }


                BindingContext = items;
                
                // A match at index 0 is already at the top, so only later rows are scrolled into
                // view, without animation. An exception before the BindingContext is assigned is
                // swallowed, and the previous rows stay in place.
                if (select > 0) {
                    list.ScrollTo(items[select], ScrollToPosition.Start, false);
                }
            }
            catch(Exception) 
            {}
        }

        /// <summary>
        /// Public handler wired to TextChanged; both arguments are ignored.
        /// </summary>
        public void EntrySearchOnTextChanged(object sender, EventArgs args)
        {
            SetListView();
        }

        private async System.Threading.Tasks.Task GetListViewAsync()
        {
            // The field is replaced before the switch, so the documents cases start merging into
            // an empty list.
            modelItems = new List<string>();

            switch (_pageId)
            {
                case PageId.RacPacIndoor:
                    modelItems = await new ModelRacPacRepository().GetModelsIndoorAll();
                    break;
                case PageId.RacPacOutdoor:
                    modelItems = await new ModelRacPacRepository().GetModelsOutdoorExcludingOldVrf();
                    break;
                case PageId.VrfOutdoor:
                    modelItems = await new VrfOutdoorRepository().GetModelsAll();
                    // Old-series items are loaded only for this page, in the same call that fills
                    // modelItems.
                    oldModelItems  = await new ModelRacPacRepository().GetOldSeriesItems();
                    break;
                case PageId.OldVrfOutdoor:
                    // This prefixes InnerModel with "AS-" when the list is first loaded for this
                    // page, and SetControlText later uses InnerModel as the title. Loading runs
                    // again while modelItems is empty, so the prefix is added only once.
                    if (!Globals.TSEntry.InnerModel.StartsWith("AS-"))
                    {
                        Globals.TSEntry.InnerModel = "AS-" + Globals.TSEntry.InnerModel;
                    }
                    // This page lists all outdoor models, unlike RacPacOutdoor, which excludes the
                    // old VRF ones.
                    modelItems = await new ModelRacPacRepository().GetModelsOutdoorAll();
                    break;
                case PageId.WirelessLan:
                    modelItems = await new ModelWirelessLanRepository().GetModelsAll();
                    break;
                case PageId.AtwIndoor:
                    modelItems = await new ModelAtwRepository().GetModelsIndoorAll();
                    break;
                case PageId.AtwOutdoor:
                    modelItems = await new ModelAtwRepository().GetModelsOutdoorAll();
                    break;
                case PageId.RacPacIndoorDocuments:
                {
                    // Names from the product materials and region materials repositories are
                    // merged, skipping any name already present, so a model found in both appears
                    // once. Each later documents case repeats this pattern with its own product
                    // and unit type.
                    var productMaterials = await new ProductMaterialsRepository().GetModels(Globals.ProductType.RACPAC, Globals.UnitType.IndoorUnit);
                    foreach (string model in productMaterials)
                    {
                        if (modelItems.Contains(model))
                        {
                            continue;
                        }
                        modelItems.Add(model);
                    }
                    var regionMaterials = await new RegionProductMaterialsRepository().GetModels(Globals.ProductType.RACPAC, Globals.UnitType.IndoorUnit);
                    foreach (string model in regionMaterials)
                    {
                        if (modelItems.Contains(model))
                        {
                            continue;
                        }
                        modelItems.Add(model);
                    }
                    // Sort uses the default string comparer, so the order follows culture rules
                    // rather than raw character codes.
                    modelItems.Sort();
                    break;
                }
                case PageId.RacPacOutdoorDocuments:
                {
                    var productMaterials = await new ProductMaterialsRepository().GetModels(Globals.ProductType.RACPAC, Globals.UnitType.OutdoorUnit);
                    foreach (string model in productMaterials)
                    {
                        if (modelItems.Contains(model))
                        {
                            continue;
                        }
                        modelItems.Add(model);
                    }
                    var regionMaterials = await new RegionProductMaterialsRepository().GetModels(Globals.ProductType.RACPAC, Globals.UnitType.OutdoorUnit);
                    foreach (string model in regionMaterials)
                    {
                        if (modelItems.Contains(model))
                        {
                            continue;
                        }
                        modelItems.Add(model);
                    }
                    modelItems.Sort();
                    break;
                }
                case PageId.VrfIndoorDocuments:
                {
                    var productMaterials = await new ProductMaterialsRepository().GetModels(Globals.ProductType.VRF, Globals.UnitType.IndoorUnit);
                    foreach (string model in productMaterials)
                    {
                        if (modelItems.Contains(model))
                        {
                            continue;
                        }
                        modelItems.Add(model);
                    }
                    var regionMaterials = await new RegionProductMaterialsRepository().GetModels(Globals.ProductType.VRF, Globals.UnitType.IndoorUnit);
                    foreach (string model in regionMaterials)
                    {
                        if (modelItems.Contains(model))
                        {
                            continue;
                        }
                        modelItems.Add(model);
                    }
                    modelItems.Sort();
                    break;
                }
                case PageId.VrfOutdoorDocuments:
                {
                    var productMaterials = await new ProductMaterialsRepository().GetModels(Globals.ProductType.VRF, Globals.UnitType.OutdoorUnit);
                    foreach (string model in productMaterials)
                    {
                        if (modelItems.Contains(model))
                        {
                            continue;
                        }
                        modelItems.Add(model);
                    }
                    var regionMaterials = await new RegionProductMaterialsRepository().GetModels(Globals.ProductType.VRF, Globals.UnitType.OutdoorUnit);
                    foreach (string model in regionMaterials)
                    {
                        if (modelItems.Contains(model))
                        {
                            continue;
                        }
                        modelItems.Add(model);
                    }
                    modelItems.Sort();
                    break;
                }
                case PageId.WirelessLanDocuments:
                {
                    // Wireless LAN materials are queried with UnitType.Unknown rather than an
                    // indoor or outdoor unit.
                    var productMaterials = await new ProductMaterialsRepository().GetModels(Globals.ProductType.WirelessLan, Globals.UnitType.Unknown);
                    foreach (string model in productMaterials)
                    {
                        if (modelItems.Contains(model))
                        {
                            continue;
                        }
                        modelItems.Add(model);
                    }
                    var regionMaterials = await new RegionProductMaterialsRepository().GetModels(Globals.ProductType.WirelessLan, Globals.UnitType.Unknown);
                    foreach (string model in regionMaterials)
                    {
                        if (modelItems.Contains(model))
                        {
                            continue;
                        }
                        modelItems.Add(model);
                    }
                    modelItems.Sort();
                    break;
                }
                case PageId.AtwIndoorDocuments:
                {
                    var productMaterials = await new ProductMaterialsRepository().GetModels(Globals.ProductType.ATW, Globals.UnitType.IndoorUnit);
                    foreach (string model in productMaterials)
                    {
                        if (modelItems.Contains(model))
                        {
                            continue;
                        }
                        modelItems.Add(model);
                    }
                    var regionMaterials = await new RegionProductMaterialsRepository().GetModels(Globals.ProductType.ATW, Globals.UnitType.IndoorUnit);
                    foreach (string model in regionMaterials)
                    {
                        if (modelItems.Contains(model))
                        {
                            continue;
                        }
                        modelItems.Add(model);
                    }
                    modelItems.Sort();
                    break;
                }
                case PageId.AtwOutdoorDocuments:
                {
                    var productMaterials = await new ProductMaterialsRepository().GetModels(Globals.ProductType.ATW, Globals.UnitType.OutdoorUnit);
                    foreach (string model in productMaterials)
                    {
                        if (modelItems.Contains(model))
                        {
                            continue;
                        }
                        modelItems.Add(model);
                    }
                    var regionMaterials = await new RegionProductMaterialsRepository().GetModels(Globals.ProductType.ATW, Globals.UnitType.OutdoorUnit);
                    foreach (string model in regionMaterials)
                    {
                        if (modelItems.Contains(model))
                        {
                            continue;
                        }
                        modelItems.Add(model);
                    }
                    modelItems.Sort();
                    break;
                }
                // VrfIndoor has no case here, so its modelItems stays empty and the list shows the
                // not-supported row.
                default:
                    break;
            }
        }

        /// <summary>
        /// リストビューの項目が選択された後に遷移する処理
        /// </summary>
		/// <param name="sender">リストビュー用コントロール</param>
        /// <param name="args">リストの子要素</param>
        private async System.Threading.Tasks.Task GotoNextPageAsync(object sender, ItemTappedEventArgs args)
        {
            // Message rows carry an empty Tag, so tapping them does nothing.
            if (string.IsNullOrEmpty(((CustomCellData)args.Item).Tag))
            {
                return;
            }

            switch (_pageId)
            {
                // Selection pages store the chosen model in the shared Globals.TSEntry and pop
                // back.
                case PageId.RacPacIndoor:
                    Globals.TSEntry.InnerModel = ((CustomCellData)args.Item).Tag;
                    HideMe();
                    break;
                case PageId.RacPacOutdoor:
                    Globals.TSEntry.OuterModel = ((CustomCellData)args.Item).Tag;
                    HideMe();
                    break;
                case PageId.VrfOutdoor:
                    {
                        var selectOuterModel = ((CustomCellData)args.Item).Tag;
                        var oldVrfModel = "";
                        // A name missing from oldModelDictionary, or mapped to "---", is treated
                        // as a current VRF model.
                        if (oldModelDictionary.ContainsKey(selectOuterModel))
                        {
                            oldVrfModel = oldModelDictionary[selectOuterModel];
                        }
                        if (string.IsNullOrEmpty(oldVrfModel) || oldVrfModel == "---")
                        {
                            var vrfOutdoorRepository = new VrfOutdoorRepository();
                            var vouItems = await vrfOutdoorRepository.GetItem(selectOuterModel);
                            // Each of the three lookups must return exactly one row. Zero or
                            // several rows end the tap silently, before any TSEntry field is
                            // written.
                            if (vouItems.Count != 1)
                            {
                                return;
                            }
                            var vrfID = vouItems[0].VrfID;
                            var vrfSeriesRepository = new VrfSeriesRepository();
                            // The series name is fetched in the language captured in
                            // useLanguageCode.
                            var vsItems = await vrfSeriesRepository.GetItem(vrfID, useLanguageCode);
                            if (vsItems.Count != 1)
                            {
                                return;
                            }
                            var vrfSeriesNAME = vsItems[0].SeriesName;
                            var modelVrfRepository = new ModelVrfRepository();
                            var mvItems = await modelVrfRepository.GetItem(vrfID);
                            if (mvItems.Count != 1)
                            {
                                return;
                            }

                            // TSEntry fields are written only after all three lookups have
                            // succeeded.
                            Globals.TSEntry.VrfSeriesName = vrfSeriesNAME;

                            Globals.TSEntry.TSID = mvItems[0].TSID;
                            Globals.TSEntry.VrfID = vrfID;

                            // Only the first id of a comma-separated list is kept, so "3,7" gives
                            // 3. int.Parse throws on text that is not an integer.
                            if (mvItems[0].VrfCategoryID.Contains(","))
                            {
                                string[] categoryIds = mvItems[0].VrfCategoryID.Split(',');
                                Globals.TSEntry.VrfCategoryID = int.Parse(categoryIds[0]);
                            }
                            else
                            {
                                Globals.TSEntry.VrfCategoryID = int.Parse(mvItems[0].VrfCategoryID);
                            }
                            // Current VRF models go on to choosing an error type rather than
                            // straight to a document.
                            await Navigation.PushAsync(new TroubleshootSelectErrorTypePage());
                        }
                        else
                        {
                            // Old-series path: the mapped ModelName becomes the indoor model and
                            // the tapped name the outdoor model.
                            Globals.TSEntry.InnerModel = oldVrfModel;
                            Globals.TSEntry.OuterModel = ((CustomCellData)args.Item).Tag;

                            // The row is found by both the outdoor name and the mapped ModelName.
                            // For a duplicated outdoor name, this picks the same row the
                            // dictionary kept.
                            var oldModelItem = oldModelItems.Find((ModelRacPacItem m) =>
                                m.OutdoorModelName.Equals(Globals.TSEntry.OuterModel) &&
                                m.ModelName.Equals(oldVrfModel));

                            var tsId = oldModelItem.TSID;
                            // A missing TSID or "---" stops with an alert before any log is
                            // written.
                            if (string.IsNullOrEmpty(tsId) || tsId == "---")
                            {
                                await DisplayAlert("", "no oldTsids", AppResources.OK);
                                return;
                            }

                            Globals.TSEntry.TSID = tsId;
                            // The document name is the TSID plus ".pdf". A non-empty message from
                            // CheckPdfFile is shown, and the tap stops there.
                            string pdfFileName = Globals.TSEntry.TSID + ".pdf";
                            var pdfViewPage = new TroubleshootPdfViewPage();
                            string msg = await pdfViewPage.CheckPdfFile(pdfFileName);
                            if (!string.IsNullOrEmpty(msg))
                            {
                                await DisplayAlert("", msg, AppResources.OK);
                                return;
                            }

                            // No error was chosen on this path, so the error fields get "---"
                            // placeholders before the log entry is written.
                            Globals.TSEntry.ErrorType = ErrorTypeID.Unknown;
                            Globals.TSEntry.ErrorCode = "---";
                            Globals.TSEntry.ErrorLED = "---";
                            Globals.TSEntry.ErrorName = "---";
                            // The log (VrfID) and the mail (VrfSeriesName) name the old series here, not the last VRF series seen.
                            Globals.TSEntry.VrfID = Globals.TSEntry.InnerModel;
                            Globals.TSEntry.VrfSeriesName = Globals.TSEntry.InnerModel;
                        
                            // The flag is set before TroubleshootErrorCodeWriteAsync runs, and the
                            // write finishes before the PDF page opens.
                            Globals.TSEntry.LogWriteNecessary = true;
                            await Globals.UsedLog.TroubleshootErrorCodeWriteAsync(null);

                            // A new TroubleshootPdfViewPage is shown modally inside its own
                            // navigation bar. The instance built above only served the file check.
                            await Navigation.PushModalAsync(new NavigationPage(new TroubleshootPdfViewPage()) {BarBackgroundColor = Color.Black, BarTextColor = Color.White});
                        }
                    }
                    break;
                case PageId.OldVrfOutdoor:
                {
                    var selectOuterModel = ((CustomCellData)args.Item).Tag;

                    // The outdoor model is stored before the lookups, so it stays set even if the
                    // tap stops at an alert.
                    Globals.TSEntry.OuterModel = selectOuterModel;

                    var modelRacPacRepository = new ModelRacPacRepository();
                    // Rows are grouped by their (TSID, OldSerial) pair across everything GetItems
                    // returns. The tap goes on only when exactly one distinct pair exists: two
                    // rows sharing both values count as one, while two different TSIDs stop with
                    // an alert.
                    var tsIds = (await modelRacPacRepository.GetItems())
                        .GroupBy(m => new { tsid = m.TSID, oldSerial = m.OldSerial })
                        .Select(m => new { TSID = m.Key.tsid, OldSerial = m.Key.oldSerial })
                        .ToList();

                    if (tsIds.Count != 1)
                    {
                        await DisplayAlert("", "no tsids", AppResources.OK);
                        return;
                    }

                    Globals.TSEntry.TSID = tsIds[0].TSID;
                    // Same PDF check, placeholders, log write and modal PDF page as the old-series
                    // VrfOutdoor path.
                    string pdfFileName = Globals.TSEntry.TSID + ".pdf";
                    var pdfViewPage = new TroubleshootPdfViewPage();
                    string msg = await pdfViewPage.CheckPdfFile(pdfFileName);
                    if (!string.IsNullOrEmpty(msg))
                    {
                        await DisplayAlert("", msg, AppResources.OK);
                        return;
                    }

                    Globals.TSEntry.ErrorType = ErrorTypeID.Unknown;
                    Globals.TSEntry.ErrorCode = "---";
                    Globals.TSEntry.ErrorLED = "---";
                    Globals.TSEntry.ErrorName = "---";
                    // As in the VrfOutdoor old-series path, the log and mail fields take
                    // InnerModel, which carries the prefix added while loading.
                    Globals.TSEntry.VrfID = Globals.TSEntry.InnerModel;
                    Globals.TSEntry.VrfSeriesName = Globals.TSEntry.InnerModel;
                        
                    Globals.TSEntry.LogWriteNecessary = true;
                    await Globals.UsedLog.TroubleshootErrorCodeWriteAsync(null);

                    await Navigation.PushModalAsync(new NavigationPage(new TroubleshootPdfViewPage()) {BarBackgroundColor = Color.Black, BarTextColor = Color.White});
                }
                    break;
                case PageId.WirelessLan:
                {
                    var wirelessLanModel = ((CustomCellData)args.Item).Tag;
                    var modelWirelessLanRepository = new ModelWirelessLanRepository();
                    var items = await modelWirelessLanRepository.GetItem(wirelessLanModel);
                    // Exactly one matching row is required; otherwise the tap ends silently with
                    // nothing written.
                    if (items.Count != 1)
                    {
                        return;
                    }

                    // Wireless LAN taps skip choosing an error type: the type and its display name
                    // are fixed here, and the error code page opens directly.
                    Globals.TSEntry.ErrorCodeType = 14;
                    Globals.TSEntry.ErrorType = ErrorTypeID.WirelessLANAdaptorLED;

                    Globals.TSEntry.TSID = items[0].TSID;
                    Globals.TSEntry.WirelessLanModel = wirelessLanModel;

                    Globals.TSEntry.ErrorTypeName = AppResources.Wireless_LAN_Adaptor_LED;
                    await Navigation.PushAsync(new TroubleshootSelectErrorCodePage());
                }
                    break;
                case PageId.AtwIndoor:
                    // The indoor and outdoor water units are kept in separate TSEntry fields, then
                    // the page pops back.
                    Globals.TSEntry.AtwModel = ((CustomCellData)args.Item).Tag;
                    HideMe();
                    break;
                case PageId.AtwOutdoor:
                    Globals.TSEntry.AtwOutdoorModel = ((CustomCellData)args.Item).Tag;
                    HideMe();
                    break;
                // Documents pages pass the product type and the tapped name to ProductMaterials;
                // the indoor and outdoor variants share a case.
                case PageId.RacPacIndoorDocuments:
                case PageId.RacPacOutdoorDocuments:
                    await Navigation.PushAsync(new ProductMaterials(Globals.ProductType.RACPAC, ((CustomCellData)args.Item).Tag));
                    break;
                case PageId.VrfIndoorDocuments:
                case PageId.VrfOutdoorDocuments:
                    await Navigation.PushAsync(new ProductMaterials(Globals.ProductType.VRF, ((CustomCellData)args.Item).Tag));
                    break;
                case PageId.WirelessLanDocuments:
                    await Navigation.PushAsync(new ProductMaterials(Globals.ProductType.WirelessLan, ((CustomCellData)args.Item).Tag));
                    break;
                case PageId.AtwIndoorDocuments:
                case PageId.AtwOutdoorDocuments:
                    await Navigation.PushAsync(new ProductMaterials(Globals.ProductType.ATW, ((CustomCellData)args.Item).Tag));
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Pops this page. It is async void, so callers continue before the pop completes.
        /// </summary>
        private async void HideMe()
        {
            await Navigation.PopAsync();
        }
        
        private void SetControlText()
        {
            // Titles come from localized resources, which is why OnAppearing calls this again
            // after a language change. Every PageId has a case.
            switch (_pageId)
            {
                case PageId.RacPacIndoor:
                case PageId.RacPacIndoorDocuments:
                    Title = AppResources.RACPAC + "(" + AppResources.IndoorUnit + ")";
                    break;
                case PageId.RacPacOutdoor:
                case PageId.RacPacOutdoorDocuments:
                    Title = AppResources.RACPAC + "(" + AppResources.OutdoorUnit + ")";
                    break;
                case PageId.VrfIndoor:
                case PageId.VrfIndoorDocuments:
                    Title = AppResources.VRF + "(" + AppResources.IndoorUnit + ")";
                    break;
                case PageId.VrfOutdoor:
                case PageId.VrfOutdoorDocuments:
                    Title = AppResources.VRF + "(" + AppResources.OutdoorUnit + ")";
                    break;
                case PageId.WirelessLan:
                case PageId.WirelessLanDocuments:
                    Title = AppResources.Wireless_LAN_Adaptor;
                    break;
                case PageId.AtwIndoor:
                case PageId.AtwIndoorDocuments:
                    Title = AppResources.ATW + "(" + AppResources.HydraulicIndoorUnit + ")";
                    break;
                case PageId.AtwOutdoor:
                case PageId.AtwOutdoorDocuments:
                    Title = AppResources.ATW + "(" + AppResources.OutdoorUnit + ")";
                    break;
                case PageId.OldVrfOutdoor:
                    // The OldVrfOutdoor title is the indoor model text itself rather than a
                    // resource string.
                    Title = Globals.TSEntry.InnerModel;
                    break;
            }
        }

        /// <summary>
        /// リストの再有効化
        /// </summary>
        private async void ReListEnableAsync()
        {
            // The list stays disabled for half a second after the tap has been handled, and taps
            // during that time are ignored.
            await System.Threading.Tasks.Task.Delay(500);
            list.IsEnabled = true;
        }
    }
}
