/*
 * A list cell for a contact, shared by ContactSearchPage and AttendeesAddedPage. The constructor
 * records which page owns it and builds a layout for that page. For attendees it shows the name
 * and details beside a tappable contact-type label, with Edit and Delete context actions that call
 * back into the page. For search it shows a checkbox column before the details.
 * OnBindingContextChanged swaps the view to a thin separator block for underline rows. Otherwise
 * it restores the regular view, shows the name or a red missing-name placeholder, and rebuilds the
 * context actions.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZennoRa.Custom_Controls;

namespace ZennoRa
{
    public class ListPageCell : ViewCell
    {
        /// <summary>
        /// 1 for the search page. 0 for attendees and for any other parent, since the field starts
        /// at 0.
        /// </summary>
        int parentTypePage;

        Label contactHeaderLabel, contactDescriptionLabel, contactTypeLabel;
        MenuItem editThis, deleteThis;
        Image pinImage, checkboxImage;

        ContactSearchPage contactSearchPage;
        AttendeesAddedPage attendeesAddedPage;

        StackLayout blockStack, addressStack, descriptionStack, headerStack, missingNameStack;

        /// <summary>
        /// Set for both known parents; otherwise the description label keeps its default wrapping.
        /// </summary>
        bool truncate;

        /// <summary>
        /// Kept so OnBindingContextChanged can restore the normal row after the cell has been used
        /// as a separator.
        /// </summary>
        View regularView;
        double regularHeight;

        public ListPageCell(object parentPage)
        {
            // A parent of neither type leaves both page fields null. The cell then has no context
            // actions and no callbacks, and its grid is built like the attendee layout.
            if (parentPage is ContactSearchPage)
            {
                contactSearchPage = parentPage as ContactSearchPage;
                parentTypePage = 1;
                truncate = true;
            }
            else if (parentPage is AttendeesAddedPage)
            {
                attendeesAddedPage = parentPage as AttendeesAddedPage;
                parentTypePage = 0;
                truncate = true;
            }

            // Shown in place of the name line when ContactHeader is empty; see
            // OnBindingContextChanged.
            Label missingName = new Label
            {
                FontSize = Device.OnPlatform(16, 18, 26),
                LineBreakMode = LineBreakMode.TailTruncation,
                TextColor = Color.Red,
                Text = "<" + Resx.DalrodexResources.Attendee_NameMissing_Err + ">"
            };

            contactHeaderLabel = new Label
            {
                FontSize = 16,
                LineBreakMode = LineBreakMode.TailTruncation,
                TextColor = HelperConstants.ColorForegroundBlue
            };
            contactHeaderLabel.SetBinding(Label.TextProperty, "ContactHeader");
            // The text colour is also bound, so the context's TextColor replaces the blue set
            // above.
            contactHeaderLabel.SetBinding(Label.TextColorProperty, "TextColor");

            contactDescriptionLabel = new Label
            {
                FontFamily = Device.OnPlatform<string>("Helvetica-Thin", "Droid Sans Mono", ""),
                FontSize = 12,
                TextColor = DataStructure.CellDetailTextColor()
            };
            contactDescriptionLabel.SetBinding(Label.TextProperty, "ContactDetails");
            if (truncate)
            {
                contactDescriptionLabel.LineBreakMode = LineBreakMode.TailTruncation;
            }

            contactTypeLabel = new Label
            {
                FontSize = 16,
                LineBreakMode = LineBreakMode.TailTruncation,
                HorizontalOptions = LayoutOptions.End,
                HorizontalTextAlignment = TextAlignment.End,
                WidthRequest = 130
            };
            contactTypeLabel.SetBinding(Label.TextProperty, "ContactTypeText");

            TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer()
            {
                Command = new Command(async (o) =>
                {
                    // The binding context must be a ContactDescription or null; any other type
                    // makes this cast throw.
                    ContactDescription context = (ContactDescription)BindingContext;
                    if (context != null)
                    {
                        // ContactType toggles between 0 and 1; any other value becomes 0.
                        context.ContactType = context.ContactType == 0 ? 1 : 0;
                    }
                }),
                NumberOfTapsRequired = 1
            };

            editThis = new MenuItem { Text = Resx.DalrodexResources.ActionMenu_Edit };
            editThis.Clicked += (sender, e) =>
            {
                ContactDescription context = (ContactDescription)BindingContext;
                // Edit acts only for the attendees page.
                if (context != null && attendeesAddedPage != null)
                {
                    attendeesAddedPage.EditContact(context);
                }
            };

            deleteThis = new MenuItem { Text = Resx.DalrodexResources.ActionMenu_Delete, IsDestructive = true };
            deleteThis.Clicked += (sender, e) =>
            {
                ContactDescription context = (ContactDescription)BindingContext;
                if (context != null)
                {
                    if (contactSearchPage != null)
                    {
                        // Removal from the search page passes the favorite flag along.
                        contactSearchPage.RemoveContact(context, context.IsFavorite);
                    }
                    else if (attendeesAddedPage != null)
                    {
                        attendeesAddedPage.RemoveContact(context);
                    }
                }
            };

            // These first actions exist only for attendees; OnBindingContextChanged clears and
            // rebuilds them on every bind.
            if (attendeesAddedPage != null)
            {
                ContextActions.Add(editThis);
                ContextActions.Add(deleteThis);
            }

            checkboxImage = new Image()
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = Device.OnPlatform(20, 25, 35),
                BackgroundColor = Color.Transparent
            };
            checkboxImage.Source = ImageSource.FromFile("checkbox_unchecked.png");
            // After the fixed unchecked file, the SelectedImage binding supplies the image from
            // the bound contact.
            checkboxImage.SetBinding(Image.SourceProperty, "SelectedImage");

            TapGestureRecognizer imageTapRecognizer = new TapGestureRecognizer();
            // When this command runs with a search page, it flips ContactSelected, then either
            // adds the contact with SetContact or removes it, and sets the matching image. The
            // third platform argument uses the Assets folder path.
            imageTapRecognizer.Command = new Command(async (o) =>
            {
                ContactDescription context = (ContactDescription)BindingContext;
                if (context != null && contactSearchPage != null)
                {
                    context.ContactSelected = !context.ContactSelected;
                    if (context.ContactSelected)
                    {
                        contactSearchPage.SetContact(context);
                        checkboxImage.Source = ImageSource.FromFile(Device.OnPlatform("checkbox_checked.png", "checkbox_checked.png", "Assets/checkbox_checked.png"));
                    }
                    else
                    {
                        contactSearchPage.RemoveContact(context, false);
                        checkboxImage.Source = ImageSource.FromFile(Device.OnPlatform("checkbox_unchecked.png", "checkbox_unchecked.png", "Assets/checkbox_unchecked.png"));
                    }
                }
            });
            imageTapRecognizer.NumberOfTapsRequired = 1;

            headerStack = new StackLayout { Spacing = 0, Orientation = StackOrientation.Horizontal, Margin = new Thickness(0) };
            headerStack.Children.Add(contactHeaderLabel);

            missingNameStack = new StackLayout { Orientation = StackOrientation.Horizontal };
            missingNameStack.Children.Add(missingName);

            descriptionStack = new StackLayout { Spacing = 3, Orientation = StackOrientation.Vertical };
            descriptionStack.Children.Add(headerStack);
            descriptionStack.Children.Add(contactDescriptionLabel);
            // The name line is 70 units narrower than the page, leaving room for the rest of the
            // row.
            contactHeaderLabel.WidthRequest = App.PageWidth - 70;

            StackLayout checkBoxStack = new StackLayout
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.Start,
                Padding = new Thickness(0, Device.OnPlatform(3, 0, 5), 5, 0),
                HeightRequest = 60,
                WidthRequest = 35
            };
            checkBoxStack.Children.Add(checkboxImage);

            StackLayout contactTypeStack = new StackLayout { Padding = new Thickness(0, 0, 5, 0) };
            contactTypeStack.Children.Add(contactTypeLabel);

            contactTypeStack.GestureRecognizers.Add(tapGestureRecognizer);

            Grid parentGrid = new Grid();
            parentGrid.ColumnSpacing = 0;
            // In the attendee layout, details go in a star column and the contact type in a fixed
            // column of 130 on iOS and 150 elsewhere. As the only star column, details fills
            // whatever the fixed column leaves. For example, a page width of 375 on iOS leaves
            // 245.
            if (parentTypePage == 0)
            {
                double gridWidth = Device.OnPlatform<int>(130, 150, 150);
                double detailsWidth = App.PageWidth - gridWidth;
                parentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(detailsWidth, GridUnitType.Star) });
                parentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(gridWidth, GridUnitType.Absolute) });
                descriptionStack.Padding = new Thickness(5, 0, 0, 0);
                parentGrid.Children.Add(descriptionStack, 0, 0);
                parentGrid.Children.Add(contactTypeStack, 1, 0);
            }
            else
            {
                // In the search layout, a fixed 35-wide checkbox column comes first and details
                // second.
                double gridWidth = Device.OnPlatform<int>(35, 35, 35);
                double detailsWidth = App.PageWidth - gridWidth;
                parentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(gridWidth, GridUnitType.Absolute) });
                parentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(detailsWidth, GridUnitType.Star) });
                descriptionStack.Padding = new Thickness(0, 0, 0, 0);
                parentGrid.Children.Add(checkBoxStack, 0, 0);
                parentGrid.Children.Add(descriptionStack, 1, 0);
            }

            // The 6-high block used in place of the row for underline contacts.
            blockStack = new StackLayout
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.End,
                BackgroundColor = HelperConstants.ColorListSeperatorLine,
                Margin = new Thickness(0),
                HeightRequest = 6
            };
            blockStack.Children.Add(new DalrodexUnderline(6, App.PageWidth, HelperConstants.ColorListSeperatorLine));

            AbsoluteLayout layout = new AbsoluteLayout
            {
                HeightRequest = HelperConstants.DocumentElementHeight,
                BackgroundColor = Color.White
            };

            addressStack = new StackLayout { WidthRequest = App.PageWidth, Orientation = StackOrientation.Vertical };
            addressStack.Children.Add(parentGrid);
            // Android gets 3 units of left padding; iOS has none. Other platforms keep the default
            // padding.
            switch (Device.OS)
            {
                case TargetPlatform.Android:
                    addressStack.Padding = new Thickness(3, 4, 0, 2);
                    break;
                case TargetPlatform.iOS:
                    addressStack.Padding = new Thickness(0, 4, 0, 2);
                    break;
                default:
                    break;
            }

            // On iOS the content sits 10 down, with the 1-high underline at DocumentElementHeight.
            // Elsewhere the content sits at 1, with the underline at DocumentElementHeight - 1.
            if (Device.RuntimePlatform == "iOS")
            {
                layout.Children.Add(addressStack, new Point(0, 10));
                layout.Children.Add(new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine),
                                    new Point(0, HelperConstants.DocumentElementHeight));
            }
            else
            {
                addressStack.Margin = new Thickness(0);
                layout.Children.Add(addressStack, new Point(0, 1));
                layout.Children.Add(new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine),
                                    new Point(0, HelperConstants.DocumentElementHeight - 1));
            }

            View = layout;
            regularView = layout;
            // Height is read before any binding, so regularHeight holds the value the cell returns
            // to after being a separator.
            regularHeight = Height;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            ContactDescription context = (ContactDescription)BindingContext;
            if (context != null)
            {
                if (context.IsUnderline)
                {
                    // Separator rows swap in the 6-high block and drop all context actions. The
                    // regular layout is restored if the cell is later rebound to a normal
                    // contact.
                    View = blockStack;
                    ContextActions.Clear();
                    Height = 6;
                }
                else
                {
                    View = regularView;
                    Height = regularHeight;
                    // Clearing first stops actions from piling up when a reused cell is bound
                    // again.
                    ContextActions.Clear();
                    if (attendeesAddedPage != null)
                    {
                        ContextActions.Add(editThis);
                        ContextActions.Add(deleteThis);
                    }
                    // Index 0 of descriptionStack always holds the name line: headerStack from the
                    // constructor, or missingNameStack from an earlier bind. Replacing it swaps
                    // one for the other.
                    if (string.IsNullOrEmpty(context.ContactHeader))
                    {
                        descriptionStack.Children.RemoveAt(0);
                        descriptionStack.Children.Insert(0, missingNameStack);
                    }
                    else
                    {
                        descriptionStack.Children.RemoveAt(0);
                        descriptionStack.Children.Insert(0, headerStack);
                    }
                    if (context.IsFavorite && contactSearchPage != null)
                    {
                        // Context actions are cleared above, so Delete is added once per bind of a
                        // favorite search row.
                        ContextActions.Add(deleteThis);
                    }
                }
            }
        }
    }
}
