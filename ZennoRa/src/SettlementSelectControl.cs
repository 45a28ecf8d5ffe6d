/*
 * Renders a white row where the user picks the settlement for the current expense. It shows a
 * caption, the chosen settlement's description, a checkmark or arrow, and a mandatory mark. The
 * constructor derives IsAssigned from the initial value, builds and places the views, and wires a
 * tap. The tap builds a lookup list and pushes SettlementSearchPage with this control attached.
 * SetControlValue and UpdateField re-derive IsAssigned from the shown description. They move the
 * caption and value stack between a large, single-line position and a small, two-line one.
 * SetControlValue also tells documentPage whether to show its submit control.
 */
using System;
using System.Linq;
using ZennoRa.Custom_Controls;
using ZennoRa.Resx;
using Xamarin.Forms;

namespace ZennoRa
{
    public class SettlementSelectControl : AbsoluteLayout
    {
        private TapGestureRecognizer focusFieldRecognizer;
        private DocumentPage documentPage;

		private LabelDocumentCaption elementcaptionLabel;
        private LabelDocumenValue elementValueLabel;

        private AbsoluteLayout elementStack;
		private StackLayout captionStack;

        private string elementCaption;
        private string elementValue;
        private Image checkmarkImage;
		private Image mandatoryMarkImage;
        private bool isAssigned; 

        public bool IsAssigned
        {
            get
            {
                return isAssigned;
            }
			private set
			{
                isAssigned = value;

                // Null check is needed because the constructor sets IsAssigned before
                // InitializeSettlementSelectControl creates checkmarkImage.
                if (checkmarkImage != null)
				{                    
					checkmarkImage.Source = isAssigned ? Xamarin.Forms.ImageSource.FromFile("checkmark_lightbue.png") : Xamarin.Forms.ImageSource.FromFile("arrowright_lightblue.png");
				}
			}
		}

        private Expense DocumentExpense
        {
            get
            {
                return documentPage.DocumentExpense;
            }
        }

        /// <summary>
        /// Guid.Empty clears the field. Any other id is resolved to a description, and an empty
        /// description is handled like no settlement. The submit control is shown when nothing is
        /// assigned and hidden when a settlement is assigned. The caption is then rechosen from the
        /// value label's text.
        /// </summary>
        public void SetControlValue(Guid settlementGuid)
        {
			var settlementDescription = string.Empty;

			if (settlementGuid == Guid.Empty)
            {
                IsAssigned = false;
				elementcaptionLabel.CaptionSize = "Large";
				// Unassigned position: (20, 15) matches the initial placement in
				// CreateSettlementSelectControl. The assigned layout uses (20, 5) with height 35
				// so the value line at y 18 fits under the caption.
				AbsoluteLayout.SetLayoutBounds(elementStack, new Rectangle(20, 15, 100, 15));
                elementValueLabel.Text = string.Empty;

                documentPage.SetSubmitControlVisibility(true);
			}
			else
			{
				settlementDescription = DataStructure.GetSettlementDescription(settlementGuid);
				elementValueLabel.Text = settlementDescription;

				if (string.IsNullOrEmpty(settlementDescription))
				{
					documentPage.SetSubmitControlVisibility(true);

					IsAssigned = false;
					elementcaptionLabel.CaptionSize = "Large";
					AbsoluteLayout.SetLayoutBounds(elementStack, new Rectangle(20, 15, 100, 15));
				}
				else
				{
                    documentPage.SetSubmitControlVisibility(false);

                    IsAssigned = true;
					AbsoluteLayout.SetLayoutBounds(elementStack, new Rectangle(20, 5, 100, 35));
				}
			}

			elementCaption = string.IsNullOrEmpty(elementValueLabel.Text) ? DalrodexResources.Settlement_AddToSettlement_FieldCaption : DalrodexResources.ExpenseState_Settlement;

			elementcaptionLabel.Text = elementCaption;
		}

