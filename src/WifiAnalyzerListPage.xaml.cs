/*
 * Lists Wi-Fi scan results grouped by channel, refreshing each time a dictionary of results
 * arrives over MessagingCenter under "WifiInfoLists". The scanner is started in the constructor
 * and on each appearing, and stopped on disappearing or when the graph button pops the page. The
 * _pageIsActive flag gates both incoming results and the Stop call, so results arriving while the
 * page is hidden are ignored. Each accepted result replaces the shared dictionary, which
 * SetListItems rebuilds into the group collection the list is bound to.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using MobileTechnician.Interfaces;
using MobileTechnician.Resx;

namespace MobileTechnician
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class WifiAnalyzerListPage : ContentPage
	{
		private string useLanguageCode;

        // ListViewGroup
		private class ListGroup : ObservableCollection<ListData>
		{
			public string GroupName { get; set; }
		}
		private class ListData
		{
			public string SSID { get; set; }
			public string Level { get; set; }
			public int LevelBox { get; set; }
		}

		/// <summary>
		/// Both collections are static, so all instances of this page share them; the list stays
		/// bound to _listedItems, which is cleared and refilled in place rather than replaced.
		/// </summary>
		private static SortedDictionary<string, WifiListResult> _wifiResult = new SortedDictionary<string, WifiListResult>();
		private static ObservableCollection<ListGroup> _listedItems = new ObservableCollection<ListGroup>();
		private bool _pageIsActive;
		private WifiFreqBand _selectedWifiFrequencyBand;
		private IWifiNetworks wifiInfo = DependencyService.Get<IWifiNetworks>(DependencyFetchTarget.GlobalInstance);

		public WifiAnalyzerListPage()
		{
			InitializeComponent();
			useLanguageCode = Globals.UseLanguageCode;

			this.BackgroundColor = Color.FromHex("#1450b3");
			lblMessage.TextColor = Globals.LabelFontColor;
			btnGraph.TextColor = Globals.LabelFontColor;
			list.BackgroundColor = Color.FromHex("#1450b3");
			list.SeparatorColor = Color.White;
			list.ItemsSource = _listedItems;
			SetControlText();

			// Clearing SelectedItem after each tap keeps a tapped row from staying highlighted.
			list.ItemTapped += (sender, e) =>
			{
				if (e.Item == null)
				{
					return;
				}
				((ListView)sender).SelectedItem = null;
			};

			MessagingCenter.Subscribe<object, SortedDictionary<string, WifiListResult>>(this, "WifiInfoLists", (MainPage, wifiResult) =>
			{
				if (!_pageIsActive)
				{
					return;
				}
				lblMessage.Text = AppResources.LastUpdate + " " + DateTime.Now.ToString("HH:mm:ss");
				_wifiResult = wifiResult;
				SetListItems();
			});
			try
			{
				_pageIsActive = true;
				wifiInfo.Start(_selectedWifiFrequencyBand, WiFiResultType.List);
			}
			catch (Exception)
			{
			}

			// The button is disabled before popping so a second tap cannot start another pop; it
			// is re-enabled half a second after navigation completes.
			btnGraph.Clicked += async (s, e) =>
			{
                btnGraph.IsEnabled = false;
				wifiInfo.Stop();
				_pageIsActive = false;
				await Navigation.PopAsync();
                DelayBtnGraphEnable();
			};
		}

        private async void DelayBtnGraphEnable() {
            await Task.Delay(500);
            btnGraph.IsEnabled = true;
        }

		protected override void OnAppearing()
		{
			base.OnAppearing();
			if (useLanguageCode != Globals.UseLanguageCode)
			{
				useLanguageCode = Globals.UseLanguageCode;
				SetControlText();
			}
			// Old results are cleared and the list emptied before the scan restarts, so entries
			// from an earlier visit are not shown while waiting for fresh data.
			lblMessage.Text = AppResources.Acquiring;
			_wifiResult.Clear();
			SetListItems();
			_pageIsActive = true;
			wifiInfo.Start(_selectedWifiFrequencyBand, WiFiResultType.List);
		}

		protected override void OnDisappearing()
		{
			base.OnDisappearing();
			// Stop runs only while the page still counts as active, so it is not repeated after
			// the graph button has already stopped the scan.
			if (_pageIsActive)
			{
				wifiInfo.Stop();
			}
			_pageIsActive = false;
		}

		private void SetListItems()
		{
			try
			{
				// Both levels are sorted: results on channels 11 and 1 give groups "CH:1" then
				// "CH:11". A duplicate SSID plus BSSID key makes Add throw before _listedItems is
				// cleared, so the previous list stays shown.
				SortedDictionary<int, SortedDictionary<string, ListData>> sdChSsidData = new SortedDictionary<int, SortedDictionary<string, ListData>>();
				foreach (WifiListResult values in _wifiResult.Values)
				{
					SortedDictionary<string, ListData> sdSsidData = new SortedDictionary<string, ListData>();
					if (sdChSsidData.ContainsKey(values.Channel))
					{
						sdSsidData = sdChSsidData[values.Channel];
					}
					// Bar width is 100 plus the dBm value, so -60 dBm gives 40 on the 100-wide
					// gray bar. Levels at or below -100 give no visible bar. Rows are keyed by SSID
					// and BSSID, so access points sharing an SSID on one channel each get a row.
					sdSsidData.Add(values.SSID + " " + values.BSSID, new ListData { SSID = values.SSID, Level = values.Level + " dBM", LevelBox = 100 + values.Level });
					sdChSsidData[values.Channel] = sdSsidData;
				}

				_listedItems.Clear();
				foreach (KeyValuePair<int, SortedDictionary<string, ListData>> chKeyVal in sdChSsidData)
				{
					ListGroup listGroup = new ListGroup { GroupName = "CH:" + chKeyVal.Key };
					foreach (KeyValuePair<string, ListData> ssidKeyVal in chKeyVal.Value)
					{
						listGroup.Add(ssidKeyVal.Value);
					}
					_listedItems.Add(listGroup);
				}
				BindingContext = _listedItems;
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Runs at construction and again from OnAppearing when the global language code has
		/// changed, so title and button text follow a language switch.
		/// </summary>
		private void SetControlText()
		{
			Title = AppResources.WiFiAnalyzer + "(" + AppResources.ListView + ")";
			btnGraph.Text = AppResources.ToGraphView;
		}
	}
}
