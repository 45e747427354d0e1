using System.Collections.Generic;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MobileTechnician
{
	/// <summary>
	/// Indoor unit type selection for RAC/PAC: lists the types present under the current
	/// selection; a tap stores the type id in TSEntry.InnerType and goes back.
	/// </summary>
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TroubleshootRacPacSelectType : ContentPage
	{
		public TroubleshootRacPacSelectType()
		{
			InitializeComponent();

			BackgroundColor = Color.FromHex("#1450b3");
			NavigationPage.SetBackButtonTitle(this, "");

			double w, h;
			DependencyService.Get<IGetImageSize>().GetSize("ls_wm.png", out w, out h);
			list.HasUnevenRows = true;
			list.RowHeight = (int)h;
			list.BackgroundColor = Color.FromHex("#1450b3");
			list.SeparatorColor = Color.White;

			list.ItemTapped += async (sender, e) =>
			{
				list.IsEnabled = false;
				((ListView)sender).SelectedItem = null;
				// Tag holds the type id as text: type.ToString().
				Globals.TSEntry.InnerType = (e.Item as CustomCellData).Tag;
				await Navigation.PopAsync();
			};

			SetControlText();
		}

		private async void SetControlText()
		{
			Title = Resx.AppResources.TypeSelection;

			List<CustomCellData> listItems = new List<CustomCellData>();
			List<int> types = await new ModelRacPacRepository().GetModelTypeItems();
			foreach (int type in types)
			{
				listItems.Add(new CustomCellData()
				{
					Image = ModelRacPacRepository.IndoorModelTypeImage[type],
					Title = ModelRacPacRepository.GetIndoorModelTypeName(type),
					Tag = type.ToString(),
					TitleFontSize = Globals.LabelFontSizeMedium
				});
			}

			BindingContext = listItems;
		}
	}
}
