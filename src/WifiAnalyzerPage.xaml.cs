/*
 * Shows nearby 2.4 GHz Wi-Fi networks as a graph of signal level against channel, painted with
 * SkiaSharp on two canvases. The base canvas gets the fixed grid and labels once, and the plot
 * canvas is repainted with one trapezoid per network. The IWifiNetworks service is started in
 * graph mode. Its results arrive through the "WifiInfos" MessagingCenter message, which replaces
 * the static _wifiResult and triggers a repaint of the plot canvas, but only while _pageIsActive
 * is set. The screen-size statics must be set before PointingData24 is built, because all grid
 * geometry is derived from them.
 */
using MobileTechnician.Interfaces;
using MobileTechnician.Resx;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MobileTechnician
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WifiAnalyzerPage : ContentPage
    {
        /// <summary>
        /// Language code in effect when the texts were last set; OnAppearing compares it with
        /// Globals.UseLanguageCode to decide whether to reapply them.
        /// </summary>
        private string useLanguageCode;
        private IWifiNetworks wifiInfo = DependencyService.Get<IWifiNetworks>();
        /// <summary>
        /// Besides gating the message handler, this decides whether OnDisappearing must call Stop,
        /// because the list button stops the service itself and clears the flag.
        /// </summary>
        private bool _pageIsActive = false;	// そのページがアクティブかどうかのフラグ

        /// <summary>
        /// Kept static because the static PlotXInterval and PlotYInterval properties of
        /// PointingData24 read them directly.
        /// </summary>
        private static int _screenHeight;
        private static int _screenWidth;

        /// <summary>
        /// Grid geometry computed once in the constructor from the screen size; both paint handlers
        /// look up X and Y positions from its dictionaries.
        /// </summary>
        private PointingData24 _pd24;
        /// <summary>
        /// Band passed to the service on every Start call, both in the constructor and in
        /// OnAppearing.
        /// </summary>
        WifiFreqBand _selectedWifiFrequencyBand;

        public WifiAnalyzerPage()
        {
            InitializeComponent();
            useLanguageCode = Globals.UseLanguageCode;

            BackgroundColor = Color.FromHex("#1450b3");
            lblMessage.TextColor = Globals.LabelFontColor;
            btnList.TextColor = Globals.LabelFontColor;

            try
            {
                #region 描画領域サイズ計算
                var screenSize = DependencyService.Get<IScreenSize>();
                // The drawing height is the reported screen height minus 60, and the whole plot
                // layout is scaled to fit this value.
                WifiAnalyzerPage._screenHeight = screenSize.GetHeight() - 60;
                WifiAnalyzerPage._screenWidth = screenSize.GetWidth();
                // Must follow the two size assignments above; built earlier, every line position
                // would be computed from zero sizes.
                this._pd24 = new PointingData24();
                #endregion

                #region Canvas初期化
                baseCanvasView.WidthRequest = _screenWidth;
                baseCanvasView.HeightRequest = _screenHeight;
                // If anything above throws, the catch below skips the rest of this block, so the
                // canvases keep their default size and get no paint handlers.
                baseCanvasView.PaintSurface += Handle_PaintSurfaceBase;

                plotCanvasView.WidthRequest = _screenWidth;
                plotCanvasView.HeightRequest = _screenHeight;
                plotCanvasView.PaintSurface += Handle_PaintSurfacePlot;

                SetControlText();
                #endregion
            }
            catch (Exception)
            {
            }

            // Registered once per page instance. While the list page is in front the flag is
            // false, so incoming results are dropped instead of being stored.
            MessagingCenter.Subscribe<object, SortedDictionary<string, WifiResult>>(this, "WifiInfos", (MainPage, wifiResult) =>
            {
                if (!_pageIsActive)	// ページがアクティブでない場合
					return;			// なにもしない
                lblMessage.Text = AppResources.LastUpdate + " " + DateTime.Now.ToString("HH:mm:ss");
                // The received dictionary replaces the stored one rather than being merged, so
                // only the networks in the latest scan get drawn.
                WifiAnalyzerPage._wifiResult = wifiResult;
                plotCanvasView.InvalidateSurface();
            });

            try
            {
                this._pageIsActive = true;	// ページはアクティブになった
                // Starts scanning for the first showing; OnAppearing calls Start again when the
                // page appears.
                wifiInfo.Start(_selectedWifiFrequencyBand, WiFiResultType.Graph);
            }
            catch(Exception ex)
            {
            }


            btnList.Clicked += async (s, e) =>
          {
              // Disabled first so that a second tap cannot push another list page while navigation
              // is still running.
              btnList.IsEnabled = false;
              wifiInfo.Stop();
              // Clearing the flag here means that OnDisappearing, which runs as the list page
              // covers this one, does not call Stop a second time.
              this._pageIsActive = false;  // ページはディアクティブになった
              await Navigation.PushAsync(new WifiAnalyzerListPage());
              // Runs after PushAsync completes and re-enables the button 500 ms later.
              DelayBtnListEnable();
          };
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (useLanguageCode != Globals.UseLanguageCode)
            {
                useLanguageCode = Globals.UseLanguageCode;
                SetControlText();
            }

            lblMessage.Text = AppResources.Acquiring;

            // Emptied and repainted at once, so stale networks from the last visit are not shown
            // before the first new message arrives.
            _wifiResult.Clear();
            plotCanvasView.InvalidateSurface();
            this._pageIsActive = true;	// ページはアクティブになった
            wifiInfo.Start(_selectedWifiFrequencyBand, WiFiResultType.Graph);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            if (this._pageIsActive)
            {
                wifiInfo.Stop();
            }
            this._pageIsActive = false;	// ページはディアクティブになった
        }

        /// <summary>
        /// 固定部描画
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void Handle_PaintSurfaceBase(object sender, SKPaintSurfaceEventArgs args)
        {
            try
            {
                SKImageInfo info = args.Info;
                SKCanvas canvas = args.Surface.Canvas;

                // Ratio of canvas pixels to view units. After scaling, all coordinates below are
                // in view units, the same units as _screenWidth and _screenHeight.
                float scale = (float)(info.Width / baseCanvasView.Width);
                canvas.Scale(scale);
                canvas.Clear();

                #region 枠線
                // Reset to white here because the plot handler recolours this shared paint for
                // each network.
                textPaint.Color = Color.White.ToSKColor();
                foreach (LinePoint lp in _pd24.GetBorderLines.Values)
                {
                    canvas.DrawLine(lp.startX, lp.startY, lp.endX, lp.endY, linePaint);
                    if (!string.IsNullOrEmpty(lp.text))
                    {
                        // Level labels sit 25 units left of each grid line, which is inside the
                        // PlotTitle margin (40) on the left.
                        canvas.DrawText(lp.text, lp.startX - 25, lp.startY + 5, textPaint);
                    }
                }
                // The unit label is drawn just under the top margin, at the left edge.
                canvas.DrawText("[dBm]", 0, PlotMessage + 15, textPaint);

                SortedDictionary<int, LinePoint> lpSBorders = _pd24.GetStripeLines;

                // Key 0 is the vertical axis at X = PlotTitle. The other stripe entries are not
                // drawn as lines; they only supply channel X positions and labels.
                LinePoint lp2 = lpSBorders[0];
                canvas.DrawLine(lp2.startX, lp2.startY, lp2.endX, lp2.endY, linePaint);
                // Channel numbers use a smaller size, and 15 is restored afterwards for the
                // caption and for the plot handler.
                textPaint.TextSize = 10f;
                foreach (LinePoint lpSBorder in lpSBorders.Values)
                {
                    if (!string.IsNullOrEmpty(lpSBorder.text))
                    {
                        // Channel numbers go 15 units below the bottom grid line, which lies at
                        // _screenHeight - PlotTitle.
                        canvas.DrawText(lpSBorder.text, lpSBorder.startX, WifiAnalyzerPage._screenHeight - PlotTitle + 15, textPaint);
                    }
                }
                textPaint.TextSize = 15f;
                // The caption starts at stripe 6, which is the X position of channel 4.
                canvas.DrawText(AppResources.WiFiChannels, lpSBorders[6].startX, WifiAnalyzerPage._screenHeight - 10, textPaint);
                #endregion
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 変動部描画
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void Handle_PaintSurfacePlot(object sender, SKPaintSurfaceEventArgs args)
        {
            try
            {
                SKImageInfo info = args.Info;
                SKCanvas canvas = args.Surface.Canvas;

                float scale = (float)(info.Width / plotCanvasView.Width);
                canvas.Scale(scale);
                canvas.Clear();

                var lpSBorders = _pd24.GetStripeLines;

                // Only 2.4 GHz results with both a colour index and a line index assigned (neither
                // -1) are drawn. Any lookup that throws outside the inner try ends the whole paint
                // through the outer catch.
                foreach (WifiResult result in _wifiResult.Values)
                {
                    if (result.FrequencyBand == WifiFreqBand.GHz24 &&
                        result.PointColorNumber != -1 && result.PointLineNumber != -1)
                    {
                        // Stripe key is channel + 2, so channel 1 maps to key 3 and channel 14 to
                        // key 16, matching the labels built in PointingData24.
                        float lpx = lpSBorders[result.Channel + 2].startX;
                        // Distance below -20 dBm in dB. For example, a level of -50 gives levelY
                        // 30 and Y = 3 grid rows + PlotMessage, which lands on the line labelled
                        // "-50".
                        int levelY = result.Level * -1 - 20;
                        // The plot area starts PlotMessage below the top, as the grid lines do.
                        float lpy = _pd24.GraduateY * levelY + PlotMessage;

                        // Colour index must be within the 10 entries of PointingColors. The SSID
                        // is written at the peak of its shape.
                        textPaint.Color = PointingColors[result.PointColorNumber].ToSKColor();
                        canvas.DrawText(result.SSID, lpx, lpy, textPaint);

                        try
                        {
                            // The PointingLines entry is a shared static paint, so its colour and
                            // style are overwritten on each use. The line index must be within its
                            // 4 entries.
                            var lilne = PointingLines[result.PointLineNumber];
                            lilne.Color = PointingAlphaColors[result.PointColorNumber].ToSKColor();
                            lilne.Style = SKPaintStyle.Fill;
                            var path = new SKPath { FillType = SKPathFillType.Winding };
                            using (path)
                            {
                                // Trapezoid from two channels below to two channels above, flat on
                                // top for one column width. For channel 6, the base runs from
                                // stripe 6 (channel 4) to stripe 10 (channel 8) on the bottom grid
                                // line.
                                path.MoveTo(lpSBorders[result.Channel].startX, WifiAnalyzerPage._screenHeight - PlotTitle);
                                path.LineTo(lpSBorders[result.Channel + 2].startX - PointingData24.PlotXInterval / 2, lpy);
                                path.LineTo(lpSBorders[result.Channel + 2].startX + PointingData24.PlotXInterval / 2, lpy);
                                path.LineTo(lpSBorders[result.Channel + 4].startX, WifiAnalyzerPage._screenHeight - PlotTitle);
                                path.LineTo(lpSBorders[result.Channel].startX, WifiAnalyzerPage._screenHeight - PlotTitle);
                                path.Close();

                                canvas.DrawPath(path, lilne);
                            }

                            // Same paint object as the fill, now switched to the opaque colour and
                            // stroke style, so the outline keeps that line's dash pattern.
                            var lilne2 = PointingLines[result.PointLineNumber];
                            lilne2.Color = PointingColors[result.PointColorNumber].ToSKColor();
                            lilne2.Style = SKPaintStyle.Stroke;
                            using (var path2 = new SKPath())
                            {
                                path2.MoveTo(lpSBorders[result.Channel].startX, WifiAnalyzerPage._screenHeight - PlotTitle);
                                path2.LineTo(lpSBorders[result.Channel + 2].startX - PointingData24.PlotXInterval / 2, lpy);
                                path2.LineTo(lpSBorders[result.Channel + 2].startX + PointingData24.PlotXInterval / 2, lpy);
                                path2.LineTo(lpSBorders[result.Channel + 4].startX, WifiAnalyzerPage._screenHeight - PlotTitle);
                                path2.LineTo(lpSBorders[result.Channel].startX, WifiAnalyzerPage._screenHeight - PlotTitle);
                                path2.Close();

                                canvas.DrawPath(path2, lilne2);
                            }
                        }
                        catch (Exception)
                        {
                        }
                   }
                }
                // Bottom grid line (row PlotYCount, the -100 dBm level), drawn after the shapes so
                // it lies over their bases on this canvas.
                LinePoint lp2 = new LinePoint
                {
                    startX = PlotTitle,
                    startY = PointingData24.PlotYInterval * PlotYCount + PlotMessage,
                    endX = WifiAnalyzerPage._screenWidth,
                    endY = PointingData24.PlotYInterval * PlotYCount + PlotMessage
                };
                canvas.DrawLine(lp2.startX, lp2.startY, lp2.endX, lp2.endY, linePaint);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Called from the constructor and again from OnAppearing whenever the language code has
        /// changed.
        /// </summary>
        private void SetControlText()
        {
            Title = AppResources.WiFiAnalyzer + "(" + AppResources.GraphView + ")";
            btnList.Text = AppResources.ToListView;
        }

        /// <summary>
        /// Layout for the 2.4 GHz graph: 9 horizontal level lines, keys 0 to 8, and 19 vertical
        /// stripe positions, keys 0 to 18, all in view units.
        /// </summary>
        private class PointingData24
        {
            /// <summary>
            /// Returns the live dictionary, not a copy.
            /// </summary>
            public SortedDictionary<int, LinePoint>
                GetBorderLines
                {
                get
                    {
                    return this.borderLines;
                    }
                }

            public SortedDictionary<int, LinePoint>
                GetStripeLines
            {
                get
                {
                    return this.stripeLines;
                }
            }

            private readonly float _graduateX;
            private readonly float _graduateY;

            private SortedDictionary<int, LinePoint> borderLines = new SortedDictionary<int, LinePoint>();
            private SortedDictionary<int, LinePoint> stripeLines = new SortedDictionary<int, LinePoint>();

            public PointingData24()
            {
                this._graduateX = PlotXInterval;
                // Each grid row spans 10 dB, so GraduateY is the height of one dB. The plot
                // handler multiplies it by levelY.
                this._graduateY = PlotYInterval / 10;

                for (int y = 0; y <= PlotYCount; y++)
                {
                    // LinePoint is a struct, so Add stores a copy. The text must be set on lp
                    // before the Add call.
                    LinePoint lp = new LinePoint
                    {
                        startX = PlotTitle,
                        startY = PlotYInterval * y + PlotMessage,
                        endX = WifiAnalyzerPage._screenWidth,
                        endY = PlotYInterval * y + PlotMessage
                    };
                    if (y == 0 || y == PlotYCount)
                    {
                        lp.text = "";
                    }
                    else
                    {
                        // Row y is labelled -(y+2)0 dBm. For example, y = 1 gives "-30" and y = 7
                        // gives "-90". The unlabelled top and bottom rows stand for -20 and -100.
                        lp.text = "-" + (y + 2) + "0";
                    }
                    borderLines.Add(y, lp);
                }

                {
                    // Vertical axis from the top margin down to the bottom grid line, kept under
                    // key 0.
                    LinePoint lp = new LinePoint();
                    lp.startX = PlotTitle;
                    lp.startY = PlotMessage;
                    lp.endX = PlotTitle;
                    lp.endY = PlotYInterval * PlotYCount + PlotMessage;
                    lp.text = "";
                    stripeLines.Add(0, lp);
                }

                for (int x = 1; x <= PlotXCount; x++)
                {
                    // Key x sits x-1 columns right of the axis, so key 1 shares the axis position.
                    LinePoint lp = new LinePoint
                    {
                        startX = PlotTitle + PlotXInterval * (x - 1),
                        startY = 0,
                        endX = PlotTitle + PlotXInterval * (x - 1),
                        endY = PlotYInterval * PlotYCount
                    };
                    // Only keys 3 to 16 get labels, and they read as channels 1 to 14.
                    if (x < 3 || x > 16)
                    {
                        lp.text = "";
                    }
                    else
                    {
                        lp.text = (x - 2).ToString();
                    }
                    stripeLines.Add(x, lp);
                }
            }

            public static float PlotXInterval
            {
                get
                {
                    // Width right of the left margin split into 18 equal columns. With a width of
                    // 400, this gives (400 - 40) / 18 = 20 units per column.
                    return (_screenWidth - PlotTitle) / PlotXCount;
                }
            }

            public static float PlotYInterval
            {
                get
                {
                    // Height between the top margin and the bottom label band, split into 8 rows.
                    return (_screenHeight - PlotMessage - PlotTitle)/ PlotYCount;
                }
            }

            public float GraduateX
            {
                get
                {
                    return this._graduateX;
                }
            }
            public float GraduateY
            {
                get
                {
                    return this._graduateY;
                }
            }
        }

        /// <summary>
        /// Line segment in view units with an optional label; an empty text means no label is
        /// drawn.
        /// </summary>
        public struct LinePoint
        {
            public float startX;
            public float startY;
            public float endX;
            public float endY;
            public string text;
        }

		/// <summary>
		/// Thin white stroke shared by the grid lines on both canvases.
		/// </summary>
		private static SKPaint linePaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            Color = Color.White.ToSKColor(),
            IsAntialias = true,
            StrokeWidth = 1
        };

        private static SKPaint lineNormalPaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            IsAntialias = true,
            StrokeWidth = 2
        };

        /// <summary>
        /// A zero-length dash with round caps draws a row of dots five units apart.
        /// </summary>
        private static SKPaint lineDotsPaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            IsAntialias = true,
            StrokeWidth = 2,
            StrokeCap = SKStrokeCap.Round,
            PathEffect = SKPathEffect.CreateDash(new float[] { 0, 5 }, 5)
        };

        private static SKPaint lineDashesPaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            IsAntialias = true,
            StrokeWidth = 2,
            StrokeCap = SKStrokeCap.Round,
            PathEffect = SKPathEffect.CreateDash(new float[] { 5, 5 }, 5)
        };

        private static SKPaint lineDotsDashesPaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            IsAntialias = true,
            StrokeWidth = 2,
            StrokeCap = SKStrokeCap.Round,
            PathEffect = SKPathEffect.CreateDash(new float[] { 3, 5, 10, 5 }, 5)
        };

        /// <summary>
        /// Shared by both paint handlers. Its colour and size are changed while painting, so each
        /// handler sets the values it needs first.
        /// </summary>
        private static SKPaint textPaint = new SKPaint
        {
            TextSize = 15,
            Color = Color.White.ToSKColor(),
            IsAntialias = true,
            IsStroke = false
        };

        /// <summary>
        /// Latest scan keyed by string. It is replaced by the message handler and read by the plot
        /// handler.
        /// </summary>
        public static SortedDictionary<string, WifiResult> _wifiResult = new SortedDictionary<string, WifiResult>();

        /// <summary>
        /// 描画色
        /// </summary>
        static private Color[] PointingColors = {
        Color.Red,
        Color.Magenta,
        Color.Aqua,
        Color.Yellow,
        Color.Lime,
        Color.LightGray,
        Color.Orange,
        Color.MediumSpringGreen,
        Color.Black,
        Color.Purple
    };

        /// <summary>
        /// 描画色(影側)
        /// </summary>
        static private Color[] PointingAlphaColors = {
            Color.FromRgba(255,0,0,77),
            Color.FromRgba(255,0,255,77),
            Color.FromRgba(0,255,255,77),
            Color.FromRgba(255,255,0,77),
            Color.FromRgba(0,255,0,77),
            Color.FromRgba(211,211,211,77),
            Color.FromRgba(255,165,0,77),
            Color.FromRgba(0,250,154,77),
            Color.FromRgba(0,0,0,77),
            Color.FromRgba(128,0,128,77)
        };

        /// <summary>
        /// 描画線
        /// </summary>
        static private SKPaint[] PointingLines = {
            lineNormalPaint,
            lineDotsPaint,
            lineDashesPaint,
            lineDotsDashesPaint
        };

        /// <summary>
        /// PlotMessage is the top margin above the first grid line. PlotTitle is both the left
        /// margin before the axis and the band under the bottom line that holds channel labels. All
        /// interval and position calculations above depend on these two values and on PlotXCount
        /// and PlotYCount.
        /// </summary>
        public static float PlotMessage = 5;
        public static float PlotTitle = 40;

        /// <summary>
        /// X軸目盛回数
        /// </summary>
        public static int PlotXCount = 18;

        /// <summary>
        /// Y軸目盛回数
        /// </summary>
        public static int PlotYCount = 8;

        /// <summary>
        /// Fire-and-forget helper that leaves the list button disabled for 500 ms after navigation,
        /// then re-enables it.
        /// </summary>
        private async void DelayBtnListEnable()
        {
            await Task.Delay(500);
            btnList.IsEnabled = true;
        }
    }
}
