/*
 * Builds a tappable start-page tile: a RoundedFrameBox background, a stack holding an icon and a
 * caption, and transparent BoxViews on top that carry the tap gestures. The constructor sizes the
 * tile at height 72 and at the page width less 45, then adds the background, the description stack
 * and the primary tap box. Setting ActionShape resizes the tile through ActionSize, arranges its
 * content in SetupActionLayout and rebuilds the tap boxes in AddTapBoxs. Setting MainAction or
 * SecundaryAction also rebuilds the tap boxes. When the shape is a circle and
 * IsDobbeltActionIfOnlyOne is set, the tile splits into an upper primary half and a lower
 * secondary half, each running its own action. Circle sizing reads _MainPageTemplate, so that
 * property must be assigned before ActionShape is set to Circle.
 */
using System;

using Xamarin.Forms;

namespace ZennoRa
{
	public class StartPageAction : AbsoluteLayout
	{
		/// <summary>
		/// Integer codes for ActionShape. Any other value changes no box settings, but layout and
		/// tap boxes are still rebuilt.
		/// </summary>
		public struct ActionShapeStyle
		{
			public const int Rectangular = 1;
			public const int Circle = 2;
		}

		/// <summary>
		/// Integer codes for ActionSize. Small is a square of actionHeight. Medium is
		/// maxActionWidth less actionHeight and a platform gap. Large is maxActionWidth.
		/// </summary>
		public struct ActionStyle
		{
			public const int Small = 1;
			public const int Medium = 2;
			public const int Large = 3;
		}

		/// <summary>
		/// Keeps the recognizers that are currently attached, so AddTapBoxs can detach them before
		/// it re-adds the boxes.
		/// </summary>
		TapGestureRecognizer actionItemImageRecognizerPrimary;
		TapGestureRecognizer actionItemImageRecognizerSecundary;
		BoxView tapBoxPrimary;
		BoxView tapBoxSecundary;
		/// <summary>
		/// The full available width, which is the page width less 45. It is used as the Large width
		/// and as the starting width of the tap boxes.
		/// </summary>
		double maxActionWidth;
		StackLayout actionDescription;
		RoundedFrameBox actionBox;
		double actionHeight;
		double actionWidth;
		Image actionImagePrimary;
		Image actionImageSecundary;
		LabelActionCaption actionCaption;
		Action mainPageAction;
		Action secundaryPageAction;
		/// <summary>
		/// The last ActionStyle code. ActionShape applies it again, so changing the shape keeps the
		/// chosen size.
		/// </summary>
		int actionSize;
		int actionShape;
		/// <summary>
		/// isCircle only chooses the RoundedFrameBox type at construction. Later shape changes go
		/// through ActionShape.
		/// </summary>
		bool isCircle;
		bool highContrastShadow;

		/// <summary>
		/// Starts as a Small tile with no actions. ActionSize is not applied here, so the box keeps
		/// its full construction width until ActionShape or ActionSize is set.
		/// </summary>
		public StartPageAction(bool isCircle = false, bool highContrastShadow = false)
		{
			this.highContrastShadow = highContrastShadow;
			actionSize = ActionStyle.Small;
			this.isCircle = isCircle;

			InitializeStartPageAction();
			SetupStartPageAction();
		}

