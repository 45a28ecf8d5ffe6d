/*
 * Shows a tappable blue header row on a document page that gives the number of per-diem detail
 * entries in the page's expense, and opens the details page when tapped. The constructor stores
 * the page, builds the label and arrow, fills the label from the expense's detail list and then
 * places both children. UpdateControlLabel controls visibility: the row animates its height open
 * when details exist and shrinks away when they don't.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using ZennoRa.Resx;
using System.Threading.Tasks;
using ExifLib;

namespace ZennoRa
{
	public class PerDiemDetailElementsControl:AbsoluteLayout
	{
		TapGestureRecognizer clickFieldRecognizer;

		LabelDocumentCaption controlLabel;
		DocumentPage documentPage;
		Image assistImage;
		Label settlementDocumentsLabel;



		public PerDiemDetailElementsControl(DocumentPage documentPage)
		{
			this.documentPage = documentPage;

			// The page must be stored first, because initialization calls UpdateControlLabel,
			// which reads the expense through documentPage. Create only places the children that
			// initialization built.
			InitializePerDiemDetailElementsControl();
			CreatePerDiemDetailElementsControl();

			App.ExpensesFolder.expenseInfoPart.PropertyChanged += (sender, args) =>
			{
				Device.BeginInvokeOnMainThread(() =>
				{
					switch (args.PropertyName)
					{
						case "MetadataIsLoading":
							break;
					}
				});
			};
		}

		void InitializePerDiemDetailElementsControl()
		{
			assistImage = new Image {HeightRequest = 15, WidthRequest = 15, HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Start, Margin = new Thickness(0, 0, 0, 0)};
			assistImage.Source = ImageSource.FromFile("arrowright_lightblue.png");

			settlementDocumentsLabel = new Label();
			HeightRequest = HelperConstants.DocumentElementHeight;
			BackgroundColor = HelperConstants.ColorForegroundBlue;

			controlLabel = new LabelDocumentCaption(DalrodexResources.OpenList_Documents);
			controlLabel.CaptionSize = "Large";
			controlLabel.TextColor = Color.White;

			UpdateControlLabel();
			SetupTabGesture();
		}

		void CreatePerDiemDetailElementsControl()
		{
			Children.Add(controlLabel, new Point(20, Device.RuntimePlatform == "iOS" ? 20 : 16));
			Children.Add(assistImage, new Point(App.PageWidth - 40, 23));
		}

		public void UpdateControlLabel()
		{
			var detailListCountInfo = string.Empty;

			// With no details the label text stays empty and the row is collapsed. The detail list
			// must not be null, since Any() is called on it.
			if (DocumentExpense.detailList.Any()) detailListCountInfo = string.Format(DalrodexResources.PerDiemDetail_ControlInfo, DocumentExpense.detailList.Count);
			controlLabel.Text = detailListCountInfo;

			ToggleControlVisibility(DocumentExpense.detailList.Any());
		}

		bool isCollapsing;
		int toggleVersion;

		/// <summary>
		/// toggleVersion lets a later show cancel a pending hide. Example: a hide takes version 1
		/// and starts a 350 ms wait. A show during that wait raises toggleVersion to 2, aborts the
		/// collapse and grows the row again. When the wait ends, 1 ≠ 2, so IsVisible stays true.
		/// The show branch also runs while a collapse is in progress, not only when the row is
		/// hidden.
		/// </summary>
		public async void ToggleControlVisibility(bool isVisible)
		{
			// Show control
			if ((!IsVisible || isCollapsing) & isVisible)
			{
				toggleVersion++;
				isCollapsing = false;
				this.AbortAnimation("CollapseElement");
				IsVisible = true;
				new Animation(d => HeightRequest = d, 0, HelperConstants.DocumentElementHeight, Easing.Linear).Commit(this, "ExpandElement", 16, 300);
			}
			// Hide control
			else if (IsVisible && !isCollapsing && !isVisible)
			{
				int version = ++toggleVersion;
				isCollapsing = true;
				new Animation(d => HeightRequest = d, HelperConstants.DocumentElementHeight, 0, Easing.Linear).Commit(this, "CollapseElement", 16, 300);

				// Waits slightly longer than the 300 ms animation so the row has shrunk to zero
				// before it is hidden.
				await Task.Delay(350);

				if (version == toggleVersion)
				{
					isCollapsing = false;
					IsVisible = false;
				}
			}
		}

		void SetupTabGesture()
		{
			clickFieldRecognizer = new TapGestureRecognizer { NumberOfTapsRequired = 1 };

			clickFieldRecognizer.Command = new Command(async () =>
			{
				if (DataStructure.PerDiemDetailMultiDestinationAllowed && !documentPage.PerDiemDepartureLocationHaveValue())
				{
					await documentPage.DisplayAlert(documentPage.CurrentPageTitle, DalrodexResources.PerDiem_DepartureLocationIsNeeded_Err, DalrodexResources.Message_OK);
					return;
				}

				await Navigation.PushAsync(new PerDiemDetailsPage(documentPage));
			});

			GestureRecognizers.Add(clickFieldRecognizer);
		}

		Expense DocumentExpense
		{
			get { return documentPage.DocumentExpense; }
		}

		string SettlementDescription
		{
			get { return DocumentExpense.Description; }
		}
	}
}
