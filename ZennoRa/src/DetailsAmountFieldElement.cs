/*
 * Builds the amount-entry block for expense detail pages: a caption with a warning icon, a numeric
 * entry overlaid by a placeholder label, an underline, up to three action buttons, and a currency
 * label placed at a fixed point on the right. The constructor records the parent page, creates the
 * shared controls, assembles the layout, and then assigns the first value through FieldValue,
 * whose setter formats the text into the entry and toggles the placeholder. Focusing the entry
 * reformats its text for editing. Leaving it parses the input and checks its size and sign against
 * the expense. It then either checks the amount against the allocation master amount or replaces
 * the existing allocations with one allocation holding the whole amount.
 */
using System;
using System.Linq;
using ZennoRa.Custom_Controls;
using ZennoRa.Resx;
using Xamarin.Forms;

namespace ZennoRa
{
	/// <summary>
	/// AbsoluteLayout is the root so the currency stack can be pinned at a fixed point over the
	/// stacked column.
	/// </summary>
	public class DetailsAmountFieldElement : AbsoluteLayout
	{
		public string PlaceHolderText
		{
			// The placeholder text can only be written; the label's visibility is driven
			// separately by the FieldValue setter.
			set { placeholderLabel.Text = value; }
		}

		/// <summary>
		/// Fills three action slots in order, using the same icon for both images. The first call
		/// also raises the element's height (205 on iOS, 220 elsewhere) to make room for the button
		/// row. Once all three slots are filled, further calls do nothing.
		/// </summary>
		public void AddAmountAction(ImageSource actionIcon, Action action)
		{
			if (action1 == null) {
				action1 = new MainBarAction(actionIcon, actionIcon) {
					MainActionColor = HelperConstants.ColorForegroundBlue,
					MainAction = action
				};
                HeightRequest = Device.RuntimePlatform == "iOS" ? 205 : 220;
				actionStack.Children.Add(action1);
			} else {
				if (action2 == null) {
					action2 = new MainBarAction(actionIcon, actionIcon) {
						MainActionColor = HelperConstants.ColorForegroundBlue,
						MainAction = action
					};
					actionStack.Children.Add(action2);
                } else
				{
					if (action3 == null)
					{
                        action3 = new MainBarAction(actionIcon, actionIcon)
                        {
                            MainActionColor = HelperConstants.ColorForegroundBlue,
                            MainAction = action
                        };
                        actionStack.Children.Add(action3);
					}
				}
			}
        }

		/// <summary>
		/// Each assignment adds another tap recognizer to the warning stack without removing
		/// earlier ones.
		/// </summary>
		public Action ActionPressWarningImage{
			set {
                var singleTapRecognizer = new TapGestureRecognizer{
                    NumberOfTapsRequired = 1,
				    Command = new Command(value)
			    };
                warningImageStack.GestureRecognizers.Add(singleTapRecognizer);
            }
		}

		public bool ShowWarning
		{
			set {
				// A false value swaps in empty.png rather than hiding the image, so the 20x20 slot
				// stays and the caption row keeps its width.
				warningImage.Source = value ? ImageSource.FromFile("warning.png") : ImageSource.FromFile("empty.png");
            }
		}

        public Expense DocumentExpense { get; set; }

        public bool IsCurrencyCodeVisible
        {
            set { if (currencyStack != null) currencyStack.IsVisible = value; }
        }
        
        public bool IsPageEnabled { get; set; }
        
        public bool IsAssigned
        {
            // This is false until the entry exists, because the getter returns empty while
            // decimalValue is null.
            get { return !string.IsNullOrWhiteSpace(FieldValue); }
        }

