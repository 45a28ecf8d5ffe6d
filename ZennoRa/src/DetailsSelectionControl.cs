/*
 * Renders a white, fixed-height tappable row for an expense's detail lines, with a caption, a
 * value label, an arrow or checkmark image and a bottom separator. The expense is not stored; each
 * access goes through the DocumentPage, so UpdateField sees whatever expense the page holds at
 * that moment. Construction builds the views, fills them from the expense's allocation list and
 * adds the image. UpdateField later rewrites the texts from the detail lines and moves the
 * caption/value block between a "Large" and a "Small" layout. PerDiemDetailAction uses the
 * recognizer created during construction.
 */
using System;
using Xamarin.Forms;
using ZennoRa.Custom_Controls;
using ZennoRa.Resx;
using System.Linq;
using System.Collections.Generic;

namespace ZennoRa
{
    public class DetailsSelectionControl : AbsoluteLayout
    {
        TapGestureRecognizer focusFieldRecognizer;

        DocumentPage documentPage;
        /// <summary>
        /// Read through documentPage on each use rather than cached.
        /// </summary>
        Expense DocumentExpense { get { return documentPage.DocumentExpense; } }

        LabelDocumentCaption elementcaptionLabel;
        LabelDocumenValue elementValueLabel;

        AbsoluteLayout elementStack;
        StackLayout captionStack;

        string elementCaption;
        string elementValue;

        Image checkmarkImage;

        bool isAssigned;
        /// <summary>
        /// Before the labels exist, as in the constructor, only the flag is stored. Afterwards it
        /// also shows or hides the value label and swaps the image between the checkmark and the
        /// arrow.
        /// </summary>
        public bool IsAssigned
        {
            get
            {
                return isAssigned;
            }
            set
            {
                isAssigned = value;
                if (elementValueLabel != null)
                {
                    elementValueLabel.IsVisible = isAssigned;
                    if (checkmarkImage != null)
                    {
                        if (isAssigned)
                        {
                            checkmarkImage.Source = ImageSource.FromFile("checkmark_lightbue.png");
                        }
                        else
                        {
                            checkmarkImage.Source = ImageSource.FromFile("arrowright_lightblue.png");
                        }
                    }
                }
            }
        }

        public DetailsSelectionControl(DocumentPage documentPage)
        {
            this.documentPage = documentPage;

            // Set variables
            elementCaption = DalrodexResources.Allocation_AddAllocationCaption;
            elementValue = string.Empty;
            // Always false at this point, because elementValue was just set to empty.
            IsAssigned = !string.IsNullOrEmpty(elementValue);

            // Setup screen
            InitializeDetailsSelectionControl();
            CreateDetailsSelectionControl();
            CreateCheckmark();
        }

        void InitializeDetailsSelectionControl()
        {
            HeightRequest = HelperConstants.DocumentElementHeight;
            BackgroundColor = Color.White;

            // Create Stack
            elementStack = new AbsoluteLayout();

            // Create caption labal
            elementcaptionLabel = new LabelDocumentCaption(elementCaption);
            elementcaptionLabel.CaptionSize = IsAssigned ? "Small" : "Large";

            // Create value labal
            elementValueLabel = new LabelDocumenValue(elementValue);
            elementValueLabel.WidthRequest = App.PageWidth - 50;
            elementValueLabel.HeightRequest = 25;

            // Create image button
            checkmarkImage = new Image
            {
                Source = ImageSource.FromFile("arrowright_lightblue.png"),
                WidthRequest = 25,
                HeightRequest = 25,
                Scale = 0.9
            };

            // Create Caption Stack
            captionStack = new StackLayout
            {
                Spacing = 0,
                Orientation = StackOrientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 0),
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
                HeightRequest = 25,
            };
        }

        /// <summary>
        /// Counts allocation lines, not detail lines, and uses the allocation caption resources.
        /// With any allocation the block starts at y 10 with a "Small" caption; otherwise it starts
        /// at y 15 with a "Large" one.
        /// </summary>
        void CreateDetailsSelectionControl()
        {
            // Update fields
            if (DocumentExpense.HaveAllocations)
            {
                var numberOfAllocations = DocumentExpense.allocationList.Count;

                // Add elements
                elementcaptionLabel.Text = DalrodexResources.Allocation_AllocationCaption;

                var infoLabel = string.Format(DalrodexResources.Allocation_NumberOfAllocationLines, numberOfAllocations.ToString());
                elementValueLabel.Text = infoLabel;
                IsAssigned = true;
            }

            captionStack.Children.Add(elementcaptionLabel);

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

            Children.Add(new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine), new Point(0, HeightRequest - 1));

            // Setup Gesture
            SetupTabGesture();
        }

        /// <summary>
        /// Takes the detail-line count from DocumentExpense.detailList when HaveDetailLines is
        /// true. Example: 2 lines give the caption "Per Diem Details", the value "Per Diem Detail
        /// lines: 2", a "Small" caption and the checkmark. Without detail lines the value is
        /// cleared, so the empty check below resets IsAssigned to false.
        /// </summary>
        public void UpdateField()
        {
            if (DocumentExpense.HaveDetailLines)
            {
                var numberOfDetails = DocumentExpense.detailList.Count;

                // Detail lines present
                if (numberOfDetails > 0)
                {
                    // Update elements
                    elementcaptionLabel.Text = "Per Diem Details";

                    var infoLabel = string.Format("Per Diem Detail lines: {0}", numberOfDetails.ToString());
                    elementValueLabel.Text = infoLabel;
                    IsAssigned = true;
                }
                else
                {
                    // Update elements
                    elementcaptionLabel.Text = "Add Per Diem Detail lines";
                    elementCaption = "Add Per Diem Detail lines";
                }
            }
            else
            {
                // Update elements
                elementcaptionLabel.Text = "Add Per Diem Detail lines";
                elementCaption = "Add Per Diem Detail lines";
                elementValueLabel.Text = string.Empty;
                IsAssigned = true;
            }

            if (string.IsNullOrEmpty(elementValueLabel.Text))
            {
                // No value
                IsAssigned = false;
                elementcaptionLabel.CaptionSize = "Large";
                // y 17 places a lone caption lower than the y 10 used when a value line sits under
                // it.
                AbsoluteLayout.SetLayoutBounds(elementStack, new Rectangle(20, 17, 100, 15));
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
                        AbsoluteLayout.SetLayoutBounds(elementStack, new Rectangle(20, 10, 100, 15));
                        break;
                    default:
                        AbsoluteLayout.SetLayoutBounds(elementStack, new Rectangle(16, 10, 100, 15));
                        break;
                }
            }
        }

        /// <summary>
        /// Only creates the recognizer; PerDiemDetailAction attaches it to the row.
        /// </summary>
        void SetupTabGesture()
        {
            focusFieldRecognizer = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
        }

        void CreateCheckmark()
        {
            // Add checkmark
            Children.Add(checkmarkImage, new Point(App.PageWidth - 45, 15));
        }

        /// <summary>
        /// Each assignment swaps the Command on the same recognizer and rebuilds the gesture list
        /// with just that recognizer, so only the latest action runs on tap.
        /// </summary>
        public Action PerDiemDetailAction
        {
            set
            {
                focusFieldRecognizer.Command = new Command(value);
                if (GestureRecognizers.Any())
                {
                    GestureRecognizers.Clear();
                }
                GestureRecognizers.Add(focusFieldRecognizer);
            }
        }
    }
}
