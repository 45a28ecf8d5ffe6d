/*
 * Builds a list cell that shows an address entry's header and details, a favorite icon and a
 * bottom separator line. It forwards context-menu actions and icon taps to the owning
 * AddressSearchPage, passing the bound AddressSearchDescription. The constructor creates all views
 * and menu items once. OnBindingContextChanged then reshapes the cell on each rebind: it restores
 * the default layout and action set, then trims them for the fixed-Id entry, for an entry whose
 * header, details and Id are all empty (shown as a short separator block), for FromGoogle entries
 * and for home addresses. Handlers other than the map action read BindingContext when clicked, so
 * they act on the item bound at that moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;
using ZennoRa.Custom_Controls;

namespace ZennoRa
{
    public class AddressSearchCell : ViewCell
    {
        Label searchHeaderLabel;
        Label searchDescriptionLabel;
        Label currentLocationDescriptionLabel;
        Image locationImage, favoriteImage, editImage, homeImage;
        DalrodexUnderline cellUnderline;
        bool allowSetFavorite;
        StackLayout descriptionStack;
        /// <summary>
        /// Page that owns the cell, fixed at construction; every action handler calls into it.
        /// </summary>
        AddressSearchPage addressSearchPage;
        TapGestureRecognizer pinTapRecognizer;
        StackLayout searchStack;
        StackLayout blockStack;
        /// <summary>
        /// Each menu item is created once and reused. OnBindingContextChanged adds and removes
        /// these same instances, so their Clicked subscriptions carry across rebinds.
        /// </summary>
        MenuItem deleteThis, saveThis, editActions, openMapAction, favoriteAction, homeAddressAction;
        /// <summary>
        /// Full-size layout kept so that a cell switched to blockStack for a separator item can get
        /// it back on a later rebind.
        /// </summary>
        View mainView;

		public AddressSearchCell(AddressSearchPage addrSearchPage)
		{
            addressSearchPage = addrSearchPage;
            allowSetFavorite = true;

            currentLocationDescriptionLabel = new Label
            {
                FontFamily = Device.OnPlatform("Helvetica-Thin", "Droid Sans Mono", ""),
                FontSize = Device.OnPlatform(iOS: 12, Android: 14, WinPhone: 16),
                TextColor = DataStructure.CellDetailTextColor()
            };
            currentLocationDescriptionLabel.SetBinding(Label.TextProperty, "SearchDetails");

            searchHeaderLabel = new Label
            {
                FontSize = Device.OnPlatform(iOS: 16, Android: 18, WinPhone: 26),
                LineBreakMode = LineBreakMode.TailTruncation,
                TextColor = Color.Black
            };
            // Text comes from the bound item's SearchHeader; tail truncation keeps a long header
            // on one line within the width of descriptionStack.
            searchHeaderLabel.SetBinding(Label.TextProperty, "SearchHeader");

            searchDescriptionLabel = new Label
            {
                FontFamily = Device.OnPlatform("Helvetica-Thin", "Droid Sans Mono", ""),
                FontSize = Device.OnPlatform(iOS: 12, Android: 14, WinPhone: 16),
                TextColor = DataStructure.CellDetailTextColor(),
                LineBreakMode = LineBreakMode.TailTruncation
            };
            searchDescriptionLabel.SetBinding(Label.TextProperty, "SearchDetails");

            locationImage = new Image
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = Device.OnPlatform(iOS: 18, Android: 28, WinPhone: 35),
                BackgroundColor = Color.Transparent,
                Source = ImageSource.FromFile(Device.OnPlatform(
                    "CurrentLocation.png",
                    "CurrentLocation.png",
                    "Assets/CurrentLocation.png"))
            };

            editImage = new Image
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = Device.OnPlatform(iOS: 18, Android: 28, WinPhone: 35),
                BackgroundColor = Color.Transparent,
                Source = ImageSource.FromFile("LocationPin.png")
            };

            homeImage = new Image()
            {
                Source = DataStructure.GetPaperClipImageSource(),
                HorizontalOptions = LayoutOptions.Start,
                HeightRequest = Device.OnPlatform(iOS: 12, Android: 14, WinPhone: 16)
            };
            // Once an item is bound, its HomeImage value replaces the paper-clip source set in the
            // initializer.
            homeImage.SetBinding(Image.SourceProperty, "HomeImage");


            var pinTap = new TapGestureRecognizer();
            pinTap.Command = new Command(async o => {
                addressSearchPage.OpenMapCurrentLocation();
            });
            pinTap.NumberOfTapsRequired = 1;

            homeAddressAction = new MenuItem
            {
                Text = "Home"
            };

            editActions = new MenuItem
            {
                Text = Resx.DalrodexResources.ActionMenu_Edit
            };

            deleteThis = new MenuItem
            {
                Text = Resx.DalrodexResources.ActionMenu_Delete,
                IsDestructive = true
            };

            saveThis = new MenuItem
            {
                Text = Resx.DalrodexResources.ActionMenu_Save
            };

            openMapAction = new MenuItem
            {
                Text = Resx.DalrodexResources.ActionMenu_Map
            };

            favoriteAction = new MenuItem
            {
                Text = Resx.DalrodexResources.ActionMenu_Favorite
            };

            editActions.Clicked += EditActions_Clicked;
            deleteThis.Clicked += DeleteThis_Clicked;
            saveThis.Clicked += SaveActions_Clicked;
            openMapAction.Clicked += OpenMapAction_Clicked;
            favoriteAction.Clicked += FavoriteAction_Clicked;
            homeAddressAction.Clicked += HomeAddressAction_Clicked;

            // Initial action set; OnBindingContextChanged rebuilds this same list on every
            // non-null rebind.
            ContextActions.Add(editActions);
            ContextActions.Add(deleteThis);
            ContextActions.Add(homeAddressAction);

            // Only Android gets a favorite menu item; on iOS the favorite is toggled by tapping
            // the icon through searchFavoriteTap.
            if (Device.RuntimePlatform == Device.Android)
            {
                ContextActions.Add(favoriteAction);
            }

            var headerStack = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                Children = {
                    searchHeaderLabel,
                    homeImage
                }
            };

            // The width leaves 70 units of page width beside the text column for the 30-wide icon
            // column, the 10 spacing and the margins. For example, a page width of 375 gives 305.
            descriptionStack = new StackLayout()
            {
                Spacing = 0,
                Margin = Device.RuntimePlatform == Device.Android ? new Thickness(10, 0, 0, 0) : new Thickness(10, 5, 0, 0),
                Orientation = StackOrientation.Vertical,
                HeightRequest = 40,
                WidthRequest = App.PageWidth - 70,
                Children = {
                    searchHeaderLabel,
                    searchDescriptionLabel
                }
            };

            // Short block that replaces the normal layout when the bound item has an empty header,
            // empty details and an empty Id. OnBindingContextChanged swaps View to it and sets
            // Height to 5.
            blockStack = new StackLayout
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.End,
                BackgroundColor = HelperConstants.ColorListSeperatorLine,
                Margin = new Thickness(0),
                HeightRequest = 6,
                Children = {
                    new DalrodexUnderline(6,App.PageWidth,HelperConstants.ColorListSeperatorLine)
                }
            };

            favoriteImage = new Image
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 22,
                WidthRequest = 22,
                BackgroundColor = Color.Transparent
            };
            favoriteImage.SetBinding(Image.SourceProperty, "FavoriteImage");



            var favoriteStackLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(0, 10, 10, 0),
                IsVisible = true,
                HeightRequest = 50,
                WidthRequest = 30,
                Children = {
                    favoriteImage
                }
            };
            // The icon column's visibility follows IsVisibleMode on the bound item, overriding the
            // IsVisible = true set above.
            favoriteStackLayout.SetBinding(VisualElement.IsVisibleProperty, "IsVisibleMode");

            var searchFavoriteTap = new TapGestureRecognizer
            {
                Command = new Command(async o => {
                    var addrDesc = (AddressSearchDescription)BindingContext;
                    // The tap does nothing when no item is bound or when the header equals the
                    // NoneValue resource text, the same guard FavoriteAction_Clicked uses.
                    if (addrDesc != null && addrDesc.SearchHeader != Resx.DalrodexResources.NoneValue)
                    {
                        addressSearchPage.FavoriteToggled(addrDesc);
                    }
                }),
                NumberOfTapsRequired = 1
            };

            // Attached only on iOS, where the favorite menu item is not added.
            if (Device.RuntimePlatform == "iOS")
            {
                favoriteStackLayout.GestureRecognizers.Add(searchFavoriteTap);
            }

            cellUnderline = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);

            // Row holding the text column and the favorite icon column, 50 high to match the icon
            // column.
            var tempGrid = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HeightRequest = 50,
                Margin = new Thickness(0),
                Spacing = 10,
                Children =
                {
                    descriptionStack,
                    favoriteStackLayout
                }
            };

            // Root view for normal items, sized to the full page width and DocumentElementHeight.
            var grayBackingPanel = new AbsoluteLayout
            {
                WidthRequest = App.PageWidth,
                HeightRequest = HelperConstants.DocumentElementHeight,
                BackgroundColor = Color.White
            };
            // Once an item is bound, the background follows AddressBackgroundColor instead of the
            // White set above.
            grayBackingPanel.SetBinding(VisualElement.BackgroundColorProperty, "AddressBackgroundColor");
            // Offsets the content row by 5 on each axis inside the absolute layout.
            grayBackingPanel.Children.Add(tempGrid, new Point(5, 5));

            // The 1-unit underline sits at the panel's bottom edge. On iOS it is placed at y =
            // DocumentElementHeight; on Android it is placed one unit higher so it lies inside the
            // panel. Other platforms get no underline.
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    grayBackingPanel.Children.Add(cellUnderline, new Point(0, grayBackingPanel.HeightRequest));
                    break;
                case Device.Android:
                    grayBackingPanel.Children.Add(cellUnderline, new Point(0, grayBackingPanel.HeightRequest - 1));
                    break;
            }

            View = grayBackingPanel;
            // Stored separately because View may later be replaced by blockStack.
            mainView = grayBackingPanel;
            
		}

        /// <summary>
        /// Detaches the menu item handlers that the constructor attached.
        /// </summary>
        ~AddressSearchCell()
        {
            editActions.Clicked -= EditActions_Clicked;
            deleteThis.Clicked -= DeleteThis_Clicked;
            saveThis.Clicked -= SaveActions_Clicked;
            openMapAction.Clicked -= OpenMapAction_Clicked;
            favoriteAction.Clicked -= FavoriteAction_Clicked;
            homeAddressAction.Clicked -= HomeAddressAction_Clicked;
        }

        /// <summary>
        /// Each item handler casts BindingContext when clicked and does nothing when it is null.
        /// </summary>
        void HomeAddressAction_Clicked(object sender, EventArgs e)
        {
            var addrDesc = (AddressSearchDescription)BindingContext;
            if (addrDesc != null) { addressSearchPage.SetAsHomeAddress(addrDesc); }
        }

        async void FavoriteAction_Clicked(object sender, EventArgs e)
        {
            var addrDesc = (AddressSearchDescription)BindingContext;
            // Uses the same NoneValue guard as the iOS icon tap, so the menu and the icon behave
            // alike.
            if (addrDesc != null && addrDesc.SearchHeader != Resx.DalrodexResources.NoneValue) { await addressSearchPage.FavoriteToggled(addrDesc); }
        }

        async void DeleteThis_Clicked(object sender, EventArgs e)
        {
            var addrDesc = (AddressSearchDescription)BindingContext;
            if (addrDesc != null) { await addressSearchPage.DeleteAddress(addrDesc); }
        }

        async void OpenMapAction_Clicked(object sender, EventArgs e)
        {
            // Needs no bound item; it asks the page to open the current-location map.
            await addressSearchPage.OpenMapCurrentLocation();
        }

        void EditActions_Clicked(object sender, EventArgs e)
        {
            var addrDesc = (AddressSearchDescription)this.BindingContext;
            if (addrDesc != null) { addressSearchPage.EditAddress(addrDesc); }
        }

        async void SaveActions_Clicked(object sender, EventArgs e)
        {
            var addrDesc = (AddressSearchDescription)BindingContext;
            if (addrDesc != null) { await addressSearchPage.SaveAddressAsNew(addrDesc); }
        }

        /// <summary>
        /// Runs on every rebind. The default layout and action set are restored first, so a recycled
        /// cell does not keep the reduced action set.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // The cast is direct, so a context of another type throws InvalidCastException. A null
            // context leaves the layout and actions unchanged.
            var addrDesc = (AddressSearchDescription)BindingContext;
            if (addrDesc != null)
            {
                // Restores the full layout if an earlier item switched the cell to blockStack.
                // Height = -1 returns the cell to automatic height after the fixed 5 set below.
                if (View != mainView) { View = mainView; Height = -1; }
                // Reinserts the details label, with its default margin and height, if the fixed-Id
                // case removed it for an earlier item.
                if (descriptionStack.Children.Count < 2)
                {
                    descriptionStack.Children.Insert(1, searchDescriptionLabel);
                    descriptionStack.Margin = Device.RuntimePlatform == Device.Android ? new Thickness(10, 0, 0, 0) : new Thickness(10, 5, 0, 0);
                    descriptionStack.HeightRequest = 40;
                }
                // Rebuilds the default actions from scratch so that removals made for an earlier
                // item do not carry over.
                ContextActions.Clear();
                ContextActions.Add(editActions);
                ContextActions.Add(deleteThis);
                ContextActions.Add(homeAddressAction);
                if (Device.RuntimePlatform == Device.Android) { ContextActions.Add(favoriteAction); }

                // The entry with this fixed Id shows only its header, with a top margin of 10 and
                // a height of 30, and offers just Save and Map.
                if (addrDesc.Id == Guid.Parse("64D05DBE-3019-461A-8C8D-BA6DE74C814F"))
                {
                    // The count check keeps RemoveAt(1) from running on a stack that has already
                    // lost its details label.
                    if (descriptionStack.Children.Count >= 2)
                    {
                        descriptionStack.Children.RemoveAt(1);
                        descriptionStack.Margin = new Thickness(10, 10, 0, 0);
                        descriptionStack.HeightRequest = 30;
                    }

                    // Empties the action list before adding the two actions this entry allows.
                    while (ContextActions != null && ContextActions.Count() > 0)
                    {
                        ContextActions.RemoveAt(0);
                    }

                    ContextActions.Add(saveThis);
                    ContextActions.Add(openMapAction);
                }
                else if (string.IsNullOrEmpty(addrDesc.SearchHeader) &&
                    string.IsNullOrEmpty(addrDesc.SearchDetails) &&
                    addrDesc.Id == Guid.Empty)
                {
                    View = blockStack;
                    Height = 5;

                    while (ContextActions != null && ContextActions.Count() > 0)
                    {
                        ContextActions.RemoveAt(0);
                    }
                }

                // These removals run after the cases above. A FromGoogle item keeps Edit and Home
                // but loses Delete and, on Android, Favorite. Remove on an item not in the list
                // simply returns false, so the earlier cases are unaffected.
                if (addrDesc.FromGoogle)
                {
                    ContextActions.Remove(deleteThis);
                    ContextActions.Remove(favoriteAction);
                }

                // The Home action is hidden for an item already marked as home, and for every item
                // when address management is disabled.
                if (addrDesc.HomeAddress || !DataStructure.AddressManagementEnabled)
                {
                    ContextActions.Remove(homeAddressAction);
                }
            }
        }


	}
}
