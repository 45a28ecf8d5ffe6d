/*
 * Tappable checkbox made of an image and a caption label in a horizontal stack. CheckBoxState
 * selects one of three images (0 unchecked, 1 checked, 2 partially checked) in a normal or white
 * variant. A tap runs the Action given to CheckboxAction through a single-tap recognizer on the
 * whole control. The tap itself never changes the state, so that action has to set CheckBoxState.
 */
using System;
using Xamarin.Forms;
using static Xamarin.Forms.DependencyService;

namespace ZennoRa
{
	public class CheckBox2 : AbsoluteLayout
	{
		private TapGestureRecognizer checkboxRecognizer;
		private Image checkboxImage;
		private Label checkboxCaptionLabel;
		private string checkboxString;
		private int checkboxState;
		private bool whiteTheme;

		public CheckBox2(string captionString, bool whiteTheme = false)
		{
			this.whiteTheme = whiteTheme;
			checkboxImage = new Image
			{
				HorizontalOptions = LayoutOptions.Start,
				VerticalOptions = LayoutOptions.Start,
				Margin = new Thickness(0,5,5,5),
				HeightRequest = 30,
				WidthRequest = 30,
				BackgroundColor = Color.Transparent
			};
			//-------------------------------------------
			HeightRequest = 30;
			// Label height copies the 30 just assigned to the control, so HeightRequest must be
			// set first.
			checkboxCaptionLabel = new Label
			{
				HeightRequest = this.HeightRequest,
				VerticalTextAlignment = TextAlignment.Center,
				Text = captionString
			};
			// Both platforms get 15; any other platform keeps the label's default size until
			// CheckboxFontSize is set.
			switch (Device.RuntimePlatform)
			{
				case "iOS":
					checkboxCaptionLabel.FontSize = 15;
					break;
				case "Android":
					checkboxCaptionLabel.FontSize = 15;
					break;
			}
			checkboxState = 0;
			// Draws the unchecked image at construction, since no image source is set before this
			// call.
			SetCheckboxState(checkboxState);
			//------------------------------------
			checkboxRecognizer = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
			GestureRecognizers.Add(checkboxRecognizer);
			//------------------------------------
			var stackLayout = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				Spacing = 2,
				Children =
				{
					checkboxImage,
					checkboxCaptionLabel,
				}
			};

			Children.Add(stackLayout,new Point(0,0));
		}

		private void SetCheckboxAction(Action action)
		{
			// Each assignment replaces the previous command, so only the latest action runs on
			// tap.
			checkboxRecognizer.Command = new Command(action);
		}

		private void SetCheckboxState(int checkboxState)
		{
			switch (checkboxState)
			{
				case 0:
					this.checkboxState = checkboxState;
					checkboxImage.Source = whiteTheme ? ImageSource.FromFile("checkbox_unchecked_white.png") : ImageSource.FromFile("checkbox_unchecked.png"); 
					break;
				case 1:
					this.checkboxState = checkboxState;
					checkboxImage.Source = whiteTheme ? ImageSource.FromFile("checkbox_checked_white.png") : ImageSource.FromFile("checkbox_checked.png");
					break;
				case 2:
					this.checkboxState = checkboxState;
					checkboxImage.Source = whiteTheme ? ImageSource.FromFile("checkbox_partialchecked_white.png") : ImageSource.FromFile("checkbox_partialchecked.png");
					break;
				default:
					// Out-of-range input is normalised. Setting CheckBoxState to 5 stores 0 and
					// shows the unchecked image, so reading it back gives 0.
					this.checkboxState = 0;
                    checkboxImage.Source = whiteTheme ? ImageSource.FromFile("checkbox_unchecked_white.png") : ImageSource.FromFile("checkbox_unchecked.png");
                    break;
			}
		}

		public int CheckBoxState { get => checkboxState; set => SetCheckboxState(value); }

		public double CheckboxFontSize { get => checkboxCaptionLabel.FontSize; set => checkboxCaptionLabel.FontSize = value; }

		public string CheckBoxCaption { get => checkboxCaptionLabel.Text; set => checkboxCaptionLabel.Text = value;}

		public Color FontColor { get => checkboxCaptionLabel.TextColor; set => checkboxCaptionLabel.TextColor = value; }

		public Action CheckboxAction { set => SetCheckboxAction(value);}
	}





}
