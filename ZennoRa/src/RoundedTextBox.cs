/*
 * Composes a rounded frame that holds either a plain DoneEntry or a DalrodexPasswordField, plus an
 * optional icon at the left. IsPasswordField decides which of the two is placed and which one
 * Text, Field, TextField and IsFieldEnabled use. SetTextBoxField removes the entry, the password
 * field and the icon, then adds them back for the current mode and icon. It runs at setup,
 * whenever an icon is set and whenever the mode changes. A tap anywhere on the control moves focus
 * into the active field.
 */
using System;
using Xamarin.Forms;

namespace ZennoRa
{
	public class RoundedTextBox : AbsoluteLayout
	{
		TapGestureRecognizer actionItemImageRecognizer;
		RoundedFrameBox roundedFrameBox;
		DoneEntry entryValue;
		DalrodexPasswordField passwordValue;
		Image entryImage;
		string placeholderText = string.Empty;

		double textBoxWidth;
		double textBoxHeight;

		bool isPasswordField;

		public RoundedTextBox()
		{
			InitializeRoundedTextBox();
			SetupRoundedTextBox();
		}

		void InitializeRoundedTextBox()
		{
			switch (Device.RuntimePlatform)
			{
				// Only Android and iOS set a size here. The frame, both field widths and the later
				// positions all derive from it.
				case "Android": textBoxHeight = 72; textBoxWidth = App.PageWidth - 45; break;
				case "iOS": textBoxHeight = 72; textBoxWidth = App.PageWidth - 45; break;
			}
			roundedFrameBox = new RoundedFrameBox(RoundedFrameBox.RoundedFrameBoxType.Rectangle, textBoxWidth, textBoxHeight) { IsTextBox = true };

			entryImage = new Image { WidthRequest = 20, HeightRequest = 20, HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Start, Margin = new Thickness(0, 0, 0, 0) };

			entryValue = new DoneEntry { WidthRequest = textBoxWidth - 20 };
			passwordValue = new DalrodexPasswordField() { IsFieldEnabled = false, FieldWidth = textBoxWidth - 20, HeightRequest = textBoxHeight };

			actionItemImageRecognizer = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
			// Focus goes to the field that matches the current mode, so tapping the frame or icon
			// area lands in the active field.
			actionItemImageRecognizer.Command = new Command(async () =>
			{

				if (IsPasswordField)
				{
					passwordValue.Focus();
				}
				else
				{
					entryValue.Focus();
				}
			});
			GestureRecognizers.Add(actionItemImageRecognizer);
		}

		void SetupRoundedTextBox()
		{
			Children.Add(roundedFrameBox, new Point(0, 0));
			SetTextBoxField();
		}

		public ImageSource TextBoxImageSource
		{
			set
			{
				entryImage.Source = value;
				SetTextBoxField();
			}
		}

		public Entry TextField
		{
			get
			{
				if (IsPasswordField)
					return passwordValue.TextField;
				else
					return entryValue;
			}
		}

		public Keyboard KeyBoardType
		{
			set
			{
				// Applies only to the plain entry.
				entryValue.Keyboard = value;
			}
		}

		public bool IsFieldEnabled
		{
			get 
			{
				if (IsPasswordField)
					return passwordValue.IsFieldEnabled;
				else
					return entryValue.IsEnabled;
			}
			set
			{
				if (IsPasswordField)
					passwordValue.IsFieldEnabled = value;
				else
					entryValue.IsEnabled = value;
			}
		}

		void SetTextBoxField()
		{
			// Removing all three first keeps repeated calls from adding duplicates or leaving the
			// inactive field in place.
			if (Children.Contains(entryValue))
				Children.Remove(entryValue);

			if (Children.Contains(passwordValue))
				Children.Remove(passwordValue);

			if (Children.Contains(entryImage))
				Children.Remove(entryImage);

			double yPasswordPos;
			double xPasswordPos;
			double yEntryPos;
			double xEntryPos;

			switch (Device.RuntimePlatform)
			{
				case "iOS":  
					xEntryPos = 50; 
					xPasswordPos = 50;
					yEntryPos = 3;
					yPasswordPos = 3;
					break;
				case "Android":   
					xEntryPos = 45; 
					xPasswordPos = 45;
					yEntryPos = 0;
					yPasswordPos = 0;
					break;
				default: xEntryPos = 50; xPasswordPos = 50; yEntryPos = 5; yPasswordPos = 5; break;
				
			}

			// With an icon, the icon sits at (10, 25) and the field starts at x 50 on iOS or 45 on
			// Android. Without an icon, the field shifts 40 left, to x 10 or 5.
			if (entryImage.Source != null)
			{
				Children.Add(entryImage, new Rectangle(10, 25, 20, 20));
				if (IsPasswordField)
					Children.Add(passwordValue, new Rectangle(xPasswordPos, yPasswordPos, textBoxWidth - 30, textBoxHeight));
				else
				Children.Add(entryValue, new Rectangle(xEntryPos, yEntryPos, textBoxWidth - 30, textBoxHeight));
				
			}
			else
			{
				if (IsPasswordField)
					Children.Add(passwordValue, new Point(xPasswordPos - 40, yPasswordPos));					
				else
					Children.Add(entryValue, new Point(xEntryPos - 40, yEntryPos));
			}
		}

		// Properties
		public string TextBoxPlaceholder
		{
			set 
			{
				placeholderText = value;
				// Set on both fields so the placeholder stays after a later change of
				// IsPasswordField.
				passwordValue.Placeholder = value;
				entryValue.Placeholder = value;
			}
		}

		public bool IsPasswordField
		{
			get { return isPasswordField; }
			set 
			{ 
				isPasswordField = value;
				// Places the children again so the newly chosen field is the one shown.
				SetTextBoxField();
			}
		}

		public Entry Field
		{
			get
			{
				if (IsPasswordField)
					return passwordValue.TextField;
				else
					return entryValue;
			}
		}

		public double BoxHeight
		{
			get { return textBoxHeight; }
		}

		public string Text
		{
			get 
			{
				if (IsPasswordField)
					return passwordValue.Text;
				else
					return entryValue.Text; 
			}
			set
			{
				if (IsPasswordField)
					passwordValue.Text = value;
				else
					entryValue.Text = value;
			}
		}
	}
}
