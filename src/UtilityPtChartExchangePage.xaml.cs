/*
 * Converts between saturation temperature and saturation pressure for one refrigerant, using
 * bounds and two lookup tables (Celsius rows and Fahrenheit rows) that GetMinMaxValue loads from
 * PtChartRepository. Tapping or focusing a field picks the input mode; after that the slider, the
 * plus/minus keys (with a 100 ms repeat timer while held) and typed text all set ptValue, and
 * TempToPresChange or PresToTempChange fills in the other field. The _NotUseSlider and _UnitChange
 * flags stop the slider's ValueChanged events, raised when code sets the slider, from overwriting
 * ptValue. OnAppearing compares cached units, language and update date with Globals and converts
 * or clears values to match. The liquid/gas segment chooses which pressure column and bounds are
 * used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;
using System.Threading.Tasks;

namespace MobileTechnician
{
    public partial class UtilityPtChartExchangePage : ContentPage
    {
        //設定パラメータの退避
        private DateTime lastUpdateDate;
        /// <summary>
        /// These cached copies of Globals settings are taken at construction. OnAppearing compares
        /// them with Globals to find changes made while the page was hidden.
        /// </summary>
        private string useLanguageCode;
        /// <summary>
        /// Holds the unit the temperature entry text is currently in. OnAppearing still needs the
        /// old value to convert that text, so it updates this cache only after the conversion.
        /// </summary>
        private Globals.UnitTemperature useTemperatureUnit;
        /// <summary>
        /// Holds the unit the pressure entry text is currently in. It is kept until OnAppearing has
        /// converted the text, for the same reason as the temperature cache.
        /// </summary>
        private Globals.UnitPressure usePressureUnit;

        /// <summary>
        /// Provides the min/max rows and both conversion tables for the chosen refrigerant; only
        /// GetMinMaxValue reads from it.
        /// </summary>
        private readonly PtChartRepository _db = new PtChartRepository();
        private TypeRefrigerant _tr;                   //冷媒の種類
        /// <summary>
        /// Clear means neither field is selected. A plus/minus press or a slider move away from its
        /// minimum while in Clear switches the page to Temperature input.
        /// </summary>
        private PtInputMode iMode = PtInputMode.Clear; //入力モード
        /// <summary>
        /// Picks the liquid or gas pressure column and bounds. Only the segment handler sets it, so
        /// on R22/R32, where the segment is disabled, it keeps its initial value.
        /// </summary>
        private PtOutputMode oMode;                    //出力モード
        /// <summary>
        /// In Temperature mode this holds whole degrees in the current temperature unit. In
        /// Pressure mode it holds a pressure in the current display unit.
        /// </summary>
        private double ptValue = double.MinValue;      //最終確定した温度もしくは圧力
        /// <summary>
        /// Sets the step of one plus/minus press in Pressure mode. It matches the last decimal
        /// shown by GetPressureText, for example 0.01 for bar, which is shown with two decimals.
        /// </summary>
        private double PressuScale;                    //圧力キーのスケール
        /// <summary>
        /// When true, SliderOnValueChanged does not read the slider; it shows and converts ptValue
        /// instead. It is set around code that changes ptValue and the slider together.
        /// </summary>
        private bool _NotUseSlider;                    //スライダの変更を取り込まない制御フラグ
        /// <summary>
        /// When true, SliderOnValueChanged returns at once. Only OnAppearing sets it, while it
        /// re-expresses values in new units.
        /// </summary>
        private bool _UnitChange;                      //単位変更時の値取り込まない制御フラグ
        /// <summary>
        /// Becomes true once the bounds and both tables are loaded. SetSliderMinMaxValue does
        /// nothing until then.
        /// </summary>
        private bool GetDataFlg;                       //最初のデータ取出フラグ
        /// <summary>
        /// Temperature bounds are in the table's own unit. The pressure bounds below are in kPa:
        /// SetSliderMinMaxValue divides them for other units, and PresToTempChange compares them
        /// with values already converted to kPa.
        /// </summary>
        private double minTempC;                       //温度C最小値
        private double maxTempC;                       //温度C最大値
        private double minTempF;                       //温度F最小値
        private double maxTempF;                       //温度F最大値
        private double minPresL;                       //液圧力最小値
        private double maxPresL;                       //液圧力最大値
        private double minPresG;                       //ガス圧力最小値
        private double maxPresG;                       //ガス圧力最大値
        //PT換算テーブルアイテム
        private List<PtChartItem> m_ItemsC { get; set; }
        /// <summary>
        /// Both tables are lists of rows with a whole-degree Temperature and liquid and gas
        /// pressures in kPa. TempToPresChange looks for an exact temperature match;
        /// PresToTempChange picks the row with the nearest pressure.
        /// </summary>
        private List<PtChartItem> m_ItemsF { get; set; }
        //キー長押し制御
        private bool _timerRunning;
        /// <summary>
        /// Each press-and-hold increments this counter, and its timer keeps the number it got. A
        /// timer whose number is no longer current stops, so at most one repeat timer keeps
        /// stepping.
        /// </summary>
        private int _timerCount;                       //最後に始めたタイマーの番号

        //----------------------------------------
        //構築
        //----------------------------------------
        public UtilityPtChartExchangePage(TypeRefrigerant tr)
        {
            //メンバの初期化
            lastUpdateDate = Globals.LastUpdateDate;
            useLanguageCode = Globals.UseLanguageCode;
            useTemperatureUnit = Globals.UseTemperatureUnit;
            usePressureUnit = Globals.UsePressureUnit;
            _tr = tr;
            // Reads Globals.UsePressureUnit directly; OnAppearing computes it again before it
            // returns.
            PressuScale = GetPressureScale();

            // Creates the named controls, so every line below that touches a control must come
            // after this call.
            InitializeComponent();

            //キー長押し制御用フラグ初期化
            _timerRunning = false;

            //背景色
            this.BackgroundColor = Color.FromHex("#1450b3");

            //冷媒の種類指定
            _tr = tr;

            //＋－ボタン画像設定
            btnPlus.Image = "plus";
            btnMinus.Image = "minus";

            //表示テキスト設定（ロケール対応）
            SetControlText();

            //温度圧力スライダの最小値最大値をDBから取得する（ここで最小値最大値を取得し値表示部初期化後、値を取得すると値表示欄が歪むので）
            GetMinMaxValue();

            //温度圧力表示欄の変更イベント取得準備
            //温度部のイベント
            TapGestureRecognizer tempLabelTap = new TapGestureRecognizer();
            // Removes focus from the pressure entry before switching to temperature input.
            tempLabelTap.Tapped += (sender, e) =>
            {
                //圧力側のフォーカスをはずす
                presEntry.Unfocus();
                //温度入力に切り替える
                TemperatureClicked(sender, e);
            };
            // One recognizer serves both the title label and the unit label, so tapping either
            // selects temperature input.
            tempTitle.GestureRecognizers.Add(tempLabelTap);
            tempUnit.GestureRecognizers.Add(tempLabelTap);
            // Focusing the entry also selects temperature input. When the page is already in
            // Temperature mode, TemperatureClicked only refreshes the colours.
            tempEntry.Focused += (sender, e) =>
            {
                //温度入力に切り替える
                TemperatureClicked(sender, e);
            };
            // Leaving the entry commits typed text through TempTextCompleted, which acts only in
            // Temperature mode.
            tempEntry.Unfocused += (sender, e) =>
            {
                //文字が変更された
                TempTextCompleted(sender, e);
            };

            //圧力部のイベント
            TapGestureRecognizer presLabelTap = new TapGestureRecognizer();
            // The pressure side mirrors the temperature side: it unfocuses the temperature entry,
            // then switches to pressure input.
            presLabelTap.Tapped += (sender, e) =>
            {
                //温度側のフォーカスをはずす
                tempEntry.Unfocus();
                //圧力入力に切り替える
                PressureClicked(sender, e);
            };
            // One recognizer serves both the pressure title and the pressure unit label.
            presTitle.GestureRecognizers.Add(presLabelTap);
            presUnit.GestureRecognizers.Add(presLabelTap);
            // Focusing the pressure entry selects pressure input; nothing changes beyond colour if
            // that mode is already active.
            presEntry.Focused += (sender, e) =>
            {
                //圧力入力に切り替える
                PressureClicked(sender, e);
            };
            // Leaving the pressure entry commits typed text through PresTextCompleted, which acts
            // only in Pressure mode.
            presEntry.Unfocused += (sender, e) =>
            {
                //文字が変更された
                PresTextCompleted(sender, e);
            };


            //温度表示欄フォントサイズ
            tempEntry.FontSize = Globals.LabelFontSizeLarge;
            presEntry.FontSize = Globals.LabelFontSizeLarge;

            //冷媒種別表示
            RefType.Text = _tr.ToString();
            RefType.TextColor = Color.FromHex("#1450b3");
            RefType.FontSize = Globals.LabelFontSizeMedium;
            RefType.FontAttributes = FontAttributes.Bold;

            //R22とR32はAG1しかないので液ガスの選択はできない
            if (_tr == TypeRefrigerant.R22 || _tr == TypeRefrigerant.R32)
            {
                // The ValueChanged handler is attached only at the end of the constructor, so this
                // reset does not run it and oMode keeps its initial value.
                scType.IsEnabled = false;
                scType.SelectedIndex = -1;
            }

            //マイナスボタン背景色
            btnMinus.BackgroundColor = Color.Transparent;
            //プラスボタン背景色
            btnPlus.BackgroundColor = Color.Transparent;

            //スライダのイベント
            sliderPt.ValueChanged += (sender, e) =>
            {
                // A value change and a touch-down both run the same handler. In Clear mode a touch
                // on a slider still at its minimum leaves the mode unchanged.
                SliderOnValueChanged(sender, e);
            };
            sliderPt.TouchDown += (sender, e) =>
            {
                // In Clear mode this switches to Temperature input only if the value is not at the
                // minimum.
                SliderOnValueChanged(sender, e);
            };

            //液ガス切換えのイベント
            scType.ValueChanged += CallBackEventValueChanged;
        }

        //----------------------------------------
        //表示時
        //----------------------------------------
        protected override async void OnAppearing()
        {
            // The method is async void. The awaited reload below lets the rest of this method run
            // only after the tables are present.
            base.OnAppearing();

            //画面を切り替えて戻ってきた時に制御されないように値を見ないフラグON
            _NotUseSlider = true;

            //一時停止による更新（AboutClickで実装）
            if (lastUpdateDate != Globals.LastUpdateDate)
            {
                // A changed update date means the bounds and tables may be stale, so they are
                // loaded again; GetMinMaxValue then clears the page itself.
                lastUpdateDate = Globals.LastUpdateDate;
                await GetMinMaxValue();
                //各種データ更新
                useTemperatureUnit = Globals.UseTemperatureUnit;
                usePressureUnit = Globals.UsePressureUnit;
                // This leaves iMode at Clear, so the Clear branch below also runs and adopts the
                // units a second time.
                BtnClearOnClicked(null, null);
                //表示
                SetControlText();
            }
            //言語変更
            if (useLanguageCode != Globals.UseLanguageCode)
            {
                // A language change needs only new labels; the values stay as they are.
                useLanguageCode = Globals.UseLanguageCode;
                SetControlText();
            }

            //クリアモードの場合は単位切換えを反映する必要なし（クリアをしながら単位切替）
            if (iMode == PtInputMode.Clear)
            {
                //各種データ更新
                useTemperatureUnit = Globals.UseTemperatureUnit;
                // In Clear mode there are no entered values to convert, so the new units are
                // adopted and the page is cleared.
                usePressureUnit = Globals.UsePressureUnit;
                BtnClearOnClicked(null, null);

                //単位変更を反映
                SetControlText();
            }
            //温度モードの場合、戻ってきた時に単位変更していたら切り替える
            else if (iMode == PtInputMode.Temperature)
            {
                // A change to either unit makes both fields be recomputed from the temperature
                // entry, which is the field the user controls.
                if (useTemperatureUnit != Globals.UseTemperatureUnit || usePressureUnit != Globals.UsePressureUnit)
                {
                    // Keeps the ValueChanged events raised by the bound and value changes below
                    // from overwriting ptValue.
                    _UnitChange = true;

                    // Only the pressure cache is updated here. The temperature cache must keep the
                    // old unit until the text has been converted.
                    usePressureUnit = Globals.UsePressureUnit;

                    //最大最小値で単位が変わるので最初にいったんクリアしておかないとだめ
                    sliderPt.Maximum = double.MaxValue;
                    sliderPt.Minimum = double.MinValue;

                    //入力欄
                    if (!string.IsNullOrEmpty(tempEntry.Text))
                    {
                        //温度単位
                        if (useTemperatureUnit != Globals.UseTemperatureUnit)
                        {
                            double dtmp;
                            // The cache still holds the old unit. For example, old unit F with
                            // text "68" gives 20 in C.
                            if (useTemperatureUnit == Globals.UnitTemperature.F)
                            {
                                dtmp = Globals.ExchangeTempFtoC(double.Parse(tempEntry.Text, Globals.BaseCulture.NumberFormat));
                            }
                            else
                            {
                                dtmp = Globals.ExchangeTempCtoF(double.Parse(tempEntry.Text, Globals.BaseCulture.NumberFormat));
                            }
                            // The result is rounded to whole degrees, for example 70 F gives 21.11
                            // C, shown as "21". The int.Parse calls that follow need this
                            // whole-number text.
                            tempEntry.Text = GetTemparatureText(dtmp);

                        }

                        //ここで換算中の値をいったん入れておけば、この後圧力を変更しても値が残る
                        ptValue = int.Parse(tempEntry.Text);

                        //圧力も更新
                        TempToPresChange(int.Parse(tempEntry.Text));
                    }

                    //温度単位保留
                    useTemperatureUnit = Globals.UseTemperatureUnit;

                    //温度スライダの最小値最大値を更新する
                    SetSliderMinMaxValue();

                    //温度入力部が空だったら表示欄に最小値
                    if (string.IsNullOrEmpty(tempEntry.Text))
                    {
                        // With an empty entry, the slider is parked at the new range's minimum.
                        ptValue = sliderPt.Minimum;
                    }

                    //単位切換えの反映
                    //表示
                    SetControlText();
                    // _UnitChange is still true here, so the ValueChanged this may raise is
                    // ignored.
                    sliderPt.Value = ptValue;

                    // From here, slider events are read normally again.
                    _UnitChange = false;
                }
            }
            //圧力モードの場合、戻ってきた時に単位変更していたら切り替える
            else if (iMode == PtInputMode.Pressure)
            {
                // A change to either unit makes both fields be recomputed from the pressure entry.
                if (usePressureUnit != Globals.UsePressureUnit || useTemperatureUnit != Globals.UseTemperatureUnit)
                {
                    // Suppresses the slider handler during the bound and value changes below, as
                    // in the temperature branch.
                    _UnitChange = true;

                    // Only the temperature cache is updated here. The pressure cache keeps the old
                    // unit for the conversion call.
                    useTemperatureUnit = Globals.UseTemperatureUnit;

                    //最大最小値で単位が変わるので最初にいったんクリアしておかないとだめ
                    sliderPt.Maximum = double.MaxValue;
                    // The slider is widened before new bounds are set, so SetSliderMinMaxValue
                    // cannot set a Minimum above the Maximum.
                    sliderPt.Minimum = double.MinValue;

                    //入力欄
                    if (!string.IsNullOrEmpty(presEntry.Text))
                    {
                        //圧力単位
                        if (usePressureUnit != Globals.UsePressureUnit)
                        {
                            // The helper is given the old cached unit and the text parsed with
                            // BaseCulture.
                            double dtmp = Globals.ExchangePressureUseUnitToUseUnit(usePressureUnit, double.Parse(presEntry.Text, Globals.BaseCulture.NumberFormat));
                            // The converted value is formatted with the decimals of the new unit,
                            // for example two for bar.
                            presEntry.Text = GetPressureText(dtmp);
                        }

                        //ここで換算中の値をいったん入れておけば、この後温度を変更しても値が残る
                        ptValue = double.Parse(presEntry.Text, Globals.BaseCulture.NumberFormat);

                        //温度も更新
                        PresToTempChange(double.Parse(presEntry.Text, Globals.BaseCulture.NumberFormat));
                    }

                    //圧力単位保留
                    usePressureUnit = Globals.UsePressureUnit;

                    //圧力スライダの最小値最大値を更新する
                    SetSliderMinMaxValue();

                    //圧力入力部が空だったら表示欄に最小値
                    if (string.IsNullOrEmpty(presEntry.Text))
                    {
                        // With an empty entry, the slider is parked at the new pressure minimum.
                        ptValue = sliderPt.Minimum;
                    }

                    //単位切換えの反映
                    //表示
                    SetControlText();
                    sliderPt.Value = ptValue;

                    // From here, slider events are read normally again.
                    _UnitChange = false;
                }
            }

            //抜ける前にスケール更新
            PressuScale = GetPressureScale();

            // Slider events raised from here on update ptValue again.
            _NotUseSlider = false;
        }

        //----------------------------------------
        //温度圧力最大最小値取得
        //----------------------------------------
        private async Task GetMinMaxValue()
        {
            // Any exception, including one from the repository, is swallowed. GetDataFlg then
            // stays false, and the previous bounds and tables are kept.
            try
            {
                //登録済の記録を読む
                List<PtChartItem_MinMaxValue> items = await _db.GetSliderValue(_tr);

                // Exactly four rows are expected, one for each of TempC, TempF, PresL and PresG.
                // Any other count leaves everything as it was.
                if (items.Count != 4)
                {
                    return;
                }

                foreach (PtChartItem_MinMaxValue ele in items)
                {
                    switch (ele.Type)
                    {
                        case "TempC":
                            minTempC = ele.MinValue;
                            maxTempC = ele.MaxValue;
                            break;
                        case "TempF":
                            minTempF = ele.MinValue;
                            maxTempF = ele.MaxValue;
                            break;
                        case "PresL":
                            minPresL = ele.MinValue;
                            maxPresL = ele.MaxValue;
                            break;
                        case "PresG":
                            minPresG = ele.MinValue;
                            maxPresG = ele.MaxValue;
                            break;
                        default:
                            // An unknown type name stops loading before the tables. Bounds from
                            // rows already handled stay assigned, and GetDataFlg stays false.
                            return;
                    }
                }

                // Loads both tables, so a later unit switch needs no further database access.
                m_ItemsC = await _db.GetItems(_tr, Globals.UnitTemperature.C);
                m_ItemsF = await _db.GetItems(_tr, Globals.UnitTemperature.F);

                // From now on, SetSliderMinMaxValue applies bounds.
                GetDataFlg = true;

                //データ取り終わってからスライダの最小値最大値を設定（先にやると値表示欄が縮む（フォントが大きくなる））
                BtnClearOnClicked(this, null);
            }
            catch (Exception)
            {
            }
        }

        //----------------------------------------
        //スライダ最小値最大値更新
        //----------------------------------------
        private void SetSliderMinMaxValue()
        {
            // Before the data is loaded, all bound fields are still zero, so nothing is applied.
            if (!GetDataFlg) return;

            try
            {
                // Clear mode uses the temperature range, so the slider shows the temperature scale
                // when nothing is selected.
                if (iMode == PtInputMode.Temperature || iMode == PtInputMode.Clear)
                {
                    //温度
                    //スライダはセットしておかないと、値変化しないときに変化判定がうまくいかず表示に値が残る
                    //直前スライダ最大値で計算してしまうと、温度液ガスを切り替えたときにスライダに現在値が最大値を超えているにもかかわらず、値を計算してしまいスライダ最大値より大きな値になって表示されてしまう
                    if (Globals.UseTemperatureUnit == Globals.UnitTemperature.C)
                    {
                        // Setting the bounds in this order keeps Minimum at or below Maximum at
                        // each step. If the old Maximum is below the new minimum, Maximum is
                        // raised first; otherwise Minimum is lowered first.
                        if (sliderPt.Maximum < minTempC)
                        {
                            sliderPt.Maximum = maxTempC;
                            sliderPt.Minimum = minTempC;
                        }
                        else
                        {
                            sliderPt.Minimum = minTempC;
                            sliderPt.Maximum = maxTempC;
                        }
                    }
                    else
                    {
                        if (sliderPt.Maximum < minTempF)
                        {
                            sliderPt.Maximum = maxTempF;
                            sliderPt.Minimum = minTempF;
                        }
                        else
                        {
                            sliderPt.Minimum = minTempF;
                            sliderPt.Maximum = maxTempF;
                        }
                    }

                    //クリアのときはスライダ画面移動がないのでスライダ最小値を設定
                    if (iMode == PtInputMode.Clear)
                    {
                        // Parks the slider at the minimum, which SliderOnValueChanged treats as no
                        // move in Clear mode.
                        sliderPt.Value = sliderPt.Minimum;
                    }
                }
                else
                {
                    //圧力
                    double minPLT;
                    double maxPLT;
                    double minPGT;
                    double maxPGT;

                    //圧力単位
                    switch (Globals.UsePressureUnit)
                    {
                        // The stored bounds are in kPa. For example, 1500 kPa gives 1.5 MPa, 15
                        // bar and about 217.5 psi (1500 / 6.895).
                        case Globals.UnitPressure.Mpa:
                            minPLT = minPresL / 1000.0;
                            maxPLT = maxPresL / 1000.0;
                            minPGT = minPresG / 1000.0;
                            maxPGT = maxPresG / 1000.0;
                            break;
                        case Globals.UnitPressure.bar:
                            minPLT = minPresL / 100.0;
                            maxPLT = maxPresL / 100.0;
                            minPGT = minPresG / 100.0;
                            maxPGT = maxPresG / 100.0;
                            break;
                        case Globals.UnitPressure.psi:
                            minPLT = minPresL / 6.895; //kPaをPSIに変換
                            maxPLT = maxPresL / 6.895;
                            minPGT = minPresG / 6.895;
                            maxPGT = maxPresG / 6.895;
                            break;
                        // Any unit other than the three above is treated as kPa, and the stored
                        // values are used unchanged.
                        default:
                            //kPa
                            minPLT = minPresL;
                            maxPLT = maxPresL;
                            minPGT = minPresG;
                            maxPGT = maxPresG;
                            break;
                    }

                    //液ガス
                    if (oMode == PtOutputMode.Liquid)
                    {
                        // Uses the same ordering rule as the temperature branch, so Minimum never
                        // exceeds Maximum while the two are set.
                        if (sliderPt.Maximum < minPLT)
                        {
                            sliderPt.Maximum = maxPLT;
                            sliderPt.Minimum = minPLT;
                        }
                        else
                        {
                            sliderPt.Minimum = minPLT;
                            sliderPt.Maximum = maxPLT;
                        }
                    }
                    else
                    {
                        if (sliderPt.Maximum < minPGT)
                        {
                            sliderPt.Maximum = maxPGT;
                            sliderPt.Minimum = minPGT;
                        }
                        else
                        {
                            sliderPt.Minimum = minPGT;
                            sliderPt.Maximum = maxPGT;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        //----------------------------------------
        //レイアウト変更
        //----------------------------------------
        protected override void OnSizeAllocated(double width, double height)
        {
            // The catch below swallows any exception from the size requests.
            base.OnSizeAllocated(width, height);

            try
            {
                //表示欄サイズ
                btnTemp.WidthRequest = width + 16;
                // Both display buttons are 16 wider than the page and 66 high.
                btnTemp.HeightRequest = 66;
                btnPres.WidthRequest = width + 16;
                btnPres.HeightRequest = 66;

                //単位欄幅（40は左右隙間）
                tempUnit.WidthRequest = (width - 40) / 6;
                tempEntry.WidthRequest = tempUnit.WidthRequest * 2;
                // For example, a page width of 400 gives a unit column of 60, an entry of 120 and
                // a title of 400 - 40 - 60 - 120 = 180.
                tempTitle.WidthRequest = width - 40 - tempUnit.WidthRequest - tempEntry.WidthRequest;

                //単位欄幅を温度に合わせる
                presUnit.WidthRequest = tempUnit.WidthRequest;
                // The pressure row reuses the widths worked out for the temperature row, so the
                // two rows line up.
                presEntry.WidthRequest = tempEntry.WidthRequest;
                presTitle.WidthRequest = tempTitle.WidthRequest;

                //＋－ボタンサイズ
                btnMinus.WidthRequest = tempUnit.WidthRequest - 6;
                // Each plus/minus button is 6 narrower than the unit column, for example 54 when
                // the column is 60.
                btnPlus.WidthRequest = tempUnit.WidthRequest - 6;
            }
            catch (Exception)
            {
            }
        }

        //----------------------------------------
        //セグメント変更
        //----------------------------------------
        void CallBackEventValueChanged(object sender, EventArgs args)
        {
            // The catch resets _NotUseSlider, so a failure here does not leave slider input
            // blocked.
            try
            {
                //スライダの動きを見ないように制御
                _NotUseSlider = true;

                //選んだ値取得
                if ((sender as SegmentedControl).SelectedValue == scTypeGas.Text)
                {
                    // The selected value is compared with the gas label text set by
                    // SetControlText. Any other selection counts as Liquid.
                    oMode = PtOutputMode.Gas;
                }
                else
                {
                    oMode = PtOutputMode.Liquid;
                }

                //最大最小値で液ガスが変わるので最初にいったんクリアしておかないとだめ
                sliderPt.Maximum = double.MaxValue;
                // The slider is widened before SetSliderMinMaxValue applies the other column's
                // bounds.
                sliderPt.Minimum = double.MinValue;

                //温度優先で換算
                if (iMode == PtInputMode.Temperature)
                {
                    if (!string.IsNullOrEmpty(tempEntry.Text))
                    {
                        // The temperature is kept and the pressure is looked up again in the newly
                        // chosen column.
                        TempToPresChange(int.Parse(tempEntry.Text));
                    }
                }
                else if (iMode == PtInputMode.Pressure)
                {
                    if (!string.IsNullOrEmpty(presEntry.Text))
                    {
                        double value;
                        // Text that fails to parse gives 0. PresToTempChange then clamps it into
                        // the new column's range and looks up a temperature.
                        double.TryParse(presEntry.Text, NumberStyles.Any, Globals.BaseCulture.NumberFormat, out value);
                        PresToTempChange(value);
                    }
                }

                //スライダの最小値最大値を更新する
                SetSliderMinMaxValue();

                // The catch below resets this flag the same way if anything above throws.
                _NotUseSlider = false;
            }
            catch (Exception)
            {
                _NotUseSlider = false;
            }
        }

        //----------------------------------------
        //圧力マイナスボタン
        //----------------------------------------
        void BtnMinusOnClicked(object sender, EventArgs args)
        {
            // The flag is set while CountDown changes ptValue and the slider together. The
            // ValueChanged this raises then shows ptValue instead of reading the slider back.
            _NotUseSlider = true;
            CountDown();
            _NotUseSlider = false;
        }

        //----------------------------------------
        //圧力マイナスボタン(押しっぱなし）
        //----------------------------------------
        void MinusTouchDown(object sender, EventArgs args)
        {
            // The flag stays true for the whole hold. It is cleared at the minimum, by
            // MinusTouchUp, or by the timer when it reaches the bound.
            _NotUseSlider = true;

            // The first step happens at once; the timer adds further steps.
            CountDown();

            //最小値以下なら
            if (ptValue <= sliderPt.Minimum)
            {
                // Already at the minimum, so no timer is started.
                _timerRunning = false;
                _NotUseSlider = false;
                return;
            }

            //最小値を超えたら継続する
            //押下げ継続中フラグON
            _timerRunning = true;
            // The timer repeats a step every 100 ms while _timerRunning is set. It stops by
            // returning false, either at the minimum, after MinusTouchUp clears the flag, or when
            // a new press has started a timer of its own.
            var timerCount = ++_timerCount;
            // The counter value is captured here, so a timer left over from an earlier press sees
            // a newer _timerCount and stops.
            Device.StartTimer(TimeSpan.FromMilliseconds(100.0), () =>
            {
                //押下げ継続中
                if (_timerRunning && timerCount == _timerCount)
                {
                    //キーダウン処理
                    CountDown();
                    //最小値以下なら処理終わり
                    if (ptValue <= sliderPt.Minimum)
                    {
                        //継続フラグOFF
                        _timerRunning = false;
                        _NotUseSlider = false;
                        // Returning false stops Device.StartTimer from calling again.
                        return false;
                    }
                    return true;
                }
                // The flag was cleared by a touch-up, or a newer press owns the counter, so this
                // timer ends.
                return false;
            });

        }

        //----------------------------------------
        //圧力マイナスボタン上げる
        //----------------------------------------
        void MinusTouchUp(object sender, EventArgs args)
        {
            //push up と Cancelledが同時にくるので、フラグを二回作って処理すると２回処理する。そのために１つのフラグで
            //push up と Cancelledの行き先で制御する
            //押下げ継続中フラグOFF
            _timerRunning = false;
            //スライダの値を取り込むように変更
            _NotUseSlider = false;
        }

        /// <summary>
        /// In Clear mode the first press only selects temperature input and shows the minimum.
        /// Otherwise it steps down one degree or one PressuScale, and stops at the slider's
        /// minimum.
        /// </summary>
        void CountDown()
        {
            if (iMode == PtInputMode.Clear)
            {
                // TemperatureClicked leaves the slider at its minimum, the entries empty and
                // _NotUseSlider false. SliderOnValueChanged then reads that minimum, shows it and
                // converts it.
                TemperatureClicked(null, null);
                SliderOnValueChanged(null, null);
                return;
            }

            // At or below the minimum the value is pinned there instead of being stepped.
            if (ptValue <= sliderPt.Minimum)
            {
                ptValue = sliderPt.Minimum;
                sliderPt.Value = sliderPt.Minimum;

                if (iMode == PtInputMode.Temperature)
                {
                    if (string.IsNullOrEmpty(tempEntry.Text))
                    {
                        // An empty entry is filled with the minimum, and the other field is
                        // converted from it, so a press at the lower bound still shows a value.
                        tempEntry.Text = GetTemparatureText(sliderPt.Value);
                        TempToPresChange(int.Parse(tempEntry.Text));
                    }
                }
                else if (iMode == PtInputMode.Pressure)
                {
                    if (string.IsNullOrEmpty(presEntry.Text))
                    {
                        presEntry.Text = GetPressureText(sliderPt.Value);
                        PresToTempChange(double.Parse(presEntry.Text, Globals.BaseCulture.NumberFormat));
                    }
                }
                return;
            }

            // Temperature steps by one whole degree.
            if (iMode == PtInputMode.Temperature)
            {
                //1ずつ引く
                ptValue--;
                // The slider event raised here finds _NotUseSlider set by the caller, so it shows
                // and converts ptValue.
                sliderPt.Value--;
            }
            else
            {
                //圧力の場合、表示単位に合わせたスケールで引く（単位が変わることがあるのでここで判定して処理する）
                ptValue -= PressuScale;
                // For example, in bar each press lowers the value by 0.01.
                sliderPt.Value -= PressuScale;
            }
        }

        //----------------------------------------
        //圧力プラスボタン
        //----------------------------------------
        void BtnPlusOnClicked(object sender, EventArgs args)
        {
            // As with minus, the flag makes the slider event show ptValue instead of reading the
            // slider.
            _NotUseSlider = true;
            CountUp();
            _NotUseSlider = false;
        }

        //----------------------------------------
        //圧力プラスボタン（押しっぱなし）
        //----------------------------------------
        void PlusTouchDown(object sender, EventArgs args)
        {
            // The flag stays true until the timer reaches the maximum or PlusTouchUp clears it.
            _NotUseSlider = true;

            // The first step happens at once.
            CountUp();

            //最大値超えなら処理終わり
            if (ptValue >= sliderPt.Maximum)
            {
                // Already at the maximum, so no timer is started.
                _timerRunning = false;
                _NotUseSlider = false;
                return;
            }

            //押下げ継続中フラグON
            _timerRunning = true;
            var timerCount = ++_timerCount;
            // Works like the minus timer: each tick steps up while this press still owns
            // _timerCount and the button is held.
            Device.StartTimer(TimeSpan.FromMilliseconds(100.0), () =>
            {
                //押下げ継続中
                if (_timerRunning && timerCount == _timerCount)
                {
                    //キーダウン処理
                    CountUp();
                    //最大値超えなら処理終わり
                    if (ptValue >= sliderPt.Maximum)
                    {
                        //継続フラグOFF
                        _timerRunning = false;
                        _NotUseSlider = false;
                        // Returning false stops Device.StartTimer from calling again.
                        return false;
                    }
                    return true;
                }
                // This timer was released by a touch-up or replaced by a newer press.
                return false;
            });
        }

        //----------------------------------------
        //圧力プラスボタン上げる
        //----------------------------------------
        void PlusTouchUp(object sender, EventArgs args)
        {
            //押下げ継続中フラグOFF
            _timerRunning = false;
            //スライダの値を取り込むように変更
            _NotUseSlider = false;
        }

        /// <summary>
        /// Mirrors CountDown, with two differences. At the maximum it pins the value without
        /// filling an empty entry. An empty entry in the active mode is filled from the slider's
        /// current value instead of being stepped.
        /// </summary>
        void CountUp()
        {
            if (iMode == PtInputMode.Clear)
            {
                TemperatureClicked(null, null);
                SliderOnValueChanged(null, null);
                return;
            }

            // Any value at or above the maximum is pinned to it.
            if (ptValue >= sliderPt.Maximum)
            {
                //最大値を超えていたら最大値を入れる
                ptValue = sliderPt.Maximum;
                sliderPt.Value = sliderPt.Maximum;
                return;
            }

            if (iMode == PtInputMode.Temperature)
            {
                //温度入力部が未入力だったら表示欄にスライダ値を使う
                if (string.IsNullOrEmpty(tempEntry.Text))
                {
                    // The first press after selecting a mode shows the slider's current value,
                    // usually the minimum, instead of one step above it.
                    tempEntry.Text = GetTemparatureText(sliderPt.Value);
                    TempToPresChange(int.Parse(tempEntry.Text));
                }
                else
                {
                    //1ずつ足す
                    ptValue++;
                    // The slider event raised here shows ptValue because the caller set
                    // _NotUseSlider.
                    sliderPt.Value++;
                }
            }
            else
            {
                //圧力入力部が未入力だったら表示欄にスライダ値を使う
                if (string.IsNullOrEmpty(presEntry.Text))
                {
                    presEntry.Text = GetPressureText(sliderPt.Value);
                    PresToTempChange(double.Parse(presEntry.Text, Globals.BaseCulture.NumberFormat));
                }
                else
                {
                    //圧力の場合、表示単位に合わせたスケールで足す
                    ptValue += PressuScale;
                    // The pressure step follows the display unit, for example 1 for kPa and psi.
                    sliderPt.Value += PressuScale;
                }
            }
        }

        //----------------------------------------
        //圧力スライダ
        //----------------------------------------
        void SliderOnValueChanged(object sender, EventArgs args)
        {
            // Parse and lookup failures are swallowed, and the fields keep what they had.
            try
            {
                //単位変更中は値取り込まない
                if (_UnitChange)
                {
                    // OnAppearing is re-expressing values in new units, so this event is ignored.
                    return;
                }

                // Colours are refreshed on every event, so they follow mode changes made below.
                ChangeSelectColor();

                if (iMode == PtInputMode.Clear)
                {
                    //スライダの変更を捕まえたら温度入力に切り替える
                    if (sliderPt.Value != sliderPt.Minimum)
                    {
                        // This is the value used only when _NotUseSlider is true. Otherwise the
                        // next step overwrites it with the slider reading.
                        iMode = PtInputMode.Temperature;
                        ptValue = sliderPt.Minimum;
                        ChangeSelectColor();
                    }
                }

                //温度
                if (iMode == PtInputMode.Temperature)
                {
                    // The slider value goes through the display format, so ptValue stays whole:
                    // for example, 23.6 becomes "24", which becomes 24.
                    if (!_NotUseSlider)
                    {
                        ptValue = double.Parse(GetTemparatureText(sliderPt.Value), Globals.BaseCulture.NumberFormat);
                    }
                    //表示
                    tempEntry.Text = GetTemparatureText(ptValue);
                    //圧力換算
                    TempToPresChange((int)ptValue);
                }//圧力
                else if (iMode == PtInputMode.Pressure)
                {
                    // The slider value is rounded to the unit's decimals, for example 12.3456 bar
                    // becomes 12.35.
                    if (!_NotUseSlider)
                    {
                        //アイドル状態の場合に計算（入力モード中の矢印キー押下の場合も含む）
                        ptValue = double.Parse(GetPressureText(sliderPt.Value), Globals.BaseCulture.NumberFormat);
                    }
                    //表示
                    presEntry.Text = GetPressureText(ptValue);
                    //温度換算
                    PresToTempChange(ptValue);
                }
            }
            catch (Exception)
            {
            }
        }

        //----------------------------------------
        //温度入力完了
        //----------------------------------------
        void TempTextCompleted(object sender, EventArgs args)
        {
            // Any exception, such as an overflow in Convert.ToInt32 for a huge number, is caught
            // and only resets the flag.
            try
            {
                // Keeps the slider event raised below from replacing the committed value with a
                // slider reading.
                _NotUseSlider = true;

                // In other modes the typed text is not committed here.
                if (iMode == PtInputMode.Temperature)
                {
                    //文字列が入力されていたらスライダ値を算出する
                    if (!string.IsNullOrEmpty(tempEntry.Text))
                    {
                        //温度入力の結果変換を試みる（だめなら0)
                        int ivalue;
                        // Convert.ToInt32 rounds half to even, so 20.5 gives 20 and 21.5 gives 22.
                        // Text that fails to parse gives 0.
                        double value;
                        if (!double.TryParse(tempEntry.Text, NumberStyles.Number, Globals.BaseCulture.NumberFormat, out value))
                        {
                            //入力不正の場合は0に置き換える
                            ivalue = 0;
                        }
                        else
                        {
                            //数値に変換し四捨五入している
                            ivalue = Convert.ToInt32(value);
                        }

                        //ptValueをここで四捨五入した値に入れ替える
                        ptValue = ivalue;
                        // The entry shows the rounded value too: the slider does not rewrite it when
                        // its value stays, and other handlers int.Parse this text.
                        tempEntry.Text = GetTemparatureText(ivalue);
                        // The slider clamps this to its bounds. With the flag set, its event shows
                        // and converts ptValue.
                        sliderPt.Value = ivalue;
                        // TempToPresChange also clamps out-of-range values, rewriting both the
                        // entry and ptValue.
                        TempToPresChange(ivalue);
                    }
                }

                // The catch below resets this flag too.
                _NotUseSlider = false;

            }
            catch (Exception)
            {
                _NotUseSlider = false;
            }
        }

        //----------------------------------------
        //温度から圧力に換算する
        //----------------------------------------
        void TempToPresChange(int valueTemp)
        {
            // Any exception ends the method silently, leaving every field as it was set up to that
            // point.
            try
            {
                int newPress;

                //温度の入力制限チェック
                bool errFlg = false;
                // The bounds are in the current temperature unit and are cut to whole numbers by
                // the int cast. For example, an input of max + 5 becomes max.
                if (Globals.UseTemperatureUnit == Globals.UnitTemperature.C)
                {
                    if (minTempC > valueTemp)
                    {
                        valueTemp = (int)minTempC;
                        errFlg = true;
                    }
                    if (maxTempC < valueTemp)
                    {
                        valueTemp = (int)maxTempC;
                        errFlg = true;
                    }
                }
                else
                {
                    if (minTempF > valueTemp)
                    {
                        valueTemp = (int)minTempF;
                        errFlg = true;
                    }
                    if (maxTempF < valueTemp)
                    {
                        valueTemp = (int)maxTempF;
                        errFlg = true;
                    }
                }
                //最大最小で切った場合は温度入力欄を切った値で補完する
                if (errFlg)
                {
                    // The entry shows the clamped whole value, and ptValue is re-read from that
                    // text.
                    tempEntry.Text = valueTemp.ToString(Globals.BaseCulture.NumberFormat);
                    double.TryParse(tempEntry.Text, NumberStyles.Number, Globals.BaseCulture.NumberFormat, out ptValue);
                }

                if (oMode == PtOutputMode.Liquid)
                {
                    //液
                    if (Globals.UseTemperatureUnit == Globals.UnitTemperature.C)
                    {
                        // Needs a row whose Temperature equals the clamped whole value.
                        newPress = m_ItemsC.Find(x => x.Temperature == valueTemp).LiquidPressure;
                    }
                    else
                    {
                        newPress = m_ItemsF.Find(x => x.Temperature == valueTemp).LiquidPressure;
                    }
                }
                else
                {
                    //ガス
                    if (Globals.UseTemperatureUnit == Globals.UnitTemperature.C)
                    {
                        newPress = m_ItemsC.Find(x => x.Temperature == valueTemp).GasPressure;
                    }
                    else
                    {
                        newPress = m_ItemsF.Find(x => x.Temperature == valueTemp).GasPressure;
                    }
                }

                //単位変換
                double presConv = Globals.ExchangePressureKpaToUseUnit(Globals.UsePressureUnit, newPress);

                //入力モードによって出力先を切り替える
                if (iMode == PtInputMode.Temperature)
                {
                    //表示
                    presEntry.Text = GetPressureText(presConv);
                }
                else
                {
                    // When not in Temperature mode, the pressure result becomes the value that the
                    // slider drives.
                    ptValue = presConv;
                    sliderPt.Value = presConv;
                }
            }
            catch (Exception)
            {
            }
        }

        //----------------------------------------
        //圧力入力完了
        //----------------------------------------
        void PresTextCompleted(object sender, EventArgs args)
        {
            // The catch resets the flag, so a failure does not block slider input.
            try
            {
                _NotUseSlider = true;

                // In other modes the typed text is not committed here.
                if (iMode == PtInputMode.Pressure)
                {
                    //文字列が入力されていたらスライダ値を算出する
                    if (!string.IsNullOrEmpty(presEntry.Text))
                    {
                        //入力値変換を試みる
                        double value;
                        // Text that fails to parse gives 0. Unlike temperature, the value is not
                        // rounded.
                        double.TryParse(presEntry.Text, NumberStyles.Any, Globals.BaseCulture.NumberFormat, out value);
                        ptValue = value;
                        // The slider clamps this to its bounds; PresToTempChange clamps the
                        // conversion on its own.
                        sliderPt.Value = value;
                        //圧力から温度換算
                        PresToTempChange(value);
                    }
                }

                // The catch below resets this flag too.
                _NotUseSlider = false;

            }
            catch (Exception)
            {
                _NotUseSlider = false;
            }
        }

        //----------------------------------------
        //圧力から温度に換算する
        //----------------------------------------
        void PresToTempChange(double valuePres)
        {
            // Converts the display-unit pressure to kPa, clamps it to the bounds of the chosen
            // column, and picks the table row with the nearest pressure.
            try
            {
                int newTemp;
                // Holds the smallest absolute gap between the input and any row's pressure in the
                // column.
                double minSub;

                //圧力単位変換
                valuePres = Globals.ExchangePressureUseUnitToKpa(Globals.UsePressureUnit, valuePres);

                //圧力の入力制限チェック
                bool errFlg = false;
                // The comparison is in kPa, the unit of both the bounds and the table.
                if (oMode == PtOutputMode.Liquid)
                {
                    if (minPresL > valuePres)
                    {
                        valuePres = minPresL;
                        errFlg = true;
                    }
                    if (maxPresL < valuePres)
                    {
                        valuePres = maxPresL;
                        errFlg = true;
                    }
                }
                else
                {
                    if (minPresG > valuePres)
                    {
                        valuePres = minPresG;
                        errFlg = true;
                    }
                    if (maxPresG < valuePres)
                    {
                        valuePres = maxPresG;
                        errFlg = true;
                    }
                }

                //最大最小で切った場合は圧力入力欄を切った値で補完する(単位変換して）
                if (errFlg)
                {
                    //圧力単位変換
                    double presConv = Globals.ExchangePressureKpaToUseUnit(Globals.UsePressureUnit, valuePres);
                    // The entry shows the clamped value in the display unit, and ptValue is
                    // re-read from that rounded text.
                    presEntry.Text = GetPressureText(presConv);
                    double.TryParse(presEntry.Text, NumberStyles.Any, Globals.BaseCulture.NumberFormat, out ptValue);
                }

                if (oMode == PtOutputMode.Liquid)
                {
                    //液
                    if (Globals.UseTemperatureUnit == Globals.UnitTemperature.C)
                    {
                        // The same expression is evaluated twice, so First always finds the row
                        // with the minimum gap. When two rows tie, for example 480 and 500 kPa for
                        // an input of 490, the earlier row in list order wins.
                        minSub = m_ItemsC.Min(x => Math.Abs(x.LiquidPressure - valuePres));
                        newTemp = m_ItemsC.First(x => Math.Abs(x.LiquidPressure - valuePres) == minSub).Temperature;
                    }
                    else
                    {
                        minSub = m_ItemsF.Min(x => Math.Abs(x.LiquidPressure - valuePres));
                        newTemp = m_ItemsF.First(x => Math.Abs(x.LiquidPressure - valuePres) == minSub).Temperature;
                    }
                }
                else
                {
                    //ガス
                    if (Globals.UseTemperatureUnit == Globals.UnitTemperature.C)
                    {
                        minSub = m_ItemsC.Min(x => Math.Abs(x.GasPressure - valuePres));
                        newTemp = m_ItemsC.First(x => Math.Abs(x.GasPressure - valuePres) == minSub).Temperature;
                    }
                    else
                    {
                        minSub = m_ItemsF.Min(x => Math.Abs(x.GasPressure - valuePres));
                        newTemp = m_ItemsF.First(x => Math.Abs(x.GasPressure - valuePres) == minSub).Temperature;
                    }
                }

                //入力モードによって出力先を切り替える
                if (iMode == PtInputMode.Pressure)
                {
                    //表示
                    tempEntry.Text = newTemp.ToString(Globals.BaseCulture.NumberFormat);
                }
                else
                {
                    // When not in Pressure mode, the temperature result becomes the value that the
                    // slider drives.
                    ptValue = newTemp;
                    sliderPt.Value = newTemp;
                }
            }
            catch (Exception)
            {
            }
        }

        //----------------------------------------
        //クリアボタン
        //----------------------------------------
        void BtnClearOnClicked(object sender, EventArgs args)
        {
            // Clear is set before SetSliderMinMaxValue, so the temperature range is applied and
            // the slider goes to its minimum.
            iMode = PtInputMode.Clear;
            SetSliderMinMaxValue();
            //スライダ最小値より極端に小さい値を入れる（クリア後温度をさわっても必ず変化する状態にするため）
            ptValue = double.MinValue;
            // With iMode at Clear and the value at the minimum, the ValueChanged this raises
            // neither changes the mode nor writes any text.
            sliderPt.Value = sliderPt.Minimum;
            tempEntry.Text = "";
            presEntry.Text = "";
            iMode = PtInputMode.Clear;
            // Both fields return to the unselected colour.
            ChangeSelectColor();
            // Slider moves from here on may switch the page to Temperature input.
            _NotUseSlider = false;
        }

        //----------------------------------------
        //温度切換え
        //----------------------------------------
        void TemperatureClicked(object sender, EventArgs args)
        {
            // Keeps the slider events raised by the bound and value changes below from being read
            // as user input.
            _NotUseSlider = true;

            //入力モード切り替え
            var oldMode = iMode;
            // The text is captured before anything below can empty it, so it can be carried over.
            var oldTempText = tempEntry.Text;
            ChangeSelectColor();
            // Only a real mode change resets the slider. Repeated taps or focus events in
            // Temperature mode change nothing else.
            if (iMode != PtInputMode.Temperature)
            {
                iMode = PtInputMode.Temperature;
                ChangeSelectColor();

                //スライダを0に戻す
                sliderPt.Minimum = 0;
                sliderPt.Value = 0;

                // Applies the temperature range for the current unit.
                SetSliderMinMaxValue();

                //入力欄に値がある場合はそのまま引き継ぐ（クリアの場合はクリアする）
                if (oldMode == PtInputMode.Clear || string.IsNullOrEmpty(oldTempText))
                {

                    //スライダ最小値を入れる
                    ptValue = sliderPt.Minimum;
                    // Coming from Clear, or with no temperature text, both entries are emptied.
                    // The empty-entry checks in CountUp and CountDown then fill them from the
                    // slider.
                    sliderPt.Value = sliderPt.Minimum;
                    tempEntry.Text = "";
                    presEntry.Text = "";
                }
                else
                {
                    double value;
                    // Text that fails to parse gives 0.
                    double.TryParse(oldTempText, NumberStyles.Any, Globals.BaseCulture.NumberFormat, out value);
                    ptValue = value;
                    sliderPt.Value = value;
                    // The carried-over value is rewritten as whole degrees.
                    tempEntry.Text = GetTemparatureText(value);
                }
            }

            // Slider moves after this point are read as temperature input.
            _NotUseSlider = false;
        }

        //----------------------------------------
        //圧力切換え
        //----------------------------------------
        void PressureClicked(object sender, EventArgs args)
        {
            // Blocks slider reading while the mode and bounds change.
            _NotUseSlider = true;

            //入力モード切り替え
            var oldMode = iMode;
            // Captured before the entries can be emptied below.
            var oldPresText = presEntry.Text;
            ChangeSelectColor();

            // Only a real mode change resets the slider.
            if (iMode != PtInputMode.Pressure)
            {
                iMode = PtInputMode.Pressure;
                ChangeSelectColor();

                //スライダを0に戻す
                sliderPt.Minimum = 0;
                sliderPt.Value = 0;

                // Applies the pressure range of the current column and unit.
                SetSliderMinMaxValue();

                //入力欄に値がある場合はそのまま引き継ぐ
                if (oldMode == PtInputMode.Clear || string.IsNullOrEmpty(oldPresText))
                {
                    //スライダ最小値を入れる
                    ptValue = sliderPt.Minimum;
                    // Coming from Clear, or with no pressure text, both entries are emptied.
                    sliderPt.Value = sliderPt.Minimum;
                    tempEntry.Text = "";
                    presEntry.Text = "";
                }
                else
                {
                    //引き受ける値をそのまま使う
                    double value;
                    // Text that fails to parse gives 0.
                    double.TryParse(oldPresText, NumberStyles.Any, Globals.BaseCulture.NumberFormat, out value);
                    ptValue = value;
                    sliderPt.Value = value;
                    // Rewritten with the current unit's decimals.
                    presEntry.Text = GetPressureText(value);
                }
            }
            // Slider moves after this point are read as pressure input.
            _NotUseSlider = false;
        }

        //----------------------------------------
        //入力切り替え選択時の色
        //----------------------------------------
        void ChangeSelectColor()
        {
            try
            {
                // The buttons stay transparent in every mode; only the stack behind the active
                // field changes colour.
                if (iMode == PtInputMode.Clear)
                {
                    //何もモードに入っていない時にはどちらも明るくする
                    btnTemp.BackgroundColor = Color.FromHex("#00000000");
                    // Both stacks use the page background colour, marking neither field as active.
                    tempStack.BackgroundColor = Color.FromHex("#1450b3");
                    btnPres.BackgroundColor = Color.FromHex("#00000000");
                    pressureStack.BackgroundColor = Color.FromHex("#1450b3");
                }
                else if (iMode == PtInputMode.Temperature)
                {
                    //温度入力に入っていたら温度を暗くする
                    btnTemp.BackgroundColor = Color.FromHex("#00000000");
                    // The darker colour marks the temperature field as active.
                    tempStack.BackgroundColor = Color.FromHex("#0d3673");
                    btnPres.BackgroundColor = Color.FromHex("#00000000");
                    pressureStack.BackgroundColor = Color.FromHex("#1450b3");
                }
                else if (iMode == PtInputMode.Pressure)
                {
                    //圧力入力に入っていたら圧力を暗くする
                    btnTemp.BackgroundColor = Color.FromHex("#00000000");
                    tempStack.BackgroundColor = Color.FromHex("#1450b3");
                    btnPres.BackgroundColor = Color.FromHex("#00000000");
                    // The darker colour marks the pressure field as active.
                    pressureStack.BackgroundColor = Color.FromHex("#0d3673");
                }
            }
            catch (Exception)
            {
            }
        }


        //----------------------------------------
        //表示絵設定
        //----------------------------------------
        void SetControlText()
        {
            // Resource or control failures are swallowed, and the labels keep their old text.
            try
            {
                //タイトル
                this.Title = Resx.AppResources.PTChart;

                //温度欄
                tempTitle.Text = Resx.AppResources.SaturationTemperature;
                //圧力欄
                presTitle.Text = Resx.AppResources.SaturationPressure + "*";

                //単位欄
                tempUnit.Text = Globals.GetTemparatureUnitText(Globals.UseTemperatureUnit);
                // Unit labels read Globals directly, not the cached unit fields.
                presUnit.Text = Globals.GetPressureUnitText(Globals.UsePressureUnit);
                // The asterisk links the pressure title to this gauge-pressure note.
                GaugePressure.Text = "*" + Resx.AppResources.Gauge_pressure;

                //液ガス切換え
                scTypeLiquid.Text = Resx.AppResources.Liquid;
                // The segment handler compares the selection with this text, so it must be set
                // before the segment is used.
                scTypeGas.Text = Resx.AppResources.Gas;

                //クリアキー
                btnClear.Text = Resx.AppResources.Clear;

                //注記
                note.Text = Resx.AppResources.NoteConversion_is_approximate;
            }
            catch (Exception)
            {
            }
        }

        //----------------------------------------
        //表示テキスト取得（温度）
        //----------------------------------------
        string GetTemparatureText(double inputValue)
        {
            // The format rounds to a whole number with no decimals. Other handlers int.Parse this
            // text.
            return string.Format("{0:0}", inputValue);
        }

        //----------------------------------------
        //表示テキスト取得（圧力）
        //----------------------------------------
        string GetPressureText(double inputValue)
        {
            // Decimals depend on the unit: none for kPa and psi, two for bar, and three for any
            // other unit. For example, 1.23456 in that last case is shown as "1.235".
            switch (Globals.UsePressureUnit)
            {
                case Globals.UnitPressure.kPa:
                    return inputValue.ToString("f0", Globals.BaseCulture.NumberFormat);
                case Globals.UnitPressure.bar:
                    return inputValue.ToString("f2", Globals.BaseCulture.NumberFormat);
                case Globals.UnitPressure.psi:
                    return inputValue.ToString("f0", Globals.BaseCulture.NumberFormat);
                default:
                    return inputValue.ToString("f3", Globals.BaseCulture.NumberFormat);
            }
        }

        //----------------------------------------
        //圧力キースケール取得
        //----------------------------------------
        static double GetPressureScale()
        {
            // Reads Globals each time it is called, so the step follows the current unit. The
            // result matches the last shown decimal: 0.01 for bar, 1 for kPa and psi, and 0.001
            // for any other unit.
            switch (Globals.UsePressureUnit)
            {
                case Globals.UnitPressure.bar:
                    return (0.01);
                case Globals.UnitPressure.psi:
                    return (1);
                case Globals.UnitPressure.kPa:
                    return (1);
                default:
                    return (0.001);
            }
        }
    }
}