		/// <summary>
		/// Android and iOS set the same height and width.
		/// </summary>
		void InitializeStartPageAction()
		{
			switch (Device.RuntimePlatform)
			{
				case Device.Android:
					actionHeight = 72;
					maxActionWidth = App.PageWidth - 45;
					break;

				case Device.iOS:
					actionHeight = 72;
					maxActionWidth = App.PageWidth - 45;
					break;
			}

			tapBoxPrimary = new BoxView
			{
				HeightRequest = actionHeight,
				WidthRequest = maxActionWidth,
				Color = Color.Transparent
			};

			tapBoxSecundary = new BoxView
			{
				HeightRequest = actionHeight,
				WidthRequest = maxActionWidth,
				Color = Color.Transparent
			};

			// The tile starts at full width until ActionSize narrows it.
			actionWidth = maxActionWidth;

			actionDescription = new StackLayout
			{
				Padding = new Thickness(0),
				Orientation = StackOrientation.Horizontal,
				Spacing = 5
			};

			actionImagePrimary = new Image
			{
				WidthRequest = 25,
				HeightRequest = 25
			};

			// The secondary icon stays hidden until the divided-circle branch of SetupActionLayout
			// shows it.
			actionImageSecundary = new Image
			{
				WidthRequest = 50,
				HeightRequest = 50,
				IsVisible = false
			};

			// The caption width leaves 60 units for the icon and spacing. On a 400-unit page it is
			// 355 - 60 = 295.
			actionCaption = new LabelActionCaption
			{
				VerticalTextAlignment = TextAlignment.Center,
				WidthRequest = actionWidth - 60
			};
			ActionCaption = String.Empty;

			// The constructor flag chooses between a circle and a rounded rectangle; the
			// shadow-contrast flag is passed straight through.
			actionBox = new RoundedFrameBox(isCircle ? RoundedFrameBox.RoundedFrameBoxType.Circle : RoundedFrameBox.RoundedFrameBoxType.RoundedRectangle, actionWidth, actionHeight, true, highContrastShadow)
			{
				BoxColor = HelperConstants.ColorForegroundBlue
			};
		}

		/// <summary>
		/// Stacking order matters: background first, then icon and caption, then the transparent
		/// primary tap box on top, so taps land on the box rather than on the content.
		/// </summary>
		void SetupStartPageAction()
		{
			base.Children.Add(actionBox, new Point(0, 0));
			actionDescription.Children.Add(actionImagePrimary);
			actionDescription.Children.Add(actionCaption);
			// The content sits 15 units in from the left and a third of the height down, for
			// example y = 24 for a 72-unit tile.
			base.Children.Add(actionDescription, new Point(15, actionHeight / 3));

			base.Children.Add(tapBoxPrimary, new Point(0, 0));
		}

		/// <summary>
		/// Rebuilds the tap areas from scratch. It detaches the old recognizers, removes both
		/// boxes, resizes them to the current actionBox size, re-adds them above the content and
		/// attaches fresh gestures. Because it removes before adding, calling it again after each
		/// shape or action change does not stack duplicate boxes.
		/// </summary>
		void AddTapBoxs()
		{
			if (actionItemImageRecognizerPrimary != null && tapBoxPrimary.GestureRecognizers.Contains(actionItemImageRecognizerPrimary))
			{
				tapBoxPrimary.GestureRecognizers.Remove(actionItemImageRecognizerPrimary);
			}

			if (base.Children.Contains(tapBoxPrimary))
			{
				base.Children.Remove(tapBoxPrimary);
			}

			if (actionItemImageRecognizerSecundary != null && tapBoxSecundary.GestureRecognizers.Contains(actionItemImageRecognizerSecundary))
			{
				tapBoxSecundary.GestureRecognizers.Remove(actionItemImageRecognizerSecundary);
			}

			if (base.Children.Contains(tapBoxSecundary))
			{
				base.Children.Remove(tapBoxSecundary);
			}

			// Uses the tile's current size, so the tap areas follow ActionSize. The fields are
			// used only when actionBox is null.
			double actualHeight = actionBox == null ? actionHeight : actionBox.HeightRequest;
			double actualWidth = actionBox == null ? actionWidth : actionBox.WidthRequest;

			// Split case. For example, with a 120-unit circle the primary box covers y 0 to 60 and
			// the secondary box covers y 60 to 120.
			if (IsDobbeltActionIfOnlyOne == true && ActionShape == ActionShapeStyle.Circle)
			{
				tapBoxPrimary.WidthRequest = actualWidth;
				tapBoxPrimary.HeightRequest = actualHeight / 2;
				tapBoxSecundary.WidthRequest = actualWidth;
				tapBoxSecundary.HeightRequest = actualHeight / 2;
				tapBoxSecundary.IsVisible = true;

				base.Children.Add(tapBoxPrimary, new Point(0, 0));
				base.Children.Add(tapBoxSecundary, new Point(0, actualHeight / 2));
			}
			else
			{
				// Single tap area over the whole tile. The secondary box is hidden and not added
				// back to the layout.
				tapBoxPrimary.WidthRequest = actualWidth;
				tapBoxPrimary.HeightRequest = actualHeight;
				tapBoxSecundary.IsVisible = false;

				base.Children.Add(tapBoxPrimary, new Point(0, 0));
			}

			// Runs after the boxes have been re-added. Each setup is skipped while its action is
			// null.
			SetupTabGesturePrimary();
			SetupTabGestureSecundary();
		}

