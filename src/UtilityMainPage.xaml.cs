/*
 * Builds the Utility menu and opens the tool page for whichever row is tapped. SetControlText
 * assembles the rows, adding some only when database data exists or the device runs Android, then
 * binds the finished list through BindingContext. Each row's Tag is the key that PageMove switches
 * on, so the two lists of tag strings must stay in step. OnAppearing rebuilds the rows only when
 * the language or update date in Globals has changed since the last build. A tap disables the
 * list, clears the selection, starts navigation and re-enables the list half a second later.
 */
using System;

using Xamarin.Forms;
using System.Collections.Generic;
using System.Threading.Tasks;
using MobileTechnician.Resx;

namespace MobileTechnician
{
	public partial class UtilityMainPage : ContentPage
	{
		/// <summary>
		/// Snapshots of the Globals values taken when the rows were last built; OnAppearing
		/// compares them with the current Globals to decide whether to rebuild.
		/// </summary>
		DateTime lastUpdateDate;
		string useLanguageCode;

		/// <summary>
		/// Number of rows read from the IEC60335_2_40 repository by SetControlText. It stays 0
		/// until that read finishes, and PageMove refuses the R32 page while it is 0.
		/// </summary>
		int r32StandardCount = 0;

		public UtilityMainPage ()
		{
			InitializeComponent ();

			this.lastUpdateDate = Globals.LastUpdateDate;
			this.useLanguageCode = Globals.UseLanguageCode;

			// 背景色の設定
			this.BackgroundColor = Color.FromHex ("#1450b3");

			// 戻るボタンに文言を付けない
			NavigationPage.SetBackButtonTitle (this, "");

			// 行の高さを設定
			double imgWidth, imgHeight;
			DependencyService.Get<IGetImageSize> ().GetSize ("ut_thermistor.png", out imgWidth, out imgHeight);
			// Row height comes from the pixel height of the thermistor icon, truncated by the
			// cast, so a height of 88.6 gives rows of 88.
			list.RowHeight = (int)(imgHeight);

			list.HasUnevenRows = true;

			// リストビューの背景色
			list.BackgroundColor = Color.FromHex ("#1450b3");
			// リストビューの罫線
			list.SeparatorColor = Color.White;

			// 各コントロールの表示テキストを設定
			SetControlText();

			// リストをクリックしたときの処理
			list.ItemTapped +=
				(sender, e) =>
			{
				// メニューのタップを禁止
				list.IsEnabled = false;
				// リストの選択状態を外す
				((ListView)sender).SelectedItem = null;

				// PageMove is async void, so this call returns at its first await. ListEnableTrue
				// therefore starts its 500 ms timer right away rather than after the new page has
				// been pushed.
				PageMove ((e.Item as CustomCellData).Tag);
				ListEnableTrue ();
			};
		}

		/// <summary>
		/// 画面が表示された時
		/// </summary>
		protected override void OnAppearing()
		{
			base.OnAppearing ();

			// システム設定で言語・日時に修正がかかったら
			if (this.lastUpdateDate != Globals.LastUpdateDate || this.useLanguageCode != Globals.UseLanguageCode) {
				this.lastUpdateDate = Globals.LastUpdateDate;
				this.useLanguageCode = Globals.UseLanguageCode;

				// 各コントロールの表示テキストを設定
				SetControlText();
			}
		}

		/// <summary>
		/// ページ遷移
		/// </summary>
		private async void PageMove(string pageName)
		{
			// Each case logs the function use before pushing its page. A tag with no matching case
			// does nothing.
			switch (pageName) {
			case "UtilityThermistor":
				await Globals.UsedLog.FunctionWriteAsync (Globals.FunctionPageId.Thermistor);
				await Navigation.PushAsync (new UtilityThermistorSelectPage ());
				break;
			case "UtilityPressure":
				await Globals.UsedLog.FunctionWriteAsync (Globals.FunctionPageId.Pressure);
				await Navigation.PushAsync (new UtilityPressureSelectPage ());
				break;
            case "UtilityPtChart":
                await Globals.UsedLog.FunctionWriteAsync (Globals.FunctionPageId.Pt);
                await Navigation.PushAsync (new UtilityPtChartSelectPage());
                break;
			case "UtilityR32":
				// Guards the R32 page when no standard rows were found, including while
				// SetControlText's read is still pending. It shows a two-line alert and returns
				// without logging.
				if(r32StandardCount == 0){
					await this.DisplayAlert ("", AppResources.There_is_no_data_to_calculate + Globals.ReturnChar [0] + 
						AppResources.Tap_the_Update_button_on_the_troubleshooting_page_to_get_the_data, AppResources.OK); 
					return;
				}
				await Globals.UsedLog.FunctionWriteAsync (Globals.FunctionPageId.R32);
				await Navigation.PushAsync (new ChargeRefrigerantMinimumFloorAreaPage ());
				break;
			case "VariousMaterials":
				await Globals.UsedLog.FunctionWriteAsync (Globals.FunctionPageId.VariousMaterials);
				await Navigation.PushAsync (new VariousMaterialsPage ());
				break;
			case "WiFiAnalyzer":
				// Checked in order: Wi-Fi must be on first, then on Android the permission check
				// must pass. Either failure shows an alert and returns before the use is logged.
				if (DependencyService.Get<IGetNetworkInfo>().HasWiFi() == false) {
					await this.DisplayAlert ("", AppResources.WiFi_Network_Is_Off, AppResources.OK); 
					return;
				}
				if(Device.RuntimePlatform == Device.Android && DependencyService.Get<Interfaces.IWifiNetworks>().CheckPermissionForWifiAnalyzer() == false) {
					await this.DisplayAlert ("", AppResources.Location_Service_Not_Working, AppResources.OK); 
					return;
				}

				await Globals.UsedLog.FunctionWriteAsync (Globals.FunctionPageId.Wifi);
				await Navigation.PushAsync (new WifiAnalyzerPage());
				break;
			case "Flashlight":
				await Globals.UsedLog.FunctionWriteAsync (Globals.FunctionPageId.Flashlight);
				await Navigation.PushAsync (new FlashlightPage());
				break;
			}
		}

