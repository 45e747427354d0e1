/*
 * Builds the app's five-tab shell, each tab a NavigationPage with a black bar, and chooses the tab
 * that opens first from the authentication, imported-data and license state. When the stored
 * license value does not match, it opens a license page modally and restores ad and language state
 * when that page closes. Otherwise it starts location tracking through the platform IGeoLocator
 * service. Dialogs, tab badges and the progress spinner are requested by sending keyed string
 * dictionaries over MessagingCenter for a subscriber of each message name to act on.
 */
using Xamarin.Forms;
using System;
using System.Collections.Generic;

namespace MobileTechnician
{
    public class MainPage : TabbedPage
    {
        /// <summary>
        /// The values are tab positions in the same order as the Children.Add calls in the
        /// constructor, 0 through 4; SetTabBadge sends the numeric value, so the two orders must
        /// stay in step.
        /// </summary>
        public enum TabId
        {
            Troubleshoot = 0,
            Utility,
            ProductDocuments,
            Setting,
            Information
        };

        /// <summary>
        /// These fields are kept so SetTabPage, SetTablText and the license flow can select or
        /// retitle a tab without indexing Children.
        /// </summary>
        NavigationPage tab1Page;
        NavigationPage tab2Page;
        NavigationPage tab3Page;
        NavigationPage tab4Page;
        NavigationPage tab5Page;

        /// <summary>
        /// This page is the root of the first tab and is public so other code can reach it
        /// directly.
        /// </summary>
        public TroubleshootMainPage tmPage = new TroubleshootMainPage();

        /// <summary>
        /// The locator is resolved once from DependencyService, and every GPS call in this class
        /// goes through it.
        /// </summary>
        private IGeoLocator geoLocator = DependencyService.Get<IGeoLocator>();

        public MainPage()
        {
            tab1Page = new NavigationPage(tmPage)
            {
                Icon = "ab_ts.png",
                BarBackgroundColor = Color.Black,
                BarTextColor = Color.White
            };
            Children.Add(tab1Page);

            tab2Page = new NavigationPage(new UtilityMainPage())
            {
                Icon = "ab_utility.png",
                BarBackgroundColor = Color.Black,
                BarTextColor = Color.White
            };
            Children.Add(tab2Page);

            tab3Page = new NavigationPage(new ProductMaterialsMainPage())
            {
                Icon = "ab_documents.png",
                BarBackgroundColor = Color.Black,
                BarTextColor = Color.White
            };
            Children.Add(tab3Page);

            tab4Page = new NavigationPage(new SettingMainPage())
            {
                Icon = "ab_setting.png",
                BarBackgroundColor = Color.Black,
                BarTextColor = Color.White
            };
            Children.Add(tab4Page);

            tab5Page = new NavigationPage(new InformationMainPage())
            {
                Icon = "ab_Info.png",
                BarBackgroundColor = Color.Black,
                BarTextColor = Color.White
            };
            Children.Add(tab5Page);

            // The later assignment wins, so an imported-data flag overrides the Information tab
            // chosen here.
            if (!Globals.Authenticated)
            {
                SelectedItem = tab5Page;
            }

            //移行したデータ或いは、バックアップしたデータがあったら設定画面に飛ぶ
            if ((Globals.ImportOldProperty == true))
            {
                SelectedItem = tab4Page;
            }

            // SetTablText dereferences every tab field, so titles are set only after all five tabs
            // exist.
            SetTablText();

            // Clearing Authenticated makes StartGetLocationInfo stop after its country-code step
            // and makes GetGpsLocationInfo return false for as long as the flag stays false.
            if (Globals.LicensedPassword != "<LICENSE_MATCH_KEY>")
            {
                Globals.Authenticated = false;
                LicenseAgreement();
            }
            else
            {
                StartGetLocationInfo();     // GPSの情報の取得を開始する
            }

            // The handler calls StartGetLocationInfo before it clears Authenticated, so the
            // locator is started only if the flag was already true when the message arrived.
            MessagingCenter.Subscribe<LicenseAgreementPage>(this, "GetGpsLocationInfo", (sender) =>
            {
                StartGetLocationInfo();     // GPSの情報の取得を開始する
                Globals.Authenticated = false;
            });
        }

        /// <summary>
        /// ライセンス契約情報の確認
        /// </summary>
        private async void LicenseAgreement()
        {
            // The request for all permission ids is broadcast only on Android, before the license
            // page is pushed.
            if (Device.RuntimePlatform == "Android")
            {
                MessagingCenter.Send(this, "GetLocationPermission", Globals.PermissionID.All);
            }

            // This snapshot is taken before the license page can change anything. On close, the
            // country and state are restored from it, and the locale is reapplied only if the
            // language code changed.
            var oldLanguageCode = Globals.UseLanguageCode;
            var oldAdCountryCode = Globals.AdEntry.CountryCode;
            var oldAdState = Globals.AdEntry.State;

            var page = new LicenseAgreementPage();
            await Navigation.PushModalAsync(page);

            // The handler is attached after the modal push completes. On close it clears AdEntry,
            // puts back the saved country and state, and returns to the first tab.
            page.Disappearing += (sender2, e2) =>
            {
                Globals.AdEntry.Clear();
                Globals.AdEntry.CountryCode = oldAdCountryCode;
                Globals.AdEntry.State = oldAdState;
                if (oldLanguageCode != Globals.UseLanguageCode)
                {
                    Localize.SetLocale();
                }
                SelectedItem = tab1Page;
            };
        }

