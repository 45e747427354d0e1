/*
 * Collects the indoor unit type, indoor model and outdoor model for a RAC/PAC troubleshooting
 * entry in Globals.TSEntry, where --- marks an unset value, and shows them as three tappable list
 * rows. Tapping a row blanks that value to --- and pushes a selector page. When this page
 * reappears, OnAppearing restores the cached value if the selector left ---, and rebuilds the list
 * if anything changed. SetControlText rebuilds the rows and reads the RAC/PAC model table,
 * enabling Done only when exactly one TSID and OldSerial pair results. Done then either opens the
 * troubleshooting PDF or moves on to error type selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MobileTechnician.Resx;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MobileTechnician
{
	public partial class TroubleshootRacPacMainPage : ContentPage
	{
		#region Constructors

		/// <summary>
		/// These cached copies of the TSEntry values and the language code are compared in
		/// OnAppearing to detect changes made by other pages.
		/// </summary>
		private string useLanguageCode;
		private string InnerType;
		private string InnerModel;
		private string OuterModel;
		/// <summary>
		/// Set by SetControlText to 0 when no single model match exists, otherwise to the match's
		/// OldSerial; BtnDoneOnClicked opens the PDF for any nonzero value.
		/// </summary>
		private int _oldSerial = -1;
		private readonly ModelRacPacRepository _dbModelRacPacRepository = new ModelRacPacRepository();

		public TroubleshootRacPacMainPage ()
		{
			this.InitializeComponent ();

			useLanguageCode = Globals.UseLanguageCode;
			InnerType = Globals.TSEntry.InnerType;
			InnerModel = Globals.TSEntry.InnerModel;
			OuterModel = Globals.TSEntry.OuterModel;

			this.BackgroundColor = Color.FromHex ("#1450b3");
			NavigationPage.SetBackButtonTitle (this, "");
			this.list.HasUnevenRows = true;
			this.list.BackgroundColor = Color.FromHex ("#1450b3");
			this.list.SeparatorColor = Color.White;
			this.list.ItemTapped += (sender, e) => {
                // The list stays disabled for 500 ms after a tap (see DelayListViewEnable) so a double
                // tap cannot push two pages.
                this.list.IsEnabled = false;
                ((ListView)sender).SelectedItem = null;
				PageMove((e.Item as CustomCellData).Tag);
				DelayListViewEnable ();
			};
            SetControlText ();
		}
    
		#endregion Constructors
    
		#region Event Handlers
		protected override void OnAppearing()
		{
			base.OnAppearing();
		    
			if (useLanguageCode != Globals.UseLanguageCode){
				useLanguageCode = Globals.UseLanguageCode;
                SetControlText();
            }
            // Example: tapping the indoor row with model A blanks it to ---. Backing out of the
            // selector leaves ---, so A is put back. Choosing B instead leaves B, which differs
            // from the cached A, so the list is rebuilt and the cache updated.
            if ((InnerType != "---") && (Globals.TSEntry.InnerType == "---")) {
				Globals.TSEntry.InnerType = InnerType;
			}
			if ((InnerModel != "---") && (Globals.TSEntry.InnerModel == "---")) {
				Globals.TSEntry.InnerModel = InnerModel;
			}
			if ((OuterModel != "---") && (Globals.TSEntry.OuterModel == "---")) {
				Globals.TSEntry.OuterModel = OuterModel;
			}
			if ((InnerType != Globals.TSEntry.InnerType)
				|| (InnerModel != Globals.TSEntry.InnerModel)
				|| (OuterModel != Globals.TSEntry.OuterModel)) {
				SetControlText();
				InnerType = Globals.TSEntry.InnerType;
				InnerModel = Globals.TSEntry.InnerModel;
				OuterModel = Globals.TSEntry.OuterModel;
			}
		}
    
		private async void PageMove(string pageName)
		{
			switch (pageName)
			{
				case "Type":
				{
					Globals.TSEntry.InnerType = "---";
					await this.Navigation.PushAsync(new TroubleshootRacPacSelectType());
				}
				break;
				case "Inner":
				{
					// The previous model is saved before blanking the global and is passed to the
					// selector.
					var model = Globals.TSEntry.InnerModel;
					Globals.TSEntry.InnerModel = "---";
					await this.Navigation.PushAsync(new ModelSelectorPage(ModelSelectorPage.PageId.RacPacIndoor, model));
				}
				break;
				case "Outer":
				{
					var model = Globals.TSEntry.OuterModel;
					Globals.TSEntry.OuterModel = "---";
					await this.Navigation.PushAsync(new ModelSelectorPage(ModelSelectorPage.PageId.RacPacOutdoor, model));
				}
				break;
			}
		}
    
		private void BtnResetOnClicked(object sender, EventArgs args)
		{
			Globals.TSEntry.InnerType = "---";
			Globals.TSEntry.InnerModel = "---";
			Globals.TSEntry.OuterModel = "---";
			// Updating the cache too keeps OnAppearing from restoring the old values.
			InnerType = Globals.TSEntry.InnerType;
			InnerModel = Globals.TSEntry.InnerModel;
			OuterModel = Globals.TSEntry.OuterModel;
			SetControlText();
		}

		private async void BtnDoneOnClicked(object sender, EventArgs args)
		{
            btnDone.IsEnabled = false;
            // An _oldSerial of 0, which includes the case of no unique model match, leads to error
            // type selection instead of a PDF.
            if (_oldSerial != 0)
            {
                // CheckPdfFile runs on a throwaway page instance; on success it has stored the
                // path in TSEntry.PDF, which the page pushed below reads in its constructor.
                var pdfFileName = Globals.TSEntry.TSID + ".pdf";
                var pdfViewPage = new TroubleshootPdfViewPage();
                var result = await pdfViewPage.CheckPdfFile(pdfFileName);
                if (!string.IsNullOrEmpty(result))
                {
                    await DisplayAlert("", result, AppResources.OK);
                    DelayBtnDoneEnable();
                    return;
                }
                // No error was chosen from a list on this path, so every error field is set to ---
                // or Unknown before the log entry is written.
                Globals.TSEntry.ErrorType = ErrorTypeID.Unknown;
                Globals.TSEntry.ErrorCode = "---";
                Globals.TSEntry.ErrorLED = "---";
                Globals.TSEntry.ErrorName = "---";
                Globals.TSEntry.LogWriteNecessary = true;
                await Globals.UsedLog.TroubleshootErrorCodeWriteAsync(null);
                await Navigation.PushModalAsync(new NavigationPage(new TroubleshootPdfViewPage())
                {
                    BarBackgroundColor = Color.Black,
                    BarTextColor = Color.White
                });
            }
            else
            {
                await this.Navigation.PushAsync(new TroubleshootSelectErrorTypePage());
            }
		    DelayBtnDoneEnable();
        }
		#endregion Event Handlers
    
		#region Methods
    
		private async void SetControlText()
		{
			this.Title = AppResources.RACPAC;
		    
            // Unless it is ---, InnerType must hold the type number as digits for int.Parse to
            // accept it.
            var innerType = Globals.TSEntry.InnerType;
			if (innerType != "---")
			{
				innerType = ModelRacPacRepository.GetIndoorModelTypeName(int.Parse(innerType));
			}
            var innerModel = Globals.TSEntry.InnerModel;
			var outerModel = Globals.TSEntry.OuterModel;

            var commonCells = new List<CustomCellData>
			{
				new CustomCellData{Image = "ls_ut.png", Title = AppResources.IndoorUnitType, SubTitle = innerType, Disc = "disc.png", Tag = "Type", TitleFontSize = Globals.LabelFontSizeMedium, SubTitleFontSize = Globals.LabelFontSizeMedium},
				new CustomCellData{Image = "ls_wm.png", Title = AppResources.IndoorUnit, SubTitle = innerModel, Disc = "disc.png", Tag = "Inner", TitleFontSize = Globals.LabelFontSizeMedium, SubTitleFontSize = Globals.LabelFontSizeMedium},
				new CustomCellData{Image = "ls_out.png", Title = AppResources.OutdoorUnit, SubTitle = outerModel, Disc = "disc.png", Tag = "Outer", TitleFontSize = Globals.LabelFontSizeMedium, SubTitleFontSize = Globals.LabelFontSizeMedium}
			};
		    
			// The rows are bound before the database read, so the list updates without waiting for
			// the read.
			this.BindingContext = commonCells;
            // If the read throws, the error is dropped and Done, TSID and _oldSerial keep their
            // previous values.
            try
			{
				// Groups the table's rows by TSID and OldSerial. Exactly one distinct pair selects
				// the entry's TSID, while zero or several disable Done and set TSID to ---.
				var models = (await _dbModelRacPacRepository.GetItems()).GroupBy(
					m => new { m.TSID, m.OldSerial }).Select(
					m => new { m.Key.TSID, m.Key.OldSerial }).ToList();
				if (models.Count != 1)
				{
					btnDone.IsEnabled = false;
					Globals.TSEntry.TSID = "---";
					this._oldSerial = 0;
				}
				else
				{
					btnDone.IsEnabled = true;
					Globals.TSEntry.TSID = models[0].TSID;
					this._oldSerial = models[0].OldSerial;
				}
			}
			catch (Exception)
			{
			}

			btnReset.Text = AppResources.Reset;
			btnDone.Text = AppResources.Done;
		}

		private async void DelayListViewEnable()
		{
			await Task.Delay (500);
    		this.list.IsEnabled = true;
		}

		/// <summary>
		/// Called on every exit from BtnDoneOnClicked to turn the button back on 500 ms later.
		/// </summary>
		private async void DelayBtnDoneEnable()
		{
			await Task.Delay (500);
			btnDone.IsEnabled = true;
        }
		#endregion Methods
    }
}
