/*
 * Builds a collapsible panel on a document page that shows an expense's attachments as tappable
 * thumbnails. UpdateAttachmentList rebuilds two rows from scratch out of the expense's image list:
 * a route-map row, used only for mileage expenses, and a row for the other attachments. After each
 * rebuild or removal, the caption is recounted and ToggleControlVisibility shows the panel or
 * hides it, depending on whether any thumbnail is left. Tapping the panel expands or collapses the
 * horizontal list; height changes are animated only on iOS. Thumbnails call back into the panel,
 * which passes long-press, delete and processing requests on to the owning DocumentPage.
 */
using System;
using System.IO;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Essentials;
using System.Threading.Tasks;
using System.Collections.Generic;
using ZennoRa.Resx;
using System.Timers;

namespace ZennoRa
{
	/// <summary>
	/// Header row with caption, spinner and arrow, with the thumbnail scroll list placed just below
	/// it; expanding the control's height reveals the list.
	/// </summary>
	public class AttachmentsControl : AbsoluteLayout
    {
        TapGestureRecognizer clickFieldRecognizer;

        LabelDocumentCaption controlLabel;

        DocumentPage documentPage;

        CustomScrollView attachmentList;

        StackLayout attachmentsStack;

        StackLayout mapAttachmentStack;

        StackLayout otherAttachmentStack;

        ExpandCollapseImage expandCollapseImage;

        ActivityIndicator indicator;

        /// <summary>
        /// The flag that ExpandCollapseAttachmentList reads and flips; it starts false, which
        /// matches the arrow starting in its down state.
        /// </summary>
        bool isExpanded;

        public AttachmentsControl(DocumentPage documentPage)
        {
            this.documentPage = documentPage;

            IsExpanded = false;

            // Initialization must come first, because CreateAttachmentsControl adds the label,
            // indicator, arrow and list built here to Children.
            InitializeAttachmentsControl();

            CreateAttachmentsControl();
        }

        void InitializeAttachmentsControl()
        {
            expandCollapseImage = new ExpandCollapseImage();

            HeightRequest = HelperConstants.DocumentElementHeight;

            BackgroundColor = HelperConstants.ColorForegroundBlue;

            controlLabel = new LabelDocumentCaption(DalrodexResources.ImageListPageTitle)
            {
                LabelHeight = 60,
                CaptionSize = "Large",
                TextColor = Xamarin.Forms.Color.White
            };

            // Gets the page background colour, but for non-mileage expenses this is overwritten
            // with blue further down.
            otherAttachmentStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 5,
                BackgroundColor = HelperConstants.ColorBackgroundColor
            };

            // Only Android gets the 15-unit inset around the other-attachments row.
            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    otherAttachmentStack.Margin = new Thickness(15, 15, 15, 15);
                    break;

                case Device.iOS:
                    break;

                default:
                    break;
            }

            mapAttachmentStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Center,
                Spacing = 10,
                Margin = new Thickness(0, 0, 5, 0),
                BackgroundColor = HelperConstants.ColorForegroundBlue
            };

            attachmentsStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 10,
                BackgroundColor = HelperConstants.ColorForegroundBlue
            };

            // Mileage expenses always show the route row first and the other row only if mileage
            // attachments are allowed; other expenses show the other row alone.
            if (DocumentExpense.IsMileage)
            {
                attachmentsStack.Children.Add(mapAttachmentStack);

                if (DataStructure.AllowMileageAttachment)
                {
                    attachmentsStack.Children.Add(otherAttachmentStack);
                }
            }
            else
            {
                otherAttachmentStack.BackgroundColor = HelperConstants.ColorForegroundBlue;

                attachmentsStack.Children.Add(otherAttachmentStack);
            }

            // Width is the page width less 20, so with a page width of 400 the list is 380 wide at
            // x 20; it stays hidden until expanded.
            attachmentList = new CustomScrollView(false)
            {
                Orientation = ScrollOrientation.Horizontal,
                HeightRequest = 120,
                WidthRequest = App.PageWidth - 20,
                Content = attachmentsStack,
                BackgroundColor = HelperConstants.ColorForegroundBlue,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
                IsVisible = false
            };

            // The whole panel starts hidden; the UpdateAttachmentList call below shows it through
            // ToggleControlVisibility when it finds thumbnails.
            base.IsVisible = false;

            // Must follow the creation of attachmentList, because mileage attachments recolour its
            // background during the rebuild.
            UpdateAttachmentList();

            UpdateControlLabel();

            indicator = new ActivityIndicator
            {
                HeightRequest = 40,
                WidthRequest = 40,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Color = Xamarin.Forms.Color.White,
                IsVisible = false
            };

            // Binds visibility and spinning to an IsBusy property of the inherited binding
            // context; SetAttachmentProcessing also sets both values directly.
            indicator.SetBinding(VisualElement.IsVisibleProperty, "IsBusy", BindingMode.OneWay);
            indicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy", BindingMode.OneWay);

            SetupTabGesture();
        }

        /// <summary>
        /// This is called from the expense page only when creating a new card
        /// </summary>
        /// <param name="noOfRoutes">The number of routes in the list</param>
        public void UpdateRoute(int noOfRoutes, bool updateAttachmentList)
        {
            // The route count in the caption is read from the expense's routeDetailList, so that
            // list must already hold the new routes before this is called.
            UpdateControlLabel();

            if (updateAttachmentList)
            {
                UpdateAttachmentList();
            }
        }

        /// <summary>
        /// Dims only the first route thumbnail, to 0.3 opacity while processing and back to 1
        /// afterwards; an empty route row is skipped.
        /// </summary>
        void SetRouteImageProcess(bool isActive)
        {
            if (mapAttachmentStack.Children.Any())
            {
                if (mapAttachmentStack.Children[0] is ThumpnailAttachment thum)
                {
                    thum.Opacity = isActive ? 0.3 : 1;
                }
            }
        }

        /// <summary>
        /// While active, the caption is blanked and the panel forced visible so the spinner can
        /// show. When processing ends, the caption is restored, and the panel is hidden if the
        /// expense has no images left. The hide is not awaited, so on iOS its animation may still
        /// be running when this returns.
        /// </summary>
        public void SetAttachmentProcessing(bool isActive, bool isMileageRoute)
        {
            if (isActive)
            {
                controlLabel.Text = string.Empty;

                ShowAttachmentControl();
            }
            else
            {
                UpdateControlLabel();
            }

            if (!isActive && !DocumentExpense.imageList.Any())
            {
                HideAttachmentControl();
            }

            if (isMileageRoute)
            {
                SetRouteImageProcess(isActive);
            }

            indicator.IsVisible = isActive;

            indicator.IsRunning = isActive;
        }

        /// <summary>
        /// When a route add to my cars is started we say the route has been opened on expenses page
        /// </summary>
        public void RouteIsOpened()
        {
            DocumentExpense.AlternativeRoutesNeedValidate = 0; // The router does not need validation
        }

        void CreateAttachmentsControl()
        {
            // Label at the left edge, spinner roughly centred, arrow 40 units from the right, and
            // the list starting at the bottom of the header.
            Children.Add(controlLabel, new Point(20, 0));

            Children.Add(indicator, new Point((App.PageWidth / 2) - 10, 10));

            Children.Add(expandCollapseImage, new Point(App.PageWidth - 40, 23));

            Children.Add(attachmentList, new Point(20, HelperConstants.DocumentElementHeight));
        }

        void SetupTabGesture()
        {
            clickFieldRecognizer = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1
            };

            // The panel's only tap handler; every single tap flips the expanded state.
            clickFieldRecognizer.Command = new Command(async () =>
            {
                await ExpandCollapseAttachmentList();
            });

            GestureRecognizers.Add(clickFieldRecognizer);
        }

        /// <summary>
        /// Collapsing always runs; expanding runs only when at least one thumbnail exists. When
        /// collapsing, the list is hidden only after a 350 ms wait, so on iOS it stays drawn while
        /// the 200 ms shrink animation plays. When expanding, the list is shown before the height
        /// grows. With a header height of 60, the panel ends at 180 when expanded and 60 when
        /// collapsed.
        /// </summary>
        async Task ExpandCollapseAttachmentList()
        {
            if (attachmentList != null)
            {
                if (isExpanded)
                {
                    expandCollapseImage.ToggleArrow();

                    if (Device.RuntimePlatform == Device.iOS)
                    {
                        new Animation(d =>
                        {
                            HeightRequest = d;

                        }, HelperConstants.DocumentElementHeight + 130, HelperConstants.DocumentElementHeight).Commit(this, "CollapseList", 16, 200);
                    }
                    else
                    {
                        HeightRequest = HelperConstants.DocumentElementHeight;
                    }

                    await Task.Delay(350);

                    attachmentList.IsVisible = false;

                    isExpanded = false;
                }
                else
                if (HaveAttachmentElements)
                {
                    expandCollapseImage.ToggleArrow();

                    attachmentList.IsVisible = true;

                    if (Device.RuntimePlatform == Device.iOS)
                    {
                        new Animation(d =>
                        {
                            HeightRequest = d;

                        }, HelperConstants.DocumentElementHeight, HelperConstants.DocumentElementHeight + 130).Commit(attachmentList, "ExpandList", 16, 200);

                        await Task.Delay(200);
                    }

                    HeightRequest = HelperConstants.DocumentElementHeight + 120;

                    isExpanded = true;
                }
            }
        }

        public async Task ToggleControlVisibility()
        {
            if (attachmentsStack != null && attachmentsStack.Children != null)
            {
                var haveElementInList = otherAttachmentStack.Children.Any() || mapAttachmentStack.Children.Any();

                // With no thumbnails, an expanded list is collapsed, and the call is not awaited.
                // A collapsed list stays as it is, because expanding requires thumbnails.
                if (!haveElementInList)
                {
                    ExpandCollapseAttachmentList();
                }

                // Only a change of state acts: the panel is shown when it is hidden and has
                // thumbnails, and hidden when it is visible and empty.
                if (!IsVisible && haveElementInList)
                {
                    ShowAttachmentControl();
                }
                else
                if (IsVisible && !haveElementInList)
                {
                    await HideAttachmentControl();
                }
            }
        }

        void ShowAttachmentControl()
        {
            if (!IsVisible)
            {
                IsVisible = true;

                // On iOS the panel grows from 0 to header height over 300 ms; other platforms just
                // become visible.
                if (Device.RuntimePlatform == Device.iOS)
                {
                    new Animation(d =>
                    {
                        HeightRequest = d;

                    }, 0, HelperConstants.DocumentElementHeight).Commit(this, "ExpandElement", 16, 300);
                }
            }
        }

        async Task HideAttachmentControl()
        {
            if (IsVisible)
            {
                if (Device.RuntimePlatform == Device.iOS)
                {
                    new Animation(d =>
                    {
                        HeightRequest = d;

                    }, HelperConstants.DocumentElementHeight, 0).Commit(this, "CollapseElement", 16, 300);

                    // The 350 ms wait outlasts the 300 ms shrink, so IsVisible turns false only
                    // after the animation ends.
                    await Task.Delay(350);
                }

                IsVisible = false;
            }
        }

        /// <summary>
        /// Acts only on thumbnails in the other row; a route thumbnail passed here is ignored.
        /// </summary>
        public void RemoveAttachmentFromList(ThumpnailAttachment attachment)
        {
            if (otherAttachmentStack.Children.Contains(attachment))
            {
                otherAttachmentStack.Children.Remove(attachment);

                UpdateControlLabel();

                ToggleControlVisibility();

                // Returns a mileage list to blue once its last ordinary attachment is gone,
                // undoing the colour change made in UpdateAttachmentList.
                if (IsMileage && !otherAttachmentStack.Children.Any())
                {
                    attachmentList.BackgroundColor = HelperConstants.ColorForegroundBlue;
                }
            }
        }

        /// <summary>
        /// For mileage, the four branches cover every combination of zero and non-zero attachment
        /// and route counts. For example, 2 attachments and 1 route choose the combined caption
        /// with arguments (1, 2), routes first. Other expenses always use the attachment caption
        /// with the count passed as a string.
        /// </summary>
        void UpdateControlLabel()
        {
            if (IsMileage)
            {
                var noOfAttachments = otherAttachmentStack == null ? 0 : otherAttachmentStack.Children.Count;

                var noOfRoutes = documentPage.DocumentExpense.routeDetailList == null ? 0 : documentPage.DocumentExpense.routeDetailList.Count;

                if (noOfAttachments == 0 && noOfRoutes == 0)
                {
                    controlLabel.Text = DalrodexResources.AttachmentDetails_RouteFieldCaption;
                }
                else
                if (noOfAttachments > 0 && noOfRoutes == 0)
                {
                    controlLabel.Text = string.Format(DalrodexResources.AttachmentDetails_RouteAndAttachments_FieldCaption, noOfAttachments);
                }
                else
                if (noOfAttachments == 0 && noOfRoutes > 0)
                {
                    controlLabel.Text = string.Format(DalrodexResources.AttachmentDetails_Routes_FieldCaption, noOfRoutes);
                }
                else
                if (noOfAttachments > 0 && noOfRoutes > 0)
                {
                    controlLabel.Text = string.Format(DalrodexResources.AttachmentDetails_RoutesAndAttachments_FieldCaption, noOfRoutes, noOfAttachments);
                }
            }
            else
            {
                var noOfAttachments = otherAttachmentStack == null ? 0 : otherAttachmentStack.Children.Count;

                controlLabel.Text = string.Format(DalrodexResources.AttahmentDetails_Attachments_FieldCaption, noOfAttachments.ToString());
            }
        }

        /// <summary>
        /// Clears both rows before refilling, so each thumbnail in the rows comes from the current
        /// image list.
        /// </summary>
        public void UpdateAttachmentList()
        {
            otherAttachmentStack.Children.Clear();

            mapAttachmentStack.Children.Clear();

            foreach (var imageFilename in DocumentExpense.imageList)
            {
                var isRouteImage = DocumentExpense.IsMileageRouteImage(imageFilename);

                var imagePath = DocumentExpense.GetOrgRouteImageFilename(imageFilename);

                // A name with no extension gets ".thm" appended, which makes ThumpnailAttachment
                // treat it as an image: "abc" becomes "abc.thm", while "a.pdf" stays as it is.
                var attachmentFileName = !string.IsNullOrEmpty(Path.GetExtension(imagePath)) ? imagePath : imagePath + ".thm";

                if (DocumentExpense.IsMileage)
                {
                    // Only the first route image is kept; later route images are dropped, and so
                    // are non-route images when mileage attachments are not allowed.
                    if (isRouteImage && !mapAttachmentStack.Children.Any())
                    {
                        mapAttachmentStack.Children.Add(new ThumpnailAttachment(this, attachmentFileName, true));
                    }
                    else
                    if (DataStructure.AllowMileageAttachment && !isRouteImage)
                    {
                        // A list that holds ordinary mileage attachments gets the page background
                        // instead of blue.
                        attachmentList.BackgroundColor = HelperConstants.ColorBackgroundColor;

                        otherAttachmentStack.Children.Add(new ThumpnailAttachment(this, attachmentFileName, false));
                    }
                }
                else
                {
                    otherAttachmentStack.Children.Add(new ThumpnailAttachment(this, attachmentFileName, false));
                }
            }

            UpdateControlLabel();

            ToggleControlVisibility();
        }

        public void LongPressAttachment(ThumpnailAttachment attachment)
        {
            // Long presses do nothing unless the page allows editing.
            if (AllowEdit)
            {               
                documentPage.LongPressAttachment(attachment);
            }
        }

        public void SetPageProcessing(bool isProcessing)
        {
            documentPage.SetPageProcessing(isProcessing);
        }

        public void DeleteAttachment(ThumpnailAttachment attachment)
        {
            documentPage.DeleteAttachment(attachment);
        }

        public Expense DocumentExpense
        {
            get { return documentPage.DocumentExpense; }
        }

        public bool AllowEdit
        {
            get { return documentPage.AllowEdit; }
        }

        public bool IsExpanded { get; set; }

        /// <summary>
        /// Any assignment, including false, marks the page's document as changed, because the value
        /// is ignored.
        /// </summary>
        public bool DocumentDataIsChange
        {
            set
            {
                documentPage.DocumentDataIsChanged = true;
            }
        }

        /// <summary>
        /// Decides whether a tap may expand the list.
        /// </summary>
        bool HaveAttachmentElements
        {
            get
            {
                return mapAttachmentStack.Children.Any() || otherAttachmentStack.Children.Any();
            }
        }

        bool IsMileage
        {
            get { return documentPage.DocumentExpense.IsMileage; }
        }
    }

    /// <summary>
    /// Arrow icon that starts pointing down and flips on each ToggleArrow; it stays in step with
    /// the list only because every change of isExpanded is paired with one toggle.
    /// </summary>
    class ExpandCollapseImage : Image
    {
        ImageSource arrowDown;

        ImageSource arrowUp;

        bool isArrowDown = true;

        public ExpandCollapseImage()
        {
            arrowDown = ImageSource.FromFile("arrowdown_lightblue.png");

            arrowUp = ImageSource.FromFile("arrowup_lightblue.png");

            HeightRequest = 15;

            WidthRequest = 15;

            HorizontalOptions = LayoutOptions.Start;

            VerticalOptions = LayoutOptions.Start;

            Margin = new Thickness(0);

            Source = arrowDown;
        }

        public void ToggleArrow()
        {
            isArrowDown = !isArrowDown;

            Source = isArrowDown ? ImageSource.FromFile("arrowdown_lightblue.png") : ImageSource.FromFile("arrowup_lightblue.png");
        }
    }



    /// <summary>
    /// One attachment thumbnail; it picks its icon from the file extension, and a tap opens the
    /// route details, an image viewer or the document.
    /// </summary>
    public class ThumpnailAttachment : Image
    {
        TapGestureRecognizer clickFieldRecognizer;

        AttachmentsControl attachmentsControl;

        public ThumpnailAttachment(AttachmentsControl parentControl, string attachmentPath, bool isRouteImage)
        {
            attachmentsControl = parentControl;

            IsRouteImage = isRouteImage;

            Margin = new Thickness(5);

            // Must run before Source is set, because it fills ImageCellSource.
            ImageCellContent(attachmentPath);

            SetupTabGesture();

            Source = ImageSource.FromFile(ImageCellSource);

            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    HeightRequest = 80;
                    WidthRequest = 80;
                    break;
                case Device.iOS:
                    HeightRequest = 90;
                    WidthRequest = 90;
                    break;
                default:
                    break;
            }

            // Replaces the 5-unit margin with a right-side gap of 10 for the route thumbnail.
            if (isRouteImage)
            {
                Margin = new Thickness(0, 0, 10, 0);
            }
        }
 
        /// <summary>
        /// The comparison is case-insensitive, so ".PDF" matches. Only ".thm" files are shown as
        /// the image itself and leave PDFDocumentPath empty. Every other extension gets a
        /// placeholder icon and keeps its path in PDFDocumentPath, which is what OpenAttachment
        /// uses to choose between the image viewer and opening a document.
        /// </summary>
        void ImageCellContent(string imagePath)
        {
            if (Path.GetExtension(imagePath).ToLower() == ".thm")
            {
                PDFDocumentPath = string.Empty;

                ImageCellSource = imagePath;
            }
            else
            if (Path.GetExtension(imagePath).ToLower() == ".pdf")
            {
                ImageCellSource = "PDFDoc.png";

                PDFDocumentPath = imagePath;
            }
            else
            if (Path.GetExtension(imagePath).ToLower() == ".doc")
            {
                ImageCellSource = "DOCDoc.png";

                PDFDocumentPath = imagePath;
            }
            else
            if (Path.GetExtension(imagePath).ToLower() == ".docx")
            {
                ImageCellSource = "DOCXDoc.png";

                PDFDocumentPath = imagePath;
            }
            else
            if (Path.GetExtension(imagePath).ToLower() == ".xls")
            {
                ImageCellSource = "XLSDoc.png";

                PDFDocumentPath = imagePath;
            }
            else
            if (Path.GetExtension(imagePath).ToLower() == ".xlsx")
            {
                ImageCellSource = "XLSXDoc.png";

                PDFDocumentPath = imagePath;
            }
            else
            {
                ImageCellSource = "OtherDoc.png";

                PDFDocumentPath = imagePath;
            }
        }

        /// <summary>
        /// Goes through the panel, so the edit-permission check applies.
        /// </summary>
        public async Task LongPressAttachment()
        {
            attachmentsControl.LongPressAttachment(this);
        }

        public void DeleteAttachment()
        {
            attachmentsControl.DeleteAttachment(this);
        }

        /// <summary>
        /// Route thumbnails push the route details page. Image thumbnails open a modal image page
        /// linked back to this thumbnail. Documents are opened only if a file with that name
        /// exists, with page processing switched on around the open.
        /// </summary>
        public async Task OpenAttachment()
        {
            if (IsRouteImage)
            {
                await Navigation.PushAsync(new AddressDistanceDetails(attachmentsControl));
            }
            else
            {
                if (string.IsNullOrEmpty(PDFDocumentPath))
                {
                    await Navigation.PushModalAsync(new ImagePage(null, ImageCellSource, null, null, attachmentsControl.AllowEdit, false)
                    {
                        _ThumpnailAttachment = this
                    });
                }
                else
                if (await FileHelper.ExistsAsync(Path.GetFileName(PDFDocumentPath)))
                {
                    attachmentsControl.SetPageProcessing(true);

                    await FileHelper.OpenDocument(PDFDocumentPath);

                    attachmentsControl.SetPageProcessing(false);

                    if (Device.OS == TargetPlatform.Android)
                    {
                        // Set only on Android, after the document viewer returns.
                        App.ExpensesFolder.expenseInfoPart.OpenPinCodeLoginPage = 2;
                    }
                }
            }
        }

        void SetupTabGesture()
        {
            clickFieldRecognizer = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1
            };

            // Resets the route validation count on every tap, including taps on thumbnails that
            // are not routes, before opening.
            clickFieldRecognizer.Command = new Command(async () =>
            {
                attachmentsControl.RouteIsOpened();

                await OpenAttachment();
            });

            GestureRecognizers.Add(clickFieldRecognizer);
        }

        public string ImageCellSource { get; set; }

        public string PDFDocumentPath { get; set; }

        public bool IsRouteImage { get; set; }
    }
}