		public string FieldValue
		{
			get {
				// decimalValue is created in CreateAmountFieldElement, so before that point the
				// stored text is not exposed.
				if (decimalValue == null)
				{
					return string.Empty;
				}
				return fieldValue;
			}
            set
            {
                // The text "0" is stored as empty, so a zero amount shows the placeholder instead
                // of a formatted zero. The setter needs decimalValue and DocumentExpense to be
                // set, which is why the constructor assigns FieldValue last.
                fieldValue = value == "0" ? string.Empty : value;
                decimalValue.SetTextNoDelimiterValidate(DocumentExpense.FormatAmountValue("AMOUNT", fieldValue));
                if (string.IsNullOrEmpty(fieldValue))
                {
                    placeholderLabel.IsVisible = true;
                } else
				{
					placeholderLabel.IsVisible = false;
				}
            }
        }

		public string CurrencyCode
		{
            get { return currencyLabel.Text; }
			set { currencyLabel.Text = value; }
        }

        bool IsPerDiemDetailsAmount
        {
            // True only when the element was built on a PerDiemDetailsPage.
            get { return perDiemDetailsPage != null; }
        }

        /// <summary>
        /// Read once, when the entry is built, to decide whether it accepts input; only an
        /// AllocationsPage parent assigns it before then.
        /// </summary>
        public bool ElementIsEnabled { get; set; }

		#region private declarations

        private TapGestureRecognizer focusFieldRecognizer;
		private LabelDocumentCaption elementcaptionLabel;
		private EntryHeaderValue editorValue;
		private DoneEntry decimalValue;
		private MainBarAction action1;
		private MainBarAction action2;
		private MainBarAction action3;
		private Label currencyLabel;
		private Label placeholderLabel;
		private StackLayout currencyStack;
		private StackLayout actionStack;
		private Image warningImage;
		private StackLayout warningImageStack;
		/// <summary>
		/// Holds the raw text behind FieldValue; the unfocus handler writes it directly to store
		/// the parsed amount without reformatting the entry.
		/// </summary>
		string fieldValue;
		string fieldCaption; 
		AllocationsPage allocationsPage;
        PerDiemDetailsPage perDiemDetailsPage;

		#endregion

        public DetailsAmountFieldElement(Page parentPage, Expense expense, string fieldcaption, string fieldvalue)
        {
			// Page type decides the mode: allocation pages take their edit permission from
			// AllowEdit, per-diem pages are always enabled. Alerts are shown through
			// allocationsPage, which stays null for other page types; the bank-transaction alert
			// goes through the per-diem page there.
			if (parentPage is AllocationsPage)
			{
				this.allocationsPage = (AllocationsPage)parentPage;
                IsEnabled = allocationsPage.AllowEdit;
                ElementIsEnabled = allocationsPage.AllowEdit;
            } else {
                if (parentPage is PerDiemDetailsPage)
                {
                    this.perDiemDetailsPage = (PerDiemDetailsPage)parentPage;
                    IsEnabled = true;
                }
            }
			fieldCaption = fieldcaption;
            DocumentExpense = expense;
            // The order matters: CreateAmountFieldElement places placeholderLabel,
            // warningImageStack and currencyStack, which InitializeEditorFieldElement creates.
            InitializeEditorFieldElement();
			CreateAmountFieldElement();
            FieldValue = fieldvalue;
        }

		void InitializeEditorFieldElement()
		{
			elementcaptionLabel = new LabelDocumentCaption(fieldCaption);
			// No value has been assigned yet, so the caption always starts at Large here.
			elementcaptionLabel.CaptionSize = IsAssigned ? "Small" : "Large";
			HeightRequest = Device.RuntimePlatform == "iOS" ? 150 : 185;
			BackgroundColor = HelperConstants.ColorBackgroundColor;
            WidthRequest = App.PageWidth;
            currencyLabel = new Label
            {
				TextColor = HelperConstants.ColorDropDownTextBoxBig,
				Opacity = .7,
                FontSize = 18,
                WidthRequest = 50,
                HorizontalTextAlignment = TextAlignment.End,
            };
			placeholderLabel = new Label
			{
                WidthRequest = App.PageWidth,
                TextColor = HelperConstants.ColorTextBoxBig,
				FontAttributes = FontAttributes.Italic,
				FontSize = 24,
                IsVisible = false,
				Opacity = .5,
                HorizontalTextAlignment = TextAlignment.Center
			};
            warningImage = new Image
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
				IsEnabled = IsPageEnabled,
                HeightRequest = 20,
                WidthRequest = 20,
				Source = ImageSource.FromFile("empty.png"),
				IsVisible = true
            };