		/// <summary>
		/// 各コントロールの表示テキストを設定
		/// </summary>
		private async void SetControlText()
		{
			// Runs as async void from the constructor and OnAppearing, so callers do not wait for
			// it. The new rows reach BindingContext only after all three repository reads have
			// completed.
			this.Title = AppResources.Utility;
			//--------------
			List<CustomCellData> listItems = new List<CustomCellData> () {
				new CustomCellData () { 
					Image = "ut_thermistor.png", 
					Title = AppResources.ThermistorValueConVersion, 
					Disc = "disc.png",
					Tag = "UtilityThermistor",
					TitleFontSize = Globals.LabelFontSizeMedium
				},
				new CustomCellData () { 
					Image = "ut_pressure.png", 
					Title = AppResources.PressureSensorValueConversion, 
					Disc = "disc.png",
					Tag = "UtilityPressure",
					TitleFontSize = Globals.LabelFontSizeMedium
				},
				new CustomCellData () { 
					Image = "ut_pt_chart.png", 
					Title = AppResources.PTChart, 
					Disc = "disc.png",
					Tag = "UtilityPtChart",
					TitleFontSize = Globals.LabelFontSizeMedium
				},
				new CustomCellData () { 
					Image = "ut_calc_r32.png", 
					Title = AppResources.R32_Calculation_of_Allowable_Refrigerant_Capacity, 
					Disc = "disc.png",
					Tag = "UtilityR32",
					TitleFontSize = Globals.LabelFontSizeMedium
				}
			};

			//--------------
			// 規格値リストを取得してr32Standard初期化
			IEC60335_2_40_Repository r32StandardDB = new IEC60335_2_40_Repository ();

			List<IEC60335_2_40_Item> items = await r32StandardDB.GetAllItems ();
			// Stores the count for PageMove's R32 guard. The R32 row itself is added even when the
			// count is 0.
			r32StandardCount = items.Count;


			//--------------------
			// 各種資料の表示を判定する為に、DBからデータを取得
			VariousMaterialsRepository dbCommon = new VariousMaterialsRepository ();
			RegionVariousMaterialsRepository dbRegion = new RegionVariousMaterialsRepository ();
			try{
				List<VariousMaterialsItem> itemsCommon = await dbCommon.GetItems (useLanguageCode);
				List<RegionVariousMaterialsItem> itemsRegion = await dbRegion.GetItems (useLanguageCode);

				// 取得できた件数が0件ではなかったら
				if (itemsCommon.Count != 0 || itemsRegion.Count != 0) {
					listItems.Add (new CustomCellData () { 
						Image = "ls_pdf.png", 
						Title = AppResources.VariousMaterials, 
						Disc = "disc.png",
						Tag = "VariousMaterials",
						TitleFontSize = Globals.LabelFontSizeMedium
					});
				}
			}catch(Exception e){
				throw e;
			}finally{
				dbCommon = null;
				dbRegion = null;
			}
			//--------------------
			if (Device.RuntimePlatform == Device.Android) {
				listItems.Add (new CustomCellData () { 
					Image = "ut_wifi.png", 
					Title = AppResources.WiFiAnalyzer, 
					Disc = "disc.png",
					Tag = "WiFiAnalyzer",
					TitleFontSize = Globals.LabelFontSizeMedium
				});
			}
			//--------------
			listItems.Add (new CustomCellData () { 
				Image = "ls_light.png", 
				Title = AppResources.Flashlight, 
				Disc = "disc.png",
				Tag = "Flashlight",
				TitleFontSize = Globals.LabelFontSizeMedium
			});

			// 各コントロールにテキストを設定
			this.BindingContext = listItems;
		}
		//--------------
		/// <summary>
		/// リストビューのIsEnableをtrueに戻す、0.5秒後
		/// </summary>
		private async void ListEnableTrue()
		{
			// The delay keeps the list disabled for 500 ms after a tap, which blocks repeated taps
			// from starting a second navigation.
			await Task.Delay (500);
			// メニューの有効化
			list.IsEnabled = true;
		}
	}
}