		/// <summary>
		/// Swaps in a new icon-only description stack at x = 25, so a Small tile drops its caption.
		/// It does nothing if the description is not currently in the layout. Later changes to
		/// actionDescription act on this new stack.
		/// </summary>
		void SetActionIconForSmall()
		{
			if (base.Children.Contains(actionDescription))
			{
				base.Children.Remove(actionDescription);
				actionDescription = new StackLayout
				{
					Orientation = StackOrientation.Horizontal
				};

				actionDescription.Children.Add(actionImagePrimary);
				base.Children.Add(actionDescription, new Point(25, actionHeight / 3));
			}
		}

		/// <summary>
		/// Clears the primary box's gestures, then adds two single-tap recognizers: one runs
		/// MainAction and the other hides the template's quick image control.
		/// </summary>
		void SetupTabGesturePrimary()
		{
			if (mainPageAction != null)
			{
				tapBoxPrimary.GestureRecognizers.Clear();

				actionItemImageRecognizerPrimary = new TapGestureRecognizer
				{
					NumberOfTapsRequired = 1
				};

				TapGestureRecognizer hideQuickIconRecognizer = new TapGestureRecognizer
				{
					NumberOfTapsRequired = 1,
					Command = new Command(async () =>
					{
						// Skipped when no template has been assigned.
						if (_MainPageTemplate != null)
						{
							_MainPageTemplate.QuickImageControlVisibility(false);
						}
					})
				};

				actionItemImageRecognizerPrimary.Command = new Command(mainPageAction);

				tapBoxPrimary.GestureRecognizers.Add(actionItemImageRecognizerPrimary);
				tapBoxPrimary.GestureRecognizers.Add(hideQuickIconRecognizer);
			}
		}

		/// <summary>
		/// Works like the primary setup, but runs SecundaryAction from the lower tap box.
		/// </summary>
		void SetupTabGestureSecundary()
		{
			if (secundaryPageAction != null)
			{
				tapBoxSecundary.GestureRecognizers.Clear();

				actionItemImageRecognizerSecundary = new TapGestureRecognizer
				{
					NumberOfTapsRequired = 1
				};

				TapGestureRecognizer hideQuickIconRecognizer = new TapGestureRecognizer
				{
					NumberOfTapsRequired = 1,
					Command = new Command(async () =>
					{
						if (_MainPageTemplate != null)
						{
							_MainPageTemplate.QuickImageControlVisibility(false);
						}
					})
				};

				actionItemImageRecognizerSecundary.Command = new Command(secundaryPageAction);

				tapBoxSecundary.GestureRecognizers.Add(actionItemImageRecognizerSecundary);
				tapBoxSecundary.GestureRecognizers.Add(hideQuickIconRecognizer);
			}
		}

		/// <summary>
		/// Clears the current description stack and refills it: caption before icon when true (text
		/// aligned to the end), icon before caption when false. A later Small ActionSize replaces
		/// the stack and discards this order.
		/// </summary>
		public bool ActionCaptionRightAlignment
		{
			set
			{
				actionDescription.Children.Clear();

				if (value == true)
				{
					actionCaption.HorizontalTextAlignment = TextAlignment.End;

					actionDescription.Children.Add(actionCaption);
					actionDescription.Children.Add(actionImagePrimary);
				}
				else
				{
					actionCaption.HorizontalTextAlignment = TextAlignment.Start;

					actionDescription.Children.Add(actionImagePrimary);
					actionDescription.Children.Add(actionCaption);
				}
			}
		}

		/// <summary>
		/// Read only when ActionShape is set and when the tap boxes are rebuilt, and it only
		/// matters for circles. Set it before ActionShape.
		/// </summary>
		public bool IsDobbeltActionIfOnlyOne { get; set; }