			warningImageStack = new StackLayout
			{
				Padding = new Thickness(10, 0, 10, 5),
				Children = {warningImage}
			};

			currencyStack = new StackLayout
			{ 
				Orientation = StackOrientation.Horizontal,
				Spacing = 4,
				Children = { currencyLabel }
            };
		}

		void ClearTabGesture()
		{
			// Only recognizers on the element itself are removed; the one added to
			// warningImageStack stays.
			if (GestureRecognizers.Any())
			{
				GestureRecognizers.Clear();
			}
        }

		/// <summary>
		/// Replaces any element-level tap recognizer with a single one that runs the given action.
		/// </summary>
		void SetupTabGesture(Action action, bool isAmountField = false)
		{
			ClearTabGesture();
			focusFieldRecognizer = new TapGestureRecognizer
			{NumberOfTapsRequired = 1};

            focusFieldRecognizer.Command = new Command(action);
			GestureRecognizers.Add(focusFieldRecognizer);
		}

        void CreateAmountFieldElement()
        {
			var amountLabel = new Label
			{
				Text = fieldCaption,
				TextColor = HelperConstants.ColorTextBoxBig,
				FontSize = 20,
				HorizontalOptions = LayoutOptions.Center
            };
			// Input is blocked for bank transactions and whenever ElementIsEnabled is false.
			decimalValue = new DoneEntry()
			{
				Keyboard = Keyboard.Numeric,
				FontSize = 24,
				FontAttributes = FontAttributes.Bold,
                TextColor = HelperConstants.ColorTextBoxBig,
				HorizontalOptions = LayoutOptions.Center,
				IsEnabled = !DocumentExpense.BankTransaction && ElementIsEnabled,
                HorizontalTextAlignment = TextAlignment.Center
			};
			// The real starting value is applied afterwards by the constructor through FieldValue.
			decimalValue.SetTextNoDelimiterValidate(DocumentExpense.FormatAmountValue("AMOUNT", FieldValue, true, true));
			decimalValue.Focused += AmountValue_Focused;
            decimalValue.Unfocused += AmountValue_Unfocused;
			// The entry and the placeholder get the same full-width box on each platform (55 high
			// on Android, 40 on iOS). Both are added at point (0,0) below, so the placeholder
			// covers the entry exactly.
			if(Device.RuntimePlatform == "Android")
			{
				decimalValue.WidthRequest = App.PageWidth;
                placeholderLabel.WidthRequest = App.PageWidth;
				decimalValue.HeightRequest = 55;
				placeholderLabel.HeightRequest = 55;
            } else if (Device.RuntimePlatform == "iOS")
            {
				decimalValue.WidthRequest = App.PageWidth;
				placeholderLabel.WidthRequest = App.PageWidth;
				decimalValue.HeightRequest = 40;
				placeholderLabel.HeightRequest = 40;
			}
			// The underline is PageWidth minus 100 wide and is inset by the 40-unit margins on
			// each side.
			var amountValueLine = new DalrodexUnderline(2, App.PageWidth - 100, HelperConstants.ColorUnderlineTextBoxBig)
			{
				Opacity = .6
            };
			var amountValueStack = new StackLayout
			{
				Margin = new Thickness(40, 0, 40, 0),
				Children = { amountValueLine }
			};
            actionStack = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.Center,
                Spacing = 20
			};
			var captionStact = new StackLayout
            {
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.Center,
				Spacing = 1,
				Padding = new Thickness(40, 0, 0, 0),
				Children = {amountLabel, warningImageStack}
			};
			var amountFieldsAbsoluteLayout = new AbsoluteLayout();
			amountFieldsAbsoluteLayout.Children.Add(decimalValue, new Point(0, 0));
			// The placeholder is added after the entry, so it draws on top of it.
			amountFieldsAbsoluteLayout.Children.Add(placeholderLabel, new Point(0, 0));

