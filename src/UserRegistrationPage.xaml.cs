/*
 * Collects the user's name, company, email address (entered twice), country and news-mail choice,
 * and, depending on the country, a CCPA choice and a GDPR checkbox; it also requires a minors
 * confirmation. In Update mode the fields start from the stored user; otherwise they start from a
 * new UserEntity. Picking a country shows or hides the CCPA and GDPR sections by looking the
 * country's code up in the two lists passed in. Register validates the input, writes the user to
 * the application properties and saves them, shows a confirmation, sends "ShowMinorsConfirmation"
 * and closes the modal page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using MobileTechnician.Resx;

namespace MobileTechnician
{
    /// <summary>
    /// ユーザー登録画面
    /// Keeps the user on the device only (Properties); there is no cloud call.
    /// </summary>
    public partial class UserRegistrationPage : ContentPage
    {
        /// <summary>
        /// Only the CountryCode of each entry is used: a country whose code appears here, compared
        /// case-insensitively, gets the matching section shown.
        /// </summary>
        readonly List<GDPRCountryItem> _gdprCountryList;
        readonly List<CCPACountryItem> _ccpaCountryList;
        /// <summary>
        /// These two flags only colour the CCPA and minors labels yellow; they change no validation
        /// or stored value.
        /// </summary>
        readonly bool _ccpaUpdate;
        readonly bool _minorsConfirmation;
        List<OsCountryItems> _osCountryItems;

        public UserRegistrationPage(List<GDPRCountryItem> gdprCountryList, List<CCPACountryItem> ccpaCountryList, bool ccpaUpdate = false, bool minorsConfirmation = false)
        {
            InitializeComponent();

            _gdprCountryList = gdprCountryList;
            _ccpaCountryList = ccpaCountryList;
            _ccpaUpdate = ccpaUpdate;
            _minorsConfirmation = minorsConfirmation;
            this.BackgroundColor = Color.FromHex("#1450b3");

            // Must run before the SelectedIndex assignments below, because it adds the two items
            // of pickerMailNews and of pickerCcpa that indices 0 and 1 refer to.
            SetControlText();

            // 国リスト (the first item stands for a country not in the list)
            _osCountryItems = DependencyService.Get<IGetCountryList>().GetCountryList().OrderBy(m => m.CountryName).ToList();
            // Inserted after sorting, so the Other entry stays first whatever its name; its empty
            // code keeps both sections hidden. Picker rows are added in this list's order, so a
            // picker index is also an index into _osCountryItems.
            _osCountryItems.Insert(0, new OsCountryItems { CountryCode = string.Empty, CountryName = AppResources.Other_Country });
            foreach (var item in _osCountryItems)
            {
                pickerCountry.Items.Add(item.CountryName);
            }
            // Attached before the country index is set below, so that assignment already updates
            // the sections; the explicit call at the end also covers an index that stays -1 and
            // raises no change.
            pickerCountry.SelectedIndexChanged += (object sender, EventArgs e) => SetCountryArea();

            var ue = new UserEntity();
            if (Globals.UserRegistrationPageMode == Globals.UserRegistrationMode.Update)
            {
                ue = UserEntity.ReadCurrentProperties();
            }
            entryName.Text = ue.Name;
            entryCompany.Text = ue.Company;
            entryMail.Text = ue.MailAddress;
            entryMailAgain.Text = ue.MailAddress;
            // A stored empty code selects the Other row at index 0, and a code missing from the
            // list gives -1, leaving no country selected.
            pickerCountry.SelectedIndex = _osCountryItems.FindIndex(m => string.Equals(m.CountryCode, ue.Country, StringComparison.OrdinalIgnoreCase));
            // Index 0 is the Receive or Yes item and 1 the Not_Receive or No item, in the order
            // SetControlText added them.
            pickerMailNews.SelectedIndex = ue.MailNews ? 0 : 1;
            pickerCcpa.SelectedIndex = ue.CCPA ? 0 : 1;
            chkGdpr.IsChecked = ue.GDPR;
            chkMinors.IsChecked = ue.MinorsConfirmation;
            SetCountryArea();
        }

        private void SetControlText()
        {
            this.Title = AppResources.UserRegistration;
            lblTitle.Text = AppResources.Please_tap_Register_button_after_checking_the_contents;
            lblName.Text = AppResources.Your_name + " (" + AppResources.Required + ")";
            lblCompany.Text = AppResources.Your_company_name;
            lblCountry.Text = AppResources.Your_country;
            if (Globals.UserRegistrationPageMode == Globals.UserRegistrationMode.Update)
            {
                lblMail.Text = AppResources.New_Email_Address + " (" + AppResources.Required + ")";
                lblMailAgain.Text = AppResources.New_Email_Address_again;
            }
            else
            {
                lblMail.Text = AppResources.Your_email_address + " (" + AppResources.Required + ")";
                lblMailAgain.Text = AppResources.EmailAddressagain;
            }
            lblMailNews.Text = AppResources.EmailNews;
            lblReceiveMail.Text = AppResources.I_want_to_receive_email;
            pickerMailNews.Items.Add(AppResources.Receive);
            pickerMailNews.Items.Add(AppResources.Not_Receive);
            lblSubsidiaries.Text = AppResources.Emails_may_be_send_from_our_subsidiaries;

            lblCcpaArea.Text = AppResources.Ccpa_Target_Area;
            lblCcpaText.Text = AppResources.Chk_Ccpa_Area_Text;
            pickerCcpa.Items.Add(AppResources.Ccpa_Yes);
            pickerCcpa.Items.Add(AppResources.Ccpa_No);

            lblPersonalInfo.Text = AppResources.Personal_Information_to_be_disclosed;
            lblTermsOfUse.Text = AppResources.Refer_to_TermsOfUse;
            lblGdpr.Text = AppResources.By_clicking_this_box;

            lblMinors.Text = AppResources.MinorsConfirmationText;
            lblChkMinors.Text = AppResources.ChkMinorsConfirmationText;
            btnRegister.Text = AppResources.Register;

            // 呼び出し理由の項目を強調
            if (_ccpaUpdate)
            {
                lblCcpaArea.TextColor = Color.Yellow;
            }
            if (_minorsConfirmation)
            {
                lblMinors.TextColor = Color.Yellow;
            }
        }

        /// <summary>
        /// No selection (-1) gives the same empty code as the Other row, so both cases hide the
        /// CCPA and GDPR sections.
        /// </summary>
        private string SelectedCountryCode()
        {
            return pickerCountry.SelectedIndex < 0 ? string.Empty : _osCountryItems[pickerCountry.SelectedIndex].CountryCode;
        }

        /// <summary>
        /// CCPA / GDPR area shown when the chosen country has a row (any state) in its list.
        /// </summary>
        private void SetCountryArea()
        {
            var code = SelectedCountryCode();
            // For example, a selected code "us" matches a CCPA entry "US", because the comparison
            // ignores case.
            stackCcpa.IsVisible = code != string.Empty && _ccpaCountryList.Any(m => string.Equals(m.CountryCode, code, StringComparison.OrdinalIgnoreCase));
            stackGdpr.IsVisible = code != string.Empty && _gdprCountryList.Any(m => string.Equals(m.CountryCode, code, StringComparison.OrdinalIgnoreCase));
        }

        private string CheckInput()
        {
            // Checks run in this order and the first failure's message is returned; for a missing
            // name that message is the name label's own text, including the Required mark.
            if (string.IsNullOrWhiteSpace(entryName.Text))
            {
                return lblName.Text;
            }
            if (string.IsNullOrWhiteSpace(entryMail.Text))
            {
                return AppResources.Please_fill_in_the_Email_address;
            }
            if (Globals.ValidateEmail(entryMail.Text) == false)
            {
                return AppResources.The_input_from_of_the_Email_address_is_wrong;
            }
            if (entryMail.Text != entryMailAgain.Text)
            {
                return AppResources.The_Email_address_different;
            }
            if (chkMinors.IsChecked == false)
            {
                return AppResources.MinorsConfirmationText;
            }
            return null;
        }

        private async void OnButtonRegisterClicked(object sender, EventArgs e)
        {
            // Disabled against repeated taps while the async work runs; it is re-enabled only on a
            // validation error, since success closes the page.
            btnRegister.IsEnabled = false;
            var error = CheckInput();
            if (error != null)
            {
                await DisplayAlert(AppResources.Input_Error, error, AppResources.OK);
                btnRegister.IsEnabled = true;
                return;
            }

            // CCPA and GDPR are stored as true only while their section is visible, so a choice
            // left over from a country picked earlier is not kept.
            var ue = new UserEntity
            {
                Name = entryName.Text,
                Company = entryCompany.Text ?? string.Empty,
                MailAddress = entryMail.Text,
                Country = SelectedCountryCode(),
                CountryName = pickerCountry.SelectedIndex < 0 ? string.Empty : _osCountryItems[pickerCountry.SelectedIndex].CountryName,
                MailNews = pickerMailNews.SelectedIndex == 0,
                CCPA = stackCcpa.IsVisible && pickerCcpa.SelectedIndex == 0,
                GDPR = stackGdpr.IsVisible && chkGdpr.IsChecked,
                MinorsConfirmation = chkMinors.IsChecked,
            };
            // The values go into the application properties first; SavePropertiesAsync then writes
            // them to storage.
            UserEntity.WriteCurrentProperties(ue);
            Globals.UserMailAddress = ue.MailAddress;
            await Application.Current.SavePropertiesAsync();

            if (Globals.UserRegistrationPageMode == Globals.UserRegistrationMode.NewRegistration)
            {
                await DisplayAlert(AppResources.Confirmation, AppResources.ThankYouUserRegistration, AppResources.OK);
            }
            else
            {
                await DisplayAlert(AppResources.Confirmation, AppResources.Your_user_information_has_been_updated, AppResources.OK);
            }
            // Sent before the page is popped, so subscribers get it while this page is still on
            // the modal stack.
            MessagingCenter.Send(this, "ShowMinorsConfirmation");
            await Navigation.PopModalAsync();
        }
    }
}
