/*
 * Shows a mileage expense's route as a from row, one row per via point and a to row, under a route
 * view, and lets the user add or delete via points when editing is allowed. The via points live in
 * the shared GeoStructure.CurrentViapointList, which the constructor fills from the first route.
 * Each added or deleted via point changes that list and the viapointStackList rows together.
 * RecalculateRoute then sends the list to the expense and reloads the map and distances. Two
 * copies of the add-via-point link exist, one inline and one pinned at the bottom, and a scroll
 * size handler decides which one shows.
 */
using ZennoRa.Custom_Controls;
using ZennoRa.Resx;
using Newtonsoft.Json;
using Plugin.Media;
using Plugin.Media.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZennoRa
{
    /// <summary>
    /// Ties together the expense taken from the AttachmentsControl, the RouteDetailLayout that
    /// shows and selects routes, and the via-point rows keyed by Guid.
    /// </summary>
    public class AddressDistanceDetails : ContentPage
    {
        Expense expense;
        private RouteDetailLayout routeLayout;
        public int NumberOfViaPoints { get; set; }
        private DocumentPageTopBar pageTopBar;

        private Image routeImage;
        private Label fromEntry;
        private Label toEntry;
        private StackLayout addViaPointScrollViewStack;

        private AttachmentsControl attachmentsControl;
        private DalrodexUnderline viaPointScrollViewUnderline;

        private StackLayout addViaPointActionBottomStack;
        private StackLayout addViaPointActionScrollViewStack;
        private StackLayout addressDetailsStack;
        private StackLayout fromEntryStack;
        private StackLayout toEntryStack;

        /// <summary>
        /// True until the page first appears. Until then the scroll handler switches the add links
        /// even when AllowChange is not set.
        /// </summary>
        private bool firstStartup = true;

        /// <summary>
        /// Via-point rows in the order they were added. DeleteViapoint turns a row's key into a
        /// position by counting entries, so this order has to match the order of
        /// GeoStructure.CurrentViapointList.
        /// </summary>
        Dictionary<Guid, ViaPointContainer> viapointStackList = new Dictionary<Guid, ViaPointContainer>();

        public AddressDistanceDetails(AttachmentsControl attachmentsControl)
        {
            NavigationPage.SetHasNavigationBar(this, false);
            AllowChange = true;
            this.attachmentsControl = attachmentsControl;
            // The expense and the edit permission both come from the owning AttachmentsControl, so
            // this page edits the same expense object the control shows.
            expense = attachmentsControl.DocumentExpense;
            AllowEdit = attachmentsControl.AllowEdit;
            MileageDistance dist = expense.Distance;
            MileageAddress addrFrom = expense.AddressFrom;
            MileageAddress addrTo = expense.AddressTo;
            BackgroundColor = HelperConstants.ColorBackgroundColor;

            double headerFontSize = 15;

            // Loads the via points of route 0 into the shared list before any rows exist. The rows
            // themselves are built from that list by UpdateAddressDetails(true) at the end of the
            // constructor.
            UpdateViaPoints(0);

            string pageTitle = Device.OnPlatform("", "", "  ");
            if (Device.OS == TargetPlatform.iOS)
                NavigationPage.SetBackButtonTitle(this, "");

            if (Device.OS == TargetPlatform.Android)
                Title = "       ";
            pageTopBar = new DocumentPageTopBar(DalrodexResources.RouteDetail_PageTitle);
            pageTopBar.RightButtonActionText = DalrodexResources.HeaderAction_Done_Title;
            pageTopBar.RightButtonAction = async () =>
            {
                // If the detail map was pushed, only the page is popped. Otherwise the selected
                // route index is saved on the expense and the attachment list is refreshed before
                // leaving.
                if (routeLayout != null && !routeLayout.DetailMapPushed)
                {
                    await expense.SetRouteIndex(routeLayout.RouteIndex);
                    attachmentsControl.UpdateAttachmentList();
                }
                await Navigation.PopAsync(true);
            };

            fromEntry = new Label()
            {
                Margin = new Thickness(0, 1, 0, 0),
                WidthRequest = App.PageWidth - 20,
                Text = addrFrom.AddressDetails,
                TextColor = HelperConstants.ColorForegroundBlue,
                FontSize = headerFontSize,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            Image iconImgFrom = new Image() { Source = ImageSource.FromFile("Circle_DarkBlue.png"), WidthRequest = 15, HeightRequest = 15, VerticalOptions = LayoutOptions.Start, HorizontalOptions = LayoutOptions.Start };
            fromEntryStack = new StackLayout()
            {
                Margin = new Thickness(1, 0, 0, 0),
                Padding = new Thickness(0, 0, 0, 4),
                Orientation = StackOrientation.Horizontal,
                Children = { iconImgFrom, fromEntry }
            };
            toEntry = new Label()
            {
                WidthRequest = App.PageWidth - 20,
                Text = addrTo.AddressDetails,
                TextColor = HelperConstants.ColorForegroundBlue,
                FontSize = headerFontSize,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            Image iconImgTo = new Image() { Source = ImageSource.FromFile("Destination_Darkblue.png"), WidthRequest = 16, HeightRequest = 16, VerticalOptions = LayoutOptions.Start, HorizontalOptions = LayoutOptions.Start };
            // Shifts both icons down a few units on iOS and Android. Other platforms keep the
            // icons without a margin.
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    iconImgTo.Margin = new Thickness(0, 2, 0, 0);
                    iconImgFrom.Margin = new Thickness(0, 3, 0, 0);
                    break;
                case Device.Android:
                    iconImgTo.Margin = new Thickness(0, 4, 0, 0);
                    iconImgFrom.Margin = new Thickness(0, 5, 0, 0);
                    break;
            }

            toEntryStack = new StackLayout()
            {
                Margin = new Thickness(1, 0, 0, 0),
                Padding = new Thickness(0, 4, 0, 0),
                Orientation = StackOrientation.Horizontal,
                Children = { iconImgTo, toEntry }
            };

            routeImage = new Image()
            {
                Source = ImageSource.FromFile("routeaddresses.png"),
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                Margin = new Thickness(0, 5, 0, 0)
            };

            Label addViaPointHeader = new Label()
            {
                Text = DalrodexResources.RouteDetails_AddNewViapoint_Caption,
                TextColor = HelperConstants.ColorForegroundBlue,
                Opacity = 0.8,
                FontSize = 14,
                HorizontalTextAlignment = TextAlignment.End
            };

            Label addViaPointHeaderTwo = new Label()
            {
                Text = DalrodexResources.RouteDetails_AddNewViapoint_Caption,
                TextColor = HelperConstants.ColorForegroundBlue,
                Opacity = 0.8,
                FontSize = 14,
                HorizontalTextAlignment = TextAlignment.End
            };

            Image addViaPointImage = new Image()
            {
                Source = ImageSource.FromFile("plus_darkblue.png"),
                HeightRequest = 18,
                WidthRequest = 18,
                Margin = new Thickness(0),
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start
            };

            Image addViaPointImageTwo = new Image()
            {
                Source = ImageSource.FromFile("plus_darkblue.png"),
                HeightRequest = 18,
                WidthRequest = 18,
                Margin = new Thickness(0),
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start
            };

            // Inline add link, placed under the address rows. It starts visible only when editing
            // is allowed.
            addViaPointScrollViewStack = new StackLayout()
            {
                Spacing = 5,
                HorizontalOptions = LayoutOptions.End,
                Orientation = StackOrientation.Horizontal,
                IsVisible = AllowEdit,
                Children =
                {
                    addViaPointImage,
                    addViaPointHeader,
                }
            };

            // Second copy of the add link. Its container addViaPointActionBottomStack is pinned
            // below the scroll view.
            var addViaPointBottomStack = new StackLayout()
            {
                Spacing = 5,
                HorizontalOptions = LayoutOptions.End,
                Orientation = StackOrientation.Horizontal,
                IsVisible = AllowEdit,
                Children =
                {
                    addViaPointImageTwo,
                    addViaPointHeaderTwo,
                }
            };
            // Adding a via point needs route details for the selected route. With none yet, the
            // user is asked whether to build them. On yes, RefreshAddressDetails creates the
            // routes before the search page opens with the route at routeLayout.RouteIndex. On no,
            // nothing opens. The page passes itself to the search page.
            addViaPointBottomStack.GestureRecognizers.Add(
                new TapGestureRecognizer()
                {
                    Command = new Command(async () =>
                    {
                        // The handlers check AllowEdit again, so a tap does nothing on a read-only
                        // expense even if the link is shown.
                        if (AllowEdit)
                        {
                            AllowChange = true;
                            if (expense.routeDetailList == null || !expense.routeDetailList.Any())
                            {
                                if (await DisplayAlert(DalrodexResources.RouteDetail_PageTitle, DalrodexResources.RouteDetail_DetailsMissing_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No))
                                {
                                    await RefreshAddressDetails();
                                    await Navigation.PushAsync(new AddressSearchPage(this, expense, DalrodexResources.RouteDetails_AddNewViapoint_Caption, expense.routeDetailList[routeLayout.RouteIndex]));
                                }
                            }
                            else
                                await Navigation.PushAsync(new AddressSearchPage(this, expense, DalrodexResources.RouteDetails_AddNewViapoint_Caption, expense.routeDetailList[routeLayout.RouteIndex]));
                        }
                    }),
                    NumberOfTapsRequired = 1
                });

            // Same steps as the bottom link's handler, so both links open the same search page for
            // the selected route.
            addViaPointScrollViewStack.GestureRecognizers.Add(
                new TapGestureRecognizer()
                {
                    Command = new Command(async () =>
                    {
                        if (AllowEdit)
                        {
                            AllowChange = true;
                            if (expense.routeDetailList == null || !expense.routeDetailList.Any())
                            {
                                if (await DisplayAlert(DalrodexResources.RouteDetail_PageTitle, DalrodexResources.RouteDetail_DetailsMissing_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No))
                                {
                                    await RefreshAddressDetails();
                                    await Navigation.PushAsync(new AddressSearchPage(this, expense, DalrodexResources.RouteDetails_AddNewViapoint_Caption, expense.routeDetailList[routeLayout.RouteIndex]));
                                }
                            }
                            else
                                await Navigation.PushAsync(new AddressSearchPage(this, expense, DalrodexResources.RouteDetails_AddNewViapoint_Caption, expense.routeDetailList[routeLayout.RouteIndex]));
                        }
                    }),
                    NumberOfTapsRequired = 1
                });

            routeLayout = new RouteDetailLayout(expense, this, AllowEdit);
            routeLayout.RouteDetailList = expense.routeDetailList;
            // In read-only mode the layout shows the distances stored on the expense. In edit mode
            // the distances are set later by RecalculateRoute.
            if (!AllowEdit)
            {
                routeLayout.EnteredDistance = dist.DistanceEntered;
                routeLayout.CalculatedDistance = dist.DistanceMeasured;
            }

            addressDetailsStack = new StackLayout() { Spacing = 4, Margin = new Thickness(5, 0, 0, 0) };
            // The underline is kept in a field so the scroll handler can hide it together with the
            // inline link.
            viaPointScrollViewUnderline = new DalrodexUnderline(1, App.PageWidth - 20, HelperConstants.ColorTopLine);

            addViaPointActionScrollViewStack = new StackLayout()
            {
                HeightRequest = 30,
                Margin = new Thickness(5, 0, 0, 0),
                Children = {
                    viaPointScrollViewUnderline,
                    addViaPointScrollViewStack
                }
            };

            // Starts hidden. The scroll handler shows it once the content is taller than the
            // visible area.
            addViaPointActionBottomStack = new StackLayout()
            {
                IsVisible = false,
                Children = {
                    new DalrodexUnderline(1, App.PageWidth - 20, HelperConstants.ColorTopLine),
                    addViaPointBottomStack
                }
            };

            StackLayout tapToAddInfoStack = new StackLayout()
            {
                Margin = new Thickness(5, 5, 15, 5),
                Spacing = 8,
                WidthRequest = App.PageWidth - 20,
                Children = {
                    addressDetailsStack,
                    addViaPointActionScrollViewStack
                }
            };

            StackLayout mainStack = new StackLayout()
            {
                Spacing = 2,
                Padding = new Thickness(0, 5, 0, 5),
                BackgroundColor = HelperConstants.ColorBackgroundColor,
                Children = {
                    routeLayout,
                    tapToAddInfoStack
                }
            };

            ScrollView scrollView = new ScrollView() { Content = mainStack };
            scrollView.PropertyChanged += ScrollContent_PropertyChanged;

            // The scroll view fills the area below the top bar except a 40-unit strip, and the
            // bottom link sits at the top of that strip. For example, with PageHeight 800 and a
            // top bar of 60, the scroll view is 700 high and the link is placed at y 700.
            AbsoluteLayout abl = new AbsoluteLayout() { HeightRequest = App.PageHeight - HelperConstants.DocumentPageTopBarHeight - 120 };
            abl.Children.Add(scrollView, new Rectangle(0, 0, App.PageWidth, App.PageHeight - HelperConstants.DocumentPageTopBarHeight - 40), AbsoluteLayoutFlags.None);
            abl.Children.Add(addViaPointActionBottomStack, new Point(10, App.PageHeight - HelperConstants.DocumentPageTopBarHeight - 40));
            DocumentPageTemplate documentTemplate = new DocumentPageTemplate(pageTopBar, abl);
            Content = documentTemplate;
            // Not awaited, so the constructor returns while each via-point address is still being
            // looked up. The rows appear when the lookups finish.
            UpdateAddressDetails(true);
        }

        /// <summary>
        /// Chooses which add link to show from how far the scroll content overflows the view. For
        /// example, content 700 high in a 650-high view gives 50, which is over 10, so the bottom
        /// link shows and the inline link and its underline hide. Content that fits or overflows by
        /// 10 or less keeps the inline link.
        /// </summary>
        private void ScrollContent_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ContentSize")
            {
                ScrollView scroller = sender as ScrollView;
                if (scroller != null)
                {
                    double contentHeight = scroller.ContentSize.Height - scroller.Height;
                    // The switch happens only while AllowChange is set or before the first
                    // appearance. Each branch then sets AllowChange again.
                    if (AllowChange || firstStartup)
                    {
                        AllowChange = true;
                        if (contentHeight > 10)
                        {
                            addViaPointActionBottomStack.IsVisible = true;
                            addViaPointScrollViewStack.IsVisible = false;
                            viaPointScrollViewUnderline.IsVisible = false;
                        }
                        else
                        {
                            addViaPointActionBottomStack.IsVisible = false;
                            addViaPointScrollViewStack.IsVisible = true;
                            viaPointScrollViewUnderline.IsVisible = true;
                        }
                    }
                }
            }
        }

        private bool AllowChange { get; set; }

        /// <summary>
        /// Clears the shared via-point list and refills it with the via points of the given route.
        /// An index at or beyond the route count leaves the list empty. Nothing is awaited, so the
        /// list is filled before the call returns.
        /// </summary>
        private async void UpdateViaPoints(int routeIndex)
        {
            GeoStructure.CurrentViapointList.Clear();
            var routeCount = expense.routeDetailList.Count;
            if (routeIndex < routeCount)
            {
                foreach (string viapoint in expense.routeDetailList[routeIndex].ViaPoints)
                {
                    GeoStructure.CurrentViapointList.Add(viapoint);
                }
            }
        }

        /// <summary>
        /// Adds one via point at the end of the route. It appends the geolocation to the shared
        /// list and a new row under a fresh Guid, so both stay in the same order. Then it rebuilds
        /// the rows and recalculates the route without asking. An empty geolocation shows an error
        /// and adds nothing. Without a route layout, a valid geolocation is ignored.
        /// </summary>
        public async Task SetViaPointWithAddress(string addressDetails, string geolocation)
        {
            if (routeLayout != null && !string.IsNullOrEmpty(geolocation))
            {
                GeoStructure.CurrentViapointList.Add(geolocation);

                Guid viapointGuid = Guid.NewGuid();
                viapointStackList.Add(viapointGuid, new ViaPointContainer(this, addressDetails, AllowEdit, viapointGuid));

                // Hides the route layout's tap box because there is now at least one via point.
                routeLayout.SetTapBoxVisibility(false);
                await UpdateAddressDetails();
                await RecalculateRoute(false);
            }
            else if (string.IsNullOrEmpty(geolocation))
            {
                await DisplayAlert(DalrodexResources.ErrorMessageTitle, "The via point is not recognized as a valid Google address", DalrodexResources.Message_OK);
            }
        }

        private void SetViaPointAddress(string viaPointAddress)
        {
        }

        /// <summary>
        /// Rebuilds the address column in order: the from row, every via-point row in dictionary
        /// order, then the to row. With initList set, it first creates one row per entry of the
        /// shared list. The addresses are looked up one after another, so the rows keep the list's
        /// order.
        /// </summary>
        public async Task UpdateAddressDetails(bool initList = false)
        {
            if (initList)
            {
                foreach (string viapoint in GeoStructure.CurrentViapointList)
                {
                    Guid viapointGuid = Guid.NewGuid();
                    string viapointName = await GeoStructure.GetCurrentLocationAddress(viapoint);
                    viapointStackList.Add(viapointGuid, new ViaPointContainer(this, viapointName, AllowEdit, viapointGuid));
                }
            }
            // Clearing first lets every caller simply call this again after a change. The same
            // from and to rows are added back each time.
            addressDetailsStack.Children.Clear();
            addressDetailsStack.Children.Add(fromEntryStack);
            foreach (var viapoint in viapointStackList)
            {
                AllowChange = true;
                addressDetailsStack.Children.Add(viapoint.Value);
            }
            AllowChange = true;
            addressDetailsStack.Children.Add(toEntryStack);

            // The tap box shows only when the route has no via points.
            routeLayout.SetTapBoxVisibility(!GeoStructure.CurrentViapointList.Any());
        }

        /// <summary>
        /// Builds routes for the expense from scratch and shows the first one. The layout stays in
        /// processing state until the map filename is set.
        /// </summary>
        public async Task RefreshAddressDetails()
        {
            routeLayout.IsProcessing(true);
            routeLayout.MapFilename = null;
            var result = await expense.CreateRoutes(true);
            // A result of "-1" or "-2" leaves the entered distance empty. Any other result, for
            // example "12.5", is stored as it is.
            expense.Distance.DistanceEntered = result == "-1" || result == "-2" ? string.Empty : result;
            routeLayout.firstEnteredDistance = expense.Distance.DistanceEntered;
            routeLayout.RouteDetailList = expense.routeDetailList;
            await routeLayout.DownloadStaticMap(0);
            // Uses the first image as the map, or an empty filename when the expense has no
            // images.
            routeLayout.MapFilename = expense.imageList.Any() ? expense.GetOrgRouteImageFilename(expense.imageList[0]) : string.Empty;
            routeLayout.IsProcessing(false);
        }

        /// <summary>
        /// Applies the current shared via-point list to the selected route. With confirm set, the
        /// user must answer yes first, and a no changes nothing. After the change, the route map is
        /// added to the attachments and the layout gets the new map and distances, which are also
        /// copied back into expense.Distance.
        /// </summary>
        public async Task RecalculateRoute(bool confirm)
        {
            bool answer = true;
            if (confirm)
                answer = await DisplayAlert(DalrodexResources.RouteDetail_PageTitle, DalrodexResources.RouteDetail_RecalculateRoute_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);

            if (answer)
            {
                // Marks the owning control's document as changed, so the edit is not lost when
                // leaving.
                attachmentsControl.DocumentDataIsChange = true;
                routeLayout.IsProcessing(true);
                // ModifyRoute and AddRouteMapToAttachments both take the same route index and
                // via-point list, so the stored route and its map match.
                await expense.ModifyRoute(routeLayout.RouteIndex, GeoStructure.CurrentViapointList);
                await expense.AddRouteMapToAttachments(expense.routeDetailList[routeLayout.RouteIndex], GeoStructure.CurrentViapointList, false, routeLayout.RouteIndex);
                routeLayout.RouteDetailList = expense.routeDetailList;
                routeLayout.MapFilename = expense.GetOrgRouteImageFilename(expense.imageList[routeLayout.RouteIndex]);
                // Calculated distance comes from DistanceOrg and entered distance from Distance.
                // Both are converted to the local unit before being shown and saved.
                routeLayout.CalculatedDistance = expense.GetDistanceInLocalUnit(expense.routeDetailList[routeLayout.RouteIndex].DistanceOrg);
                routeLayout.EnteredDistance = expense.GetDistanceInLocalUnit(expense.routeDetailList[routeLayout.RouteIndex].Distance);
                routeLayout.FerryDistance = expense.GetDistanceInLocalUnit(expense.routeDetailList[routeLayout.RouteIndex].FerryDistance);
                expense.Distance.DistanceEntered = routeLayout.EnteredDistance;
                expense.Distance.DistanceMeasured = routeLayout.CalculatedDistance;
                // Not awaited. The processing state ends while the rows may still be rebuilding.
                UpdateAddressDetails();
                routeLayout.IsProcessing(false);
            }
        }

        /// <summary>
        /// Removes the via point with the given row key. Its position is found by counting
        /// dictionary entries up to the key, and the same position is removed from the shared list.
        /// For example, with rows A, B, C and B's key, the position is 1 and list entry 1 is
        /// removed. An unknown key does nothing.
        /// </summary>
        public void DeleteViapoint(Guid id)
        {
            if (viapointStackList.ContainsKey(id))
            {
                int viapointIndex = 0;
                string viapointAdddress = string.Empty;
                foreach (var viapointItem in viapointStackList)
                {
                    if (viapointItem.Key == id)
                    {
                        viapointAdddress = viapointItem.Value.ViapointAddress;
                        break;
                    }
                    viapointIndex += 1;
                }
                // The range check keeps RemoveAt from failing if the shared list has fewer entries
                // than there are rows.
                if (viapointIndex < GeoStructure.CurrentViapointList.Count)
                    GeoStructure.CurrentViapointList.RemoveAt(viapointIndex);
                AllowChange = true;
                viapointStackList.Remove(id);
                // Rebuilds the dictionary from the remaining entries, so the rows keep enumerating
                // in the same order as the shared list.
                viapointStackList = new Dictionary<Guid, ViaPointContainer>(viapointStackList);
                routeLayout.SetTapBoxVisibility(!GeoStructure.CurrentViapointList.Any());
                UpdateAddressDetails();
            }
        }

        private bool AllowEdit { get; set; }
        /// <summary>
        /// Back from the detail map with changed addresses, the route is recalculated after the
        /// user confirms. The call is not awaited. DetailMapPushed is then reset so the Done button
        /// saves the route index again.
        /// </summary>
        protected override void OnAppearing()
        {
            if (routeLayout != null)
            {
                if (routeLayout.DetailMapPushed && expense.mileageAddressIsChanged)
                {
                    expense.mileageAddressIsChanged = false;
                    RecalculateRoute(true);
                }
                routeLayout.DetailMapPushed = false;
            }
            base.OnAppearing();
            // From now on the scroll handler switches the add links only when AllowChange is set.
            firstStartup = false;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }
    }

    /// <summary>
    /// One via-point row: a line icon, the address label and a delete button. The row keeps its
    /// Guid so a delete can find its entry in the page's row dictionary.
    /// </summary>
    public class ViaPointContainer : StackLayout
    {
        AddressDistanceDetails addressDistanceDetails;
        Guid viapointId;
        public string ViapointAddress { get; set; }
        public ViaPointContainer(AddressDistanceDetails addressDistanceDetails, string addressDetails, bool allowEdit, Guid viapointId)
        {
            this.addressDistanceDetails = addressDistanceDetails;
            this.viapointId = viapointId;
            ViapointAddress = addressDetails;
            var viapointLabel = new Label()
            {
                Margin = new Thickness(1, 0, 0, 0),
                WidthRequest = App.PageWidth - 65,
                HeightRequest = 30,
                TextColor = HelperConstants.ColorForegroundBlue,
                FontSize = 15,
                VerticalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.TailTruncation,
                Text = addressDetails
            };
            // The line icon and the delete button show only when editing is allowed, so a
            // read-only row is just the address label.
            Image verticalLineIcon = new Image()
            {
                Source = ImageSource.FromFile("VerticalLine_DarkBlue.png"),
                HeightRequest = 17,
                WidthRequest = 17,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(0, 7, 0, 0),
                IsVisible = allowEdit
            };
            Image deleteButtonImage = new Image()
            {
                Source = ImageSource.FromFile("deleteentry_lightblue.png"),
                HeightRequest = 30,
                WidthRequest = 30,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(0),
                IsVisible = allowEdit
            };
            // Deletes this row's via point through the page. Then it rebuilds the rows again after
            // DeleteViapoint's own rebuild, and recalculates the route without asking.
            deleteButtonImage.GestureRecognizers.Add(
                new TapGestureRecognizer()
                {
                    Command = new Command(async () =>
                    {
                        // With an empty shared list the tap does nothing.
                        if (GeoStructure.CurrentViapointList.Count >= 1)
                        {
                            this.addressDistanceDetails.DeleteViapoint(this.viapointId);
                            await this.addressDistanceDetails.UpdateAddressDetails();
                            await this.addressDistanceDetails.RecalculateRoute(false);
                        }
                    }),
                    NumberOfTapsRequired = 1
                });

            Orientation = StackOrientation.Horizontal;
            Margin = new Thickness(0, 1, 0, 0);
            Children.Add(verticalLineIcon);
            Children.Add(viapointLabel);
            Children.Add(deleteButtonImage);
        }
    }
}
