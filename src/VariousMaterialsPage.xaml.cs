/*
 * Shows a list of PDF materials, merging common items and region-specific items loaded for the
 * current language, and opens the tapped item in a modal PDF viewer. The constructor sizes the
 * rows, fills the list and wires the tap handler. OnAppearing rebuilds the list only when the
 * global update date or language has changed since the last build.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MobileTechnician
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class VariousMaterialsPage : ContentPage
	{
		// 初回表示フラグ
		private DateTime lastUpdateDate;
		/// <summary>
		/// Together with lastUpdateDate, holds the global values the list was last built from, so
		/// OnAppearing can tell when to rebuild.
		/// </summary>
		private string useLanguageCode;

		public VariousMaterialsPage()
		{
			InitializeComponent();

			// 初回表示フラグ初期化
			lastUpdateDate = Globals.LastUpdateDate;
			useLanguageCode = Globals.UseLanguageCode;

			BackgroundColor = Color.FromHex("#1450b3");
			NavigationPage.SetBackButtonTitle(this, "");

			double w, h;

			// DependencyServiceを呼び出して画像サイズを取得  
			DependencyService.Get<IGetImageSize>().GetSize("list_space.png", out w, out h);
			list.HasUnevenRows = true;
			// The row height is the height of list_space.png as reported by the platform service,
			// truncated to an int.
			list.RowHeight = (int)h;
			list.BackgroundColor = Color.FromHex("#1450b3");
			list.SeparatorColor = Color.White;


			SetControlText();

			list.ItemTapped += async (sender, e) =>
			{
				// Disabling the list stops a second tap from opening another viewer while this one
				// is being checked or pushed.
				this.list.IsEnabled = false;

				// 選択中のセルを解除
				((ListView)sender).SelectedItem = null;

				string pdfFileName = (e.Item as CustomCellData).Tag + ".pdf";
				string subPath = "RegionVariousMaterials";
				// Items from the shared repository carry "Common"; any other subtitle reads from
				// RegionVariousMaterials, so a region item tagged "abc" resolves to
				// RegionVariousMaterials/abc.pdf.
				if ((e.Item as CustomCellData).SubTitle == "Common")
				{
					subPath = "VariousMaterials";
				}

				// PDF表示
				Globals.ViewPdfFileFullPath = System.IO.Path.Combine(subPath, pdfFileName);
				PdfViewPage pvPage = new PdfViewPage();
				string strError = await pvPage.CheckPdfFile(subPath);
				// A non-empty message means the file check failed, so an alert is shown instead of
				// navigating.
				if (!string.IsNullOrEmpty(strError))
				{
					await DisplayAlert("", strError, Resx.AppResources.OK);
					DelayListViewEnable();
					return;
				}

				await Navigation.PushModalAsync(new NavigationPage(pvPage) { BarBackgroundColor = Color.Black, BarTextColor = Color.White });
				
				DelayListViewEnable();

			};

		}

		// ページ表示処理
		protected override void OnAppearing()
		{
			base.OnAppearing();

			// 初回表示フラグのチェック
			if (lastUpdateDate != Globals.LastUpdateDate || useLanguageCode != Globals.UseLanguageCode)
			{
				lastUpdateDate = Globals.LastUpdateDate;
				useLanguageCode = Globals.UseLanguageCode;
				SetControlText();
			}
		}

		/// <summary>
		/// 画面の文言設定
		/// </summary>
		private async void SetControlText()
		{
			Title = Resx.AppResources.VariousMaterials;

			List<CustomCellData> listItems = new List<CustomCellData>();

			VariousMaterialsRepository vmr = new VariousMaterialsRepository();
			// As an async void method, callers do not wait for it; BindingContext is set only
			// after both loads finish, with common items listed before region items.
			List<VariousMaterialsItem> dataList = await vmr.GetItems(useLanguageCode);
			foreach (VariousMaterialsItem vmItem in dataList)
			{

				listItems.Add(new CustomCellData()
				{
					Image = "list_space.png",
					Title = vmItem.MaterialName + "(PDF)",
					SubTitle = "Common",
					Disc = "disc.png",
					Tag = vmItem.PdfFileName,
					TitleFontSize = Globals.LabelFontSizeMedium
				});

			}

			RegionVariousMaterialsRepository rvmr = new RegionVariousMaterialsRepository();
			List<RegionVariousMaterialsItem> regionDataList = await rvmr.GetItems(useLanguageCode);
			foreach (RegionVariousMaterialsItem rvmItem in regionDataList)
			{

				listItems.Add(new CustomCellData()
				{
					Image = "list_space.png",
					Title = rvmItem.MaterialName + "(PDF)",
					SubTitle = Globals.RegionID,
					Disc = "disc.png",
					Tag = rvmItem.PdfFileName,
					TitleFontSize = Globals.LabelFontSizeMedium
				});

			}

			BindingContext = listItems;

		}

		private async void DelayListViewEnable()
		{
			// The list is re-enabled 500 ms after the viewer opens or the alert closes.
			await System.Threading.Tasks.Task.Delay(500);

			list.IsEnabled = true;
		}


	}
}
