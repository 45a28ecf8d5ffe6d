/*
 * Renders a white, fixed-height form row that summarises an Expense's allocation lines, with a
 * caption, a value label holding the line count, an optional arrow or checkmark image at the right
 * and a one-point separator along the bottom. The constructor runs its steps in a set order:
 * InitializeAllocationSelectControl creates the views, CreateAllocationSelectControl fills and
 * places them, and CreateCheckmark adds the image. AllocationAction uses the recognizer made
 * during construction, so it only works once the constructor has finished. UpdateField later
 * re-reads the expense and moves the caption/value block between a lone "Large" caption and a
 * "Small" caption over a value line. IsAssigned drives the value label's visibility and the image.
 */
using System;
using Xamarin.Forms;
using ZennoRa.Custom_Controls;
using ZennoRa.Resx;
using System.Linq;
using System.Collections.Generic;

namespace ZennoRa
{
    public class AllocationSelectControl : AbsoluteLayout
    {
        /// <summary>
        /// Created by SetupTabGesture during construction; AllocationAction attaches its command
        /// and installs it on the row.
        /// </summary>
        TapGestureRecognizer focusFieldRecognizer;

        Expense DocumentExpense { get; set; }

        LabelDocumentCaption elementcaptionLabel;
        LabelDocumenValue elementValueLabel;

        AbsoluteLayout elementStack;
        StackLayout captionStack;

        string elementCaption;
        string elementValue;

        Image checkmarkImage;

        bool isAssigned;
        bool useCheckmark;
        /// <summary>
        /// When this is set before elementValueLabel exists, as in the constructor, only the flag
        /// is stored. Afterwards it also shows or hides the value label and, once the image exists,
        /// swaps it between the checkmark and the arrow.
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

        public AllocationSelectControl(Expense documentExpense, bool useCheckmark = true)
        {
            DocumentExpense = documentExpense;

            // Set variables
            elementCaption = DalrodexResources.Allocation_AddAllocationCaption;
            elementValue = string.Empty;
            // elementValue was just set to empty, so this starts false, and since no labels exist
            // yet it only records the flag.
            IsAssigned = !string.IsNullOrEmpty(elementValue);
            this.useCheckmark = useCheckmark;

            // Setup screen
            InitializeAllocationSelectControl();
            CreateAllocationSelectControl();
            CreateCheckmark();
        }

        void InitializeAllocationSelectControl()
        {
            HeightRequest = HelperConstants.DocumentElementHeight;
            BackgroundColor = Color.White;

            // Create Stack
            elementStack = new AbsoluteLayout();

            // Create caption labal
            elementcaptionLabel = new LabelDocumentCaption(elementCaption);
            // IsAssigned is still false here, so the caption starts "Large";
            // CreateAllocationSelectControl may switch it to "Small".
            elementcaptionLabel.CaptionSize = IsAssigned ? "Small" : "Large";

            // Create value labal
            elementValueLabel = new LabelDocumenValue(elementValue);
            // The 50-point reduction leaves room at the right for the image placed at PageWidth -
            // 45.
            elementValueLabel.WidthRequest = App.PageWidth - 50;
            elementValueLabel.HeightRequest = 25;

            // Create image button
            checkmarkImage = new Image
            {
                Source = ImageSource.FromFile("arrowright_lightblue.png"),
                WidthRequest = 25,
                HeightRequest = 25,
                IsVisible = useCheckmark,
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
        /// Re-reads DocumentExpense and rewrites the caption and value, then lays out the block
        /// from the value label's text alone. Empty text gives a "Large" caption at y 15. Otherwise
        /// the caption is "Small" at y 10, with x 20 on iOS and Android and x 16 on other
        /// platforms. Example: three allocation lines put the formatted count into the value label,
        /// IsAssigned becomes true and the image turns into the checkmark.
        /// </summary>
        public void UpdateField()
        {
            // Within UpdateField, the count is shown only for more than one allocation. With
            // exactly one, the caption is reset and the value label is cleared,
            // so the empty-text check below decides the final state.
            if (DocumentExpense.HaveAllocations)
            {
                var numberOfAllocations = DocumentExpense.allocationList.Count;

                // Allocation present
                if (numberOfAllocations > 1)
                {
                    // Update elements
                    elementcaptionLabel.Text = DalrodexResources.Allocation_AllocationCaption;

                    var infoLabel = string.Format(DalrodexResources.Allocation_NumberOfAllocationLines, numberOfAllocations.ToString());
                    elementValueLabel.Text = infoLabel;
                    IsAssigned = true;
                }
                else
                {
                    // Update elements
                    elementcaptionLabel.Text = DalrodexResources.Allocation_AddAllocationCaption;
                    // Keeps the stored caption in step with the label, so both read the
                    // add-allocation text.
                    elementCaption = DalrodexResources.Allocation_AddAllocationCaption;
                    elementValueLabel.Text = string.Empty;
                }
            }
            else
            {
                // Update elements
                elementcaptionLabel.Text = DalrodexResources.Allocation_AddAllocationCaption;
                elementCaption = DalrodexResources.Allocation_AddAllocationCaption;
                elementValueLabel.Text = string.Empty;
                IsAssigned = true;
            }

            if (string.IsNullOrEmpty(elementValueLabel.Text))
            {
                // No value
                IsAssigned = false;
                elementcaptionLabel.CaptionSize = "Large";
                // Width 100 and height 15 replace the bounds the block got when it was first added
                // at Point(20, 15).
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
                        AbsoluteLayout.SetLayoutBounds(elementStack, new Rectangle(20, 10, 100, 15));
                        break;
                    default:
                        AbsoluteLayout.SetLayoutBounds(elementStack, new Rectangle(16, 10, 100, 15));
                        break;
                }
            }
        }

        /// <summary>
        /// Fills the caption and value from the expense before placing anything, so the initial y
        /// offset matches the content: 10 when assigned, 15 when not. Unlike UpdateField, this
        /// shows the count for any expense with allocations, including a single line.
        /// </summary>
        void CreateAllocationSelectControl()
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

            // The value sits 18 points below the caption stack inside elementStack.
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

            // A one-point line at HeightRequest - 1 draws the row's bottom separator.
            Children.Add(new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine), new Point(0, HeightRequest - 1));

            // Setup Gesture
            SetupTabGesture();
        }

        /// <summary>
        /// Only creates the recognizer; it is not attached to the row until AllocationAction is
        /// set.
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
        /// Each assignment wraps the action in a new Command on the same recognizer, removes every
        /// gesture recognizer on the row and re-adds that one. Repeated sets therefore leave a
        /// single tap handler that runs the latest action.
        /// </summary>
        public Action AllocationAction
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