        public SettlementSelectControl(DocumentPage documentPage, string value)
        {            
            this.documentPage = documentPage;

            // IsAssigned must be set before InitializeSettlementSelectControl, which reads it for
            // the caption size and the checkmark source.
            elementCaption = string.IsNullOrEmpty(value) ? DalrodexResources.Settlement_AddToSettlement_FieldCaption : DalrodexResources.ExpenseState_Settlement;
			elementValue = value;
            IsAssigned = !string.IsNullOrEmpty(elementValue);

            InitializeSettlementSelectControl();
			CreateSettlementSelectControl();
            CreateCheckmark();

            UpdateMandatoryMark(IsAssigned);
            // Disables the row when the page does not allow editing.
            IsEnabled = this.documentPage.AllowEdit;
        }

        private void InitializeSettlementSelectControl()
        {
            HeightRequest = HelperConstants.DocumentElementHeight;
            BackgroundColor = Color.White;

            elementStack = new AbsoluteLayout();

            elementcaptionLabel = new LabelDocumentCaption(elementCaption);
			elementcaptionLabel.LabelHeight = 30;

			elementcaptionLabel.CaptionSize = IsAssigned?"Small" : "Large";
            elementValueLabel = new LabelDocumenValue(elementValue,false);
            elementValueLabel.WidthRequest = App.PageWidth - 50;
			elementValueLabel.HeightRequest = 25;

            checkmarkImage = new Image
			{
				Source = IsAssigned ? Xamarin.Forms.ImageSource.FromFile("checkmark_lightbue.png") : Xamarin.Forms.ImageSource.FromFile("arrowright_lightblue.png"),
				WidthRequest = 25,
                HeightRequest = 25,
                Scale = 0.9,
            };

			mandatoryMarkImage = new Image
			{
				Source = Xamarin.Forms.ImageSource.FromFile("MandatoryMark.png"),
				WidthRequest = 20,
				HeightRequest = 20,
				VerticalOptions = LayoutOptions.Start,
				HorizontalOptions = LayoutOptions.Start,
				Opacity = 0.7
			};

			captionStack = new StackLayout() { Spacing = 0, Orientation = StackOrientation.Horizontal };
			captionStack.Margin = new Thickness(0, 0, 0, 0);
			captionStack.VerticalOptions = LayoutOptions.Start;
			captionStack.HorizontalOptions = LayoutOptions.Start;
			captionStack.HeightRequest = 25;
		}

        private void CreateSettlementSelectControl()
        {			
			captionStack.Children.Add(elementcaptionLabel);
			captionStack.Children.Add(mandatoryMarkImage);

			// Value sits 18 units below the caption inside elementStack, giving the two-line look
			// when assigned.
			elementStack.Children.Add(elementValueLabel, new Point(0, 18));
			elementStack.Children.Add(captionStack, new Point(0, 0));
            
            if (IsAssigned)
            {
				elementcaptionLabel.CaptionSize = "Small";
				Children.Add(elementStack, new Point(20, 10));
            }
            else
            {
				elementcaptionLabel.CaptionSize = "Large";
				Children.Add(elementStack, new Point(20, 15));
            }

			// Placed on the bottom row of the control, which relies on HeightRequest having been
			// set in InitializeSettlementSelectControl.
			Children.Add(new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine), new Point(0, HeightRequest - 1));

			SetupTabGesture(() =>
			{
				TabGestureActivateControl();
			});
        }

