/*
 * Builds one reusable row for the template list. The row is a fixed-size white canvas holding an
 * icon column and a column with the name above a description, plus a thin underline. Edit and
 * delete context actions pass the bound Expense to the owning TemplateListPage. The layout is
 * built once in the constructor, and OnBindingContextChanged then reshapes that same cell for each
 * bound item. It first restores the regular view, the description and the actions, then applies
 * the special cases for one fixed ExpenseId and for separators. Click handlers are attached in
 * OnAppearing and detached in OnDisappearing, so a cell forwards clicks only while it is shown.
 */
using System;
using Xamarin.Forms;
using ZennoRa;
using ZennoRa.Custom_Controls;
using ZennoRa.Resx;
using System.Linq;

namespace ZennoRa
{
	public class TemplateCell : ViewCell
	{
		Label searchHeaderLabel;
		Label searchDescriptionLabel;
		Image locationImage;
		Image favoriteImage;
		DalrodexUnderline cellUnderline;
		bool allowSetFavorite;
		StackLayout descriptionStack;
		/// <summary>
		/// Owning page; the edit and delete handlers call EditAddress and DeleteDocumentTemplate on
		/// it with the bound Expense.
		/// </summary>
		TemplateListPage routeTemmplatePage;
		TapGestureRecognizer pinTapRecognizer;

		StackLayout searchStack;
		StackLayout blockStack;

		MenuItem deleteThis;
		MenuItem saveThis;
		MenuItem editActions;
		MenuItem openMapAction;
		/// <summary>
		/// Keeps the regular layout so OnBindingContextChanged can put it back after a separator
		/// has replaced View with blockStack.
		/// </summary>
		View mainView;

