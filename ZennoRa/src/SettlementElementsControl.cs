/*
 * Shows a blue row that counts the expense, mileage and per-diem documents in the current
 * expense's settlement, and opens a settlement list page when tapped. The constructor builds the
 * caption and arrow, places them and subscribes to App.ExpensesFolder. UpdateControlLabel asks
 * App.ExpensesFolder for the three counts, formats a caption and passes "any count positive" to
 * ToggleControlVisibility. That method animates HeightRequest between zero and the standard
 * element height. isCollapsing and toggleVersion let overlapping show and hide requests settle on
 * the latest one.
 */
using System;
using System.Threading.Tasks;
using ZennoRa.Resx;
using Xamarin.Forms;

namespace ZennoRa
{
    public class SettlementElementsControl : AbsoluteLayout
    {
        private TapGestureRecognizer clickFieldRecognizer;
        private LabelDocumentCaption controlLabel;
        private DocumentPage documentPage;
        private Image assistImage;
        private Label settlementDocumentsLabel;

        public SettlementElementsControl(DocumentPage documentPage)
        {
            this.documentPage = documentPage;

            InitializeAttachmentsControl();
            CreateSettlementsControl();

            App.ExpensesFolder.expenseInfoPart.PropertyChanged += (sender, args) =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (args.PropertyName == "MetadataIsLoading")
                    {
                    }
	            });
			};
		}

        private void InitializeAttachmentsControl()
		{
			assistImage = new Image
			{
				HeightRequest = 15,
				WidthRequest = 15,
				HorizontalOptions = LayoutOptions.Start,
				VerticalOptions = LayoutOptions.Start,
				Margin = new Thickness(0),
				Source = Xamarin.Forms.ImageSource.FromFile("arrowright_lightblue.png")
			};


            settlementDocumentsLabel = new Label();
            this.HeightRequest = HelperConstants.DocumentElementHeight;
			this.BackgroundColor = HelperConstants.ColorForegroundBlue;

            controlLabel = new LabelDocumentCaption(DalrodexResources.OpenList_Documents)
            {
                CaptionSize = "Large",
                LabelHeight = 60,
                TextColor = Color.White
            };

            // Runs before CreateSettlementsControl places the children. It only needs
            // controlLabel, which is created just above, and it may already start the expand or
            // collapse animation.
            UpdateControlLabel();


			SetupTabGesture();
		}

        private void CreateSettlementsControl()
        {
            this.Children.Add(controlLabel, new Point(20, 0));
            this.Children.Add(assistImage, new Point(App.PageWidth - 40, 23));
        }

        public void UpdateControlLabel()
        {
            int noOfExpenses;
            int noOfMileages;
            int noOfPerDiems;

            // Counts are looked up by the id and status of documentPage.DocumentExpense, so the
            // page must already hold an expense.
            App.ExpensesFolder.NoOfSettlementDocuments(DocumentExpense.ExpenseId, DocumentExpense.ExpenseStatus, out noOfExpenses, out noOfMileages, out noOfPerDiems);

			var controlCaption = string.Empty;

			// Picks the most specific resource string: all three counts first, then each pair,
			// then single counts. For example, 2 expenses, 0 mileages and 1 per diem fail the
			// first two tests and use the expense-and-per-diem format with 2 and 1. With all
			// counts zero the caption stays empty.
			if (noOfExpenses != 0 && noOfMileages != 0 && noOfPerDiems != 0)
			{
				controlCaption = string.Format(DalrodexResources.Settlement_ExpenseAndMileageAndPerDiem_FieldString, noOfExpenses, noOfMileages, noOfPerDiems);
			}
			else if (noOfExpenses != 0 && noOfMileages != 0)
			{
				controlCaption = string.Format(DalrodexResources.Settlement_ExpensesAndMileages_FieldString, noOfExpenses, noOfMileages);
			}
			else if (noOfExpenses != 0 && noOfPerDiems != 0)
			{
				controlCaption = string.Format(DalrodexResources.Settlement_ExpenseAndPerDiem_FieldString, noOfExpenses, noOfPerDiems);
			}
			else if (noOfMileages != 0 && noOfPerDiems != 0)
			{
				controlCaption = string.Format(DalrodexResources.Settlement_MileageAndPerDiem_FieldString, noOfMileages, noOfPerDiems);
			}
			else if (noOfPerDiems != 0)
			{                
				controlCaption = string.Format(DalrodexResources.Settlement_PerDiems_FieldString, noOfPerDiems);
			}
			else if (noOfExpenses != 0)
			{
				controlCaption = string.Format(DalrodexResources.Settlement_Expenses_FieldString, noOfExpenses);
			}
			else if (noOfMileages != 0)
			{                
				controlCaption = string.Format(DalrodexResources.Settlement_Mileages_FieldString, noOfMileages);
			}

			controlLabel.Text = controlCaption;

            var value = noOfExpenses > 0 || noOfMileages > 0 || noOfPerDiems > 0;
            ToggleControlVisibility(value);
		}

		/// <summary>
		/// True from the start of a collapse animation until its delayed hide runs; a show request
		/// during that window expands the row again.
		/// </summary>
		bool isCollapsing;
		/// <summary>
		/// Incremented by every expand and collapse start, so a pending collapse can tell whether
		/// another toggle came after it.
		/// </summary>
		int toggleVersion;

		public async void ToggleControlVisibility(bool isVisible)
		{
			// Expands when asked to show and the row is hidden or still collapsing. Bumping
			// toggleVersion stops a pending collapse from later setting IsVisible false, and the
			// height restarts from 0. A show request for a row that is already fully visible does
			// nothing.
			if ((!IsVisible || isCollapsing) & isVisible)
			{
				toggleVersion++;
				isCollapsing = false;
				this.AbortAnimation("CollapseElement");
				IsVisible = true;
				new Animation(d =>
				{
					HeightRequest = d;
				}, 0, HelperConstants.DocumentElementHeight, Easing.Linear).Commit(this, "ExpandElement", 16, 300);
			}
			else if (IsVisible && !isCollapsing && !isVisible)
			{
				// The collapse runs for 300 ms at 16 ms per frame, and the 350 ms delay lets it
				// finish before the row is hidden. If any toggle ran in the meantime, version no
				// longer matches and the row stays visible. A hide request while already
				// collapsing or hidden does nothing.
				int version = ++toggleVersion;
				isCollapsing = true;
				new Animation(d =>
				{
					HeightRequest = d;
				}, HelperConstants.DocumentElementHeight, 0, Easing.Linear).Commit(this, "CollapseElement", 16, 300);

				await Task.Delay(350);
				if (version == toggleVersion)
				{
					isCollapsing = false;
					IsVisible = false;
				}
			}
		}

		private void SetupTabGesture()
		{
			clickFieldRecognizer = new TapGestureRecognizer()
			{
				NumberOfTapsRequired = 1,
			};

			clickFieldRecognizer.Command = new Command(async () =>
			{
				// Description, expense and the incoming-file and edit flags are read from
				// documentPage at tap time, not when the control is built.
				Navigation.PushAsync(new SettlementListPage(SettlementDescription, documentPage.DocumentExpense, documentPage.IsFromIncomingFile, documentPage.AllowEdit)
				{
					_DocumentPage = documentPage
				}, true);
			});

			GestureRecognizers.Add(clickFieldRecognizer);
		}

        /// <summary>
        /// Read through documentPage on every access, so it follows whichever expense the page
        /// currently holds.
        /// </summary>
        private Expense DocumentExpense
        {
            get
            {
                return documentPage.DocumentExpense;
            }
        }

        private string SettlementDescription
        {
            get
            {
                return DocumentExpense.Description;
            }
        }   
    }
}
