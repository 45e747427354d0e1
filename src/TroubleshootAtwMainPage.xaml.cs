/*
 * Lets the user pick a hydraulic indoor model and an outdoor model for air-to-water
 * troubleshooting, keeping the choices in Globals.TSEntry. Tapping a row calls PageMove, which
 * sets the chosen global to "---" and pushes ModelSelectorPage. When this page reappears,
 * OnAppearing puts back the earlier value if the global is still "---", meaning the selector
 * returned without applying, or rebuilds the list if the value changed. SetControlText builds the
 * two rows, then groups the ModelAtwRepository items into distinct TSID and outdoor-unit-type
 * pairs. DONE is enabled only when exactly one pair exists, and TSEntry.TSID and AtwOutdoorType
 * are set from it. RESET clears all three model fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MobileTechnician.Resx;
using Xamarin.Forms;
using System.Threading.Tasks;


namespace MobileTechnician
{
    public partial class TroubleshootAtwMainPage : ContentPage
    {
        //--------------------
        // フィールド
        //--------------------
        // 言語変更時の画面遷移用に使用
        private string useLanguageCode;

        // 室内外機型式選択画面遷移用に使用
        private string innerModel;
        /// <summary>
        /// With innerModel, holds the model values last taken from TSEntry; OnAppearing compares
        /// them to detect a change or an unapplied selection.
        /// </summary>
        private string outerModel;

        /// <summary>
        /// One repository instance is reused by every SetControlText call.
        /// </summary>
        private readonly ModelAtwRepository _dbModelAtwRepository = new ModelAtwRepository();


        //--------------------
        // コンストラクタ
        //--------------------
        public TroubleshootAtwMainPage()
        {
            InitializeComponent();

            useLanguageCode = Globals.UseLanguageCode;


            innerModel = Globals.TSEntry.AtwModel;

            outerModel = Globals.TSEntry.AtwOutdoorModel;


            BackgroundColor = Color.FromHex("#1450b3");


            NavigationPage.SetBackButtonTitle(this, "");


            // 一覧作成
            list.HasUnevenRows = true;
            list.BackgroundColor = Color.FromHex("#1450b3");
            list.SeparatorColor = Color.White;

            // The handler is not async, and PageMove is async void, so the 500 ms re-enable timer
            // starts without waiting for the push to finish.
            list.ItemTapped += (sender, e) =>
            {
                // リストの操作を不可
                list.IsEnabled = false;

                ((ListView)sender).SelectedItem = null;

                PageMove((e.Item as CustomCellData).Tag);

                EnableListLater();
                return;
            };


            SetControlText();
        }


        //--------------------
        // 表示イベント
        //--------------------

        /// <summary>
        /// コンテンツページのAppearingイベントメソッド
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();


            // 言語が変わっていたら画面を更新
            if (useLanguageCode != Globals.UseLanguageCode)
            {
                useLanguageCode = Globals.UseLanguageCode;

                SetControlText();
            }



            // 室内機型式選択ダイアログでAPPLYが押されなかった場合
            if (innerModel != "---" && Globals.TSEntry.AtwModel == "---")
            {
                // Restores from the field, which still holds the value from before PageMove wrote
                // "---"; if that field was already "---", nothing is restored.
                Globals.TSEntry.AtwModel = innerModel;
            }


            // 室外機型式選択ダイアログでAPPLYが押されなかった場合
            if (outerModel != "---" && Globals.TSEntry.AtwOutdoorModel == "---")
            {
                Globals.TSEntry.AtwOutdoorModel = outerModel;
            }


            // Example: innerModel "A" while the selector applied "B" triggers a rebuild, then both
            // fields become "B". SetControlText reads TSEntry directly, so updating the fields
            // after the call does not change the rows.
            if (innerModel != Globals.TSEntry.AtwModel || outerModel != Globals.TSEntry.AtwOutdoorModel)
            {
                /// 一覧更新
                SetControlText();
                innerModel = Globals.TSEntry.AtwModel;
                outerModel = Globals.TSEntry.AtwOutdoorModel;
            }
        }


        //--------------------
        // ボタンイベントメソッド
        //--------------------
        private async void PageMove(string pageName)
        {
            string selectModel;

            switch (pageName)
            {
                case "Inner":
                    selectModel = Globals.TSEntry.AtwModel;
                    // "---" marks a selection in progress; OnAppearing relies on it to tell an
                    // unapplied return from a real choice.
                    Globals.TSEntry.AtwModel = "---";
                    await this.Navigation.PushAsync(new ModelSelectorPage(ModelSelectorPage.PageId.AtwIndoor, selectModel));
                    break;

                case "Outer":
                    selectModel = Globals.TSEntry.AtwOutdoorModel;
                    Globals.TSEntry.AtwOutdoorModel = "---";
                    await this.Navigation.PushAsync(new ModelSelectorPage(ModelSelectorPage.PageId.AtwOutdoor, selectModel));
                    break;
            }
        }


        /// <summary>
        /// RESETボタンイベントメソッド
        /// </summary>
        /// <param name="sender">イベント発生オブジェクト</param>
        /// <param name="args">イベント引数</param>
        private void BtnResetOnClicked(object sender, EventArgs args)
        {
            // The fields are synced to "---" so OnAppearing does not restore the old models; TSID
            // is recomputed by SetControlText.
            Globals.TSEntry.AtwModel = "---";
            Globals.TSEntry.AtwOutdoorModel = "---";
            Globals.TSEntry.AtwOutdoorType = "---";

            innerModel = Globals.TSEntry.AtwModel;
            outerModel = Globals.TSEntry.AtwOutdoorModel;

            SetControlText();
        }


        /// <summary>
        /// DONEボタンイベントメソッド
        /// </summary>
        /// <param name="sender">イベント発生オブジェクト</param>
        /// <param name="args">イベント引数</param>
        private async void BtnDoneOnClicked(object sender, EventArgs args)
        {
            // ボタン操作を不可
            btnDone.IsEnabled = false;

            // DONE stays disabled until 500 ms after the push completes, blocking repeated pushes.
            await this.Navigation.PushAsync(new TroubleshootSelectErrorTypePage());

            EnableDoneButtonLater();
        }


        //--------------------
        // テキスト読み込み
        //--------------------
        private async void SetControlText()
        {
            // タイトル
            Title = AppResources.ATW;

            // リスト設定
            string innerModel = Globals.TSEntry.AtwModel;
            // These locals shadow the innerModel and outerModel fields, which this method never
            // changes.
            string outerModel = Globals.TSEntry.AtwOutdoorModel;

            List<CustomCellData> listItems = new List<CustomCellData>
                {
                    new CustomCellData()
                    {
                        Image = "ls_atw.png",
                        Title = AppResources.HydraulicIndoorUnit,
                        SubTitle = innerModel,
                        Disc = "disc.png",
                        Tag = "Inner",
                        TitleFontSize = Globals.LabelFontSizeMedium,
                        SubTitleFontSize = Globals.LabelFontSizeMedium
                    },
                    new CustomCellData()
                    {
                        Image = "ls_out.png",
                        Title = AppResources.OutdoorUnit,
                        SubTitle = outerModel,
                        Disc = "disc.png",
                        Tag = "Outer",
                        TitleFontSize = Globals.LabelFontSizeMedium,
                        SubTitleFontSize = Globals.LabelFontSizeMedium
                    }
                };

            BindingContext = listItems;



            // Any exception from the query is swallowed, leaving DONE and TSEntry.TSID as they
            // were; the button texts below are still set.
            try
            {
                List<ModelAtwItem> atwItems = await _dbModelAtwRepository.GetItems();

                // Example: rows (T1, X), (T1, X), (T2, X) give two pairs, so DONE is disabled and
                // TSID becomes "---".
                List<(string TSID, AtwOutdoorUnitType OutdoorUnitType)> itemsList =
                    atwItems
                    .GroupBy(m => (tsid: m.TSID, outerUnitType: m.OutdoorUnitType))
                    .Select(m => (TSID: m.Key.tsid, OutdoorUnitType: m.Key.outerUnitType))
                    .ToList();


                // リストが一件以外は
                if (itemsList.Count != 1)
                {
                    // DONEボタンを不可
                    btnDone.IsEnabled = false;
                    Globals.TSEntry.TSID = "---";
                    Globals.TSEntry.AtwOutdoorType = "---";
                }
                else
                {
                    // DONEボタンを可能にする
                    btnDone.IsEnabled = true;
                    Globals.TSEntry.TSID = itemsList[0].TSID;
                    // The outdoor unit type is stored as the string of its numeric enum value.
                    Globals.TSEntry.AtwOutdoorType = ((int)itemsList[0].OutdoorUnitType).ToString();
                }

            }
            // 例外
            catch (Exception)
            {
            }

            btnReset.Text = AppResources.Reset;
            btnDone.Text = AppResources.Done;
        }


        //--------------------
        // ユーザー動作を遅らせるため
        //--------------------

        /// <summary>
        /// リストの操作を可能にする
        /// </summary>
        async void EnableListLater()
        {
            // 暫くしてから
            await Task.Delay(500);

            // リストの操作を可能にする
            list.IsEnabled = true;
        }


        /// <summary>
        /// ボタンの操作を可能にする
        /// </summary>
        async void EnableDoneButtonLater()
        {
            // 暫くしてから
            await Task.Delay(500);

            // ボタン操作を可能にする
            btnDone.IsEnabled = true;
        }
    }
}