		public TemplateCell(TemplateListPage routeTemplatePage)
		{
			routeTemmplatePage = routeTemplatePage;
			allowSetFavorite = true;

			searchHeaderLabel = new Label
			{
				Margin = new Thickness(0),
				FontSize = 16,
				LineBreakMode = LineBreakMode.TailTruncation,
				FontAttributes = FontAttributes.Bold,
				VerticalTextAlignment = TextAlignment.Center
			};

			// The header text comes from the bound item's RouteName property; the description
			// label below binds ExpenseLineDescription the same way.
			searchHeaderLabel.SetBinding(Label.TextProperty, "RouteName");

			// Its height is half the row height minus 5, so the header and description share the
			// row; for example, a DocumentElementHeight of 60 gives 25.
			searchDescriptionLabel = new Label
			{
				FontFamily = Device.OnPlatform("Helvetica-Thin","Droid Sans Mono",""),
				FontSize = Device.OnPlatform(12, 14, 16),
				TextColor = DataStructure.CellDetailTextColor(),
				LineBreakMode = LineBreakMode.TailTruncation,
				VerticalTextAlignment = TextAlignment.Center,
				HeightRequest = HelperConstants.DocumentElementHeight / 2 - 5
			};
			searchDescriptionLabel.SetBinding(Label.TextProperty, "ExpenseLineDescription");
			
			locationImage = new Image
			{
				HorizontalOptions = LayoutOptions.End,
				VerticalOptions = LayoutOptions.Center,
				HeightRequest = Device.OnPlatform(18, 28, 35),
				BackgroundColor = Color.Transparent,
				Source = ImageSource.FromFile(Device.OnPlatform("CurrentLocation.png","CurrentLocation.png", "Assets/CurrentLocation.png"))
			};

			var imageElement = new Image
			{
				HorizontalOptions = LayoutOptions.Start,
				Margin = new Thickness(0, 0),
				Aspect = Aspect.AspectFit,
				WidthRequest = 25,
				HeightRequest = 25,
			};

			imageElement.SetBinding(Image.SourceProperty, "ElementTypeImage");

			editActions = new MenuItem
			{
				Text = DalrodexResources.ActionMenu_Edit
			};

			deleteThis = new MenuItem
			{
				Text = DalrodexResources.ActionMenu_Delete,
				IsDestructive = true
			};

			saveThis = new MenuItem
			{
				Text = DalrodexResources.ActionMenu_Save
			};

			openMapAction = new MenuItem
			{
				Text = DalrodexResources.ActionMenu_Map
			};

			// Only edit and delete start as actions; saveThis and openMapAction are used only by
			// OnBindingContextChanged for the one special ExpenseId.
			ContextActions.Add(editActions);
			ContextActions.Add(deleteThis);

			var textStack = new StackLayout { Orientation = StackOrientation.Horizontal };

			textStack.Children.Add(searchHeaderLabel);

			descriptionStack = new StackLayout
			{
				WidthRequest = (App.PageWidth - 5), HeightRequest = (HelperConstants.DocumentElementHeight - 10),
				Orientation = StackOrientation.Vertical,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				HorizontalOptions = LayoutOptions.Start,
				Spacing = 0,
				Margin = new Thickness(0, 5, 0, 0)
			};
			descriptionStack.Children.Add(searchHeaderLabel);
			// The description has to stay at index 1, because OnBindingContextChanged removes it
			// and reinserts it at that position and treats a child count below 2 as the sign that
			// it is missing.
			descriptionStack.Children.Add(searchDescriptionLabel);
			
			var locationStack = new StackLayout { };
			locationStack.HorizontalOptions = LayoutOptions.EndAndExpand;
			locationStack.VerticalOptions = LayoutOptions.Start;
			locationStack.Padding = new Thickness(0, 0);
			locationStack.Children.Add(locationImage);

			blockStack = new StackLayout
			{
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				VerticalOptions = LayoutOptions.End,
				BackgroundColor = HelperConstants.ColorListSeperatorLine,
				Margin = new Thickness(0),
				HeightRequest = 6
			};
			// Content shown in place of the whole row for separator items: a 6-high line across
			// the page width in the separator color.
			blockStack.Children.Add(new DalrodexUnderline(6, App.PageWidth, HelperConstants.ColorListSeperatorLine));

			favoriteImage = new Image
			{
				HorizontalOptions = LayoutOptions.End,
				VerticalOptions = LayoutOptions.Center,
				HeightRequest = 20,
				WidthRequest = 20,
				BackgroundColor = Color.Transparent
			};

			favoriteImage.SetBinding(Image.SourceProperty, "FavoriteImage");

			var iconStack = new StackLayout
			{
				HorizontalOptions = LayoutOptions.EndAndExpand,
				VerticalOptions = LayoutOptions.Center,
				IsVisible = true
			};

			iconStack.Children.Add(favoriteImage);
			iconStack.SetBinding(Label.IsVisibleProperty, "IsFavoriteImageVisible");

			//underline below is a hack, because ExpenseLines are sometimes visually covering the DalrodexUnderline.
			cellUnderline = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);

			var stackLayout = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				WidthRequest = App.PageWidth,
				HeightRequest = HelperConstants.DocumentElementHeight,
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.Start,
				Padding = new Thickness(0, 5, 0, 0)
			};

			stackLayout.Children.Add(descriptionStack);