        /// <summary>
        /// Each entry is three strings. Unless forceSelection is set, a leading None entry carrying
        /// Guid.Empty as text lets the user clear the field. For example, two settlements without
        /// forceSelection give three entries. With forceSelection and no settlements the list is
        /// empty, and nothing is pushed.
        /// </summary>
        private void TabGestureActivateControl(bool forceMessage = false, bool forceSelection = false)
        {
			var tempExpenseLookupValues = new System.Collections.Generic.List<string[]>();

			if (!forceSelection)
			{
                tempExpenseLookupValues.Add(new string[] { string.Empty, DalrodexResources.NoneValue, Guid.Empty.ToString() });
            }

            foreach (string[] expenseLookupValue in DataStructure.GetSettlementLookupValues())
			{
				// Only the first three fields of each lookup array are copied, so every lookup
				// must have at least three.
				tempExpenseLookupValues.Add(new string[] { expenseLookupValue[0], expenseLookupValue[1], expenseLookupValue[2] });
			}

			if (tempExpenseLookupValues.Count > 0)
			{
				// Switches the caption to its small, two-line position before navigating, ahead of
				// any value being chosen.
				elementcaptionLabel.CaptionSize = "Small";
				AbsoluteLayout.SetLayoutBounds(elementStack, new Rectangle(20, 5, 100, 35));

                Navigation.PushAsync(new SettlementSearchPage(tempExpenseLookupValues, DocumentExpense, DalrodexResources.PageTitle_Settlement, forceMessage)
				{
					_SettlementSelectControl = this, ForceSelcetionMode = forceSelection
				});
			}
		}

		/// <summary>
		/// Entry point for other code. It always passes forceMessage true, whereas a tap uses the
		/// defaults false and false.
		/// </summary>
		public void ActivateControl(bool forceSettlementSelection = false)
		{
			TabGestureActivateControl(true,forceSettlementSelection);
        }

		private void UpdateMandatoryMark(bool isAssigned)
		{
			if (mandatoryMarkImage != null)
			{
                // Shows the mark only when nothing is assigned, DataStructure.OnlyUseSettlement is
                // true and the page allows editing; otherwise it swaps to the blank image.
                mandatoryMarkImage.Source = !isAssigned && DataStructure.OnlyUseSettlement && documentPage.AllowEdit ? Xamarin.Forms.ImageSource.FromFile("MandatoryMark.png") : Xamarin.Forms.ImageSource.FromFile("MandatoryMarkBlank.png");
			}
		}

		/// <summary>
		/// Re-derives IsAssigned from the label text alone. The assigned bounds differ per
		/// platform, and only Android uses the taller 35-unit stack.
		/// </summary>
		public void UpdateField()
        {
			if (string.IsNullOrEmpty(elementValueLabel.Text))
			{
				IsAssigned = false;
                elementcaptionLabel.CaptionSize = "Large";
				AbsoluteLayout.SetLayoutBounds(elementStack, new Rectangle(20, 15, 100, 15));
				
			}
			else
			{
				IsAssigned = true;
				elementcaptionLabel.CaptionSize = "Small";
                switch (Device.RuntimePlatform)
				{
					case Device.iOS:
					AbsoluteLayout.SetLayoutBounds(elementStack, new Rectangle(20, 10, 100, 15));
                    break;

					case Device.Android:
					AbsoluteLayout.SetLayoutBounds(elementStack, new Rectangle(20, 5, 100, 35));
					break;

					default:
					AbsoluteLayout.SetLayoutBounds(elementStack, new Rectangle(16, 10, 100, 15));
					break;
				}
			}

			UpdateMandatoryMark(IsAssigned);
        }

        private void ClearTabGesture()
		{
			if (GestureRecognizers.Any())
			{
				GestureRecognizers.Clear();
			}
		}

		private void SetupTabGesture(Action action, bool isAmountField = false)
		{
            // Clearing first leaves exactly one tap recognizer, even if this is called again.
            ClearTabGesture();

			focusFieldRecognizer = new TapGestureRecognizer()
			{
				NumberOfTapsRequired = 1,
			};

			focusFieldRecognizer.Command = new Command(action);

			GestureRecognizers.Add(focusFieldRecognizer);

		}

        private void CreateCheckmark()
		{
            // Added after elementStack and the underline, at the right edge, so it draws above
            // them.
            Children.Add(checkmarkImage, new Point(App.PageWidth - 45, 15));
		}
    }
}
