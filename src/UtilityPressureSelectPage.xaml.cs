/*
 * Lists the two pressure sensors, discharge and suction, and opens UtilityPressureExchangePage for
 * the tapped one by passing that row's Index. OnAppearing rebuilds the rows only if the language
 * code in Globals has changed. A tap disables the list until the push has finished and a further
 * 500 ms has passed.
 */
using System;

using Xamarin.Forms;
using System.Collections.Generic;
using System.Threading.Tasks;
using MobileTechnician.Resx;

namespace MobileTechnician
{
	public partial class UtilityPressureSelectPage : ContentPage
	{
		/// <summary>
		/// Language code used for the last build; OnAppearing compares it with Globals to decide
		/// whether to rebuild.
		/// </summary>
		string useLanguageCode;

		public UtilityPressureSelectPage ()
		{
			InitializeComponent ();

			this.useLanguageCode = Globals.UseLanguageCode;

			// 背景色の設定
			this.BackgroundColor = Color.FromHex ("#1450b3");

			// 戻るボタンに文言を付けない
			NavigationPage.SetBackButtonTitle (this, "");

			// 行の高さを設定
			double imgWidth, imgHeight;
			DependencyService.Get<IGetImageSize> ().GetSize ("list_space.png", out imgWidth, out imgHeight);
			// Row height is the truncated pixel height of the spacer image used as every row's
			// icon.
			list.RowHeight = (int)(imgHeight);

			// リストビューの背景色
			list.BackgroundColor = Color.FromHex ("#1450b3");
			// リストビューの罫線
			list.SeparatorColor = Color.White;

			// 各コントロールの表示テキストを設定
			SetControlText();

			// リストをクリックしたときの処理
			list.ItemTapped +=
				async (sender, e) =>
			{
				// メニューのタップを禁止
				list.IsEnabled = false;
				// リストの選択状態を外す
				((ListView)sender).SelectedItem = null;

				// Index 0 means discharge pressure and 1 means suction pressure. Because PushAsync
				// is awaited here, the re-enable timer starts only after the push completes.
				await Navigation.PushAsync (new UtilityPressureExchangePage ((e.Item as CustomCellData).Index));

				ListEnableTrue ();
			};
		}

		/// <summary>
		/// 画面が表示された時
		/// </summary>
		protected override void OnAppearing()
		{
			base.OnAppearing ();

			// システム設定で言語に修正がかかったら
			if (this.useLanguageCode != Globals.UseLanguageCode) {
				this.useLanguageCode = Globals.UseLanguageCode;

				// 各コントロールの表示テキストを設定
				SetControlText();
			}
		}

		/// <summary>
		/// 各コントロールの表示テキストを設定
		/// </summary>
		private void SetControlText()
		{
			this.Title = AppResources.PressureSensorSelection;
			//--------------
			List<CustomCellData> listItems = new List<CustomCellData> () {
				new CustomCellData () { 
					Image = "list_space.png", 
					Title = AppResources.DischargePressure,
					Disc = "disc.png", 
					Index = 0,
					TitleFontSize = Globals.LabelFontSizeMedium
				},
				new CustomCellData () { 
					Image = "list_space.png", 
					Title = AppResources.SuctionPressure,
					Disc = "disc.png", 
					Index = 1,
					TitleFontSize = Globals.LabelFontSizeMedium
				}
			};

			// 各コントロールにテキストを設定
			this.BindingContext = listItems;
		}
		//--------------
		/// <summary>
		/// リストビューのIsEnableをtrueに戻す、0.5秒後
		/// </summary>
		private async void ListEnableTrue()
		{
			// Half-second pause before the list accepts taps again.
			await Task.Delay (500);
			// メニューの有効化
			list.IsEnabled = true;
		}
	}
}