			var leftStack = new Grid();
			leftStack.HeightRequest = 60;
			leftStack.ColumnSpacing = 0;
			// The grid has a fixed 30-wide icon column, and the text column gets the rest of
			// PageWidth - 10; for example, a PageWidth of 360 gives columns of 30 and 320.
			var width1 = (App.PageWidth - 10);
			var width2 = 30;
			var width3 = width1 - width2;
			leftStack.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = new GridLength(width2, GridUnitType.Absolute)
			});
			leftStack.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = new GridLength(width3, GridUnitType.Absolute)
			});
			leftStack.Children.Add(imageElement, 0, 0);
			leftStack.Children.Add(stackLayout, 1, 0);

			var absoluteLayout = new AbsoluteLayout();
			absoluteLayout.WidthRequest = App.PageWidth;
			absoluteLayout.HeightRequest = HelperConstants.DocumentElementHeight;
			absoluteLayout.BackgroundColor = Color.White;

			// The grid is placed 5 in from the left, and since it is PageWidth - 10 wide, 5 is
			// left free on the right.
			absoluteLayout.Children.Add(leftStack, new Point(5, 0));
		
			// The underline goes at the bottom of the row: at DocumentElementHeight on iOS and at
			// a fixed y of 59 on Android. No underline is added on other platforms.
			switch (Device.RuntimePlatform)
			{
				case Device.iOS:
					absoluteLayout.Children.Add(cellUnderline, new Point(0, (HelperConstants.DocumentElementHeight)));
					break;
				case Device.Android:
					absoluteLayout.Children.Add(cellUnderline, new Point(0, (59)));
					break;
			}

		
			View = absoluteLayout;
			mainView = absoluteLayout;

		}

		void deleteThis_Clicked(object sender, EventArgs e)
		{
			// BindingContext must be an Expense or null here, since any other type makes the cast
			// throw; with null, nothing is deleted.
			var templateEntry = (Expense)BindingContext;
			if (templateEntry != null)
			{
				routeTemmplatePage.DeleteDocumentTemplate(templateEntry);
			}
		}

		protected override void OnAppearing()
		{
			// Every += here is paired with a -= in OnDisappearing, so repeated appear cycles don't
			// pile up subscriptions and fire a handler more than once.
			editActions.Clicked += editActions_Clicked;
			deleteThis.Clicked += deleteThis_Clicked;
			base.OnAppearing();
		}

		protected override void OnDisappearing()
		{
			editActions.Clicked -= editActions_Clicked;
			deleteThis.Clicked -= deleteThis_Clicked;
			base.OnDisappearing();
		}

		void editActions_Clicked(object sender, EventArgs e)
		{
			// Same cast rule as in deleteThis_Clicked: a null context skips the edit.
			var templateEntry = (Expense)BindingContext;
			if (templateEntry != null)
			{
				routeTemmplatePage.EditAddress(templateEntry);
			}
		}

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();

			var template = (Expense)BindingContext;
			if (template != null)
			{
				// A reused cell first gets the regular view, description and actions back.
				if (View != mainView) { View = mainView; Height = -1; }
				// Fewer than two children means an earlier special-ID binding removed the
				// description, so it is put back with its default margin and height.
				if (descriptionStack.Children.Count < 2)
				{
					descriptionStack.Children.Insert(1, searchDescriptionLabel);
					descriptionStack.Margin = new Thickness(0, 5, 0, 0);
					descriptionStack.HeightRequest = HelperConstants.DocumentElementHeight - 10;
				}
				// Clearing and re-adding makes sure the save/map actions, or the empty list of a
				// separator, don't carry over from the previous item.
				ContextActions.Clear();
				ContextActions.Add(editActions);
				ContextActions.Add(deleteThis);

				// For this one fixed ExpenseId, the row shows only the header, shifted 10 down in
				// a 30-high stack, and offers save and map instead of edit and delete.
				if (template.ExpenseId == Guid.Parse("64D05DBE-3019-461A-8C8D-BA6DE74C814F"))
				{
					if (this.descriptionStack.Children.Count >= 2)
					{
						this.descriptionStack.Children.RemoveAt(1);
						this.descriptionStack.Margin = new Thickness(0, 10, 0, 0);
						this.descriptionStack.HeightRequest = 30;
					}
					// Removes actions from the front one at a time until the list is empty.
					while (ContextActions != null && ContextActions.Count() > 0)
					{
						ContextActions.RemoveAt(0);
					}
					ContextActions.Add(saveThis);
					ContextActions.Add(openMapAction);
				}
				else { 
					if (template.IsSeparator)
					{	
						// A separator swaps the whole view for the thin block and drops all
						// actions, leaving nothing to tap. A cell reused afterwards gets the
						// regular view back above.
						View = blockStack;
						Height = 5;
						while (ContextActions != null && ContextActions.Count() > 0)
						{
							ContextActions.RemoveAt(0);
						}
					}
				}
			}
		}
	}
}
