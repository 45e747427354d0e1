/*
 * The page shows whether the device flashlight is on, off or unavailable, and toggles it through
 * the platform IFlashlightFunction service. The shared Globals.FlashLightOperationStatus flag is
 * the page's record of the light state. The click handler writes it from the service's result, and
 * SetOperationMode reads it to choose the label text and button image. Two MessagingCenter
 * subscriptions refresh the flag from the service itself when another page or the app reports a
 * light change. OnAppearing reloads the texts if the global language code has changed since it was
 * last seen.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MobileTechnician
{
    public partial class FlashlightPage : ContentPage
    {

        #region Private variables

        /// <summary>
        /// Language code last applied to the controls; OnAppearing compares it with the global one
        /// to detect a language switch made elsewhere.
        /// </summary>
        private string useLanguageCode;

        #endregion


        #region Constructor

        public FlashlightPage ()
        {
            InitializeComponent();

            useLanguageCode = Globals.UseLanguageCode;

            Title = Resx.AppResources.Flashlight;

            BackgroundColor = Color.FromHex("#1450b3");
            lblStatus.FontSize = Globals.LabelFontSizeLarge;
            lblStatus.TextColor = Color.White;
            buttonFlash.BackgroundColor = Color.FromHex("#1450b3");

			// Unlike SetOperationMode, these handlers ask the service for the actual light state
			// through GetFlashOperation and store it in the global flag. This keeps the page and
			// the flag in step with changes made outside this page.
			MessagingCenter.Subscribe<TroubleshootPdfViewPage>(this, "TroubleshootPdfViewPage_LightChange",
				(TroubleshootPdfViewPage) =>
				{
                    if (DependencyService.Get<IFlashlightFunction>().HasFlashlight())
                    {
                        if (DependencyService.Get<IFlashlightFunction>().GetFlashOperation())
                        {
                            lblStatus.Text = Resx.AppResources.ON;
                            buttonFlash.Image = "light_on";
                            Globals.FlashLightOperationStatus = true;
                        }
                        else
                        {
                            lblStatus.Text = Resx.AppResources.OFF;
                            buttonFlash.Image = "light_off";
                            Globals.FlashLightOperationStatus = false;
                        }
                    }
                    else
                    {
                        lblStatus.Text = Resx.AppResources.Unavailable;
                        buttonFlash.Image = "light_off";
                        Globals.FlashLightOperationStatus = false;
                    }
				});

			// Same refresh as the handler above, for messages sent by App.
			MessagingCenter.Subscribe<App>(this, "App_LightChange",
				(App) =>
				{
                    if (DependencyService.Get<IFlashlightFunction>().HasFlashlight())
                    {
                        if (DependencyService.Get<IFlashlightFunction>().GetFlashOperation())
                        {
                            lblStatus.Text = Resx.AppResources.ON;
                            buttonFlash.Image = "light_on";
                            Globals.FlashLightOperationStatus = true;
                        }
                        else
                        {
                            lblStatus.Text = Resx.AppResources.OFF;
                            buttonFlash.Image = "light_off";
                            Globals.FlashLightOperationStatus = false;
                        }
                    }
                    else
                    {
                        lblStatus.Text = Resx.AppResources.Unavailable;
                        buttonFlash.Image = "light_off";
                        Globals.FlashLightOperationStatus = false;
                    }
				});

            // Without a flashlight the button is disabled, so OnFlashClicked cannot run. In the
            // other branch SetControlText already calls SetOperationMode, so the next call repeats
            // it.
            if (!DependencyService.Get<IFlashlightFunction>().HasFlashlight())
            {
                lblStatus.Text = Resx.AppResources.Unavailable;

                buttonFlash.Image = "light_off";

                buttonFlash.IsEnabled = false;
            }
            else
            {
                SetControlText();
                SetOperationMode();
            }
        }

        /// <summary>
        /// Event when page appearing
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // If the stored code differs from the one now in Globals, the field is updated and the
            // texts are reloaded; otherwise only the ON/OFF state is refreshed.
            if (useLanguageCode != Globals.UseLanguageCode)
            {
                useLanguageCode = Globals.UseLanguageCode;

                SetControlText();
            }

            SetOperationMode();
        }

        #endregion

        #region Control events

        /// <summary>
        /// Even when the flash button is clicked
        /// </summary>
        void OnFlashClicked(object sender, EventArgs args)
        {
            bool error;

            // Requests the inverse of the stored state, and the value the service returns becomes
            // the new flag, so a false result shows OFF. The error output is not read here.
            Globals.FlashLightOperationStatus = DependencyService.Get<IFlashlightFunction>().FlashOperation(!Globals.FlashLightOperationStatus, out error);

            SetOperationMode();
        }

        #endregion

        #region Private functions

        /// <summary>
        /// Set control text based on language.
        /// </summary>
        void SetControlText()
        {
            Title = Resx.AppResources.Flashlight;
        
            // On a device without a flashlight only the status text is set, and the button image
            // set in the constructor stays as it is.
            if (!DependencyService.Get<IFlashlightFunction>().HasFlashlight())
            {
                lblStatus.Text = Resx.AppResources.Unavailable;
          
                return;
            }
            else
                SetOperationMode();
        }

        /// <summary>
        /// Flash
        /// </summary>
        private void SetOperationMode()
        {
            if (DependencyService.Get<IFlashlightFunction>().HasFlashlight())
            {
                // Reads only the global flag, not the hardware, so the display is only as current
                // as the last write to that flag.
                if (Globals.FlashLightOperationStatus)
                {
                    lblStatus.Text = Resx.AppResources.ON;
                    buttonFlash.Image = "light_on";
                }
                else
                {
                    lblStatus.Text = Resx.AppResources.OFF;
                    buttonFlash.Image = "light_off";
                }
            }
            else
            {
                lblStatus.Text = Resx.AppResources.Unavailable;

                buttonFlash.Image = "light_off";
            }
        }

        #endregion
    }
}
