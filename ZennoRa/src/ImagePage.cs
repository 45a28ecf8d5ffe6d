/*
 * Shows one attachment image full screen in a pinch-zoom view under a custom top bar, with delete
 * paths when the page is editable. The top-bar delete uses the _ThumpnailAttachment or the
 * _BrowseQuickImagePage/QuickImageDetails pair, which callers set after construction. The toolbar
 * delete, after confirmation, strips the image from the expense, removes its list entry, saves and
 * pops the page. SetFilePath finds the real image file behind a ".thm" path and stores it in
 * filePath. The finalizer deletes that file if deleteImage was set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

using Xamarin.Forms;
using ZennoRa.Custom_Controls;
using ZennoRa.Resx;


namespace ZennoRa
{
	class ImagePage : ContentPage
	{
		DocumentPageTopBar pageTopBar;

		PinchImage          imageBox;

		/// <summary>
		/// Set only by a confirmed toolbar delete, and read by the finalizer to decide whether the
		/// file is removed.
		/// </summary>
		bool deleteImage;

		bool isQuickImageFile;

		/// <summary>
		/// Rewritten by SetFilePath for every candidate extension, so if no candidate exists it
		/// still holds the last one tried.
		/// </summary>
		string filePath;


		public ImagePage (               Expense          expense,
			                             string           imagePath,
			            ObservableCollection<ImageCellContent> imageList,
			                             ImageCellContent imageElement,
			                    bool     isImageEditable,
			                    bool     isQuickImageFile = false)
		{
			if ( Device.OS == TargetPlatform.iOS ) {
				
				// iOS gets an empty back-button title, and Android gets a title of spaces instead.
				NavigationPage.SetBackButtonTitle(this, "");
			} else
			if ( Device.OS == TargetPlatform.Android ) {

				Title = "       ";
			}

			this.isQuickImageFile = isQuickImageFile;

			bool _IsEditable = isImageEditable;

			pageTopBar = new DocumentPageTopBar (DalrodexResources.Attachment_PageTitle) 
			             {
				LeftButtonActionText = DalrodexResources.HeaderAction_Back_Title,
			};

			pageTopBar.LeftButtonAction = async () =>
			{
				await Navigation.PopModalAsync (true);
			};

			if ( _IsEditable ) {
				pageTopBar.RightButtonActionText = DalrodexResources.HeaderAction_Delete_Title;

				// The properties are read when the button is pressed, not here. An attachment
				// takes precedence over a quick image, and if neither is set the press does
				// nothing and the page stays open.
				pageTopBar.RightButtonAction = async () =>
				{
					if ( _ThumpnailAttachment != null ) {
						_ThumpnailAttachment.DeleteAttachment ();

						await Navigation.PopModalAsync (true);
					} else {

						if (_BrowseQuickImagePage != null && QuickImageDetails != null) {
							_BrowseQuickImagePage.DeleteQuickImage (QuickImageDetails);

							await Navigation.PopModalAsync (true);
						}
					}
				};
			}


			double imageBoxWidth  = App.PageWidth;
			double imageBoxHeight = App.PageHeight;

			imageBox = new PinchImage { HeightRequest = imageBoxHeight, WidthRequest = imageBoxWidth };

			// SetFilePath is async void, so the constructor carries on at once and the image
			// appears only when the file lookup finishes.
			SetFilePath ( imagePath );

			if ( _IsEditable ) {
				var deleteDocumentImageToolbarItem = new ToolbarItem {
					Text = DalrodexResources.ToolbarButton_DeleteImage,
					Icon = (FileImageSource)Device.OnPlatform<string> ( "discard.png", 
																		"ic_action_discard.png",
																		"Assets/delete.png"),
					Order = ToolbarItemOrder.Primary
				};

				deleteDocumentImageToolbarItem.Clicked += async (sender, args) =>
				{
					var deleteImageConfirmed = await DisplayAlert (
						DalrodexResources.ImagePageTitle, 
						DalrodexResources.DeleteImage_Confirm, 
						DalrodexResources.MessageConfirm_Yes, 
						DalrodexResources.MessageConfirm_No
					);

					if ( deleteImageConfirmed ) {
						deleteImage = true;

						// Clears the displayed image before the expense and list entry are
						// changed.
						imageBox.Source = new FileImageSource { File = "" };

						// Example: "/docs/a12.jpg" gives index 9 and "/docs/a12". With no
						// extension, GetExtension returns "", IndexOf returns 0, and the path is
						// kept whole.
						int indexOfExtension = filePath.IndexOf (Path.GetExtension (filePath));

						string cuttedFilePath = indexOfExtension > 0 ? filePath.Remove ( indexOfExtension ) : filePath;

						expense.ClearImage    ( cuttedFilePath );

						imageList.Remove      ( imageElement );

						// The expense is saved before the page is popped, and this path uses
						// PopAsync while the top-bar actions use PopModalAsync.
						await expense.SaveLocalAsync ();
						await Navigation.PopAsync    ();
					}
				};

				ToolbarItems.Add ( deleteDocumentImageToolbarItem );
			}


			Grid imageGrid = new Grid { Padding = new Thickness ( 20 ) };
			imageGrid.Children.Add ( imageBox );


            AbsoluteLayout imagePageLayout = new AbsoluteLayout();

			imagePageLayout.Children.Add ( pageTopBar , 
                                           new Rectangle ( 0, 
                                                           0, 
                                                           App.PageWidth, 
                                                           HelperConstants.DocumentPageTopBarHeight ) , 
                                           AbsoluteLayoutFlags.None);

			imagePageLayout.Children.Add ( imageGrid , 
                                           new Rectangle ( 0, 
			                                               HelperConstants.DocumentPageTopBarHeight + 1, 
                                                           App.PageWidth, 
			                                               App.PageHeight - HelperConstants.DocumentPageTopBarHeight - 1 ), 
                                           AbsoluteLayoutFlags.None);

			Content = imagePageLayout;
		}


        async void SetFilePath ( string _ImagePath )
        {
			// Each allowed extension replaces ".thm" in turn, and the first file found wins. For
			// example, "a12.thm" with ".jpg" tried first becomes "a12.jpg". A quick-image file is
			// checked only with ExistsQuickImageAsync and any other file only with ExistsAsync. If
			// nothing matches, the source stays unset.
			foreach ( string ext in DataStructure.AllowedImageExtensionList )
			{
				filePath = _ImagePath.Replace ( ".thm", ext );

				string filename = Path.GetFileName ( filePath );

				bool fileExists = isQuickImageFile ? await FileHelper.ExistsQuickImageAsync ( filename ) : false;

				if ( !fileExists ) {
					fileExists = !isQuickImageFile     ? await FileHelper.ExistsAsync           ( filename ) : false;
				}

                if ( fileExists ) {
                    imageBox.Source = Xamarin.Forms.ImageSource.FromFile ( filePath );

					return;
                }
			}
		}


		public QuickImageDescription QuickImageDetails { set; get; }


		public BrowseQuickImagePage _BrowseQuickImagePage { set; get; }

		public ThumpnailAttachment  _ThumpnailAttachment  { set; get; }


		protected override void OnDisappearing()
		{
			// Releases the shown image whenever the page leaves the screen.
			imageBox.Source = new FileImageSource { File = "" };
		}


		~ImagePage()
		{
			if ( deleteImage )
			{
				// Only the file name is passed, so FileHelper locates the file by name.
				FileHelper.DeleteFileAsync ( Path.GetFileName ( filePath ) );
			}
		}
	}
}
