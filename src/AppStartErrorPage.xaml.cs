/*
 * Shows a fixed error screen when app startup fails. The constructor styles every label from the
 * Globals font settings, fills in the failure text and the stored exception message, and then
 * reads build, OS, manufacturer and model details from platform services obtained through
 * DependencyService. A button copies those same label texts, followed by the failure text, to the
 * clipboard. The back button is swallowed, so this page stays on screen.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using MobileTechnician.Interfaces;

namespace MobileTechnician
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class AppStartErrorPage : ContentPage
    {
        //------------------------------------------------------
        // メンバー
        //------------------------------------------------------
        IApplicationInfo IAppInfo = DependencyService.Get<IApplicationInfo>();
        /// <summary>
        /// Both services are resolved when the page is constructed; if either is missing, the
        /// resulting null makes the try block below throw, and that exception is discarded.
        /// </summary>
        IDeviceInfo IDeviceInfo = DependencyService.Get<IDeviceInfo>();

        //------------------------------------------------------
        // 初期化
        //------------------------------------------------------
        public AppStartErrorPage()
		{
			InitializeComponent();
            // The background is set in code, so it does not depend on the XAML or on any theme.
            BackgroundColor = Color.FromHex("#1450b3");

            Title = Resx.AppResources.Information;

            // Each label's size and colour come from Globals, so this page matches the app's other
            // pages even though it is shown before normal startup has finished.
            lblTitle.FontSize = Globals.LabelFontSizeLarge;
            lblTitle.TextColor = Globals.LabelFontColor;
            lblBody.FontSize = Globals.LabelFontSizeMedium;
            lblBody.TextColor = Globals.LabelFontColor;
            lblPosition.FontSize = Globals.LabelFontSizeSmall;
            lblPosition.TextColor = Globals.LabelFontColor;
            lblException.FontSize = Globals.LabelFontSizeMicro;
            lblException.TextColor = Globals.LabelFontColor;

            lblBuildVersion.FontSize = Globals.LabelFontSizeSmall;
            lblBuildVersion.TextColor = Globals.LabelFontColor;
            lblDeviceVersion.FontSize = Globals.LabelFontSizeSmall;
            lblDeviceVersion.TextColor = Globals.LabelFontColor;
            lblManufacturerName.FontSize = Globals.LabelFontSizeSmall;
            lblManufacturerName.TextColor = Globals.LabelFontColor; 
            lblModelName.FontSize = Globals.LabelFontSizeSmall;
            lblModelName.TextColor = Globals.LabelFontColor;

            lblTitle.Text = Resx.AppResources.MobileTechnician;
            // The two resource messages are joined with the first entry of Globals.ReturnChar, the
            // same separator the bug report below uses.
            lblBody.Text = Resx.AppResources.Initialization_Failed + Globals.ReturnChar[0] + Resx.AppResources.Contact_your_service_personnel;

            // エラー番号＆メッセージ表示
            lblException.Text = Globals.AppException.DisplayMessage(false);

            // ビルド、OSバージョン
            try
            {
                // If any call here throws, the exception is swallowed and every later line is
                // skipped. For example, a failing GetDeviceVersion leaves the manufacturer and
                // model labels unset and the button with no Clicked handler.
                lblBuildVersion.Text = "Build Version: " + IAppInfo.GetBuildVersion().ToString();
                lblDeviceVersion.Text = "OS Version: " + IDeviceInfo.GetDeviceVersion();
                lblManufacturerName.Text = "Manufacture Name: " + IDeviceInfo.GetManufacturerName();
                lblModelName.Text = "Model Name: " + IDeviceInfo.GetModelName();

                // バグレポートコピー件ボタン
                buttonBugReport.Text = Resx.AppResources.Copy_bug_report_to_clipboard;
                // The handler reads the label texts when the button is clicked, so the report
                // always contains whatever the labels show at that moment.
                buttonBugReport.Clicked += (s, e) =>
                {
                    // The report lists the four device-info lines, a blank separator line, the
                    // failure message, and finally the exception text.
                    String bugBody = "";
                    bugBody += lblBuildVersion.Text + Globals.ReturnChar[0];
                    bugBody += lblDeviceVersion.Text + Globals.ReturnChar[0];
                    bugBody += lblManufacturerName.Text + Globals.ReturnChar[0];
                    bugBody += lblModelName.Text + Globals.ReturnChar[0] + Globals.ReturnChar[0];

                    bugBody += Resx.AppResources.Initialization_Failed + Globals.ReturnChar[0] + lblException.Text;

                    // The resource text ExceptionInformation is passed as the first argument, next
                    // to the assembled report body.
                    DependencyService.Get<IClipBoardService>().Copy(Resx.AppResources.ExceptionInformation, bugBody);
                };
            }
            catch (System.Exception)
            {
            }
        }

        //------------------------------------------------------
        // 戻るボタン無効
        //------------------------------------------------------
        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the back press, so the page stays.
            return true;
        }
    }
}
