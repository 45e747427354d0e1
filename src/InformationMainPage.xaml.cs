/*
 * Runs the Information tab. It loads notices from a common repository and a regional one, merges
 * them into one list ordered by input date, and binds that list as CustomCellData rows. The page
 * reloads only when Globals.LastUpdateDate or Globals.UseLanguageCode differs from the snapshot
 * taken at the last load. Each time the page appears, it clears its tab badge and marks all
 * notices as read. Loading and read-marking are async void methods that nobody awaits, and their
 * failures are recorded in Globals.AppException or discarded.
 */
using Xamarin.Forms;
using System;
using System.Collections.Generic;

namespace MobileTechnician
{
    //--------------------------------
    // タブ：その他−−−−お知らせ
    //--------------------------------
    public partial class InformationMainPage : ContentPage
    {
        //--------------------------------------
        // メンバー
        //--------------------------------------
        InformationRepository _dbIMR = new InformationRepository();
        RegionInformationRepository _dbRIMR = new RegionInformationRepository();
        /// <summary>
        /// Snapshots of the globals taken at the last load; OnAppearing compares against them to
        /// decide whether the list is stale.
        /// </summary>
        DateTime lastUpdateDate;
        String useLanguageCode;

        //--------------------------------------
        // コンストラクタ
        //--------------------------------------
        public InformationMainPage()
        {
            InitializeComponent();

            // The snapshot is taken before the first load, so the first OnAppearing does not load
            // the list a second time unless a global has changed in between.
            lastUpdateDate = Globals.LastUpdateDate;
            useLanguageCode = Globals.UseLanguageCode;
            BackgroundColor = Color.FromHex("#1450b3");
            listInfo.BackgroundColor = Color.FromHex("#1450b3");
            listInfo.SeparatorColor = Color.White;

            SetControlText();

            // ListViewアイテムクリック判定
            listInfo.ItemTapped += (sender, e) =>
            {
                // Clearing SelectedItem after each tap removes the row highlight, so rows act as
                // static text.
                if (e.Item == null) return;
                ((ListView)sender).SelectedItem = null;
            };
        }

        //--------------------------------------
        // 画面表示
        //--------------------------------------
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // A reload happens when either the update date or the language has changed since the
            // last load, for example after the user switches the app language.
            if ((lastUpdateDate != Globals.LastUpdateDate) || (useLanguageCode != Globals.UseLanguageCode))
            {
                lastUpdateDate = Globals.LastUpdateDate;
                useLanguageCode = Globals.UseLanguageCode;
                SetControlText();
            }

            //タブバッジ
            ((MainPage)Parent.Parent).SetTabBadge(MainPage.TabId.Information, 0);

            // 既読
            SetAlreadyRead();
        }

        //--------------------------------------
        // 既読フラグの更新
        //--------------------------------------
        async void SetAlreadyRead()
        {
            // The regional read flags are updated only after the common ones succeed; any
            // exception is dropped without notice.
            try
            {
                await _dbIMR.SetAlreadyRead();
                await _dbRIMR.SetAlreadyRead();
            }
            catch (Exception)
            {
            }
        }