			var mainStack = new StackLayout
			{
				Margin = new Thickness(0, 20, 0, 0),
				HorizontalOptions = LayoutOptions.Center,
				WidthRequest = App.PageWidth,
				Spacing = 11,
				Children = { captionStact, amountFieldsAbsoluteLayout, amountValueStack, actionStack}
			};
            // Only iOS and Android are handled; on any other platform nothing is added to the
            // element.
            switch (Device.RuntimePlatform)
            {
                case "iOS":
                    Children.Add(mainStack);
                    // The currency stack sits 100 units from the right edge, at 65 down on iOS and
                    // 75 on Android, beside the entry.
                    Children.Add(currencyStack, new Point(App.PageWidth - 100, 65));
                    Children.Add(new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine));
                    break;
                case "Android":
                    Children.Add(mainStack);
                    Children.Add(currencyStack, new Point(App.PageWidth - 100, 75));
                    Children.Add(new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine));
                    break;
            }
			// For a bank transaction, a tap only shows the not-changeable alert and stops.
			// Otherwise, a tap on an empty field shrinks the caption to Small and repositions it.
			SetupTabGesture(() =>
			{
				if (DocumentExpense.BankTransaction)
				{
					var errMessage = string.Format(DalrodexResources.Expense_NotPossibleToChangeField_Err, DocumentExpense.GetFieldCaption("AMOUNT"));
                    ((Page)allocationsPage ?? perDiemDetailsPage).DisplayAlert(DalrodexResources.ExpenseAllocation_PageTitle, errMessage, DalrodexResources.Message_OK);
					return;
				}
                if (!IsAssigned)
                {
					elementcaptionLabel.CaptionSize = "Small";
					// The caption moves to the box at (20,10) with a size of 100x15.
					AbsoluteLayout.SetLayoutBounds(elementcaptionLabel, new Rectangle(20, 10, 100, 15));
                }
            }, false);
		}

        /// <summary>
        /// Parses the shown text and writes an editing form back through FieldValue. A zero amount
        /// becomes "-" for negative-amount expenses, so the sign is already in place, and becomes
        /// empty otherwise. Any parse or format failure is swallowed, and the text stays as it was.
        /// </summary>
        void AmountValue_Focused(object sender, FocusEventArgs e)
		{
			Entry entryValue = (Entry)sender;
            double tempAmountDec = 0;
            try
            {
				tempAmountDec = DataStructure.GetDoubleFromString(entryValue.Text);
				DocumentExpense.GetMinDecimalPlaces("AMOUNT", false);
				FieldValue = (tempAmountDec == 0) ? (DocumentExpense.IsNegativeAmount ? "-" : string.Empty) : DocumentExpense.FormatDoubleValue("AMOUNT", tempAmountDec, false, true, false);
            }
            catch
            {
            }
		}

        async void AmountValue_Unfocused(object sender, FocusEventArgs e)
		{
			Entry entryValue = (Entry)sender;
            double tempAmountDec = 0;
			// The value from before editing is kept so that a rejected or declined change can be
			// restored.
			string amountFieldBefore = fieldValue;
			try
            {
				string amount = entryValue.Text;
				// On iOS, both comma and period are mapped to the app decimal separator before
				// parsing, so "12,5" and "12.5" give the same number.
				if (Device.OS == TargetPlatform.iOS) {
					amount = entryValue.Text.Replace(",", DataStructure.DecimalSeparator);
					amount = amount.Replace(".", DataStructure.DecimalSeparator);
				}
				tempAmountDec = DataStructure.GetDoubleFromString(amount);
				// An amount above 1E+12 clears the entry and is treated as zero, so the field is
				// also cleared below. The alert is not awaited.
				if (tempAmountDec > 1E+12)
				{
					var tooLargeAlert = allocationsPage.DisplayAlert(DalrodexResources.ErrorMessageTitle, DalrodexResources.AmountToLarge_Err, DalrodexResources.Message_OK);
					decimalValue.Text = string.Empty;
					tempAmountDec = 0;
				} else
				{
					DocumentExpense.GetMaxDecimalPlaces("AMOUNT");
					decimalValue.SetTextNoDelimiterValidate(DocumentExpense.FormatDoubleValue("AMOUNT", tempAmountDec, true, true, false));
				}
            }
            catch
            {
				// After a parse failure, tempAmountDec stays 0, so the branch below clears the
				// field again.
				FieldValue = string.Empty;
            }
            // Only a value whose sign matches IsNegativeAmount is kept, and it is stored raw in
            // fieldValue using the app number culture. A zero clears the field. A wrong sign, such
            // as -5 on a positive expense, restores the previous text.
            if ((tempAmountDec > 0 && !DocumentExpense.IsNegativeAmount) || (tempAmountDec < 0 && DocumentExpense.IsNegativeAmount))
            {
				fieldValue = tempAmountDec.ToString(App.AppNumberCultureInfo);
            }
			else
			{
				if (tempAmountDec == 0) {
					FieldValue = string.Empty;
				}
				else {
					FieldValue = amountFieldBefore;
				}
			}


			// An allocation line must fit its master expense. If UpdateAmountFromId fails, the
			// alert shows the maximum from MasterAmount, and the previous value is restored once
			// the alert is dismissed.
			if (DocumentExpense.IsAllocation)
			{
				if(!AllocationDefinition.UpdateAmountFromId(true))
				{
					var maxAllocationAmount = DocumentExpense.FormatDoubleValue("AMOUNT", AllocationDefinition.MasterAmount(DocumentExpense.AllocationId), true, true, false);
					await allocationsPage.DisplayAlert(DalrodexResources.ExpenseListPageTitle, string.Format(DalrodexResources.Allocation_AmountToBig_Err, maxAllocationAmount), DalrodexResources.Message_OK);
					FieldValue = amountFieldBefore;
				}
			}
			else if (DocumentExpense.HaveAllocations)
            {
				bool createAllocation;
				// With a single allocation, the new header amount replaces it without asking; with
				// several, the user must first confirm losing them.
				if (AllocationDefinition.Allocations.Count == 1)
				{
					createAllocation = true;
				} else
				{
					createAllocation = await allocationsPage.DisplayAlert("Expense", DalrodexResources.Allocation_ChangeHeaderAmount_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
				}
                if (createAllocation)
                {
					// The existing allocations are discarded and replaced by one copy of the
					// expense that carries the whole amount, shown formatted in the entry, before
					// the page list is refreshed.
					AllocationDefinition.Clear();
					Expense newAllocation = new Expense(DocumentExpense, string.Empty, false, false);
					newAllocation.IsAllocation = true;
					newAllocation.AllocationId = 0;
					newAllocation.Amount = tempAmountDec.ToString(App.AppNumberCultureInfo);
					decimalValue.Text = DocumentExpense.FormatAmountValue("AMOUNT", newAllocation.Amount, true, true);
					AllocationDefinition.Clear();
                    try
                    {
						AllocationDefinition.HeaderAmount = tempAmountDec;
                    }
                    catch
                    {
						AllocationDefinition.HeaderAmount = 0;
                    }
					// The single allocation takes the full 100 percent, formatted with two
					// decimals in the app number culture.
					newAllocation.AmountPct = 100d.ToString("0.00", App.AppNumberCultureInfo);
					AllocationDefinition.Add(newAllocation);
					allocationsPage.UpdateAllocationsList();
                } else {
					// After a decline, the header amount and allocations are left unchanged.
					FieldValue = amountFieldBefore;
                }
				// HeaderAmount is set only when the allocation was replaced; a declined change
				// keeps the previous amount.
				if (createAllocation)
					AllocationDefinition.HeaderAmount = tempAmountDec;
			}
	    }
	}
}
