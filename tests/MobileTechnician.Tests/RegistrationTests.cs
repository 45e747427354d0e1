/*
 * Opens the registration page as a modal from the licence page and fills it by text commands, then
 * checks the stored application properties, the message sent to the tab and which modal page is
 * left on top. One test registers with matching addresses and the minors box ticked; the other
 * gives two different addresses and expects a refusal.
 */
using System.Linq;
using Xamarin.Forms;
using Xunit;

namespace MobileTechnician.Tests
{
    /// <summary>The user registration page, opened from the licence page's Register button.</summary>
    public class RegistrationTests
    {
        /// <summary>
        /// Each test starts a fresh app; accepting and then tapping Register must leave the
        /// registration page on top of the modal stack, so the commands that follow are aimed at
        /// it.
        /// </summary>
        static void OpenFromTheLicencePage()
        {
            TestApp.StartApp();
            TestApp.Do("tap btnAgree", "tap btnRegister");
            Assert.IsType<UserRegistrationPage>(Application.Current.MainPage.Navigation.ModalStack.Last());
        }

        [Fact]
        public void RegisteringStoresTheUserWithTheMinorsConfirmationAndTellsTheTab()
        {
            OpenFromTheLicencePage();
            var told = false;
            // The page sends this message when the user registers; the subscription is removed
            // right after the OK so that later tests do not run this handler.
            MessagingCenter.Subscribe<UserRegistrationPage>(this, "ShowMinorsConfirmation", page => told = true);

            var screen = TestApp.Do("type entryName Ana Field", "type entryCompany Cool Ltd", "pick pickerCountry 2",
                "type entryMail ana@example.com", "type entryMailAgain ana@example.com", "toggle chkMinors", "tap btnRegister");
            Assert.Contains("Thank you", screen);
            TestApp.Do("answer OK");
            MessagingCenter.Unsubscribe<UserRegistrationPage>(this, "ShowMinorsConfirmation");

            var user = UserEntity.ReadCurrentProperties();
            Assert.Equal("Ana Field", user.Name);
            Assert.Equal("ana@example.com", user.MailAddress);
            Assert.False(string.IsNullOrEmpty(user.Country));
            Assert.True(user.MinorsConfirmation);
            Assert.True(told);
            // The registration modal has closed, leaving the licence page on top.
            Assert.IsType<LicenseAgreementPage>(Application.Current.MainPage.Navigation.ModalStack.Last());
        }

        [Fact]
        public void DifferentEmailsAreRefusedAndNothingIsStored()
        {
            OpenFromTheLicencePage();

            var screen = TestApp.Do("type entryName Ana Field", "type entryMail ana@example.com",
                "type entryMailAgain ana@example.org", "toggle chkMinors", "tap btnRegister");

            Assert.Contains("ALERT \"" + Resx.AppResources.Input_Error + "\"", screen);
            Assert.Contains(Resx.AppResources.The_Email_address_different, screen);
            TestApp.Do("answer OK");
            // No user name property means nothing from the form was saved.
            Assert.False(Application.Current.Properties.ContainsKey(Globals.Prop_UserName));
            Assert.IsType<UserRegistrationPage>(Application.Current.MainPage.Navigation.ModalStack.Last());
        }
    }
}
