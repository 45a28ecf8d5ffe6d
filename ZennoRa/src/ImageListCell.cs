/*
 * Builds one row of the quick-image browser list: a checkbox image, a 90×90 thumbnail and a date
 * label in a three-column grid, with an underline drawn below. Its bindings need a BindingContext
 * that exposes QuickImageSource, SelectedImage and CreationDateTime. The delete, show and location
 * context actions cast that context to QuickImageDescription and pass it to the owning
 * BrowseQuickImagePage. The finalizer detaches the three menu handlers.
 */
using System;

using Xamarin.Forms;


using ZennoRa.Custom_Controls;
using ZennoRa.Resx;

namespace ZennoRa
{
    public class ImageListCell : ViewCell
    {
        Image  imageCell;
        Image  checkboxImage;

        Label  imageFileInfo;

        MenuItem deleteAction;
        MenuItem detailsAction;
        MenuItem locationAction;

        /// <summary>
        /// The page that receives the context actions; each handler does nothing if this is null.
        /// </summary>
        BrowseQuickImagePage imageBrowserPage;


        public ImageListCell ( BrowseQuickImagePage imageListPage )
        {
            imageBrowserPage = imageListPage;

            imageCell = new Image
                        { 
                HorizontalOptions = LayoutOptions.Center, 
                VerticalOptions   = LayoutOptions.Center, 
                WidthRequest      = 90,
                HeightRequest     = 90,
				Aspect            = Aspect.AspectFit
            };

            imageCell.SetBinding ( Image.SourceProperty, "QuickImageSource" );

			StackLayout svImage = new StackLayout
								  {
								WidthRequest          = 100,
                                HeightRequest         = 100,
                                Padding		          = new Thickness ( 0, 5, 5, 0 ),
                                Children              = { imageCell }
            };


            checkboxImage = new Image
                            { 
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions   = LayoutOptions.Center,
                HeightRequest     = 25,
                WidthRequest      = 25,
                BackgroundColor   = Color.Transparent,
                Source            = ImageSource.FromFile ("checkbox_unchecked.png")
            };

            // The file source set above is only the starting image, and this binding replaces it
            // once a context with SelectedImage is bound.
            checkboxImage.SetBinding ( Image.SourceProperty, "SelectedImage" );


			imageFileInfo = new Label
							{
                HeightRequest     = 100,
                VerticalTextAlignment   = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start
            };

            imageFileInfo.SetBinding ( Label.TextProperty, "CreationDateTime" );


            //**********************************Menu des Zelleintrags

            deleteAction = new MenuItem { Text = DalrodexResources.ActionMenu_Delete, IsDestructive = true };
            deleteAction.Clicked += DeleteAction_Clicked;

			detailsAction = new MenuItem { Text = DalrodexResources.ActionMenu_Show };
			detailsAction.Clicked += DetailsAction_Clicked;

			locationAction = new MenuItem { Text = DalrodexResources.Permission_Location };
			locationAction.Clicked += LocationAction_Clicked;

            // The order of these calls is the order of the items in the context menu, so Delete
            // comes first.
            ContextActions.Add ( deleteAction );
			ContextActions.Add ( detailsAction );
            ContextActions.Add ( locationAction );

			//**********************************Menu des Zelleintrags . ENDE

			double gridWidth = App.PageWidth - 10; 

			double imageWidth = 100;
			double checkboxWidth = 25;

			// Example: with PageWidth 360 the grid is 350 wide, so 350 − 100 − 25 = 225. This is
			// used as a star weight, and since it is the only star column it gets whatever width
			// the two absolute columns leave.
			double infoTextWidth = gridWidth - imageWidth - checkboxWidth;

			Grid ListGrid = new Grid
			{
				ColumnSpacing = 5,

				ColumnDefinitions =
				{
					new ColumnDefinition { Width = new GridLength (       checkboxWidth , GridUnitType.Absolute ) },
					new ColumnDefinition { Width = new GridLength (         imageWidth  , GridUnitType.Absolute ) },
					new ColumnDefinition { Width = new GridLength (       infoTextWidth , GridUnitType.Star ) },
				}
			};

			// The columns hold checkbox, thumbnail and text, in that order, which differs from the
			// order in which the views are created.
			ListGrid.Children.Add ( checkboxImage,    0, 0);
			ListGrid.Children.Add ( svImage,          1, 0 );
			ListGrid.Children.Add ( imageFileInfo,    2, 0 );


			var imageCellLine = new DalrodexUnderline ( 1 , App.PageWidth , HelperConstants.ColorListSeperatorLine );


			AbsoluteLayout imageLayout = new AbsoluteLayout
                                         {
				WidthRequest    = App.PageWidth,
                HeightRequest   = 100,
                BackgroundColor = Color.White
            };

			// The 5-unit left offset matches the 10 taken from PageWidth for gridWidth.
			imageLayout.Children.Add ( ListGrid,                        new Point (  5, 0 ) );

			// The underline sits at the bottom edge of the 100-high row, at y 100 on iOS and y 99
			// on Android, and other platforms get no line.
			switch ( Device.RuntimePlatform )
			{
				case Device.iOS:
					imageLayout.Children.Add ( imageCellLine,               new Point (  0, 100 ) );
					break;

				case Device.Android:
					imageLayout.Children.Add ( imageCellLine,               new Point (  0, 99 ) );
					break;
			}
			


			View = imageLayout;
        }


		~ImageListCell()
	    {
			 deleteAction.Clicked -= DeleteAction_Clicked;

			 detailsAction.Clicked -= DetailsAction_Clicked;

			 locationAction.Clicked -= LocationAction_Clicked;
		}


		void LocationAction_Clicked ( object sender , EventArgs e )
		{
			// A direct cast, so a BindingContext of any other type throws here, while a null
			// context passes null on to the page.
			var imageCell = (QuickImageDescription)BindingContext;

			if ( imageBrowserPage != null )
			{
				imageBrowserPage.ShowImageLocationMap ( imageCell );
			}
		}


		void DetailsAction_Clicked ( object sender , EventArgs e )
		{
			var imageCell = (QuickImageDescription)BindingContext;

            if (imageBrowserPage != null)
            {
                imageBrowserPage.ShowImage(imageCell);
            }
		}


		void DeleteAction_Clicked ( object sender , EventArgs e )
		{
			var imageCell = (QuickImageDescription)BindingContext;

			if ( imageBrowserPage != null )
			{
				imageBrowserPage.DeleteQuickImage ( imageCell );
			}
		}


		protected override void OnBindingContextChanged ()
        {
			base.OnBindingContextChanged ();
		}
    }
}
