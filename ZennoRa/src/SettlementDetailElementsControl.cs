/*
 * Shows a settlement's totals as a blue header band with an expandable list of per-category rows
 * (card expenses, cash expenses, per diem, mileage) on a Xamarin.Forms AbsoluteLayout. The
 * constructor builds every label, image and layout in InitializeControl, positions them on fixed
 * columns in CreateControl, and fills them in UpdateDetailControl. UpdateDetailControl counts the
 * expense documents linked to the page's settlement and sizes the list from those counts. It then
 * reads the category totals from the settlement expense and decides which amount or "pending"
 * label each row shows. Tapping the control runs ExpandCollapseSettlementList, which grows or
 * shrinks the height between the header and header plus list. Tapping the list opens
 * SettlementListPage, and ToggleControlVisibility animates the whole control in or out.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using ZennoRa.Resx;

using Xamarin.Forms;

namespace ZennoRa
{
	public class SettlementDetailElementsControl : AbsoluteLayout
	{
		/// <summary>
		/// Created in SetupTabGesture and attached to the control itself, so a tap anywhere on the
		/// control toggles the detail list.
		/// </summary>
		TapGestureRecognizer clickFieldRecognizer;

		/// <summary>
		/// Owning page; its DocumentExpense is read live by the settlement properties below and its
		/// flags are passed on when the list page is opened.
		/// </summary>
		DocumentPage documentPage;

        ExpandCollapseImage expandCollapseImage;
		ActivityIndicator indicator;

		/// <summary>
		/// True while the detail list is shown; UpdateDetailControl only resizes the control when
		/// this is set.
		/// </summary>
		bool isExpanded;

		/// <summary>
		/// Sum of row heights for the categories present, rebuilt in UpdateDetailControl; for
		/// example two categories plus mileage on Android give 35 + 35 + 2 × 35 = 140.
		/// </summary>
		int detailDocumentHeight;
        /// <summary>
        /// Height of one detail row; the constructor replaces this initial 30 with 35 on Android.
        /// </summary>
        int detailElementHeight = 30;

		/// <summary>
		/// Per-category document counts, reset and recounted on each UpdateDetailControl; a row is
		/// shown only when its count is above zero.
		/// </summary>
		int noOfExpenses_Card;
		int noOfExpenses_Cash;
		int noOfMileage;
		int noOfPerDiem;

		LabelDocumentCaption headerTitleLabel;
		LabelDocumentCaption headerTitleAmountLabel;
        LabelDocumentCaption headerCurrencyLabel;
		LabelDocumentCaption headerPendingLabel;
        AbsoluteLayout headerTitleStack;

		LabelDocumentCaption expenseCardCounterLabel;
		LabelDocumentCaption expenseCashCounterLabel;
		LabelDocumentCaption mileageCounterLabel;
		LabelDocumentCaption perDiemCounterLabel;

		LabelDocumentCaption expenseCardAmountTitleLabel;
		LabelDocumentCaption expenseCashAmountTitleLabel;
		LabelDocumentCaption mileageAmountTitleLabel;
		LabelDocumentCaption perDiemAmountTitleLabel;

		LabelDocumentCaption expenseCardCurrencyLabel;
		LabelDocumentCaption expenseCashCurrencyLabel;
		LabelDocumentCaption mileageCurrencyLabel;
            LabelDocumentCaption perDiemCurrencyLabel;
            LabelDocumentCaption mileageDistanceUnitLabel;

		LabelDocumentCaption expenseCardPendingLabel;
		LabelDocumentCaption expenseCashPendingLabel;
		LabelDocumentCaption mileagePendingLabel;
		LabelDocumentCaption perDiemPendingLabel;
		LabelDocumentCaption mileageTotalDistanceLabel;

		Image expenseCardAmountImage;
		Image expenseCashAmountImage;
		Image mileageAmountImage;
		Image perDiemAmountImage;

		AbsoluteLayout expenseCardDetailStack;
		AbsoluteLayout expenseCashDetailStack;
		AbsoluteLayout mileageDetailStack;
		AbsoluteLayout perDiemDetailStack;

		StackLayout documentListStack;

		/// <summary>
		/// Captured once in the constructor, whereas SettlementDocument and SettlementDocumentId
		/// below read documentPage.DocumentExpense on every access; UpdateDetailControl writes the
		/// formatted total back through this reference.
		/// </summary>
		Expense DocumentExpense { get; set; }

		/// <summary>
		/// Same test UpdateDetailControl uses to decide visibility; ExpandCollapseSettlementList
		/// ignores taps while this is false.
		/// </summary>
		bool HaveSettlementDocuments {
			get {
				return noOfExpenses_Card > 0 || noOfExpenses_Cash > 0 || noOfMileage > 0 || noOfPerDiem > 0;
			}
		}

		bool IsOpenSettlement {
			get {
                return documentPage != null && documentPage.DocumentExpense.ExpenseStatus == 3;
			}
		}

		/// <summary>
		/// Key matched against each listed expense's SettlementGuid to find the documents that
		/// belong to this settlement.
		/// </summary>
		Guid SettlementDocumentId {
			get {
				return documentPage.DocumentExpense.ExpenseId;
			}
		}

		Expense SettlementDocument {
			get {
				return documentPage.DocumentExpense;
			}
		}

		/// <summary>
		/// Order matters: InitializeControl must create the views before CreateControl places them,
		/// and UpdateDetailControl needs both to set texts and visibility.
		/// </summary>
		public SettlementDetailElementsControl(DocumentPage documentPage)
        {
            // Overrides the field initializer so each detail row, and therefore
            // detailDocumentHeight, is taller on Android.
            detailElementHeight = Device.RuntimePlatform == "Android" ? 35 : 30;
            this.documentPage = documentPage;
            DocumentExpense = documentPage.DocumentExpense;

            InitializeControl();
            CreateControl();

            UpdateDetailControl();
		}

        void InitializeControl()
		{
			expandCollapseImage = new ExpandCollapseImage();

			// The control starts at header height only; the list is placed at y =
			// DocumentElementHeight, so it falls within the requested height only after expanding.
			HeightRequest = HelperConstants.DocumentElementHeight;
			BackgroundColor = HelperConstants.ColorForegroundBlue;

            // Amount and pending labels get half the page width and currency labels a fixed 150;
            // CreateControl derives the currency column from stdWidth.
            double stdWidth = App.PageWidth / 2;
            double countWidth = 150;

			indicator = new ActivityIndicator
			{
				HeightRequest = 40,
				WidthRequest = 40,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				Color = Color.White,
				IsVisible = false
			};
			// Both the spinner's visibility and running state follow IsBusy on the control's
			// binding context; SettlementControlProcessing also sets them directly.
			indicator.SetBinding(IsVisibleProperty, "IsBusy", BindingMode.OneWay);
			indicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy", BindingMode.OneWay);

			// Header row labels: the title, the formatted overall total, its currency and a bold
			// italic pending caption that replaces the total when it is zero.
			headerTitleLabel = new LabelDocumentCaption(DalrodexResources.Document_TotalTitle + ":")
			{
				CaptionSize = "Large",
				Opacity = 1,
				FontAttributes = FontAttributes.Bold,
				LabelHeight = 60,
				TextColor = Color.White
			};
			headerTitleAmountLabel = new LabelDocumentCaption(string.Empty)
			{
				CaptionSize = "Large",
				HorizontalTextAlignment = TextAlignment.End,
				Opacity = 1,
                WidthRequest = stdWidth,
				FontAttributes = FontAttributes.Bold,
				LabelHeight = 60,
				TextColor = Color.White
			};
			headerCurrencyLabel = new LabelDocumentCaption(string.Empty)
			{
				CaptionSize = "Large",
				HorizontalTextAlignment = TextAlignment.Start,
				Opacity = 1,
                WidthRequest = countWidth,
				FontAttributes = FontAttributes.Bold,
				LabelHeight = 60,
				TextColor = Color.White
			};
			headerPendingLabel = new LabelDocumentCaption(DalrodexResources.PendingLabel_Caption)
			{
				CaptionSize = "Large",
				HorizontalTextAlignment = TextAlignment.End,
				Opacity = 1,
                WidthRequest = stdWidth,
				FontAttributes = FontAttributes.Bold | FontAttributes.Italic,
				LabelHeight = 60,
				TextColor = Color.White

			};
            // Header and each detail row are AbsoluteLayouts 20 units narrower than the page,
            // matching the 20-unit left offset used in CreateControl.
            headerTitleStack = new AbsoluteLayout
            {
                WidthRequest = App.PageWidth - 20
            };

			// 20×20 category icons placed at the left of each detail row; the counter label sits
			// 25 units to their right.
			expenseCardAmountImage = new Image
			{
				WidthRequest = 20,
				HeightRequest = 20,
				Source = ImageSource.FromFile("credit_card_lightblue.png")
			};
			expenseCashAmountImage = new Image
			{
				WidthRequest = 20,
				HeightRequest = 20,
				Source = ImageSource.FromFile("ExpenseCashPrivateIcon_white.png")
			};
			mileageAmountImage = new Image
			{
				WidthRequest = 20,
				HeightRequest = 20,
				Source = ImageSource.FromFile("car_lightblue.png")
			};
			perDiemAmountImage = new Image
			{
				WidthRequest = 20,
				HeightRequest = 20,
				Source = ImageSource.FromFile("PerDiemIcon_white.png")
			};

			// Counter labels show the document count in parentheses, dimmed to 0.6 opacity.
			expenseCardCounterLabel = new LabelDocumentCaption(string.Empty)
			{
				CaptionSize = "Large",
				Opacity = 0.6,
				WidthRequest = 100,
				TextColor = Color.White
			};
			expenseCashCounterLabel = new LabelDocumentCaption(string.Empty)
			{
				CaptionSize = "Large",
				Opacity = 0.6,
				WidthRequest = 100,
				TextColor = Color.White
			};
			mileageCounterLabel = new LabelDocumentCaption(string.Empty)
			{
				CaptionSize = "Large",
				Opacity = 0.6,
				WidthRequest = 100,
				TextColor = Color.White
			};
			perDiemCounterLabel = new LabelDocumentCaption(string.Empty)
			{
				CaptionSize = "Large",
				Opacity = 0.6,
				WidthRequest = 100,
				TextColor = Color.White
			};

			// Second mileage line holding the total distance, aligned under the mileage amount and
			// dimmed like the counters.
			mileageTotalDistanceLabel = new LabelDocumentCaption(string.Empty)
			{
				CaptionSize = "Large",
				HorizontalTextAlignment = TextAlignment.End,
				Opacity = 0.6,
                WidthRequest = stdWidth,
				TextColor = Color.White
			};

			// Right-aligned amount labels, each shown only when its category total is non-zero.
			expenseCardAmountTitleLabel = new LabelDocumentCaption(string.Empty)
			{
				CaptionSize = "Large",
				HorizontalTextAlignment = TextAlignment.End,
				Opacity = 1,
                WidthRequest = stdWidth,
				TextColor = Color.White
			};
			expenseCashAmountTitleLabel = new LabelDocumentCaption(string.Empty)
			{
				CaptionSize = "Large",
				HorizontalTextAlignment = TextAlignment.End,
				Opacity = 1,
                WidthRequest = stdWidth,
				TextColor = Color.White
			};
			mileageAmountTitleLabel = new LabelDocumentCaption(string.Empty)
			{
				CaptionSize = "Large",
				HorizontalTextAlignment = TextAlignment.End,
				Opacity = 1,
                WidthRequest = stdWidth,
				TextColor = Color.White
			};
			perDiemAmountTitleLabel = new LabelDocumentCaption(string.Empty)
			{
				CaptionSize = "Large",
				HorizontalTextAlignment = TextAlignment.End,
				Opacity = 1,
                WidthRequest = stdWidth,
				TextColor = Color.White
			};

			// Pending captions share the amount column area and are shown only when their category
			// total is zero, so either the amount or "pending" is visible.
			expenseCardPendingLabel = new LabelDocumentCaption(DalrodexResources.PendingLabel_Caption)
			{
				CaptionSize = "Large",
				HorizontalTextAlignment = TextAlignment.End,
                Opacity = 1,
                WidthRequest = stdWidth,
				FontAttributes = FontAttributes.Italic,
				TextColor = Color.White
			};
			expenseCashPendingLabel = new LabelDocumentCaption(DalrodexResources.PendingLabel_Caption)
			{
				CaptionSize = "Large",
				HorizontalTextAlignment = TextAlignment.End,
                Opacity = 1,
                WidthRequest = stdWidth,
				FontAttributes = FontAttributes.Italic,
				TextColor = Color.White
			};
			mileagePendingLabel = new LabelDocumentCaption(DalrodexResources.PendingLabel_Caption)
			{
				CaptionSize = "Large",
				HorizontalTextAlignment = TextAlignment.End,
                Opacity = 1,
                WidthRequest = stdWidth,
				FontAttributes = FontAttributes.Italic,
				TextColor = Color.White
			};
			perDiemPendingLabel = new LabelDocumentCaption(DalrodexResources.PendingLabel_Caption)
			{
				CaptionSize = "Large",
				HorizontalTextAlignment = TextAlignment.End,
                Opacity = 1,
                WidthRequest = stdWidth,
				FontAttributes = FontAttributes.Italic,
				TextColor = Color.White
			};

			// Currency labels start just right of the amount column and are hidden together with
			// the amount.
			expenseCardCurrencyLabel = new LabelDocumentCaption(string.Empty)
			{
				CaptionSize = "Large",
				HorizontalTextAlignment = TextAlignment.Start,
				Opacity = 1,
				WidthRequest = countWidth,
				TextColor = Color.White
			};
			expenseCashCurrencyLabel = new LabelDocumentCaption(string.Empty)
			{
				CaptionSize = "Large",
                HorizontalTextAlignment = TextAlignment.Start,
				Opacity = 1,
                WidthRequest = countWidth,
				TextColor = Color.White
			};
			mileageCurrencyLabel = new LabelDocumentCaption(string.Empty)
			{
				CaptionSize = "Large",
                HorizontalTextAlignment = TextAlignment.Start,
				Opacity = 1,
                WidthRequest = countWidth,
				TextColor = Color.White
			};
			perDiemCurrencyLabel = new LabelDocumentCaption(string.Empty)
			{
				CaptionSize = "Large",
                HorizontalTextAlignment = TextAlignment.Start,
				Opacity = 1,
                WidthRequest = countWidth,
				TextColor = Color.White
			};
			// Unit caption for the distance line, filled from DataStructure.DistanceUnit during
			// updates.
			mileageDistanceUnitLabel = new LabelDocumentCaption(string.Empty)
			{
				CaptionSize = "Large",
				HorizontalTextAlignment = TextAlignment.Start,
				Opacity = 0.6,
				WidthRequest = countWidth,
				TextColor = Color.White
			};

            expenseCardDetailStack = new AbsoluteLayout
            {
                WidthRequest = App.PageWidth - 20
            };
            expenseCashDetailStack = new AbsoluteLayout
            {
                WidthRequest = App.PageWidth - 20
            };
            mileageDetailStack = new AbsoluteLayout
            {
                WidthRequest = App.PageWidth - 20
            };
            perDiemDetailStack = new AbsoluteLayout
            {
                WidthRequest = App.PageWidth - 20
            };

            // Android drops the list spacing, which pairs with its taller 35-unit rows.
            documentListStack = new StackLayout();
			if (Device.RuntimePlatform == "Android")
			{
				documentListStack.Spacing = 0;
			}

			// Tapping the list pushes SettlementListPage with the settlement description, expense
			// and the page's IsFromIncomingFile and AllowEdit flags, and hands it the current page
			// through _DocumentPage.
			var tapGestureRecognizerExpense = new TapGestureRecognizer
			{
				NumberOfTapsRequired = 1,
				Command = new Command(async () =>
				{
					Navigation.PushAsync(new SettlementListPage(SettlementDocument.Description, documentPage.DocumentExpense, documentPage.IsFromIncomingFile, documentPage.AllowEdit)
					{
						_DocumentPage = documentPage
					}, true);

					return;
				})
			};
			documentListStack.GestureRecognizers.Add(tapGestureRecognizerExpense);

			// Must run after the views exist; it adds the expand/collapse tap to the whole
			// control.
			SetupTabGesture();
		}

        /// <summary>
        /// Column positions are derived from the page width; with PageWidth 400 the amount column
        /// is at 80, pending at 120 and currency at 80 + 200 + 5 = 285.
        /// </summary>
        void CreateControl()
		{
			double detailLineTop = 0;
			double totalCaptionColumn = (App.PageWidth / 2) - 120;
            double pendingLabelColumn = totalCaptionColumn + 40;
            // Uses the amount label's WidthRequest, so InitializeControl must have set it to
            // stdWidth before this runs.
            double currencylableColumn = totalCaptionColumn + expenseCardAmountTitleLabel.WidthRequest + 5;

			double marginLefLabel = 25;
			double columnCardAmountLeft = 0;
			double amountImageX = marginLefLabel;

			// Each detail row gets icon, counter, amount, pending and currency at the same top;
			// amount and pending overlap, and UpdateDetailControl shows only one of them.
			expenseCardDetailStack.Children.Add(expenseCardAmountImage, new Point(amountImageX, detailLineTop));
            // Counter is nudged one unit up so its text lines up with the icon.
            expenseCardDetailStack.Children.Add(expenseCardCounterLabel, new Point(amountImageX + 25, detailLineTop - 1));
            expenseCardDetailStack.Children.Add(expenseCardAmountTitleLabel, new Point(totalCaptionColumn, detailLineTop));
            expenseCardDetailStack.Children.Add(expenseCardPendingLabel, new Point(pendingLabelColumn, detailLineTop));
            expenseCardDetailStack.Children.Add(expenseCardCurrencyLabel, new Point(currencylableColumn, detailLineTop));

			expenseCashDetailStack.Children.Add(expenseCashAmountImage, new Point(amountImageX, detailLineTop));
            expenseCashDetailStack.Children.Add(expenseCashCounterLabel, new Point(amountImageX + 25, detailLineTop - 1));
            expenseCashDetailStack.Children.Add(expenseCashAmountTitleLabel, new Point(totalCaptionColumn, detailLineTop));
            expenseCashDetailStack.Children.Add(expenseCashPendingLabel, new Point(pendingLabelColumn, detailLineTop));
            expenseCashDetailStack.Children.Add(expenseCashCurrencyLabel, new Point(currencylableColumn, detailLineTop));

			mileageDetailStack.Children.Add(mileageAmountImage, new Point(amountImageX, detailLineTop));
            mileageDetailStack.Children.Add(mileageCounterLabel, new Point(amountImageX + 25, detailLineTop - 1));
            mileageDetailStack.Children.Add(mileageAmountTitleLabel, new Point(totalCaptionColumn, detailLineTop));
            mileageDetailStack.Children.Add(mileagePendingLabel, new Point(pendingLabelColumn, detailLineTop));
            mileageDetailStack.Children.Add(mileageCurrencyLabel, new Point(currencylableColumn, detailLineTop));
			// Distance line sits 25 units below the mileage amount, which is why mileage adds two
			// row heights to detailDocumentHeight.
			mileageDetailStack.Children.Add(mileageTotalDistanceLabel, new Point(totalCaptionColumn, detailLineTop + 25));
            mileageDetailStack.Children.Add(mileageDistanceUnitLabel, new Point(currencylableColumn, detailLineTop + 25));

			perDiemDetailStack.Children.Add(perDiemAmountImage, new Point(amountImageX, detailLineTop));
            perDiemDetailStack.Children.Add(perDiemCounterLabel, new Point(amountImageX + 25, detailLineTop - 1));
            perDiemDetailStack.Children.Add(perDiemAmountTitleLabel, new Point(totalCaptionColumn, detailLineTop));
            perDiemDetailStack.Children.Add(perDiemPendingLabel, new Point(pendingLabelColumn, detailLineTop));
            perDiemDetailStack.Children.Add(perDiemCurrencyLabel, new Point(currencylableColumn, detailLineTop));

			// Rows appear in this order: card, cash, per diem, mileage; hidden rows collapse out
			// of the StackLayout.
			documentListStack.Children.Add(expenseCardDetailStack);
            documentListStack.Children.Add(expenseCashDetailStack);
			documentListStack.Children.Add(perDiemDetailStack);
			documentListStack.Children.Add(mileageDetailStack);

			// Title and spinner share a horizontal stack so the busy indicator appears right after
			// the title text.
			StackLayout stackTemp = new StackLayout { Orientation = StackOrientation.Horizontal };
			stackTemp.Children.Add(headerTitleLabel);
			stackTemp.Children.Add(indicator);

			headerTitleStack.Children.Add(stackTemp, new Point(columnCardAmountLeft, detailLineTop));
            headerTitleStack.Children.Add(headerTitleAmountLabel, new Point(totalCaptionColumn, detailLineTop));
            headerTitleStack.Children.Add(headerPendingLabel, new Point(pendingLabelColumn, detailLineTop));
            headerTitleStack.Children.Add(headerCurrencyLabel, new Point(currencylableColumn, detailLineTop));

            // Header at the top left, arrow image near the right edge, list below the header band.
            Children.Add(headerTitleStack, new Point(20, 0));
			Children.Add(expandCollapseImage, new Point((App.PageWidth - 40), 23));
			Children.Add(documentListStack, new Point(20, HelperConstants.DocumentElementHeight));
        }

		/// <summary>
		/// Shows or hides the spinner beside the header title directly, without going through the
		/// IsBusy binding.
		/// </summary>
		public void SettlementControlProcessing(bool processing)
		{
			indicator.IsVisible = processing;
			indicator.IsRunning = processing;
		}

		/// <summary>
		/// Selects the source list by the settlement's ExpenseStatus: 3 uses reminderList, 4
		/// sentList, 7, 8 and 19 approvedList; 5, 6 and any other value leave it null, which hides
		/// the control.
		/// </summary>
		public void UpdateDetailControl() 
		{
			IList<Expense> expenseList = null;
                switch (documentPage.DocumentExpense.ExpenseStatus)
			{
				case 3:
					expenseList = App.ExpensesFolder.reminderList;
					break;
				case 4:
					expenseList = App.ExpensesFolder.sentList;
					break;
				case 7:
                case 8:
                case 19:
					expenseList = App.ExpensesFolder.approvedList;
					break;
                case 5:
                case 6:
				break;

			}

            if (expenseList != null)
			{
				// Counts and height are rebuilt from zero on every call so repeated updates do not
				// accumulate.
				noOfExpenses_Card = 0;
				noOfExpenses_Cash = 0;
				noOfMileage = 0;
				noOfPerDiem = 0;
				detailDocumentHeight = 0;

                foreach (Expense item in expenseList)
				{
					// Only documents linked to this settlement are counted; all others in the
					// folder list are skipped.
					if (item.SettlementGuid == SettlementDocumentId)
					{
						if (item.IsExpense)
						{
                            // Bank-transaction expenses and those not flagged cash-private count
                            // as card; the rest count as cash.
                            if (item.BankTransaction || !item.IsExpenseCashPrivate)
							{
                                // The row height is added only for the first document of a
                                // category, since each category is one row whatever its count; for
                                // example three card items add 30, not 90.
                                if(noOfExpenses_Card == 0)
                                {
                                    detailDocumentHeight += detailElementHeight;
                                }
								noOfExpenses_Card++;
							}
                            else
							{
                                if(noOfExpenses_Cash == 0)
                                {
                                    detailDocumentHeight += detailElementHeight;
                                }
                                noOfExpenses_Cash++;
                            }
						}
						else if (item.IsMileage)
						{
                            if(noOfMileage == 0)
                            {
                                // Mileage adds two rows for the amount line and the distance line.
                                detailDocumentHeight += 2 * detailElementHeight;
                            }
							noOfMileage++;
						}
						else if (item.IsPerDiem)
						{
                            if(noOfPerDiem == 0)
                            {
                                detailDocumentHeight += detailElementHeight;
                            }
							noOfPerDiem++;
						}
					}
				}

                // While collapsed the height stays at header height; the new detail height is
                // applied on the next expand.
                if (isExpanded)
                {
					HeightRequest = HelperConstants.DocumentElementHeight + detailDocumentHeight;
                }

                expenseCardDetailStack.IsVisible = noOfExpenses_Card > 0;
                expenseCashDetailStack.IsVisible = noOfExpenses_Cash > 0;
                mileageDetailStack.IsVisible = noOfMileage > 0;
                perDiemDetailStack.IsVisible = noOfPerDiem > 0;

                double totalAmount = 0;
                var allAmountsKnown = true;
				if (noOfExpenses_Card > 0) 
				{
					// Category totals come from the settlement expense's stored amount strings,
					// not from summing the counted documents.
					var expenseDoubleValue = DataStructure.GetDoubleValueFromString(SettlementDocument.TotalExpenseCardAmount); 
					var expenseTotal = SettlementDocument.FormatDoubleValue("AMOUNT", expenseDoubleValue, true, true,false);
                    expenseCardAmountTitleLabel.Text = expenseTotal;

                    expenseCardCurrencyLabel.Text = DataStructure.DefaultCurrency;

					// A zero total is shown as the pending caption in place of amount and
					// currency.
					expenseCardAmountTitleLabel.IsVisible = expenseDoubleValue != 0;
					expenseCardCurrencyLabel.IsVisible = expenseDoubleValue != 0;

					expenseCardPendingLabel.IsVisible = expenseDoubleValue == 0;

					// For example four card documents give "(4)".
					expenseCardCounterLabel.Text = "(" + noOfExpenses_Card + ")";

                    // Assignment, not +=, because card is the first category and this starts the
                    // running sum.
                    totalAmount = expenseDoubleValue;
                    // Any present category with a zero total clears this flag, which later forces
                    // the overall total to zero.
                    allAmountsKnown &= expenseDoubleValue != 0;
				}
				if (noOfExpenses_Cash > 0) 
				{
					var expenseDoubleValue = DataStructure.GetDoubleValueFromString(SettlementDocument.TotalExpenseCashAmount); 
					var expenseTotal = SettlementDocument.FormatDoubleValue("AMOUNT", expenseDoubleValue, true, true,false);
                    expenseCashAmountTitleLabel.Text = expenseTotal;

					expenseCashCurrencyLabel.Text = DataStructure.DefaultCurrency;

					expenseCashAmountTitleLabel.IsVisible = expenseDoubleValue != 0;
					expenseCashCurrencyLabel.IsVisible = expenseDoubleValue != 0;

					expenseCashPendingLabel.IsVisible = expenseDoubleValue == 0;

					expenseCashCounterLabel.Text = "(" + noOfExpenses_Cash + ")";

                    totalAmount += expenseDoubleValue;
                    allAmountsKnown &= expenseDoubleValue != 0;
				}

				if (noOfMileage > 0) 
				{
					var mileageDoubleValue = DataStructure.GetDoubleValueFromString(SettlementDocument.TotalMileageAmount); 
					var mileageTotal = SettlementDocument.FormatDoubleValue("AMOUNT", mileageDoubleValue, true, true,false);
                    mileageAmountTitleLabel.Text = mileageTotal;

					mileageCurrencyLabel.Text = DataStructure.DefaultCurrency;

					mileageAmountTitleLabel.IsVisible = mileageDoubleValue != 0;
					mileageCurrencyLabel.IsVisible = mileageDoubleValue != 0;
					mileagePendingLabel.IsVisible = mileageDoubleValue == 0;

                    totalAmount += mileageDoubleValue;
                    allAmountsKnown &= mileageDoubleValue != 0;

					mileageCounterLabel.Text = "(" + noOfMileage + ")";

					var mileageDistanceDoubleValue = DataStructure.GetDoubleValueFromString(SettlementDocument.TotalMileageDistance); 
					mileageTotal = SettlementDocument.FormatDoubleValue("DISTANCE", mileageDistanceDoubleValue, false, true,true);
					// A zero distance shows the pending caption as text, while the unit label
					// stays visible.
					mileageTotalDistanceLabel.Text = mileageDistanceDoubleValue == 0 ? DalrodexResources.PendingLabel_Caption : mileageTotal;
				    mileageDistanceUnitLabel.Text = DataStructure.GetDistanceUnitCaption(DataStructure.DistanceUnit);
				}

				if (noOfPerDiem > 0) 
				{
					var perDiemDoubleValue = DataStructure.GetDoubleValueFromString(SettlementDocument.TotalPerDiemAmount); 
					var perDiemTotal = SettlementDocument.FormatDoubleValue("AMOUNT", perDiemDoubleValue, true, true,false);
                    perDiemAmountTitleLabel.Text = perDiemTotal;

					perDiemCurrencyLabel.Text = DataStructure.DefaultCurrency;

					perDiemAmountTitleLabel.IsVisible = perDiemDoubleValue != 0;
					perDiemCurrencyLabel.IsVisible = perDiemDoubleValue != 0;

					perDiemPendingLabel.IsVisible = perDiemDoubleValue == 0;

					perDiemCounterLabel.Text = "(" + noOfPerDiem + ")";

                    totalAmount += perDiemDoubleValue;
                    allAmountsKnown &= perDiemDoubleValue != 0;
				}

                // A partly known sum is not shown; for example card 120 and mileage 0 give 0, so
                // the header shows pending instead of 120.
                totalAmount = allAmountsKnown ? totalAmount : 0;
                var totalAmountValue = SettlementDocument.FormatDoubleValue("AMOUNT", totalAmount, true, true, false);
                headerTitleAmountLabel.Text = totalAmountValue;
                headerCurrencyLabel.Text = DataStructure.DefaultCurrency;

                headerTitleAmountLabel.IsVisible = totalAmount != 0;
                headerCurrencyLabel.IsVisible = totalAmount != 0;
                headerPendingLabel.IsVisible = totalAmount == 0;
                // Stores the formatted overall total, including the zeroed case, back on the
                // expense.
                DocumentExpense.TotalSettlementAmount = totalAmountValue;

			    // Hides the control when the source list exists but none of its documents belong
			    // to this settlement.
			    bool processed = noOfExpenses_Card > 0 || noOfExpenses_Cash > 0 || noOfMileage > 0 || noOfPerDiem > 0;
			    ToggleControlVisibility(processed);
			}
			else
			{
				ToggleControlVisibility(false);
			}
		}

		/// <summary>
		/// Command wraps the async toggle so the expand or collapse runs to completion from a
		/// single tap.
		/// </summary>
		void SetupTabGesture()
		{
			clickFieldRecognizer = new TapGestureRecognizer
			{
				NumberOfTapsRequired = 1,
				Command = new Command(async () =>
				{
					await ExpandCollapseSettlementList();

					return;
				})
			};

            GestureRecognizers.Add(clickFieldRecognizer);
		}

		/// <summary>
		/// isCollapsing marks a hide in progress; toggleVersion is bumped on every show or hide so
		/// a delayed hide can tell if it was superseded.
		/// </summary>
		bool isCollapsing;
		int toggleVersion;

		/// <summary>
		/// Show runs when the control is hidden or mid-collapse; hide runs only when visible and
		/// not already collapsing; other calls do nothing.
		/// </summary>
		public async void ToggleControlVisibility(bool isVisible)
		{
            if ((!IsVisible || isCollapsing) && isVisible) 
			{
                // Bumping the version makes any pending collapse skip its final IsVisible = false.
                toggleVersion++;
                isCollapsing = false;
                // Stops a running collapse so it does not keep shrinking HeightRequest while the
                // expand animation runs.
                this.AbortAnimation("CollapseElement");
                IsVisible = true;

                // Grows from 0 to header height over 300 ms in 16 ms steps.
                var animation = new Animation(d => this.HeightRequest = d, 0, HelperConstants.DocumentElementHeight, Easing.Linear);
                animation.Commit(this, "ExpandElement", length: 300, rate: 16, easing: null);
			} 
            else if (IsVisible && !isCollapsing && !isVisible) 
			{
                // Captures this hide's version; a show called during the wait changes
                // toggleVersion and cancels the final hide.
                int version = ++toggleVersion;
                isCollapsing = true;
                var animation = new Animation(d => this.HeightRequest = d, HelperConstants.DocumentElementHeight, 0, Easing.Linear);
                animation.Commit(this, "CollapseElement", length: 300, rate: 16, easing: null);
                // Waits 350 ms, a little longer than the 300 ms animation, so the control is
                // hidden only once it has shrunk to zero.
                await Task.Delay(350);
                if (version == toggleVersion)
                {
                    isCollapsing = false;
                    IsVisible = false;
                }
			}
		}

		/// <summary>
		/// Does nothing when no documents belong to the settlement, so taps on an empty control
		/// neither toggle the arrow nor resize.
		/// </summary>
		async Task ExpandCollapseSettlementList()
		{
			if (HaveSettlementDocuments) 
			{
				if (isExpanded) 
				{
					expandCollapseImage.ToggleArrow();

					// Only iOS animates the collapse; other platforms jump to header height at
					// once.
					if (Device.RuntimePlatform == Device.iOS) 
					{
                        var animation = new Animation(d => HeightRequest = d, HelperConstants.DocumentElementHeight + detailDocumentHeight, HelperConstants.DocumentElementHeight, Easing.Linear);
                        animation.Commit(this, "CollapseList", length: 200, rate: 16, easing: null);
					}
					else 
					{
						HeightRequest = HelperConstants.DocumentElementHeight;
					}
                    // The list stays visible during the 350 ms wait so the shrinking control does
                    // not show an empty band before the animation finishes.
                    await Task.Delay(350);
					documentListStack.IsVisible = false;
					isExpanded = false;
				} 
				else 
				{
					expandCollapseImage.ToggleArrow();
					// The list is made visible before growing so its rows are shown as the height
					// increases.
					documentListStack.IsVisible = true;

					if (Device.RuntimePlatform == Device.iOS) 
					{
                        // The callback sets this control's HeightRequest, while the animation is
                        // registered on documentListStack under "ExpandList".
                        var animation = new Animation(d => HeightRequest = d, HelperConstants.DocumentElementHeight, HelperConstants.DocumentElementHeight + detailDocumentHeight, Easing.Linear);
						animation.Commit(documentListStack, "ExpandList", length: 200, rate: 16, easing: null);
						await Task.Delay(200);
					}
					// Sets the final height on every platform, also ending the iOS animation at
					// the same value after its 200 ms.
					HeightRequest = HelperConstants.DocumentElementHeight + detailDocumentHeight;
					isExpanded = true;
				}
			} 
		}
	}
}
