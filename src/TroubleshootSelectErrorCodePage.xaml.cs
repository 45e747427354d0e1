/*
 * Lets a technician identify a fault with a row of up/down pickers, each holding either one
 * character of an error code or one value of an LED display, and shows the matching error name.
 * The constructor loads the code names, builds the grid for the current error type (which fixes
 * the picker count and mode), then loads all troubleshooting rows and fills the pickers left to
 * right. Each picker offers only values that extend the choices to its left. A button press
 * changes one picker, rebuilds every picker to its right and repeats the lookup, which writes the
 * result into the shared Globals.TSEntry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MobileTechnician.Resx;
using Xamarin.Forms;

namespace MobileTechnician
{
	public partial class TroubleshootSelectErrorCodePage : ContentPage
	{
		/// <summary>
		/// Language that the page's texts and _errorCodes were loaded in; OnAppearing compares it
		/// with Globals.UseLanguageCode to spot a change made while another page was on top.
		/// </summary>
		private string useLanguageCode;
		/// <summary>
		/// Height of btn_up.png as measured by the platform service; each up and down button is
		/// made 40 units taller than this.
		/// </summary>
		private double _buttonImageHeight;

		// It is controls the number of pickers displayed. OutdoorUnitFlashCount is up to 5.
		private int pickerCount;
		// The picker displays the code or display colour.
		private bool useErrorCode;

		/// <summary>
		/// Caption labels drawn over the LED images, keyed by column index; filled only for error
		/// types that have an image row, and SetControlText rewrites them by index.
		/// </summary>
		private SortedDictionary<int, Label> _pickerImageLabels = new SortedDictionary<int, Label>();

		/// <summary>
		/// Read-only entries showing each picker's current choice in display form, keyed by column
		/// index from 0 to pickerCount - 1.
		/// </summary>
		private SortedDictionary<int, Entry> _pickerLabels = new SortedDictionary<int, Entry>();
		/// <summary>
		/// Up and down buttons per column; the numeric suffix of each ClassId is the key that
		/// BtnPickerOnClicked parses back to find the column.
		/// </summary>
		private SortedDictionary<int, CustomButtonBorder> _pickerUpButtons = new SortedDictionary<int, CustomButtonBorder>();
		private SortedDictionary<int, CustomButtonBorder> _pickerDownButtons = new SortedDictionary<int, CustomButtonBorder>();

		/// <summary>
		/// Choices per column in database form (for example "ON" rather than the localized text),
		/// ordered by SortErrorCode.
		/// </summary>
		private SortedDictionary<int, List<string>> _pickerValues = new SortedDictionary<int, List<string>>();
		/// <summary>
		/// Current position in _pickerValues per column; it stays between 0 and Count - 1 because
		/// the up button is disabled at the last choice and the down button at the first.
		/// </summary>
		private SortedDictionary<int, int> _pickerSelectedIndexes = new SortedDictionary<int, int>();

		/// <summary>
		/// Every troubleshooting row for the current TSID and code type, loaded once; all later
		/// filtering runs in memory on this list.
		/// </summary>
		private List<TsItem> _dbTsItems;
		/// <summary>
		/// Maps an error code to its name in the page language; reloaded when the language changes.
		/// </summary>
		private Dictionary<string, string> _errorCodes;
		/// <summary>
		/// Full selection from the last lookup in database form, e.g. "ON,OFF,3" for three LED
		/// pickers or "E01" for three error code pickers.
		/// </summary>
		private string _selectedValues;

		/// <summary>
		/// Created here so SetTsNoAndDisplayLabels can clear their Text even when no branch-box
		/// label is placed on the page; SetPickerRowColumnItems replaces both labels.
		/// </summary>
		private Label lblTargetBranch = new Label();
		private Label lblIndoorDisplay = new Label();
		/// <summary>
		/// Created in SetPickerRowColumnItems; stays null if that method returns early for an error
		/// type it does not list.
		/// </summary>
		private Label lblErrorName;
		private BoxView bxLine;
		private CustomButtonBorder btnDone;

		public TroubleshootSelectErrorCodePage()
		{
			InitializeComponent();

			// Remembered so OnAppearing can tell whether the language changed later.
			useLanguageCode = Globals.UseLanguageCode;

			// Background color
			BackgroundColor = Color.FromHex("#1450b3");

			// Set the back button.
			NavigationPage.SetBackButtonTitle(this, "");

			lblSubTitle.Text = Globals.TSEntry.ErrorTypeName;
			lblSubTitle.FontSize = Globals.LabelFontSizeMedium;
			lblSubTitle.TextColor = Globals.LabelFontColor;

			lblType1.FontSize = Globals.LabelFontSizeSmall;
			lblType1.TextColor = Color.FromHex("#1450b3");
			lblType2.FontSize = Globals.LabelFontSizeSmall;
			lblType2.TextColor = Color.FromHex("#1450b3");
			lblTypeName1.FontSize = Globals.LabelFontSizeSmall;
			lblTypeName1.TextColor = Color.FromHex("#1450b3");
			lblTypeName2.FontSize = Globals.LabelFontSizeSmall;
			lblTypeName2.TextColor = Color.FromHex("#1450b3");

			// The user starts from the first selection, so empty the last data.
			Globals.TSEntry.ErrorCode = "";
			Globals.TSEntry.ErrorLED = "";
			Globals.TSEntry.ErrorName = "";
			_selectedValues = "";

			// The up arrow image is measured once; its height sizes every picker button built in
			// SetPickerRowColumnItems, so this must run before that call.
			IGetImageSize imageSizeService = DependencyService.Get<IGetImageSize>();
			double imageWidth;
			imageSizeService.GetSize("btn_up.png", out imageWidth, out _buttonImageHeight);

			// Result blocks the constructor until the name lookup finishes; on a false result the
			// page is left without pickers or a Done button.
			if (!Task.Run(() => GetErrorCodes()).Result)
			{
				return;
			}

			// Must run before GetPickerData: it sets pickerCount and useErrorCode and creates the
			// entries and buttons that GetPickerData fills.
			SetPickerRowColumnItems();

			// Loads the rows and fills every picker; a false result also returns before btnDone
			// exists, which SetControlText checks for.
			if (!Task.Run(() => GetPickerData()).Result)
			{
				return;
			}


			// Added after the picker grid and result labels, so it sits at the bottom of slMain.
			btnDone = new CustomButtonBorder
			{
				Margin = new Thickness(10, 10),
				WidthRequest = 180,
				HorizontalOptions = LayoutOptions.End,
				VerticalOptions = LayoutOptions.EndAndExpand
			};
			btnDone.Clicked += BtnDoneOnClicked;
			slMain.Children.Add(btnDone);

			// Runs after btnDone exists so the Done text and titles are set; it also repeats the
			// lookup through SetTsNoAndDisplayLabels.
			SetControlText();

			// Starts true; BtnDoneOnClicked clears it just before moving forward and every picker
			// press sets it again.
			Globals.TSEntry.LogWriteNecessary = true;
		}

		protected override async void OnAppearing()
		{
			base.OnAppearing();

			// Control this decision because the error code picker and the displayed
			// colour picker display different content.
			// The error code pick is numeric, and the displayed colour pick is colour.
			if (this.useLanguageCode != Globals.UseLanguageCode)
			{
				// Only the LED mode relabels its entries here; error code entries are left as they
				// are.
				if (!this.useErrorCode)
				{
					// Re-translate the color
					if (this._selectedValues.Length > 0)
					{
						// The entries are rebuilt from _selectedValues, which holds database
						// tokens, so each maps to the new language's text. This must precede
						// SetControlText, whose lookup converts the entry texts back with
						// GetPickerSpecialValue and only recognises texts in the current language.
						string[] selectedValueArray = this._selectedValues.Split(new[] { ',' });
						for (int i = 0; i < selectedValueArray.Length; i++)
						{
							// Example: "ON,OFF,3" gives entries Lit, Unlit and 3 in the new
							// language; field i belongs to picker i because the string joins all
							// pickers in order.
							_pickerLabels[i].Text = SetPickerSpecialValue(selectedValueArray[i]);
						}
					}
				}

				// Updated before GetErrorCodes, which reads this field to choose the language of
				// the names.
				this.useLanguageCode = Globals.UseLanguageCode;

				// Re-set from DB
				await GetErrorCodes();
				// Refreshes unit labels, the title and image captions and, through
				// SetTsNoAndDisplayLabels, the error name from the reloaded dictionary.
				SetControlText();
				await SetSubTitleName();
			}
		}

		protected override async void OnDisappearing()
		{
			base.OnDisappearing();

			// Called on every departure, forward or back; LogWriteNecessary holds whatever the
			// constructor, the last picker press or Done left in it.
			await Globals.UsedLog.TroubleshootErrorCodeWriteAsync(null);
		}

		// Get the title from the DB
		async private Task SetSubTitleName()
		{
			try
			{
				// Re-reads the error type name in the current language; with no matching row the
				// subtitle and the shared name become empty, and a negative ErrorType leaves both
				// unchanged.
				if (Globals.TSEntry.ErrorType >= 0)
				{
					ErrorTypeNameRepository repo = new ErrorTypeNameRepository();
					var items = await repo.GetItem(Globals.TSEntry.ErrorType, Globals.UseLanguageCode);
					if (items.Count < 1)
					{
						Globals.TSEntry.ErrorTypeName = "";
					}
					else
					{
						Globals.TSEntry.ErrorTypeName = items[0].ErrorTypeName;
					}
					lblSubTitle.Text = Globals.TSEntry.ErrorTypeName;
				}
			}
			catch (Exception ex)
			{
			}
		}

		async private Task<bool> GetErrorCodes()
		{
			try
			{
				// ATW products look names up per error type; all other products use one code table
				// per language.
				if (Globals.TSEntry.ProductType == Globals.ProductType.ATW)
				{
					ErrorNameOtherRepository repo = new ErrorNameOtherRepository();
					this._errorCodes = await repo
										.GetErrorCodes(Globals.TSEntry.ErrorType, this.useLanguageCode)
										.ConfigureAwait(continueOnCapturedContext: false);
				}
				else
				{
					ErrorNameRepository repo = new ErrorNameRepository();
					this._errorCodes = await repo
										.GetErrorCodes(this.useLanguageCode)
										.ConfigureAwait(continueOnCapturedContext: false);
				}

				// Any repository failure is reported as false, and the constructor then stops
				// building the page.
				return true;
			}
			catch (Exception ex)
			{
				return false;
			}
		}

		/// <summary>
		/// Call the next page. 次ページを呼ぶ
		/// </summary>
		async private void BtnDoneOnClicked(object sender, EventArgs args)
		{
			// Disabled to stop a double tap from pushing two pages. DelayBtnDoneEnable enables it
			// again 500 ms after the push completes.
			btnDone.IsEnabled = false;

			// Cleared before the push, so the flag is false when the forward move triggers
			// OnDisappearing and its log write.
			Globals.TSEntry.LogWriteNecessary = false;

			await Navigation.PushAsync(new TroubleshootPdfSelectPage());

			// Not awaited; the button is enabled again 500 ms later whether or not this page is
			// still shown.
			DelayBtnDoneEnable();
		}

		/// <summary>
		/// Event processing after a picker has been pressed
		/// が押された後の、イベント処理
		/// </summary>
		private void BtnPickerOnClicked(object sender, EventArgs args)
		{
			string id;
			int idx = -1;
			try
			{
				List<string> dataSource;

				// Empty when GetPickerData filled no picker, so there is nothing to step through.
				if (this._pickerSelectedIndexes.Count == 0)
				{
					return;
				}

				Globals.TSEntry.LogWriteNecessary = true;

				id = ((CustomButtonBorder)sender).ClassId;

				// "btnUpPicker_n" or "btnDownPicker_n"
				if (id.StartsWith("btnUpPicker_"))
				{
					idx = int.Parse(id.Replace("btnUpPicker_", ""));
					// 選択インデックスを 1 増やす
					this._pickerSelectedIndexes[idx] += 1;
				}
				else
				{
					// Every ClassId without the up prefix is taken as a down button; the index
					// stays in range because the button at the end of the list is disabled.
					idx = int.Parse(id.Replace("btnDownPicker_", ""));
					this._pickerSelectedIndexes[idx] -= 1;
				}

				///////////////////////////////////////////////////////////////////
				// Setting the picker part
				dataSource = this._pickerValues[idx];
				// The choice is stored in database form and shown in display form, e.g. "OFF"
				// shows as AppResources.Unlit.
				this._pickerLabels[idx].Text = this.SetPickerSpecialValue(dataSource[this._pickerSelectedIndexes[idx]]);

				// Example: with choices 1, 2, 3 and index 2 the up button is disabled and the down
				// button enabled; at index 0 it is the other way round.
				if (this._pickerValues[idx].Count - 1 == this._pickerSelectedIndexes[idx])
				{
					// End of choices - the up key is no longer in use
					this._pickerUpButtons[idx].Image = "btn_up_muko";
					this._pickerUpButtons[idx].IsEnabled = false;
				}
				else
				{
					// There are still choices
					this._pickerUpButtons[idx].Image = "btn_up";
					this._pickerUpButtons[idx].IsEnabled = true;
				}

				if (this._pickerSelectedIndexes[idx] == 0)
				{
					// This is the beginning of choices, so the down key is no longer useful.
					this._pickerDownButtons[idx].Image = "btn_down_muko";
					this._pickerDownButtons[idx].IsEnabled = false;
				}
				else
				{
					this._pickerDownButtons[idx].Image = "btn_down";
					this._pickerDownButtons[idx].IsEnabled = true;
				}

				// Con and FF texts use the smaller font, as in PickupPickerData.
				if (this._pickerLabels[idx].Text == AppResources.Con || this._pickerLabels[idx].Text == AppResources.FF)
				{
					this._pickerLabels[idx].FontSize = Globals.LabelFontSizeSmall;
				}
				else
				{
					this._pickerLabels[idx].FontSize = Globals.LabelFontSizeMedium;
				}
			}
			catch (Exception ex)
			{
			}

			try
			{
				/////////////////////////////////////////////////////////////////
				// Recreate options for subsequent pickers.
				// Ex: Error code 5 pickers will be changed from first to fourth.
				//     In this case, it is necessary to remove selection choices
				//     that are not applicable in 5 pickers because the errorcode of
				//     A654 will not exist.
				for (int i = idx + 1; i < this.pickerCount; i++)
				{
					string selectedValues = "";
					// Collects pickers 0 to i - 2 here and picker i - 1 below; in LED mode each
					// value gets a trailing comma so a prefix "1," cannot match a row starting
					// "10,".
					for (int j = 0; j < i - 1; j++)
					{
						selectedValues += this.GetPickerSpecialValue(this._pickerLabels[j].Text);
						// The display colour is default begins with all lit,
						// so just add a comma.
						if (!this.useErrorCode)
						{
							selectedValues += ",";
						}
					}

					// The display colour target
					selectedValues += this.GetPickerSpecialValue(this._pickerLabels[i - 1].Text);

					// Just in case.
					if (!this.useErrorCode && !selectedValues.EndsWith(","))
					{
						selectedValues += ",";
					}

					// Resets picker i to its first matching choice; if no row matches, it keeps
					// its old choices.
					PickupPickerData(i, selectedValues);
				}
			}
			catch (Exception ex)
			{
			}

			// Runs even when the updates above threw, so the result labels follow whatever the
			// entries now show.
			SetTsNoAndDisplayLabels();
		}

		/// <summary>
		/// Set to displayed control text. 表示コントロールのテキストを設定する
		/// </summary>
		private void SetControlText()
		{
			// Only the four listed product types go on to the title and caption code; any other
			// type gets placeholder texts and returns.
			if (Globals.TSEntry.ProductType == Globals.ProductType.RACPAC)
			{
				// Indoor machine model and control panel
				this.lblType1.Text = AppResources.IndoorUnit + ":";
				this.lblTypeName1.Text = Globals.TSEntry.InnerModel;

				// Outdoor machine model and control panel
				this.lblType2.Text = AppResources.OutdoorUnit + ":";
				this.lblTypeName2.Text = Globals.TSEntry.OuterModel;
			}
			else if (Globals.TSEntry.ProductType == Globals.ProductType.VRF)
			{
				// Series model and control panel
				this.lblType1.Text = AppResources.VRFSeries + ":";
				this.lblTypeName1.Text = Globals.TSEntry.VrfSeriesName;
				this.lblType2.Text = " ";
				this.lblTypeName2.Text = " ";
			}
			else if (Globals.TSEntry.ProductType == Globals.ProductType.WirelessLan)
			{
				// Wireless LAN board model and control panel
				this.lblType1.Text = AppResources.Wireless_LAN_Adaptor + ":";
				this.lblTypeName1.Text = Globals.TSEntry.WirelessLanModel;
				this.lblType2.Text = " ";
				this.lblTypeName2.Text = " ";
			}
			else if (Globals.TSEntry.ProductType == Globals.ProductType.ATW)
			{
				// Hydraulic indoor machine model and control panel
				this.lblType1.Text = AppResources.HydraulicIndoorUnit + ":";
				this.lblTypeName1.Text = Globals.TSEntry.AtwModel;

				// Outdoor machine model and control panel
				this.lblType2.Text = AppResources.OutdoorUnit + ":";
				this.lblTypeName2.Text = Globals.TSEntry.AtwOutdoorModel;
			}
			else
			{
				this.lblType1.Text = AppResources.Unknown;
				this.lblTypeName1.Text = " ";
				this.lblType2.Text = " ";
				this.lblTypeName2.Text = " ";

				return;
			}

			// The constructor builds no pickers or Done button when loading fails.
			if (this.btnDone == null)
			{
				return;
			}

			// Other
			this.btnDone.Text = AppResources.Done;

			this.Title = AppResources.ErrorCode;
			// Titles repeat those set in SetPickerRowColumnItems so that they follow a language
			// change; captions are indexed by column and exist only for the LED types built there
			// with images.
			switch (Globals.TSEntry.ErrorType)
			{
				case ErrorTypeID.IndoorUnitLEDRacPac:
				case ErrorTypeID.IndoorUnitLEDVrf:
					this.Title = AppResources.LedFlashCount;
					switch (Globals.TSEntry.ProductType)
					{
						case Globals.ProductType.RACPAC:
							// Chinese languages get translated captions; every other language
							// keeps fixed English captions.
							if (Globals.UseLanguageCode == "zh-Hans" || Globals.UseLanguageCode == "zh-Hant")
							{
								this._pickerImageLabels[0].Text = AppResources.Operation;
								this._pickerImageLabels[1].Text = AppResources.Timer;
								this._pickerImageLabels[2].Text = AppResources.Economy;
							}
							else
							{
								this._pickerImageLabels[0].Text = "Operation";
								this._pickerImageLabels[1].Text = "Timer";
								this._pickerImageLabels[2].Text = "Economy";
							}
							break;
						default:
							if (Globals.UseLanguageCode == "zh-Hans" || Globals.UseLanguageCode == "zh-Hant")
							{
								this._pickerImageLabels[0].Text = AppResources.Operation;
								this._pickerImageLabels[1].Text = AppResources.Timer;
								this._pickerImageLabels[2].Text = AppResources.Filter;
							}
							else
							{
								this._pickerImageLabels[0].Text = "Operation";
								this._pickerImageLabels[1].Text = "Timer";
								this._pickerImageLabels[2].Text = "Filter";
							}
							break;
					}
					break;
				case ErrorTypeID.OutdoorUnitFlashPattern:
					this.Title = AppResources.LedFlashPattern;
					this._pickerImageLabels[0].Text = AppResources.LED + "    " + AppResources.OnOff + "    (" + AppResources.sec + ")";
					break;
				case ErrorTypeID.OutdoorUnitFlashCount3:
				case ErrorTypeID.OutdoorUnitFlashCount4:
				case ErrorTypeID.OutdoorUnitFlashCount5:
				case ErrorTypeID.BranchBoxLED:
					this.Title = AppResources.LedFlashCount;
					break;
				case ErrorTypeID.WirelessLANAdaptorLED:
					this.Title = AppResources.LedFlashPattern;
					if (Globals.UseLanguageCode == "zh-Hans" || Globals.UseLanguageCode == "zh-Hant")
					{
						this._pickerImageLabels[0].Text = AppResources.LED + "1";
						this._pickerImageLabels[1].Text = AppResources.LED + "2";
					}
					else
					{
						this._pickerImageLabels[0].Text = "LED1";
						this._pickerImageLabels[1].Text = "LED2";

					}
					break;
				case ErrorTypeID.HydraulicIndoorUnitFlashCount:
					this.Title = AppResources.LedFlashCount;
					if (Globals.UseLanguageCode == "zh-Hans" || Globals.UseLanguageCode == "zh-Hant")
					{
						// LED2 comes before LED1, matching the column order used when the grid was
						// built.
						this._pickerImageLabels[0].Text = AppResources.LED + "2";
						this._pickerImageLabels[1].Text = AppResources.LED + "1";

					}
					else
					{
						this._pickerImageLabels[0].Text = "LED2";
						this._pickerImageLabels[1].Text = "LED1";
					}
					break;
				case ErrorTypeID.OutdoorUnitFlashCountAtw:
					this.Title = AppResources.LedFlashCount;
					if (Globals.UseLanguageCode == "zh-Hans" || Globals.UseLanguageCode == "zh-Hant")
					{
						this._pickerImageLabels[0].Text = AppResources.LED;
					}
					else
					{
						this._pickerImageLabels[0].Text = "LED";

					}
					break;
				default:
					break;
			}

			// Null until GetPickerData has loaded rows, so a failed load skips the lookup.
			if (this._dbTsItems != null)
			{
				SetTsNoAndDisplayLabels();
			}
		}

		async private Task<bool> GetPickerData()
		{
			try
			{
				/// 2. ピッカーの値はデータベースから選択肢を取得する
				/// 2.1 ErrorCodeはその階層の選択肢を取得する ex: 4 --> A654 = A6, 654
				///                                                  5 --> A654, 54
				///                                                  6 --> A654, 4
				///                                                  7 --> Below data is empty

				// Retrieve all data for Ts.
				TsRepository repo = new TsRepository();
				// ConfigureAwait(false) lets the rest of this method continue on a pool thread
				// instead of the captured context.
				_dbTsItems = await repo
									.GetItemsToPicker(Globals.TSEntry.TSID, Globals.TSEntry.ErrorCodeType)
									.ConfigureAwait(continueOnCapturedContext: false);

				/////////////////////////////////////////////////////////////////
				// Dynamic generation picker data
				string selectedValues = "";
				// Each picker's choices are filtered by the values to its left, which at this
				// point are each picker's first choice. Example, codes E01, E02, F10 with three
				// pickers: picker 0 gets E, F and shows E; picker 1 uses prefix "E" and gets 0;
				// picker 2 uses "E0" and gets 1, 2.
				for (int i = 0; i < pickerCount; i++)
				{
					// Picking up the elements of a picker by Linq based on the previously selected values.
					PickupPickerData(i, selectedValues);

					if (this.useErrorCode)
					{
						// Concatenate the selected value; the displayed colour values are separated by commas.
						selectedValues += this.GetPickerSpecialValue(this._pickerLabels[i].Text);
					}
					else
					{
						// LED values vary in length, so a comma closes each one; error code
						// characters are one wide and need no separator.
						selectedValues += this.GetPickerSpecialValue(this._pickerLabels[i].Text) + ",";
					}
				}

				// Looks up the initial combination so the error name shows as soon as the page
				// opens.
				SetTsNoAndDisplayLabels();

				return true;
			}
			catch (Exception ex)
			{
				return false;
			}
		}

		private void PickupPickerData(int idx, string selectedValues)
		{
			try
			{
				List<string> rows = new List<string>();

				List<TsItem> items = new List<TsItem>();
				// Prefix match: an empty selectedValues keeps every row, which is how picker 0
				// gets all its choices.
				if (this.useErrorCode)
				{
					// ErrorCodeはその階層の選択肢を取得する
					items = this._dbTsItems
									.Where(m => m.ErrorCode.StartsWith(selectedValues))
									.ToList();
				}
				else
				{
					// LEDパターン
					items = this._dbTsItems
									.Where(m => m.LEDDisplay.StartsWith(selectedValues))
									.ToList();
				}

				foreach (var item in items)
				{
					string row;
					if (this.useErrorCode)
					{
						// One character per picker: picker idx shows the character at position idx
						// of each matching code.
						row = item.ErrorCode.Substring(idx, 1);
					}
					else
					{
						// LED mode: picker idx shows the idx-th comma-separated field, e.g.
						// "ON,OFF,3" gives "OFF" for idx 1.
						row = item.LEDDisplay.Split(new[] { ',' })[idx];
					}

					// Add each choice only once.
					if (!rows.Contains(row))
					{
						rows.Add(row);
					}
				}

				// With no matching row the picker keeps its previous values, index and buttons.
				if (rows.Count > 0)
				{
					this.SortErrorCode(ref rows);

					/////////////////////////////////////////
					// Setting the picker part
					this._pickerValues[idx] = rows;
					// Every rebuild resets the picker to its first choice.
					this._pickerSelectedIndexes[idx] = 0;
					this._pickerLabels[idx].Text = this.SetPickerSpecialValue(rows[0]);
					if (this._pickerLabels[idx].Text == AppResources.Con || this._pickerLabels[idx].Text == AppResources.FF)
					{
						this._pickerLabels[idx].FontSize = Globals.LabelFontSizeSmall;
					}
					else
					{
						this._pickerLabels[idx].FontSize = Globals.LabelFontSizeMedium;
					}

					// Enable picker up ボタン 
					this._pickerUpButtons[idx].Image = "btn_up";
					this._pickerUpButtons[idx].IsEnabled = true;
					if (rows.Count == 1)
					{
						// There is only one choice, so the up key is no longer in use
						this._pickerUpButtons[idx].Image = "btn_up_muko";
						this._pickerUpButtons[idx].IsEnabled = false;
					}

					// Disable the picker down ボタン，because the first item is displayed.
					this._pickerDownButtons[idx].Image = "btn_down_muko";
					this._pickerDownButtons[idx].IsEnabled = false;
				}
			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		/// Set the TS no and the displayed label. TS no、表示ラベルを設定する
		/// </summary>
		private void SetTsNoAndDisplayLabels()
		{
			try
			{
				/////////////////////////////////////////////////
				/// Searching the target in DB.
				Globals.TSEntry.TSNoList = new List<int>();

				// Search T/S data.
				string selectedValues = "";
				Globals.TSEntry.ErrorLED = "";
				// Joins all pickers into the key the rows are stored under: no separators for
				// error codes, and commas between (but not after) LED values, e.g. "ON,OFF,3".
				// ErrorLED gets the same join of the display texts.
				for (int i = 0; i < this.pickerCount - 1; i++)
				{
					selectedValues += this.GetPickerSpecialValue(this._pickerLabels[i].Text);
					Globals.TSEntry.ErrorLED += this._pickerLabels[i].Text;
					if (!this.useErrorCode)
					{
						selectedValues += ",";
						Globals.TSEntry.ErrorLED += ",";
					}
				}
				selectedValues += this.GetPickerSpecialValue(this._pickerLabels[this.pickerCount - 1].Text);
				Globals.TSEntry.ErrorLED += this._pickerLabels[this.pickerCount - 1].Text;
				this._selectedValues = selectedValues;

				string errorCode = string.Empty;
				int indoorDisplay = 0;
				if (this.useErrorCode)
				{
					errorCode = selectedValues;
					// Read all on memory. メモリ上から全て読込む
					var tsItems = this._dbTsItems
									.Where(m => m.ErrorCode == selectedValues)
									.ToList();
					// Exactly one row must match; none or several both show the unknown sign,
					// while ErrorCode still becomes the joined characters.
					if (tsItems.Count != 1)
					{
						lblErrorName.Text = AppResources.UnknownErrorCodeSign;
					}
					else
					{
						// TSNo holds comma-separated numbers, e.g. "12,15" becomes [12, 15].
						Globals.TSEntry.TSNoList = tsItems[0].TSNo.Split(new[] { ',' }).Select(s => int.Parse(s)).ToList();
						indoorDisplay = tsItems[0].IndoorDisplay;
						// A code that has a row but no name in the current language shows the
						// unknown-code text.
						if (this._errorCodes.ContainsKey(errorCode))
						{
							lblErrorName.Text = this._errorCodes[errorCode];
						}
						else
						{
							lblErrorName.Text = AppResources.UnknownErrorCode;
						}
					}
				}
				else
				{
					// Read all on memory. メモリ上から全て読込む
					var tsItems = this._dbTsItems
									.Where(m => m.LEDDisplay == selectedValues)
									.ToList();
					if (tsItems == null || tsItems.Count != 1)
					{
						lblErrorName.Text = AppResources.UnknownLEDSign;
					}
					else
					{
						// LED rows carry their error code, which is then used for the name lookup;
						// without a single match ErrorCode stays empty.
						errorCode = tsItems[0].ErrorCode;

						Globals.TSEntry.TSNoList = tsItems[0].TSNo.Split(new[] { ',' }).Select(s => int.Parse(s)).ToList();
						indoorDisplay = tsItems[0].IndoorDisplay;
						if (this._errorCodes.ContainsKey(errorCode))
						{
							lblErrorName.Text = this._errorCodes[errorCode];
						}
						else
						{
							lblErrorName.Text = AppResources.UnknownErrorCode;
						}
					}
				}
				Globals.TSEntry.ErrorCode = errorCode;
				// ErrorName starts as the shown name; branch and indoor unit lines are appended
				// below it after CRLF.
				Globals.TSEntry.ErrorName = lblErrorName.Text;

				this.lblIndoorDisplay.Text = "";
				this.lblTargetBranch.Text = "";

				////////////////////////
				if (Globals.TSEntry.ErrorType == ErrorTypeID.BranchBoxLED)
				{
					// Picker 0 picks the branch box: 1, 2 and 3 map to the primary box and the two
					// secondary boxes, and any other value adds no line.
					if (this._pickerLabels[0].Text == "1")
					{
						this.lblTargetBranch.Text = AppResources.PrimaryBranchBox;

					}
					else if (this._pickerLabels[0].Text == "2")
					{
						this.lblTargetBranch.Text = AppResources.SecondaryBranchBox1;
					}
					else if (this._pickerLabels[0].Text == "3")
					{
						this.lblTargetBranch.Text = AppResources.SecondaryBranchBox2;
					}

					if (this.lblTargetBranch.Text.Length > 0)
					{
						Globals.TSEntry.ErrorName += "\r\n" + this.lblTargetBranch.Text;
					}

					// The checks run A, B, C, so when more than one of pickers 2 to 4 is Lit the
					// last one wins; this type always has five pickers, so those indexes exist.
					if (indoorDisplay == 1)
					{
						if (this._pickerLabels[2].Text == AppResources.Lit)
						{
							this.lblIndoorDisplay.Text = AppResources.IndoorUnitA;
						}
						if (this._pickerLabels[3].Text == AppResources.Lit)
						{
							this.lblIndoorDisplay.Text = AppResources.IndoorUnitB;
						}
						if (this._pickerLabels[4].Text == AppResources.Lit)
						{
							this.lblIndoorDisplay.Text = AppResources.IndoorUnitC;
						}
					}

					if (this.lblIndoorDisplay.Text.Length > 0)
					{
						Globals.TSEntry.ErrorName += "\r\n" + this.lblIndoorDisplay.Text;
					}
				}


				////////////////////////////
				if (indoorDisplay == 1)
				{
					// For the 3- and 4-LED outdoor displays each picker stands for one indoor
					// unit, A to D; the last picker not showing Unlit decides, e.g. Unlit, 2,
					// Unlit gives unit B.
					if (Globals.TSEntry.ErrorType == ErrorTypeID.OutdoorUnitFlashCount3 ||
						 Globals.TSEntry.ErrorType == ErrorTypeID.OutdoorUnitFlashCount4)
					{
						for (int i = 0; i < pickerCount; i++)
						{
							if (this._pickerLabels[i].Text != AppResources.Unlit)
							{ // LED OFF ではないことを確認する
								switch (i)
								{
									case 0:
										this.lblIndoorDisplay.Text = AppResources.IndoorUnitA;
										break;
									case 1:
										this.lblIndoorDisplay.Text = AppResources.IndoorUnitB;
										break;
									case 2:
										this.lblIndoorDisplay.Text = AppResources.IndoorUnitC;
										break;
									case 3:
										this.lblIndoorDisplay.Text = AppResources.IndoorUnitD;
										break;
									default:
										break;
								}
							}
						}

						if (this.lblIndoorDisplay.Text.Length > 0)
						{
							Globals.TSEntry.ErrorName += "\r\n" + this.lblIndoorDisplay.Text;
						}
					}
				}
			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		/// Convert the picker value to identify from the database. データベースから識別出来るように変換する
		/// </summary>
		private string GetPickerSpecialValue(string displayValue)
		{
			// Inverse of SetPickerSpecialValue: localized texts become database tokens, and any
			// other text, such as a flash count "3" or a code character, passes through.
			if (displayValue == AppResources.Lit)
			{
				return "ON";
			}
			else if (displayValue == AppResources.Unlit)
			{
				return "OFF";
			}
			else if (displayValue == AppResources.Con)
			{
				return "Con";
			}
			else if (displayValue == AppResources.FF)
			{
				return "FF";
			}

			return displayValue;
		}

		/// <summary>
		/// Convert data from picker to database. 
		/// ピッカーで表示するのに適した値に変換する。
		/// この関数が指し示す以外の値は、どのページでも使用していない
		/// </summary>
		private string SetPickerSpecialValue(string dbValue)
		{
			// Maps database tokens to text in the current AppResources language, so the result
			// changes when the language does.
			if (dbValue == "ON")
			{
				return AppResources.Lit;
			}
			else if (dbValue == "OFF")
			{
				return AppResources.Unlit;
			}
			else if (dbValue == "Con")
			{
				return AppResources.Con;
			}
			else if (dbValue == "FF")
			{
				return AppResources.FF;
			}

			return dbValue;
		}

		/// <summary>
		/// Set the number of the units and the control name.  
		/// pickerCount の”列のタイトル”を作るのと、
		/// 対象となるpickerCountの作りを作る
		/// </summary>
		private void SetPickerRowColumnItems()
		{
			string[] imageArray = null;
			string[] titles = null;

			double width = 0.5;
			double height = 0.5;

			// The error type fixes pickerCount, whether pickers hold code characters or LED
			// values, and the image and caption per column. Types not listed return before any
			// control is built, leaving every dictionary empty.
			switch (Globals.TSEntry.ErrorType)
			{
				case ErrorTypeID.IndoorUnitLEDRacPac:
				case ErrorTypeID.IndoorUnitLEDVrf:
					this.Title = AppResources.LedFlashCount;
					// width and height are the proportional position of each caption inside its
					// image layout; 0.5, 0.5 centres it.
					width = 0.6;
					height = 0.5;
					pickerCount = 3;
					this.useErrorCode = false;

					if (Globals.TSEntry.ProductType == Globals.ProductType.RACPAC)
					{
						imageArray = new[] { "led3_g_op.png", "led3_o_timer.png", "led3_g_eco.png" };
						titles = new[] { AppResources.Operation, AppResources.Timer, AppResources.Economy };
					}
					else if (Globals.TSEntry.ProductType == Globals.ProductType.VRF)
					{
						imageArray = new[] { "led3_g_op.png", "led3_o_timer.png", "led3_r_filter.png" };
						titles = new[] { AppResources.Operation, AppResources.Timer, AppResources.Filter };
					}
					else
					{
						imageArray = new[] { "led3_g_op.png", "led3_o_timer.png", "led3_r_filter.png" };
						titles = new[] { AppResources.Operation, AppResources.Timer, AppResources.Filter };
					}
					break;
				case ErrorTypeID.OutdoorUnitErrorCodeRacPac:
				case ErrorTypeID.OutdoorUnitErrorCodeVrf:
					this.Title = AppResources.ErrorCode;
					pickerCount = 3;
					this.useErrorCode = true;
					break;
				case ErrorTypeID.OutdoorUnitFlashPattern:
					this.Title = AppResources.LedFlashPattern;
					pickerCount = 1;
					this.useErrorCode = false;

					imageArray = new[] { "led1_r.png" };
					titles = new[] { AppResources.LED + " " + AppResources.OnOff + " (" + AppResources.sec + ")" };
					break;
				case ErrorTypeID.OutdoorUnitFlashCount3:
					this.Title = AppResources.LedFlashCount;
					pickerCount = 3;
					this.useErrorCode = false;

					imageArray = new[] { "led3_r_1.png", "led3_r_2.png", "led3_r_3.png" };
					titles = new[] { "", "", "" };
					break;
				case ErrorTypeID.OutdoorUnitFlashCount4:
					this.Title = AppResources.LedFlashCount;
					pickerCount = 4;
					this.useErrorCode = false;

					imageArray = new[] { "led4_r_1.png", "led4_r_2.png", "led4_r_3.png", "led4_r_4.png" };
					titles = new[] { "", "", "", "" };
					break;
				case ErrorTypeID.OutdoorUnitFlashCount5:
					this.Title = AppResources.LedFlashCount;
					pickerCount = 5;
					this.useErrorCode = false;

					imageArray = new[] { "led5_o_l1.png", "led5_o_l2.png", "led5_o_l4.png", "led5_o_l5.png", "led5_o_l6.png" };
					titles = new[] { "", "", "", "", "" };
					break;
				case ErrorTypeID.BranchBoxLED:
					this.Title = AppResources.LedFlashCount;
					pickerCount = 5;
					this.useErrorCode = false;

					imageArray = new[] { "led5_g_401.png", "led5_r_402.png", "led5_r_403.png", "led5_r_404.png", "led5_r_405.png" };
					titles = new[] { "", "", "", "", "" };
					break;
				case ErrorTypeID.CentralControllerErrorCode:
				case ErrorTypeID.RemoteControllerErrorCode:
				case ErrorTypeID.WiredRemoteControllerErrorCode:
					this.Title = AppResources.ErrorCode;
					pickerCount = 2;
					this.useErrorCode = true;
					break;
				case ErrorTypeID.WirelessLANAdaptorLED:
					this.Title = AppResources.LedFlashCount;
					pickerCount = 2;
					this.useErrorCode = false;

					imageArray = new[] { "led2_g.png", "led2_o.png" };
					titles = new[] { AppResources.LED + "1", AppResources.LED + "2" };
					break;
				case ErrorTypeID.HydraulicIndoorUnitFlashCount:
					this.Title = AppResources.LedFlashCount;
					pickerCount = 2;
					this.useErrorCode = false;

					imageArray = new[] { "led2_g.png", "led2_o.png" };
					titles = new[] { AppResources.LED + "2", AppResources.LED + "1" };
					break;
				case ErrorTypeID.OutdoorUnitFlashCountAtw:
					this.Title = AppResources.LedFlashCount;
					pickerCount = 1;
					this.useErrorCode = false;

					imageArray = new[] { "led1_r.png" };
					titles = new[] { AppResources.LED };
					break;
				case ErrorTypeID.OutdoorUnitErrorCodeAtw:
					this.Title = AppResources.ErrorCode;
					pickerCount = 2;
					this.useErrorCode = true;
					break;
				default:
					return;
			}

			// Grid row count
			int gridRowCount = (imageArray == null) ? 3 : 4;

			/////////////////////////////////////////////////////
			// 行の定義
			var rows = new RowDefinitionCollection();
			for (int i = 0; i < gridRowCount; i++)
			{
				rows.Add(new RowDefinition() { Height = GridLength.Auto });
			}

			// 列の定義
			var cols = new ColumnDefinitionCollection();
			for (int i = 0; i < pickerCount; i++)
			{
				cols.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
			}

			// 単一列の定義
			var grd1 = new Grid()
			{
				Margin = new Thickness(10, 0),
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.Fill
			};
			grd1.RowDefinitions = rows;
			grd1.ColumnDefinitions = cols;

			////////////////////////////////////////
			// Line number of the place to reflect things
			// The reference line number sets one up
			int rowNum = 0;
			// The image row comes first; rowNum then advances so the entries go below it, or into
			// row 0 when there are no images.
			if (imageArray != null)
			{
				for (int i = 0; i < pickerCount; i++)
				{
					/// Picture & 小タイトル
					/// Image & small title

					/// Arrows & labels in picker part
					/// Picker部分の矢印＆ラベル
					/// ※ 入れ子が2個に設定しないと重なり位置があやしくなる

					// ラベルのレイアウト
					var abs = new AbsoluteLayout()
					{
						HorizontalOptions = LayoutOptions.CenterAndExpand
					};
					abs.Children.Add(new Image
					{
						Source = imageArray[i],
						HorizontalOptions = LayoutOptions.FillAndExpand,
						VerticalOptions = LayoutOptions.Center
					});

					var label = new Label()
					{
						ClassId = "lblImage_" + i.ToString(),
						Text = "　" + titles[i],
						TextColor = Color.White,
						FontSize = Globals.LabelFontSizeSmall,
						HorizontalOptions = LayoutOptions.FillAndExpand,
						VerticalOptions = LayoutOptions.Center
					};

					// ラベルに適用
					abs.Children.Add(
						 label,
						 new Rectangle(width, height, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize),
						 AbsoluteLayoutFlags.PositionProportional);

					// Kept so that SetControlText can retitle it per language.
					_pickerImageLabels.Add(i, label);

					/// Layout application
					/// レイアウトに適用
					grd1.Children.Add(abs, i, rowNum);
				}
				rowNum++;
			}

			for (int i = 0; i < pickerCount; i++)
			{
				// Disabled so the value changes only through the arrow buttons.
				var label = new CustomTextEntry()
				{
					ClassId = "lblPicker_" + i.ToString(),
					TextColor = Color.Black,
					IsEnabled = false,
					FontSize = Globals.LabelFontSizeMedium,
					BackgroundColor = Color.White,
					HeightRequest = 45,
					HorizontalTextAlignment = TextAlignment.Center,
					HorizontalOptions = LayoutOptions.FillAndExpand,
					VerticalOptions = LayoutOptions.Center
				};
				_pickerLabels.Add(i, label);

				/// Layout application
				/// レイアウトに適用
				grd1.Children.Add(label, i, rowNum);
			}
			rowNum++;

			for (int i = 0; i < pickerCount; i++)
			{
				var btn = new CustomButtonBorder
				{
					ClassId = "btnUpPicker_" + i.ToString(),
					HorizontalOptions = LayoutOptions.FillAndExpand,
					VerticalOptions = LayoutOptions.Center,
					Image = "btn_up",
					HeightRequest = _buttonImageHeight + 40
				};
				// Up and down buttons share one handler that reads the column from ClassId.
				btn.Clicked += BtnPickerOnClicked;
				_pickerUpButtons.Add(i, btn);

				/////////////////////////////////////
				// Layout application
				grd1.Children.Add(btn, i, rowNum);
			}
			rowNum++;

			for (int i = 0; i < pickerCount; i++)
			{
				var btn = new CustomButtonBorder
				{
					ClassId = "btnDownPicker_" + i.ToString(),
					HorizontalOptions = LayoutOptions.FillAndExpand,
					VerticalOptions = LayoutOptions.Center,
					Image = "btn_down",
					HeightRequest = _buttonImageHeight + 40
				};
				btn.Clicked += BtnPickerOnClicked;
				_pickerDownButtons.Add(i, btn);

				/// レイアウトに適用
				grd1.Children.Add(btn, i, rowNum);
			}
			rowNum++;

			////////////////////////////////
			/// ■ ピッカーを設置
			this.slMain.Children.Add(grd1);

			///////////////////////////////////////
			/// ■ HR.
			bxLine = new BoxView { Color = Color.White, Margin = new Thickness(0, 10) };
			bxLine.HeightRequest = 1;
			this.slMain.Children.Add(bxLine);

			///////////////////////////////////////
			/// ■ Error name
			lblErrorName = new Label
			{
				ClassId = "lblErrorTypeName",
				Text = "",
				Margin = new Thickness(10, 0),
				TextColor = Globals.LabelFontColor,
				FontSize = Globals.LabelFontSizeMedium
			};

			this.slMain.Children.Add(lblErrorName);

			// Branch box target label
			if (Globals.TSEntry.ErrorType == ErrorTypeID.BranchBoxLED)
			{
				this.lblTargetBranch = new Label
				{
					ClassId = "lblTargetBranch",
					Text = "",
					Margin = new Thickness(20, 0, 10, 0),
					TextColor = Globals.LabelFontColor,
					FontSize = Globals.LabelFontSizeMedium
				};

				this.slMain.Children.Add(this.lblTargetBranch);
			}

			this.lblIndoorDisplay = new Label
			{
				ClassId = "lblIndoorDisplay",
				Text = "",
				Margin = new Thickness(20, 0, 10, 0),
				TextColor = Globals.LabelFontColor,
				FontSize = Globals.LabelFontSizeMedium
			};

			this.slMain.Children.Add(this.lblIndoorDisplay);
		}

		/// <summary>
		/// Sort error code. エラーコードのソート
		/// </summary>
		private void SortErrorCode(ref List<string> originalList)
		{
			// Left-pads numbers to three characters so a plain string sort orders them by value,
			// and turns "-" into three spaces so it sorts before them. Example: 10, 2, - become "
			// 10", "  2", "   ", sort to "   ", "  2", " 10", and are restored as -, 2, 10.
			try
			{
				List<string> arrangedList = new List<string>();
				bool isNumber;
				foreach (var item in originalList)
				{
					// "-" alone does not parse and is handled below; letters such as "A" are kept
					// unpadded.
					isNumber = int.TryParse(item, out _);
					if (isNumber)
					{
						if (item.Length == 1)
						{
							arrangedList.Add("  " + item);
						}
						else if (item.Length == 2)
						{
							arrangedList.Add(" " + item);
						}
						else
						{
							arrangedList.Add(item);
						}
					}
					else
					{
						if (item.Equals("-"))
						{
							arrangedList.Add("   ");
						}
						else
						{
							arrangedList.Add(item);
						}
					}
				}
				arrangedList.Sort();

				List<string> sortedList = new List<string>();
				string unpaddedItem;
				foreach (var item in arrangedList)
				{
					if (item == "   ")
					{
						unpaddedItem = "-";
					}
					else
					{
						unpaddedItem = item.TrimStart();
					}
					sortedList.Add(unpaddedItem);
				}
				// Assigned through ref, so the caller's variable now points at the new list; after
				// an exception the original order stays.
				originalList = sortedList;
			}
			catch (Exception ex)
			{
			}
		}


		async private void DelayBtnDoneEnable()
		{
			await Task.Delay(500);
			btnDone.IsEnabled = true;
		}
	}
}