        /// <summary>
        /// ADの画像とURLを取得
        /// Android向け
        /// </summary>
        /// <param name="linkUrl"></param>
        /// <param name="fileName"></param>
        public void ShowAdDialog(string linkUrl, string fileName)
        {
            // The keys "uri" and "image" are the payload contract for the subscriber of
            // "image_dialog".
            SortedDictionary<string, string> sendMessage = new SortedDictionary<string, string>()
            {
                {"uri", linkUrl},
                {"image", fileName},
            };
            Xamarin.Forms.MessagingCenter.Send<MainPage, SortedDictionary<string, string>>(this, "image_dialog", sendMessage);
        }

        /// <summary>
        /// プログレスダイアログを表示
        /// Android向け
        /// </summary>
        /// <param name="visible"></param>
        /// <param name="msg"></param>
        public void ShowSpinnerProgressDialog(bool visible, string msg)
        {
            SortedDictionary<string, string> sendMessage = new SortedDictionary<string, string>();
            // Visibility is sent as the string "1" or "0" because the payload is a
            // string-to-string dictionary.
            if (visible)
            {
                sendMessage.Add("visible", "1");
            }
            else
            {
                sendMessage.Add("visible", "0");
            }
            sendMessage.Add("msg", msg);
            Xamarin.Forms.MessagingCenter.Send<MainPage, SortedDictionary<string, string>>(this, "spinner_progress_dialog", sendMessage);
        }


        /// <summary>
        /// GPS情報の取得を開始する
        /// </summary>
        public void StartGetLocationInfo()
        {
            // A year of 1 means LastUpdate still holds DateTime's default value, so the country
            // code is fetched from the locator. This runs even when the user is not authenticated.
            if (Globals.GpsData.LastUpdate.Year == 1)
            {
                // 1月1日のデータがなければ取得する
                Globals.GpsData.CountryCode = geoLocator.GetIsoCountryCode();
            }

            if (Globals.Authenticated == false)
            {
                return;
            }

            bool gpsAccessError = false;
            // The method returns early only when GPS is unavailable and no access error was
            // reported. If AvailableGps returns false with gpsAccessError true, Start is still
            // called.
            if ((geoLocator.AvailableGps(out gpsAccessError) == false) && !gpsAccessError)
            {
                return;
            }
            geoLocator.Start();     // GPSの取得を開始する

        }

        /// <summary>
        /// GPSの情報の取得を停止する
        /// </summary>
        public void StopGetLocationInfo()
        {
            geoLocator.Stop();
        }

        /// <summary>
        /// GPSの情報を取得する
        /// </summary>
        /// <returns></returns>
        public bool GetGpsLocationInfo()
        {
            // A locator exception yields false, the same result as not being authenticated or
            // having GPS off, so callers cannot tell these cases apart.
            try
            {
                if (Globals.Authenticated == false)
                {
                    return false;
                }

                bool gpsAccessError = false;
                if ((geoLocator.AvailableGps(out gpsAccessError) == false) && !gpsAccessError)
                {
                    //GPSは有効にしていない
                    return false;
                }

                // The result of GetLocation is not inspected; true only means that the call
                // returned without throwing.
                geoLocator.GetLocation(); // GPSの情報を取得する

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        //タブの中にバッチ表示する
        //tagId:0=Troubleshoot,1=Utility,2=ProductMaterials,3=setting,4=Information
        //updateCount=表示する更新件数
        public void SetTabBadge(TabId tabId, int updateCount)
        {
            // Both values travel as strings, and "visible" carries the count itself. For example,
            // TabId.Setting with 3 updates sends tabId "3" and visible "3".
            SortedDictionary<string, string> sendMessage = new SortedDictionary<string, string>()
            {
               { "tabId", ((int)tabId).ToString() },
            };
            sendMessage.Add("visible", updateCount.ToString());

            Xamarin.Forms.MessagingCenter.Send<MainPage, SortedDictionary<string, string>>(this, "ChangeTabBadge", sendMessage);
        }


        //表示ページを切り替える
        //pageNo = 0:TroubleShootPage, 1:UtilityPage,2:ProductMaterialPage,3:SettingPage,4:InformationPage
        public void SetTabPage(TabId pageNo)
        {
            // Troubleshoot, and any value outside the enum, falls to the default branch and
            // selects the first tab.
            switch (pageNo)
            {
                case TabId.Utility:
                    SelectedItem = tab2Page;
                    break;
                case TabId.ProductDocuments:
                    SelectedItem = tab3Page;
                    break;
                case TabId.Setting:
                    SelectedItem = tab4Page;
                    break;
                case TabId.Information:
                    SelectedItem = tab5Page;
                    break;
                default:
                    SelectedItem = tab1Page;
                    break;
            }
            CurrentPage = (Page)SelectedItem;   // a tab tap changes CurrentPage, not SelectedItem
        }


        //タブの中のテキスト表示を言語に合わせる
        public void SetTablText()
        {
            // The resource strings are read at call time, so calling this again after a locale
            // change retitles all tabs.
            tab1Page.Title = Resx.AppResources.Troubleshoot;
            tab2Page.Title = Resx.AppResources.Utility;
            tab3Page.Title = Resx.AppResources.Document;
            tab4Page.Title = Resx.AppResources.Setting;
            tab5Page.Title = Resx.AppResources.Information;
        }
    }
}
