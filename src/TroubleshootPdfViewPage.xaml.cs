/*
 * Shows a troubleshooting PDF in a web view, with toolbar actions to go back, toggle the
 * flashlight, mail the PDF with a summary of the current entry, and call a phone number. The
 * flashlight, mail and phone items appear only when the matching device service reports the
 * capability. The page and its helpers share state through Globals.TSEntry. CheckPdfFile or
 * CheckVrfPdfFile finds the PDF under the local ModelData folder and stores its path in
 * Globals.TSEntry.PDF, and the constructor then reads that path, so a check must succeed before a
 * page is built for display. When the file is missing, DbCheckUpdateAsync clears stored check data
 * and a message for the user comes back instead of an empty string.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MobileTechnician.Resx;
using PCLStorage;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MobileTechnician
{
	public partial class TroubleshootPdfViewPage : ContentPage
	{
		#region Constructors

		public TroubleshootPdfViewPage ()
		{
			this.InitializeComponent ();

			this.BackgroundColor = Color.FromHex ("#1450b3");
			NavigationPage.SetBackButtonTitle (this, "");

            // Back is added before any other item, which keeps it at index 0 where SetControlText
            // looks for it.
            this.ToolbarItems.Add (new ToolbarItem {
				Text = AppResources.Back,
				Priority = -1,
				Command = new Command (BtnBackOnClicked)});

            var flashlightFunction = DependencyService.Get<IFlashlightFunction> ();
            if (flashlightFunction.HasFlashlight ()) {
				this.ToolbarItems.Add (new ToolbarItem {
					Icon = "pdf_light",
					Command = new Command (BtnLightOnClicked)});
			}

			var mailFunction = DependencyService.Get<IMailFunction> ();
			if (mailFunction.CanSendMail ()) {
				this.ToolbarItems.Add (new ToolbarItem {
					Icon = "pdf_mail",
					Command = new Command (BtnMailOnClicked)});
			}

			var phoneFunction = DependencyService.Get<IPhoneFunction> ();
			if (phoneFunction.CanPhone ()) {
				this.ToolbarItems.Add (new ToolbarItem {
					Icon = "pdf_tel",
					Command = new Command (BtnTelOnClicked)});
			}

			// Reads the path stored by an earlier CheckPdfFile or CheckVrfPdfFile call; if none
			// ran, whatever TSEntry.PDF already holds is loaded.
			this.cwvPdf.Uri = Globals.TSEntry.PDF;
			this.cwvPdf.BackgroundColor = Color.FromHex ("#1450b3");
		}

		#endregion Constructors

		#region Event Handlers

		/// <summary>
		/// The page is pushed modally inside a NavigationPage, so Back pops the modal stack rather
		/// than the navigation stack.
		/// </summary>
		private async void BtnBackOnClicked()
		{
			await Navigation.PopModalAsync();
		}

        private void BtnTelOnClicked()
        {
            // On iOS an empty number raises an alert instead of dialing; other platforms pass the
            // number on without checking its length.
            if (Device.RuntimePlatform == "iOS") {
                if (Globals.TelNo.Length > 0) {
					var phoneFunction = DependencyService.Get<IPhoneFunction> ();
					phoneFunction.CallPhone (Globals.TelNo);
				} else {
					DisplayAlert ("", AppResources.Phone_number_is_not_set, AppResources.OK);
				}
            } else {
				var phoneFunction = DependencyService.Get<IPhoneFunction> ();
				phoneFunction.CallPhone (Globals.TelNo);
            }
        }

        private async void BtnMailOnClicked ()
		{
			var filePath = Globals.TSEntry.PDF;
			if (!string.IsNullOrEmpty (filePath)) {
				var mailFunction = DependencyService.Get<IMailFunction> ();
				// Without storage permission the user can cancel, which sends nothing, or confirm,
				// which clears filePath so the mail goes out with no attachment.
				var result = mailFunction.HavePermissionAttachFile ();
				if (!result) {
					var resbtn = await DisplayAlert ("", AppResources.In_order_to_attach_troubleshooting_PDF_to_email_you_need_permission_to_access_the_storage + Globals.ReturnChar[0] + AppResources.Please_select_the_mobile_technician_from_Settings_Apps_of_the_smartphone_and_change_the_permission_of_Storage_from_Permissions + Globals.ReturnChar[0] + Globals.ReturnChar[0] + AppResources.Would_you_like_to_send_email_without_attaching_PDF, AppResources.OK, AppResources.Cancel);
					if (!resbtn) {
						return;
					}
					filePath = string.Empty;
				}
            }

			var usAddress = Globals.MailAddress;
			var mailTitle = AppResources.Troubleshooting;
			// For a VRF entry the body reads Information, a blank line, the VRF series line, a
			// blank line, then the error code, LED and error name lines, each ended by CRLF; a
			// product type outside the four below adds no model line.
			var mailBody = AppResources.Information + "\r\n\r\n";
			if (Globals.TSEntry.ProductType == Globals.ProductType.RACPAC)
			{
    			mailBody += AppResources.IndoorUnit + ": " + Globals.TSEntry.InnerModel + "\r\n";
    			mailBody += AppResources.OutdoorUnit + ": " + Globals.TSEntry.OuterModel + "\r\n\r\n";
			}
			else if (Globals.TSEntry.ProductType == Globals.ProductType.VRF)
			{
				mailBody += AppResources.VRFSeries + ": " + Globals.TSEntry.VrfSeriesName + "\r\n\r\n";
			}
			else if (Globals.TSEntry.ProductType == Globals.ProductType.WirelessLan)
			{
				mailBody += AppResources.Wireless_LAN_Adaptor + ": " + Globals.TSEntry.WirelessLanModel + "\r\n\r\n";
			}
			else if (Globals.TSEntry.ProductType == Globals.ProductType.ATW)
			{
				mailBody += AppResources.ATW + ": " + Globals.TSEntry.AtwModel + "\r\n\r\n";
			}
			// The code MUL is written as --- in the mail instead of being shown as is.
			if (Globals.TSEntry.ErrorCode == "MUL")
			{
				mailBody += AppResources.ErrorCode + ": ---\r\n";	
			}
			else
			{
				mailBody += AppResources.ErrorCode + ": " + Globals.TSEntry.ErrorCode + "\r\n";
			}
			mailBody += AppResources.LED + ": " + Globals.TSEntry.ErrorLED + "\r\n";
			mailBody += AppResources.Error_Name + ": " + Globals.TSEntry.ErrorName + "\r\n";
            var mailFunction2 = DependencyService.Get<IMailFunction> ();
			mailFunction2.SendMail (usAddress, mailTitle, mailBody, filePath);
		}
	
		private void BtnLightOnClicked()
		{
			var flashlightFunction = DependencyService.Get<IFlashlightFunction> ();
			// Toggles from the state the device reports now, then stores the new state globally
			// and broadcasts a message so subscribers can react.
			var flashStatus = flashlightFunction.GetFlashOperation ();

			bool result;
			flashlightFunction.FlashOperation (!flashStatus, out result);
			Globals.FlashLightOperationStatus = !flashStatus;
			MessagingCenter.Send (this, "TroubleshootPdfViewPage_LightChange");
		}
		#endregion Event Handlers

		#region Methods

		protected override void OnAppearing()
		{
			base.OnAppearing ();
			// Reapplies the Back text each time the page shows, so a language change made on
			// another page takes effect here.
			SetControlText ();
		}
	
		void SetControlText()
		{
			this.ToolbarItems.ElementAt (0).Text = AppResources.Back;
		}

		/// <summary>
		/// Returns an empty string when the PDF is found, after storing its full path in
		/// Globals.TSEntry.PDF, and otherwise returns the localized message to show. The path is
		/// root/ModelData/product type/TSID/pdfFileName, and each CreateFolderAsync with
		/// OpenIfExists creates any missing folder along the way.
		/// </summary>
		public async Task<string> CheckPdfFile (string pdfFileName)
		{
			try {
				var externalStarageFolder = AwsUtility.GetLocalRootFolder ();

				// With no local root folder, a missing or unusable external card is reported when
				// external storage is in use; otherwise the ModelCheck update date is reset to
				// 1900-01-01 and the PDF is reported as not found.
				if (string.IsNullOrEmpty (externalStarageFolder)) {
					if (Globals.UseExternalStorage) {
						var result = DependencyService.Get<IExternalStorage> ().HasExternalStarage ();
						if (result != Globals.ExternalStorageStatus.CanUse) {
							return AppResources.Sd_Not_Found + Globals.ReturnChar [0] + AppResources.Insert_Sd_Card;
						}
					}

					var item = new RegionDbCheckItem () {
						TableName = "ModelCheck",
						UpdateDate = Globals.DateTimeToSQLiteText (new DateTime (1900, 1, 1, 0, 0, 0))
					};
					var repo = new RegionDbCheckRepository ();
					await repo.SaveItem (item);
					return AppResources.Not_Found_PDF + Globals.ReturnChar [0] + AppResources.Download_Again;
				}

				var rootFolder = await FileSystem.Current.GetFolderFromPathAsync (externalStarageFolder);
				var modelDataFolder = await rootFolder.CreateFolderAsync ("ModelData", CreationCollisionOption.OpenIfExists);

				IFolder productFolder;
				// These three indoor model values are filed under the RACPAC folder whatever the
				// entry's product type is.
				if (Globals.TSEntry.InnerModel.Equals("AS-J-series") || Globals.TSEntry.InnerModel.Equals("AS-S-series") || Globals.TSEntry.InnerModel.Equals("AS-V-series")) {
					productFolder = await modelDataFolder.CreateFolderAsync (Globals.ProductType.RACPAC.ToString (), CreationCollisionOption.OpenIfExists);
				} else {
					productFolder = await modelDataFolder.CreateFolderAsync (Globals.TSEntry.ProductType.ToString (), CreationCollisionOption.OpenIfExists);
				}
				var tsidFolder = await productFolder.CreateFolderAsync (Globals.TSEntry.TSID, CreationCollisionOption.OpenIfExists);
				var pdfFileExist = await tsidFolder.CheckExistsAsync (pdfFileName);

				if (pdfFileExist == ExistenceCheckResult.NotFound) {
					// A missing file also clears stored check data through DbCheckUpdateAsync,
					// which returns the not-found message.
					return await DbCheckUpdateAsync ("ModelCheck");
				}

				Globals.TSEntry.PDF = Path.Combine (tsidFolder.Path, pdfFileName);
				return string.Empty;
            } catch (Exception ex) {
				Globals.AppException.ExCode = Globals.ExceptionCode.File_Not_Found;
				Globals.AppException.Ex = ex;
				return AppResources.Not_Found_PDF + Globals.ReturnChar [0] + AppResources.Download_Again;
			}
		}

		/// <summary>
		/// Like CheckPdfFile, except the file names start with the VRF record's PrefixName and the
		/// area-specific PDF comes before the general one.
		/// </summary>
		public async Task<string> CheckVrfPdfFile (string pdfFileName, string areaPdfFileName)
		{
			try {
				var externalStarageFolder = AwsUtility.GetLocalRootFolder ();

				if (string.IsNullOrEmpty (externalStarageFolder)) {
					if (Globals.UseExternalStorage) {
						var result = DependencyService.Get<IExternalStorage> ().HasExternalStarage ();
						if (result != Globals.ExternalStorageStatus.CanUse) {
							return AppResources.Sd_Not_Found + Globals.ReturnChar [0] + AppResources.Insert_Sd_Card;
						}
					}

					var item = new RegionDbCheckItem () {
						TableName = "ModelCheck",
						UpdateDate = Globals.DateTimeToSQLiteText (new DateTime (1900, 1, 1, 0, 0, 0))
					};
					var repo = new RegionDbCheckRepository ();
					await repo.SaveItem (item);
					return AppResources.Not_Found_PDF + Globals.ReturnChar [0] + AppResources.Download_Again;
				}

				var rootFolder = await FileSystem.Current.GetFolderFromPathAsync (externalStarageFolder);
				var modelDataFolder = await rootFolder.CreateFolderAsync ("ModelData", CreationCollisionOption.OpenIfExists);
				var productFolder = await modelDataFolder.CreateFolderAsync (Globals.TSEntry.ProductType.ToString (), CreationCollisionOption.OpenIfExists);
				var modelVrfRepository = new ModelVrfRepository ();
				// The TSID folder comes from the VRF record, not from the entry, so the lookup
				// must return exactly one record; zero or several give the not-found message
				// without touching stored check data.
				var vrfs = await modelVrfRepository.GetItem (Globals.TSEntry.VrfID);
				if (vrfs.Count () != 1) {
					return AppResources.Not_Found_PDF + Globals.ReturnChar [0] + AppResources.Download_Again;
				}
				var tsidFolder = await productFolder.CreateFolderAsync (vrfs [0].TSID, CreationCollisionOption.OpenIfExists);
				var areaPdfFileExist = await tsidFolder.CheckExistsAsync (areaPdfFileName);
				// Any result other than NotFound counts as present, so the area-specific file wins
				// whenever it exists.
				if (areaPdfFileExist != ExistenceCheckResult.NotFound) {
					Globals.TSEntry.PDF = Path.Combine (tsidFolder.Path, areaPdfFileName);
					return string.Empty;
				}
				var pdfFileExist = await tsidFolder.CheckExistsAsync (pdfFileName);

				if (pdfFileExist == ExistenceCheckResult.NotFound) {
					return await DbCheckUpdateAsync ("ModelCheck");
				}

				Globals.TSEntry.PDF = Path.Combine (tsidFolder.Path, pdfFileName);
				return string.Empty;
            } catch (Exception ex) {
				Globals.AppException.ExCode = Globals.ExceptionCode.File_Not_Found;
				Globals.AppException.Ex = ex;
				return AppResources.Not_Found_PDF + Globals.ReturnChar [0] + AppResources.Download_Again;
			}
		}

		/// <summary>
		/// Resets the ModelCheck update date to 1900-01-01, then deletes the ModelCheck row keyed
		/// by the entry's product: RACPAC uses the indoor and outdoor models, VRF the VRF id,
		/// Wireless LAN its model, and ATW its indoor and outdoor models. An unlisted product type
		/// returns before the delete. Every path returns the same not-found message for the check
		/// methods to pass on.
		/// </summary>
		private async Task<string> DbCheckUpdateAsync (string masterTableName)
		{
		    var item = new RegionDbCheckItem {
				TableName = "ModelCheck",
				UpdateDate = Globals.DateTimeToSQLiteText (new DateTime (1900, 1, 1, 0, 0, 0))
			};

			var repo = new RegionDbCheckRepository ();
			await repo.SaveItem (item);
			var modelCheckRepository = new ModelCheckRepository ();
			var modelCheckItem = new ModelCheckItem ();
			modelCheckItem.ProductType = Globals.TSEntry.ProductType;
			switch (Globals.TSEntry.ProductType) {
			case Globals.ProductType.RACPAC:
				modelCheckItem.Key1 = Globals.TSEntry.InnerModel;
				modelCheckItem.Key2 = Globals.TSEntry.OuterModel;
				break;
			case Globals.ProductType.VRF:
				modelCheckItem.Key1 = Globals.TSEntry.VrfID;
				modelCheckItem.Key2 = string.Empty;
				break;
			case Globals.ProductType.WirelessLan:
				modelCheckItem.Key1 = Globals.TSEntry.WirelessLanModel;
				modelCheckItem.Key2 = string.Empty;
				break;
			case Globals.ProductType.ATW:
				modelCheckItem.Key1 = Globals.TSEntry.AtwModel;
				modelCheckItem.Key2 = Globals.TSEntry.AtwOutdoorModel;
				break;
			default:
				return AppResources.Not_Found_PDF + Globals.ReturnChar [0] + AppResources.Download_Again;
			}
			await modelCheckRepository.DeleteItem (modelCheckItem);

			return AppResources.Not_Found_PDF + Globals.ReturnChar [0] + AppResources.Download_Again;
		}
		#endregion Methods
	}
}