		/// <summary>
		/// Arranges the content for the current shape. A circle sets the divided colour, removes
		/// any previous secondary icon and recalculates the padding. A rectangle only removes the
		/// secondary icon and turns off the divided colour.
		/// </summary>
		void SetupActionLayout()
		{
			if (ActionShape == ActionShapeStyle.Circle)
			{
				actionBox.SetDividedColor(IsDobbeltActionIfOnlyOne);
				if (base.Children.Contains(actionImageSecundary))
				{
					base.Children.Remove(actionImageSecundary);
				}
				if (IsDobbeltActionIfOnlyOne == false)
				{
					// Moves the content down by half the diameter less 60, never below 0. For
					// example, a diameter of 160 gives 20. Both platforms get the same value.
					double topPaddingMediumIOS = Math.Max(((HelperConstants.OneSizeCircleActionDiameter / 2) - 60), 0);
					double rightPaddingMediumIOS = Math.Max(((HelperConstants.OneSizeCircleActionDiameter / 2) - 60), 0);
					double leftTextPadding = 15;
					actionDescription.Padding = new Thickness(
						leftTextPadding,
						Device.RuntimePlatform == Device.iOS ? rightPaddingMediumIOS : topPaddingMediumIOS,
						0,
						0);
				}
				else
				{
					// In a divided circle the content belongs to the upper half, so the offset
					// uses a quarter of the diameter. For example, 160/4 - 60 is clamped to 0.
					double topPaddingMediumIOS = Math.Max(((HelperConstants.OneSizeCircleActionDiameter / 4) - 60), 0);
					double rightPaddingMediumIOS = Math.Max(((HelperConstants.OneSizeCircleActionDiameter / 4) - 60), 0);
					double leftTextPadding = 15;

					actionDescription.Padding = new Thickness(
						leftTextPadding,
						Device.RuntimePlatform == Device.iOS ? rightPaddingMediumIOS : topPaddingMediumIOS,
						0,
						0);

					actionImageSecundary.IsVisible = true;

					// The secondary icon's top is three quarters of the diameter less 30. For
					// example, 80 + 40 - 30 = 90 for a diameter of 160.
					double imageTopMarginMediumIOS = 
						Math.Max(((HelperConstants.OneSizeCircleActionDiameter / 2) + (HelperConstants.OneSizeCircleActionDiameter / 4) - 30), 0);
					double imageLeftMarginMediumIOS = 
						Math.Max(((HelperConstants.OneSizeCircleActionDiameter / 2) + (HelperConstants.OneSizeCircleActionDiameter / 4) - 30), 0);
					// Centres the 50-unit icon horizontally using the template's diameter, for
					// example 160/2 - 25 = 55.
					double imageLeftMarginMediumAndroid = (_MainPageTemplate.OneSizeCircleActionDiameter / 2) - 25;

					base.Children.Add(
						actionImageSecundary,
						new Point(
							imageLeftMarginMediumAndroid,
							Device.RuntimePlatform == Device.iOS ? imageLeftMarginMediumIOS : imageTopMarginMediumIOS)
						);
				}
			}
			else
			{
				if (base.Children.Contains(actionImageSecundary))
				{
					base.Children.Remove(actionImageSecundary);
				}
				actionBox.SetDividedColor(false);
			}
		}

		/// <summary>
		/// Applying a shape sets the icon size, stack orientation and caption alignment. It then
		/// reapplies the stored size, so circle sizing takes effect, and finally rebuilds the
		/// layout and tap boxes.
		/// </summary>
		public int ActionShape
		{
			get
			{
				return actionShape;
			}

			set
			{
				actionShape = value;

				switch (value)
				{
					case ActionShapeStyle.Rectangular:
						actionDescription.Padding = new Thickness(0);
						actionCaption.HorizontalTextAlignment = TextAlignment.Start;
						// IsCircle is set before ActionSize is reapplied, so the size setter
						// follows the matching branch.
						actionBox.IsCircle = false;
						actionImagePrimary.WidthRequest = 25;
						actionImagePrimary.HeightRequest = 25;
						actionDescription.Orientation = StackOrientation.Horizontal;
						ActionSize = actionSize;
						actionBox.SetCircleCornerRadius();
						break;

					case ActionShapeStyle.Circle:
						actionCaption.HorizontalTextAlignment = TextAlignment.Center;
						actionBox.IsCircle = true;
						actionImagePrimary.WidthRequest = 50;
						actionImagePrimary.HeightRequest = 50;
						actionDescription.Orientation = StackOrientation.Vertical;
						ActionSize = actionSize;
						actionBox.SetCircleCornerRadius();
						break;

					default:
						{ break; }
				}

				SetupActionLayout();
				AddTapBoxs();
			}
		}

