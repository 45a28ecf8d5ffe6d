/*
 * Builds a fixed-height list row for one company: a logo slot on the left, the company name with
 * an optional delegate id under it in the middle, and a checkmark on the right for the current
 * company. Each part is bound to properties of the row's binding context. When the context is set,
 * the row either swaps its whole view for a "Delegation" section header or fills the logo slot
 * from the context's company name and guid.
 */
using Xamarin.Forms;

using ZennoRa.Custom_Controls;

namespace ZennoRa
{
	public class CompanyCell : Xamarin.Forms.ViewCell
	{
		AbsoluteLayout cellLayoutStack;
		StackLayout companyLogoStack;
		StackLayout cellStack;
		StackLayout delegateHeaderStack;
		StackLayout companyNameStack;

		Image delegateImage;

		public CompanyCell ()
		{
			// The width leaves room for the logo and checkmark columns plus margins. With a page
			// width of 375 the name gets 245, and a longer name is cut with an ellipsis at the
			// end.
			Label cellLabel = new Label { LineBreakMode = LineBreakMode.TailTruncation, WidthRequest = App.PageWidth - 130, VerticalOptions = LayoutOptions.CenterAndExpand };
			cellLabel.SetBinding (Label.TextProperty, "CompanyName");

			delegateImage = new Image {
				Source = ImageSource.FromFile ("delegate_darkblue.png"),
				Margin = new Thickness(0),
				Aspect = Aspect.AspectFit,
				HeightRequest = 13,
				WidthRequest = 13,
				IsVisible = true
			};

			Label delegateIdLabel = new Label { LineBreakMode = LineBreakMode.TailTruncation, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Start, TextColor = HelperConstants.ColorDelegateSession, FontAttributes = FontAttributes.Italic, FontSize = 14 };
			delegateIdLabel.SetBinding (Label.TextProperty, "DelegateId");

			StackLayout delegateIdStack = new StackLayout {
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.Start,
				Spacing = 2,
				Margin = new Thickness(0),
				HeightRequest = 15
			};
			delegateIdStack.Children.Add (delegateImage);
			delegateIdStack.Children.Add (delegateIdLabel);

			// The delegate icon and id are hidden together unless the bound item's HaveDelegateId
			// is true.
			delegateIdStack.SetBinding (StackLayout.IsVisibleProperty, "HaveDelegateId");

			// Android gets a taller row, wider spacing and a small bottom padding on the id text;
			// iOS keeps the values set above.
			if (Device.RuntimePlatform == Device.Android) {
				delegateIdStack.HeightRequest = 20;
				delegateIdStack.Spacing = 4;
				delegateIdLabel.Margin = new Thickness (0);
				delegateIdLabel.Padding = new Thickness (0, 0, 0, 3);
				delegateIdLabel.VerticalOptions = LayoutOptions.StartAndExpand;
				delegateIdLabel.HeightRequest = 20;
			}

			Image currentCheckmark = new Image {
				Source = ImageSource.FromFile ("checkmark_lightbue.png"),
				IsVisible = false,
				Scale = 0.5
			};
			// Shown only while the bound item's IsCurrent is true.
			currentCheckmark.SetBinding (StackLayout.IsVisibleProperty, "IsCurrent");
			currentCheckmark.Margin = new Thickness (0, 0, 0, 11); // (Left, Top, Right, Bottom)

			// iOS uses the platform's medium named size; every other platform uses a fixed 18.
			if (Device.OS == TargetPlatform.iOS) {
				cellLabel.FontSize = Device.GetNamedSize (NamedSize.Medium, cellLabel);
			} else {
				double relatedDensity = App.RelatedDensity;
				double fontSize = 18;
				cellLabel.FontSize = fontSize;
			}
			cellLabel.TextColor = Color.Black;

			companyNameStack = new StackLayout () {
				Margin = new Thickness(0),
				Padding = new Thickness(0, 0, 0, 10),

				VerticalOptions = LayoutOptions.CenterAndExpand,
				HorizontalOptions = LayoutOptions.Start,
				Spacing = (Device.RuntimePlatform == Device.iOS) ? 2 : 0
			};
			companyNameStack.Children.Add (cellLabel);
			companyNameStack.Children.Add (delegateIdStack);

			companyLogoStack = new StackLayout () {
				Padding = new Thickness (0, 3, 0, 0),
				Margin = new Thickness(0),
				VerticalOptions = LayoutOptions.Start,
				HorizontalOptions = LayoutOptions.Start,
				HeightRequest = 50,
				WidthRequest = 50,
			};

			Grid mainGrid = new Grid {
				HeightRequest = 60,
				Margin = new Thickness(0),
				Padding = new Thickness(0)};

			double leftAndRightWidthSize = 50;
			// Only the middle column is star-sized, so it takes all the width left after the two
			// 50-wide side columns, and this number acts only as its weight.
			double middleColumnSize = (App.PageWidth - (2 * leftAndRightWidthSize)) - 25;

			mainGrid.ColumnDefinitions.Add (new ColumnDefinition { Width = new GridLength (leftAndRightWidthSize, GridUnitType.Absolute) });
			mainGrid.ColumnDefinitions.Add (new ColumnDefinition { Width = new GridLength (middleColumnSize, GridUnitType.Star) });
			mainGrid.ColumnDefinitions.Add (new ColumnDefinition { Width = new GridLength (leftAndRightWidthSize, GridUnitType.Absolute) });
		
			mainGrid.Children.Add (companyLogoStack, 0, 0);
			mainGrid.Children.Add (companyNameStack, 1, 0);
			mainGrid.Children.Add (currentCheckmark, 2, 0);

			cellLayoutStack = new AbsoluteLayout () {
				HeightRequest = 60,
				WidthRequest = App.PageWidth,
				BackgroundColor = Color.White
			};
			// The grid sits 20 in and 5 down. The separator is placed at HeightRequest - 1, which
			// is 59, so it fills the row's last unit.
			cellLayoutStack.Children.Add (mainGrid, new Point (20, 5));
			cellLayoutStack.Children.Add (new DalrodexUnderline (1, App.PageWidth, HelperConstants.ColorListSeperatorLine), new Point (0, cellLayoutStack.HeightRequest - 1));

			Label delegateHeaderLabel = new Label { 
				HorizontalTextAlignment = TextAlignment.Center,
				VerticalTextAlignment = TextAlignment.Center,
				WidthRequest = App.PageWidth,
				HeightRequest = 30,
				BackgroundColor = HelperConstants.ColorDelegateSession,
				Text = "Delegation",
				FontSize = 16
			};

			// Built here but shown only when OnBindingContextChanged gets a header item, which
			// replaces the whole cell view.
			delegateHeaderStack = new StackLayout { 
				Margin = new Thickness(0), 
				HeightRequest = 30, 
				Spacing = 0, 
				BackgroundColor = HelperConstants.ColorDelegateSession,

				VerticalOptions = LayoutOptions.Center, 
				HorizontalOptions = LayoutOptions.Center,
				IsEnabled = false
			};

			delegateHeaderStack.Children.Add (delegateHeaderLabel);

			cellStack = new StackLayout () {
				Margin = new Thickness(0),
				HeightRequest = 60,
				Spacing = 0,
				BackgroundColor = Color.White,
				VerticalOptions = LayoutOptions.Center
			};
			cellStack.Children.Add (cellLayoutStack);

			// 	Layoutstack with constant height, no matter the size of the child contents
			// 	This is the main method for having a custom viewcell
			View = cellStack;
		}

		/// <summary>
		/// Runs whenever the cell is given an item. The context must be a CompanyDescription or
		/// null; any other type throws InvalidCastException at the cast. A null context leaves the
		/// cell unchanged. A header item replaces View with the delegation header. Any other item
		/// adds a new logo layout, built from its name and guid, to the logo column on each call.
		/// </summary>
		protected override void OnBindingContextChanged ()
		{
			base.OnBindingContextChanged ();

			CompanyDescription item = (CompanyDescription)BindingContext;
			if (item != null) {
				if (item.IsDelegateForHeader) {
					View = delegateHeaderStack;
				} else {
					string name = item.CompanyName;
					string guid = item.CompanyGuid;
					companyLogoStack.Children.Add (new CompanyLogoLayout(name, guid, true));
				}
			}
		}
	}
}