        //--------------------------------------
        // リスト取得
        //--------------------------------------
        async void SetListItemText()
        {
            try
            {
                // Both queries filter by the device OS type and the current language, so only
                // matching notices are merged.
                List<InformationItem> commonInfoItems = await _dbIMR.GetItems(Globals.DeviceOsType, Globals.UseLanguageCode);
                List<RegionInformationItem> regionInfoItems = await _dbRIMR.GetItems(Globals.DeviceOsType, Globals.UseLanguageCode);


                //CommonInfoとRegionInfo をマージした本当のListInfoItems を作る。
                List<InformationItem> listInfoItems = new List<InformationItem>();

                // Two-pointer merge: each index walks its own list, and int.MaxValue marks a list
                // as used up. On each pass the item with the later InputDate is taken, so the
                // output is newest-first when both inputs are newest-first. The loop ends once
                // both lists are used up.
                int commonInfoItemCount = 0;
                int regionInfoItemCount = 0;
                while (true)
                {
                    if (commonInfoItems.Count <= commonInfoItemCount)
                    {
                        commonInfoItemCount = int.MaxValue;
                    }
                    if (regionInfoItems.Count <= regionInfoItemCount)
                    {
                        regionInfoItemCount = int.MaxValue;
                    }

                    if ((commonInfoItemCount == int.MaxValue) && (regionInfoItemCount == int.MaxValue))
                    {
                        break;
                    }
                    else
                    {
                        // A used-up list keeps the default DateTime.MinValue, so for real dates
                        // the other list's item compares later and is taken.
                        DateTime commonInfoItemDate = new DateTime();
                        DateTime regionInfoItemDate = new DateTime();
                        if (commonInfoItemCount != int.MaxValue) 
                        { 
                            commonInfoItemDate = Globals.SQLiteTextToDateTime(commonInfoItems[commonInfoItemCount].InputDate);
                        }
                        if (regionInfoItemCount != int.MaxValue)
                        {
                            regionInfoItemDate = Globals.SQLiteTextToDateTime(regionInfoItems[regionInfoItemCount].InputDate);
                        }   

                        // Ties go to the common notice. For example, if both items are dated
                        // 2021-05-01, the common one is listed first, and the regional one follows
                        // on the next pass.
                        if (commonInfoItemDate >= regionInfoItemDate)
                        {
                            var item = new InformationItem()
                            {
                                Title = commonInfoItems[commonInfoItemCount].Title,
                                Contents = commonInfoItems[commonInfoItemCount].Contents,
                                InputDate = commonInfoItems[commonInfoItemCount].InputDate
                            };
                            listInfoItems.Add(item);
                            commonInfoItemCount++;
                        }
                        else
                        {
                            // Regional items are converted to InformationItem, copying only Title,
                            // Contents and InputDate, so the binding code below handles a single
                            // type.
                            var item = new InformationItem()
                            {
                                Title = regionInfoItems[regionInfoItemCount].Title,
                                Contents = regionInfoItems[regionInfoItemCount].Contents,
                                InputDate = regionInfoItems[regionInfoItemCount].InputDate
                            };
                            listInfoItems.Add(item);
                            regionInfoItemCount++;
                        }
                    }
                }


                List<CustomCellData> cellItems = new List<CustomCellData>();
                //カスタムセルへの登録処理
                foreach (InformationItem i in listInfoItems)
                {
                    String chengStr;
                    DateTime inpDate = Globals.SQLiteTextToDateTime(i.InputDate);

                    // The title line is the short date in the calendar culture followed by the
                    // notice title. In en-US, for example, it reads "5/1/2021 Maintenance notice".
                    chengStr = inpDate.ToString("d", Globals.BaseCultureForCalendar) + " " + i.Title;

                    cellItems.Add(
                        new CustomCellData()
                        {
                            Title = chengStr,
                            Contents = i.Contents,
                            TitleFontSize = Globals.LabelFontSizeSmall,
                        }
                    );
                }

                // リストの一番下に、スペースを空けるために、空白追加 <Cell対策 」11/17/2020
                cellItems.Add(
                    new CustomCellData()
                    {
                        Title = " ",
                        Contents = " ",
                        TitleFontSize = Globals.LabelFontSizeSmall,
                    }
                );

                // Replaces the page's BindingContext with the real rows followed by one padding
                // row whose Title and Contents are a single space.
                BindingContext = cellItems;
            }
            catch (Exception ex)
            {
                // On failure the exception is stored for later display and the previous
                // BindingContext stays in place.
                Globals.AppException.Ex = ex;
            }
        }

        //--------------------------------------
        // 画面表示前処理呼び出し
        //--------------------------------------
        void SetControlText()
        {
            // Refreshes the page title from the current-language resources, then starts the list
            // reload without waiting for it to finish.
            Title = Resx.AppResources.Information;

            //情報リスト
            SetListItemText();
        }
    }
}
