/*
 * Builds a page that lists VRF outdoor-unit series grouped under collapsible categories, with a
 * model search row at the top and three fixed older-series rows at the end. The constructor
 * measures an icon and starts loading the model items without waiting for them; when loading
 * finishes, SetControlText builds the whole layout from series and category lists fetched in the
 * current language. OnAppearing triggers a rebuild only when the global update date or language
 * code has changed since the last build, and _makeLayout keeps a build from starting twice. Row
 * taps write the selection into Globals.TSEntry, push the next page, and re-enable the tapped
 * button 500 ms after the push returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MobileTechnician.Resx;
using Xamarin.Forms;

namespace MobileTechnician
{
    public partial class TroubleshootVrfMainPage : ContentPage
    {
        /// <summary>
        /// Prefix for the ClassId of each category stack: category 3 gets "stackCategory3", and
        /// MakeSeriesRow strips the prefix again to recover the id.
        /// </summary>
        const string StackCellIdentifier = "stackCategory";

        /// <summary>
        /// Snapshot of Globals.LastUpdateDate taken at construction and at each rebuild, so
        /// OnAppearing can tell whether the data changed while the page was hidden.
        /// </summary>
        private DateTime lastUpdateDate;
        /// <summary>
        /// Snapshot of Globals.UseLanguageCode, compared the same way as lastUpdateDate.
        /// </summary>
        private string useLanguageCode;
        /// <summary>
        /// Pixel height of ls_vrf.png, truncated to int and passed as the star weight of the single
        /// row in each list-row grid.
        /// </summary>
        private int _imageHeight;
        /// <summary>
        /// True once a build has started; SetControlText returns at once while it is set, and it is
        /// cleared by OnAppearing on a change or by a failed build.
        /// </summary>
        private bool _makeLayout;
        /// <summary>
        /// Starts empty, so a build before loading completes finds no models and adds no category
        /// sections.
        /// </summary>
        private List<ModelVrfItem> _modelVrfItems = new List<ModelVrfItem>();

        public TroubleshootVrfMainPage()
        {
            // Must run first so the XAML-declared stackRoot exists before any layout is built into
            // it.
            InitializeComponent();

            lastUpdateDate = Globals.LastUpdateDate;
            useLanguageCode = Globals.UseLanguageCode;

            BackgroundColor = Color.FromHex("#1450b3");
            NavigationPage.SetBackButtonTitle(this, "");

            double width;
            double height;

            // The platform service writes the image size into the out parameters; only the height
            // is kept.
            DependencyService.Get<IGetImageSize>().GetSize("ls_vrf.png", out width, out height);
            _imageHeight = (int) height;

            // Async void call that is not awaited, so the constructor returns before the items
            // arrive and the layout is filled in later.
            GetListViewItems();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Either a newer update date or a different language forces a full rebuild; clearing
            // _makeLayout first lets SetControlText pass its guard. The rebuild reuses the already
            // loaded _modelVrfItems and only re-fetches series and category data.
            if (lastUpdateDate != Globals.LastUpdateDate || useLanguageCode != Globals.UseLanguageCode)
            {
                lastUpdateDate = Globals.LastUpdateDate;
                useLanguageCode = Globals.UseLanguageCode;
                _makeLayout = false;
                SetControlText();
            }
        }

        /// <summary>
        /// Loads every VRF model item and then builds the layout; any exception skips
        /// SetControlText, leaving the page empty.
        /// </summary>
        private async void GetListViewItems()
        {
            try
            {
                var repository = new ModelVrfRepository();
                _modelVrfItems = await repository.GetAllItems();

                SetControlText();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Rebuilds the page: a fixed top line, then a scroll view holding the search row, one
        /// header and item stack per non-empty category, a spacer row and the three older-series
        /// rows, each followed by a separator.
        /// </summary>
        private async void SetControlText()
        {
            if (_makeLayout) return; //already made

            stackRoot.Children.Clear();
            // Set before the first await so that a second call arriving during the repository
            // awaits returns at the guard instead of building a duplicate layout.
            _makeLayout = true;

            Title = AppResources.VRFSeries;

            try
            {
                // Added to stackRoot ahead of the scroll view, so this 2-unit line stays above the
                // scrolling content.
                stackRoot.Children.Add(MakeLineView(2, 0));

                //add container scroll view
                var scrollMain = new ScrollView();

                //add container layout
                var stackMain = new StackLayout {Spacing = 0};

                //add outer search item
                stackMain.Children.Add(MakeOuterSearchRow());

                //line
                stackMain.Children.Add(MakeLineView(1, 0));

                var seriesRepository = new VrfSeriesRepository();
                // Both lists are fetched in the language current at this moment, which is what
                // OnAppearing's snapshot now matches.
                var vrfSeriesItems = await seriesRepository.GetItems(Globals.UseLanguageCode);

                var vrfCategoryRepository = new VrfCategoryRepository();
                var vrfCategoryItems = await vrfCategoryRepository.GetItems(Globals.UseLanguageCode);
                foreach (var categoryItem in vrfCategoryItems)
                {
                    // VrfCategoryID holds comma-separated ids, so one model can appear under
                    // several categories: "1,3" splits to ["1","3"] and matches category 3. Tokens
                    // are compared as exact strings against the id's ToString.
                    var modelItems = _modelVrfItems
                        .Where(m => m.VrfCategoryID.Split(',').Contains(categoryItem.VrfCategoryID.ToString()))
                        .OrderBy(m => m.SortOrder).ToList();
                    // Categories with no matching models get no header.
                    if (!modelItems.Any()) continue;
                    
                    // Add category item
                    var stackCategory = MakeCategoryLayout(categoryItem.VrfCategoryID);
                    // The header is added before its item stack so the items open directly below
                    // it; MakeCategoryRow also hides the stack.
                    stackMain.Children.Add(MakeCategoryRow(categoryItem.CategoryName, stackCategory));
                    stackMain.Children.Add(MakeLineView(1, 0));

                    // Add VRF model items
                    var itemCount = 1;
                    // Becomes true only on the final iteration: with 3 models itemCount runs 1, 2,
                    // 3 and only the third row gets lastItem.
                    var lastItem = false;
                    foreach (var modelItem in modelItems)
                    {
                        // Looks up the display name for this model's VrfID among the series rows
                        // for the current language.
                        var seriesList = vrfSeriesItems.Where(m => m.VrfID == modelItem.VrfID).ToList();
                        var seriesName = $"{AppResources.Unknown}({modelItem.VrfID})";
                        // Only exactly one match supplies the name; zero or several matches keep
                        // the fallback, the localized Unknown text followed by the id in
                        // parentheses, e.g. "(12)".
                        if (seriesList.Count == 1) seriesName = seriesList[0].SeriesName;

                        if (itemCount == modelItems.Count)
                            lastItem = true;

                        // Appends the row and its separator directly into stackCategory.
                        MakeSeriesRow(stackCategory, modelItem, seriesName, lastItem);
                        itemCount++;
                    }

                    // Add category item
                    stackMain.Children.Add(stackCategory);
                }
                
                // Add cell to make last empty row transparent
                stackMain.Children.Add(MakeEmptyRow());
                // Separator under the spacer row, before the fixed older-series rows.
                stackMain.Children.Add(MakeLineView(1, 0));

                //add J-series, S-series & V-series
                stackMain.Children.Add(MakeOldSeriesRow("J-series"));
                stackMain.Children.Add(MakeLineView(1, 0));
                stackMain.Children.Add(MakeOldSeriesRow("S-series"));
                stackMain.Children.Add(MakeLineView(1, 0));
                stackMain.Children.Add(MakeOldSeriesRow("V-series"));
                stackMain.Children.Add(MakeLineView(1, 0));

                //add stack layout to scroll view
                scrollMain.Content = stackMain;
                // Placing the scroll view second keeps the top line outside it.
                stackRoot.Children.Add(scrollMain);
            }
            catch (Exception)
            {
                // Lets a later call retry; whatever was already added to stackRoot stays until the
                // next build clears it.
                _makeLayout = false;
            }
        }

        /// <summary>
        /// White BoxView used as every separator; height 2 only for the top line, 1 elsewhere, and
        /// leftMargin indents item separators.
        /// </summary>
        private BoxView MakeLineView(double heightRequest, double leftMargin)
        {
            var lineView = new BoxView
            {
                Color = Color.White,
                Margin = new Thickness {Left = leftMargin, Top = 0, Right = 0, Bottom = 0},
                HeightRequest = heightRequest
            };

            return lineView;
        }

        /// <summary>
        /// Row layout of icon, stretching label and chevron in Auto/Star/Auto columns, covered by a
        /// highlight button spanning all three columns. The button is added last so it lies on top
        /// and takes taps anywhere in the row.
        /// </summary>
        private Grid MakeOuterSearchRow()
        {
            // Main grid
            var gridOuterSearch = new Grid
            {
                Margin = new Thickness {Left = 0, Top = 0, Right = 0, Bottom = 0},
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Fill
            };
            gridOuterSearch.RowDefinitions.Add(new RowDefinition {Height = new GridLength(_imageHeight, GridUnitType.Star)});
            gridOuterSearch.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Auto)});
            gridOuterSearch.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)});
            gridOuterSearch.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Auto)});

            //Add icon image
            var imageSeriesSearch = new Image {Source = "ls_search.png"};
            gridOuterSearch.Children.Add(imageSeriesSearch, 0, 0);

            //Add label
            var labelSearch = new Label
            {
                Margin = new Thickness {Left = 20},
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = Globals.LabelFontSizeMedium,
                TextColor = Globals.LabelFontColor,
                Text = AppResources.Select_Outdoor_Unit_Model_Name
            };
            gridOuterSearch.Children.Add(labelSearch, 1, 0);

            // Add disc image
            var imageMore = new Image {Source = "disc.png"};
            gridOuterSearch.Children.Add(imageMore, 2, 0);

            //Add Background toggle button
            CustomButtonBackgroundHighlight buttonBackgroundOuterSearch;
            buttonBackgroundOuterSearch = new CustomButtonBackgroundHighlight
            {
                Margin = new Thickness {Left = 0, Top = 0, Right = 0, Bottom = 0}     
            };
            buttonBackgroundOuterSearch.Clicked += async (object sender, EventArgs e) =>
            {                
                // Disabled before the push so repeated taps during navigation do nothing.
                buttonBackgroundOuterSearch.IsEnabled = false;
                // Opens the model selector in VrfOutdoor mode with an empty second argument.
                await Navigation.PushAsync(new ModelSelectorPage(ModelSelectorPage.PageId.VrfOutdoor, ""));
                // DelayButtonEnable is started without being awaited, so the handler returns right
                // after the push and the delay runs on its own.
                DelayButtonEnable();

                async void DelayButtonEnable()
                {
                    await System.Threading.Tasks.Task.Delay(500);
                    buttonBackgroundOuterSearch.IsEnabled = true;
                }
            };
            // Placed in column 0 and widened to all three columns by the span below.
            gridOuterSearch.Children.Add(buttonBackgroundOuterSearch, 0, 0);
            Grid.SetColumnSpan(buttonBackgroundOuterSearch, 3);

            return gridOuterSearch;

        }

        /// <summary>
        /// Same layout as the search row but with the VRF icon and a fixed series name, for series
        /// that have no category listing.
        /// </summary>
        private Grid MakeOldSeriesRow(string seriesName)
        {
            // Main grid
            var gridOuterSearch = new Grid
            {
                Margin = new Thickness {Left = 0, Top = 0, Right = 0, Bottom = 0},
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Fill
            };
            gridOuterSearch.RowDefinitions.Add(new RowDefinition {Height = new GridLength(_imageHeight, GridUnitType.Star)});
            gridOuterSearch.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Auto)});
            gridOuterSearch.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)});
            gridOuterSearch.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Auto)});

            //Add icon image
            var imageSeriesSearch = new Image {Source = "ls_vrf.png"};
            gridOuterSearch.Children.Add(imageSeriesSearch, 0, 0);

            //Add label
            var labelSearch = new Label
            {
                Margin = new Thickness {Left = 20},
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = Globals.LabelFontSizeMedium,
                TextColor = Globals.LabelFontColor,
                Text = seriesName
            };
            gridOuterSearch.Children.Add(labelSearch, 1, 0);

            // Add disc image
            var imageMore = new Image {Source = "disc.png"};
            gridOuterSearch.Children.Add(imageMore, 2, 0);

            //Add Background toggle button
            CustomButtonBackgroundHighlight buttonBackgroundOuterSearch;
            buttonBackgroundOuterSearch = new CustomButtonBackgroundHighlight
            {
                Margin = new Thickness { Left = 0, Top = 0, Right = 0, Bottom = 0 }
            };
            buttonBackgroundOuterSearch.Clicked += async (object sender, EventArgs e) =>
            {
                buttonBackgroundOuterSearch.IsEnabled = false;

                // TSEntry is written before the push so the selector page can read it; "---" fills
                // the inner type and outer model fields.
                Globals.TSEntry.InnerModel = seriesName;
                Globals.TSEntry.InnerType = "---";
                Globals.TSEntry.OuterModel = "---";

                // OldVrfOutdoor mode distinguishes these entries from the search row's VrfOutdoor
                // mode.
                await Navigation.PushAsync(new ModelSelectorPage(ModelSelectorPage.PageId.OldVrfOutdoor, ""));
                // Started without awaiting, as in the search row handler.
                DelayButtonEnable();

                async void DelayButtonEnable()
                {
                    await System.Threading.Tasks.Task.Delay(500);
                    buttonBackgroundOuterSearch.IsEnabled = true;
                }
            };
            gridOuterSearch.Children.Add(buttonBackgroundOuterSearch, 0, 0);
            Grid.SetColumnSpan(buttonBackgroundOuterSearch, 3);

            return gridOuterSearch;
        }

        /// <summary>
        /// Builds a category header whose button toggles the visibility of stackCategory, switching
        /// background and icon with it.
        /// </summary>
        private Grid MakeCategoryRow(string categoryName, StackLayout stackCategory)
        {
            var gridCategory = new Grid
            {
                BackgroundColor = Color.FromHex("#0d3673"),
                Margin = new Thickness {Left = 0, Top = 0, Right = 0, Bottom = 0},
                RowSpacing = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Fill
            };
            gridCategory.RowDefinitions.Add(new RowDefinition {Height = new GridLength(1, GridUnitType.Star)});
            gridCategory.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)});
            gridCategory.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Auto)});

            var imageCategory = new Image {Source = "list_exp.png"};
            // Icon goes in the right-hand Auto column and the label in the left Star column.
            gridCategory.Children.Add(imageCategory, 1, 0);

            var labelCategory = new Label
            {
                Margin = new Thickness {Left = 20},
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = Globals.LabelFontSizeMedium,
                TextColor = Globals.LabelFontColor,
                Text = categoryName
            };
            gridCategory.Children.Add(labelCategory, 0, 0);

            var buttonBackgroundCategory = new CustomButtonBackground
            {
                Margin = new Thickness {Left = 0, Top = 0, Right = 0, Bottom = 0},
                BackgroundColor = Color.Transparent
            };
            // Expanded state shows the stack on a dark background with list_fold.png; collapsed
            // state hides it with a transparent background and list_exp.png.
            buttonBackgroundCategory.Clicked += delegate
            {
                if (stackCategory.IsVisible)
                {
                    gridCategory.BackgroundColor = Color.Transparent;
                    stackCategory.IsVisible = false;
                    imageCategory.Source = "list_exp.png";
                }
                else
                {
                    gridCategory.BackgroundColor = Color.FromHex("#0d3673");
                    stackCategory.IsVisible = true;
                    imageCategory.Source = "list_fold.png";
                }
            };

            gridCategory.Children.Add(buttonBackgroundCategory, 0, 0);
            // Spans both columns so the whole header is tappable.
            Grid.SetColumnSpan(buttonBackgroundCategory, 2);
            // Overrides the initializer's dark background so the header starts in the collapsed
            // look that matches list_exp.png.
            gridCategory.BackgroundColor = Color.Transparent;

            // Every category starts collapsed.
            stackCategory.IsVisible = false;

            return gridCategory;
        }

        /// <summary>
        /// Creates an empty item stack whose ClassId carries the category id for later parsing in
        /// MakeSeriesRow.
        /// </summary>
        private StackLayout MakeCategoryLayout(int categoryId)
        {
            return new StackLayout
            {
                Margin = new Thickness {Left = 0, Top = 0, Right = 0, Bottom = 0},
                Spacing = 0,
                ClassId = StackCellIdentifier + categoryId
            };
        }
        
        /// <summary>
        /// Builds a transparent spacer row with one empty label, its height taken from the
        /// list_exp.png icon.
        /// </summary>
        private Grid MakeEmptyRow()
        {
            // get expand icon size
            double width;
            double height;
            DependencyService.Get<IGetImageSize>().GetSize("list_exp.png", out width, out height);

            var gridCategory = new Grid
            {
                BackgroundColor = Color.FromHex("#0d3673"),
                Margin = new Thickness {Left = 0, Top = 0, Right = 0, Bottom = 0},
                RowSpacing = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Fill
            };
            // The truncated int height converts implicitly to an absolute GridLength, so this row
            // has a fixed height instead of a star share.
            gridCategory.RowDefinitions.Add(new RowDefinition {Height = (int) height});
            gridCategory.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)});
            // Overrides the dark background set in the initializer, so the row is drawn
            // transparent.
            gridCategory.BackgroundColor = Color.Transparent;

            var labelCategory = new Label
            {
                Margin = new Thickness {Left = 20},
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = Globals.LabelFontSizeMedium,
                TextColor = Globals.LabelFontColor,
                Text = ""
            };
            gridCategory.Children.Add(labelCategory, 0, 0);

            return gridCategory;
        }
        
        /// <summary>
        /// Appends one tappable series row and a separator below it to the category stack.
        /// </summary>
        private void MakeSeriesRow(StackLayout stackCategory, ModelVrfItem modelVrfItem, string seriesName,
            bool lastItem)
        {
            //Add new grid
            var gridSeries = new Grid
            {
                Margin = new Thickness {Left = 0, Top = 0, Right = 0, Bottom = 0},
                RowSpacing = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Fill
            };
            gridSeries.RowDefinitions.Add(new RowDefinition {Height = new GridLength(_imageHeight, GridUnitType.Star)});
            gridSeries.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Auto)});
            gridSeries.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)});
            gridSeries.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Auto)});

            //Add icon image
            var imageSeriesSearch = new Image {Source = "ls_vrf.png"};
            gridSeries.Children.Add(imageSeriesSearch, 0, 0);

            //Add label
            var labelSearch = new Label
            {
                Margin = new Thickness {Left = 20},
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = Globals.LabelFontSizeMedium,
                TextColor = Globals.LabelFontColor,
                Text = seriesName
            };
            gridSeries.Children.Add(labelSearch, 1, 0);

            // Add disc image
            var imageMore = new Image {Source = "disc.png"};
            gridSeries.Children.Add(imageMore, 2, 0);

            // Add Background toggle button
            var buttonBackgroundSeries = new CustomButtonBackgroundHighlight
            {
                Margin = new Thickness {Left = 0, Top = 0, Right = 0, Bottom = 0}
            };
            buttonBackgroundSeries.Clicked += async (object sender, EventArgs e) =>
            {
                buttonBackgroundSeries.IsEnabled = false;

                // Stores the chosen series, troubleshooting id and VRF id for the next page to
                // read.
                Globals.TSEntry.VrfSeriesName = seriesName;
                Globals.TSEntry.TSID = modelVrfItem.TSID;
                Globals.TSEntry.VrfID = modelVrfItem.VrfID;

                // Recovers the category id from the stack's ClassId at tap time: "stackCategory3"
                // becomes "3", then 3.
                Globals.TSEntry.VrfCategoryID = int.Parse(stackCategory.ClassId.Replace(StackCellIdentifier, ""));

                // Next page is the error type selection for the stored entry.
                await Navigation.PushAsync(new TroubleshootSelectErrorTypePage());
                DelayButtonEnable();

                async void DelayButtonEnable()
                {
                    await System.Threading.Tasks.Task.Delay(500);
                    buttonBackgroundSeries.IsEnabled = true;
                }
            };
            gridSeries.Children.Add(buttonBackgroundSeries, 0, 0);
            Grid.SetColumnSpan(buttonBackgroundSeries, 3);

            stackCategory.Children.Add(gridSeries); // Add series Layout

            var leftMargin = 15.0;
            // Separators are indented 15 except under the last item of a category or on Android,
            // where they run full width.
            if (lastItem || Globals.DeviceOsType == Globals.OsType.Android) leftMargin = 0;
            stackCategory.Children.Add(MakeLineView(1, leftMargin));
        }
    }
}