		/// <summary>
		/// Write-only. It stores the code, resizes actionBox and updates actionWidth. It does not
		/// rebuild the tap boxes; ActionShape does that after calling it.
		/// </summary>
		public int ActionSize
		{
			set
			{
				switch (actionSize = value)
				{
					case ActionStyle.Small:
						// A square of actionHeight, for example 72x72, or a square of the
						// template's circle diameter when the tile is round.
						actionBox.WidthRequest = actionHeight;
						actionBox.HeightRequest = actionHeight;
						if (actionBox.IsCircle)
						{
							actionBox.WidthRequest = _MainPageTemplate.OneSizeCircleActionDiameter;
							actionBox.HeightRequest = actionBox.WidthRequest;
						}
						actionWidth = actionBox.WidthRequest;
						SetActionIconForSmall();
						break;

					case ActionStyle.Medium:
						// On a 400-unit Android page this is 355 - 72 - 15 = 268, and the caption
						// gets 208. On iOS it is 258, with a caption of 198.
						actionBox.WidthRequest = maxActionWidth - actionHeight - (Device.RuntimePlatform == "iOS" ? 25 : 15);
						actionBox.HeightRequest = actionHeight;
						if (actionBox.IsCircle)
						{
							actionBox.WidthRequest = _MainPageTemplate.OneSizeCircleActionDiameter;
							actionBox.HeightRequest = actionBox.WidthRequest;
						}
						actionWidth = actionBox.WidthRequest;
						actionCaption.WidthRequest = actionWidth - 60;
						break;

					case ActionStyle.Large:
						// Full width, for example 355 on a 400-unit page.
						actionBox.WidthRequest = maxActionWidth;
						actionBox.HeightRequest = actionHeight;
						if (actionBox.IsCircle)
						{
							actionBox.WidthRequest = _MainPageTemplate.OneSizeCircleActionDiameter;
							actionBox.HeightRequest = actionBox.WidthRequest;
						}
						actionWidth = actionBox.WidthRequest;
						actionCaption.WidthRequest = actionWidth - 60;
						break;

					default:
						{ break; }
				}
			}
		}

		/// <summary>
		/// Setting an action rebuilds the tap boxes, so the new action is wired up straight away.
		/// </summary>
		public Action MainAction
		{
			get
			{
				return mainPageAction;
			}

			set
			{
				mainPageAction = value;
				AddTapBoxs();
			}
		}

		public Color ActionBoxBorderColor
		{
			set
			{
				actionBox.FrameBorderColor = value;
			}
		}

		public Action SecundaryAction
		{
			get
			{
				return secundaryPageAction;
			}

			set
			{
				secundaryPageAction = value;
				AddTapBoxs();
			}
		}

		public ImageSource ActionImageSourcePrimary
		{
			set
			{
				actionImagePrimary.Source = value;
			}
		}

		public ImageSource ActionImageSourceSecundary
		{
			set
			{
				actionImageSecundary.Source = value;
			}
		}

		public string ActionCaption
		{
			set
			{
				actionCaption.Text = value;
			}
		}

		/// <summary>
		/// Returns the width from the last ActionSize change, or the full width if no size has been
		/// applied yet.
		/// </summary>
		public double ActionWidth
		{
			get
			{
				return actionWidth;
			}
		}

		public double ActionHeight
		{
			get
			{
				return actionHeight;
			}
		}

		public bool BoldText
		{
			set
			{
				actionCaption.FontAttributes = FontAttributes.Bold;
			}
		}

		/// <summary>
		/// Supplies the circle diameter and the quick image control that every tap hides.
		/// </summary>
		public MainPageTemplate _MainPageTemplate { get; set; }
	}
}
