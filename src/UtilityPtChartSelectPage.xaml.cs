using System;

using Xamarin.Forms;
using System.Collections.Generic;
using System.Threading.Tasks;
using MobileTechnician.Resx;

namespace MobileTechnician
{
	/// <summary>
	/// Refrigerant list opened from the Utility menu's PT chart row; written after
	/// UtilityPressureSelectPage. A tap opens UtilityPtChartExchangePage for that refrigerant.
	/// </summary>
	public partial class UtilityPtChartSelectPage : ContentPage
	{
		string useLanguageCode;

		public UtilityPtChartSelectPage ()
		{
			InitializeComponent ();

			this.useLanguageCode = Globals.UseLanguageCode;

			this.BackgroundColor = Color.FromHex ("#1450b3");
			NavigationPage.SetBackButtonTitle (this, "");

			double imgWidth, imgHeight;
			DependencyService.Get<IGetImageSize> ().GetSize ("list_space.png", out imgWidth, out imgHeight);
			list.RowHeight = (int)(imgHeight);

			list.BackgroundColor = Color.FromHex ("#1450b3");
			list.SeparatorColor = Color.White;

			SetControlText();

			list.ItemTapped +=
				async (sender, e) =>
			{
				list.IsEnabled = false;
				((ListView)sender).SelectedItem = null;

				// Index holds the TypeRefrigerant value of the row.
				await Navigation.PushAsync (new UtilityPtChartExchangePage ((TypeRefrigerant)(e.Item as CustomCellData).Index));

				ListEnableTrue ();
			};
		}

		protected override void OnAppearing()
		{
			base.OnAppearing ();

			if (this.useLanguageCode != Globals.UseLanguageCode) {
				this.useLanguageCode = Globals.UseLanguageCode;
				SetControlText();
			}
		}

		private void SetControlText()
		{
			this.Title = AppResources.RefrigerantSelection;
			// One row per refrigerant, named as the exchange page names it (the enum name).
			List<CustomCellData> listItems = new List<CustomCellData> ();
			foreach (TypeRefrigerant tr in Enum.GetValues (typeof(TypeRefrigerant))) {
				listItems.Add (new CustomCellData () {
					Image = "list_space.png",
					Title = tr.ToString (),
					Disc = "disc.png",
					Index = (int)tr,
					TitleFontSize = Globals.LabelFontSizeMedium
				});
			}
			this.BindingContext = listItems;
		}

		private async void ListEnableTrue()
		{
			await Task.Delay (500);
			list.IsEnabled = true;
		}
	}
}
