/*
 * Provides reusable Xamarin.Forms pieces: a busy overlay that places a label and an
 * ActivityIndicator over a DalrodexBox, or centers the indicator alone on the page; thin coloured
 * line views; a BoxView that re-raises long presses; and an image that can be zoomed and panned.
 * PinchImage keeps its gesture state in fields shared across callbacks. Scale and Translation are
 * what is shown, while _lastTransX/_lastTransY and _startPinchScale carry the previous gesture's
 * result so the next one builds on it. On iOS the built-in pinch and pan recognizers drive it.
 * Elsewhere a caller feeds raw touches to the Android* methods: AndroidStart before updates,
 * AndroidCompleted after, so offsets get committed.
 */
using System;
using Xamarin.Forms;
using System.Threading.Tasks;

namespace ZennoRa.Custom_Controls
{
	public class DalrodexProcessing : RelativeLayout
	{
		ActivityIndicator indicator;
		Label textLabel;
		DalrodexBox messageBoxView;


		public DalrodexProcessing(string text, bool withProgressMessageBox = true)
		{
			// The label is requested 80 narrower than this box, so it is 220 wide for the 300-unit
			// box.
			double messageBoxWidth = 300;

            textLabel = new Label { Text = text, LineBreakMode = LineBreakMode.WordWrap, XAlign = TextAlignment.Center, YAlign = TextAlignment.Center, WidthRequest = messageBoxWidth - 80, HeightRequest = 60 };
			(new StackLayout()).Children.Add(textLabel);
			// The box is created in both cases, but only the withProgressMessageBox branch adds it
			// to the layout.
			messageBoxView = new DalrodexBox(2, messageBoxWidth, 100, false);

            indicator = new ActivityIndicator
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };

            // "IsBusy" resolves against the BindingContext this layout inherits, so the indicator
            // follows a view model's IsBusy without any call to IsProcessing.
            indicator.SetBinding(ActivityIndicator.IsVisibleProperty, "IsBusy", BindingMode.OneWay);
            indicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy", BindingMode.OneWay);

			if (withProgressMessageBox)
			{
                // The null constraints leave y at its default and let the box take its own
                // requested 300 by 100 size.
                this.Children.Add(messageBoxView, Constraint.Constant(0), (Constraint)null, (Constraint)null);
                // Both delegates ignore the box and return constants, so the label sits at a fixed
                // (10, 5) inside this layout.
                this.Children.Add(textLabel, Constraint.RelativeToView(messageBoxView, delegate { return 10; }), Constraint.RelativeToView(messageBoxView, delegate { return 5; }), null, null);
                // Indicator x: on Windows phones it sits 3 from the left edge. Elsewhere it is
                // half the box width minus 18, e.g. 300 / 2 - 18 = 132.
                this.Children.Add(indicator, Constraint.RelativeToView(messageBoxView, delegate (RelativeLayout parent, View siblint)
                {
                    double parentX = (double)siblint.Width;
                    if ((Device.OS == TargetPlatform.WinPhone) || (Device.OS == TargetPlatform.Windows))
                    {
                        return 3;
                    }
                    else
                    {
                        return (parentX) / 2 - 18;
                    }
                                 }),
				                                        Constraint.RelativeToView(messageBoxView, delegate (RelativeLayout parent, View siblint)
				                                                                 {
					double parentY = (double)siblint.Height;
					if ((Device.OS == TargetPlatform.WinPhone) || (Device.OS == TargetPlatform.Windows))
					{
						return (parentY - 15);
					}
					else
					{
                        // Device.OnPlatform takes iOS, Android and WinPhone values in that order,
                        // so a 100-high box puts the indicator at 65 on iOS and 60 on Android.
                        return (parentY - Device.OnPlatform(35, 40, 60));
					}
                                 }),
				                                        Constraint.RelativeToView(messageBoxView, delegate (RelativeLayout parent, View siblint)
				                                                                 {
                    // On Windows the indicator becomes a strip 6 narrower than the box (294 for
                    // 300), paired with a height of 5; elsewhere it is a 20 by 20 square.
                    double parentX = (double)siblint.Width;
					if ((Device.OS == TargetPlatform.WinPhone) || (Device.OS == TargetPlatform.Windows))
					{
						return (parentX - 6);
					}
					else
					{
						return 20;
					}
                                 }),
				                                        Constraint.RelativeToView(messageBoxView, delegate (RelativeLayout parent, View siblint)
				                                                                 {
					double parentY = (double)siblint.Height;
					if ((Device.OS == TargetPlatform.WinPhone) || (Device.OS == TargetPlatform.Windows))
					{
						return 5;
					}
					else
					{
						return 20;
					}
                                 }));
			}
			else
			{
				// Without the box only the indicator is added, positioned from App.PageWidth and
				// App.PageHeight as they are at construction. Windows gets a full-width strip 5
				// high; other platforms get a 30 by 30 square just left of the horizontal middle.
				if ((Device.OS == TargetPlatform.WinPhone) || (Device.OS == TargetPlatform.Windows))
				{
					this.Children.Add(indicator, Constraint.Constant(0), Constraint.Constant(App.PageHeight / 2 - 100), Constraint.Constant(App.PageWidth), Constraint.Constant(5));
				}
				else
				{
					this.Children.Add(indicator, Constraint.Constant(App.PageWidth / 2 - 10), Constraint.Constant(App.PageHeight / 2 - 100), Constraint.Constant(30), Constraint.Constant(30));
				}
			}
		}

		/// <summary>
		/// Write-only. It updates the label whether or not the label was added to this layout.
		/// </summary>
		public string ProgressText
		{
			set {
				textLabel.Text = value;
			}
		}

		/// <summary>
		/// Sets the indicator directly rather than through the IsBusy binding.
		/// </summary>
		public bool IsProcessing
		{
			set {
				indicator.IsRunning = value;
				indicator.IsVisible = value;
			}
		}
	}

	public class DalrodexUnderline : StackLayout
	{
		BoxView lineBox;
        
        /// <summary>
        /// Semi-transparent grey (alpha 150) on iOS and Android, opaque and slightly darker grey on
        /// WinPhone.
        /// </summary>
        Color defaultColor = Device.OnPlatform(Color.FromRgba(170, 170, 170, 150), Color.FromRgba(170, 170, 170, 150), Color.FromRgb(160, 160, 160));

		public DalrodexUnderline(double lineHeight, double lineWidth)
		{
			lineBox = new BoxView() { WidthRequest = lineWidth, HeightRequest = lineHeight, BackgroundColor = defaultColor };
			Children.Add(lineBox);
		}

        /// <summary>
        /// Unlike the first constructor, this one zeroes margin and spacing and fixes the layout
        /// height to the line height, so the line takes no extra vertical room.
        /// </summary>
        public DalrodexUnderline(double lineHeight, double lineWidth, Color lineColor)
        {
            lineBox = new BoxView() { WidthRequest = lineWidth, HeightRequest = lineHeight, BackgroundColor = lineColor };
            Margin = new Thickness(0);
            Spacing = 0;
            Children.Add(lineBox);
            this.HeightRequest = lineHeight;
        }
        
        public Color LineColor
		{
			set {
				lineBox.BackgroundColor = value;
			}
		}

        public double LineWidth
		{
			set {
				// Only the requested width changes; the final width still depends on the parent
				// layout.
				lineBox.SetValue(BoxView.WidthRequestProperty, value);
			}
		}

	}

	public class VerticalLine : AbsoluteLayout
	{
		BoxView lineBox;
		public VerticalLine(double width, double length, Color lineColor)
		{
			lineBox = new BoxView() { WidthRequest = width, HeightRequest = length, BackgroundColor = lineColor };
			Margin = new Thickness(0);
			// Placed at the origin so the layout's size follows the single box.
			Children.Add(lineBox, new Point(0, 0));
		}
	}

	public class DalrodexViewCell : BoxView
	{
		public DalrodexViewCell()
		{
		}

		public event EventHandler LongPressHandler;

		/// <summary>
		/// The signature matches EventHandler, so it can be subscribed to a platform long-press
		/// source. It re-raises with this control as sender and fresh EventArgs; with no
		/// subscribers nothing happens.
		/// </summary>
		public void HandleLongPress(object sender, EventArgs e)
		{
			if (LongPressHandler != null)
			{
				LongPressHandler(this, new EventArgs());
			}
		}
	}

	public class PinchImage : Image
	{
		/// <summary>
		/// _currentScale is the running zoom, and _startPinchScale is Scale when a gesture began.
		/// _lastTransX/_lastTransY hold committed offsets, _panStart* the converted touch start,
		/// and _pinchStart* the per-pinch offset fixed on the first Android pinch update.
		/// </summary>
		double _currentScale, _startPinchScale, _lastTransX = 0, _lastTransY = 0, _panStartX, _panStartY, _pinchStartX, _pinchStartY;
		bool _clickZoomActive, _pinchZoomActive;

		public PinchImage()
		{
			// Only iOS attaches recognizers; on other platforms gestures arrive through the public
			// Android* methods.
			if (Device.OS == TargetPlatform.iOS)
			{
				var pinch = new PinchGestureRecognizer();
				pinch.PinchUpdated += OnPinchUpdated;
				GestureRecognizers.Add(pinch); 

				var pan = new PanGestureRecognizer();
				pan.PanUpdated += OnPanUpdated;
				GestureRecognizers.Add(pan);
			}
			ResetView();
		}

		/// <summary>
		/// Restores identity scale, centred anchor and zero translation, both shown and committed.
		/// The two flags and _startPinchScale are left as they are.
		/// </summary>
		public void ResetView()
		{

			TranslationY = 0;
			TranslationX = 0;
			Scale = 1;
			AnchorX = .5;
			AnchorY = .5;
			_currentScale = 1;
			_lastTransX = 0;
			_lastTransY = 0;
		}
		/// <summary>
		/// Every measure pass discards any current zoom and pan.
		/// </summary>
		protected override Xamarin.Forms.SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
		{
			ResetView();
			return base.OnMeasure(widthConstraint, heightConstraint);
		}

		/// <summary>
		/// Toggles between 1 and 2.5; zooming in keeps the current anchor and translation.
		/// </summary>
		void OnTapped(object sender, EventArgs e)
		{
			if (Scale != 1)
			{
				ResetView();
			}
			else
			{
				Scale = 2.5;
			}
		}

		void OnPanUpdated(object sender, PanUpdatedEventArgs e)
		{
			switch (e.StatusType)
			{
				case GestureStatus.Running:
					// Example: Width 200 and Scale 2.5 give xMin = -300, so TranslationX stays in
					// [-300, 0]. The drag is multiplied by Scale, so a 10-unit drag moves the
					// image 25.
					var xMin = -Math.Abs(Width * Scale - Width); //WIDGET max X pan = (Width*Scale - Width)
					var xTemp = Math.Min(0, _lastTransX + (e.TotalX * Scale));
					var yMin = -Math.Abs(Height*Scale - Height); //WIDGET max Y pan = (Height*Scale - Height)
					var yTemp = Math.Min(0, _lastTransY + (e.TotalY * Scale));
					TranslationX = Math.Max(xTemp, xMin); //check X bounds
					TranslationY = Math.Max(yTemp, yMin); //check Y bounds
					break;

				case GestureStatus.Completed:
					_lastTransX = TranslationX;
					_lastTransY = TranslationY;
					break;
			}
		}


		void OnPinchUpdated(object sender, PinchGestureUpdatedEventArgs e)
		{
			// A top-left anchor makes scaling grow right and down, which is why translations are
			// kept at or below 0.
			if (e.Status == GestureStatus.Started)
			{
				_startPinchScale = Scale;
				AnchorX = 0;
				AnchorY = 0;
			}
			if (e.Status == GestureStatus.Running)
			{
				// The increment is relative to the starting scale: with start 2 and e.Scale 1.1
				// the zoom grows by 0.2. It is floored at 1 with no upper cap here, unlike the cap
				// of 4 on Android.
				_currentScale += (e.Scale - 1) * _startPinchScale;
				_currentScale = Math.Max(1, _currentScale);

				// get the X pinch distance and convert it to a X transX value
				var anchorPointX = (X + _lastTransX) / Width; //calculate where the X anchor point is, clamp 0 - Width
				var fractX = (Width / (Width * _startPinchScale)); //fractional distance from Anchorpoint X to Widget border X
				var originPositionX = (e.ScaleOrigin.X - anchorPointX) * fractX; //the X,Y coordinate positions of the pinch

				// get the Y pinch distance and convert it to a Y transX value
				var anchorPointY = (Y + _lastTransY) / Height; //calculate where the Y anchor point is, clamp 0 - Height
				var fractY = (Height / (Height * _startPinchScale)); //fractional distance from Anchorpoint Y to Widget border Y
				var originPositionY = (e.ScaleOrigin.Y - anchorPointY) * fractY; //the X,Y coordinate positions of the pinch

				// get the deltaTrans for the current change in scale
				var deltaTransX = _lastTransX - (originPositionX * Width * (_currentScale - _startPinchScale));
				var deltaTransY = _lastTransY - (originPositionY * Height * (_currentScale - _startPinchScale));

				TranslationX = Clamp(deltaTransX, -Width * (_currentScale - 1), 0);
				TranslationY = Clamp(deltaTransY, -Height * (_currentScale - 1), 0);
				Scale = _currentScale;
			}
			if (e.Status == GestureStatus.Completed)
			{
				_lastTransX = TranslationX;
				_lastTransY = TranslationY;
			}
		}

		public void AndroidStart(double xCoor, double yCoor)
		{
			// Raw coordinates are divided by App.PageDensity and negated; AndroidPanUpdate applies
			// the same conversion so the two cancel into a plain movement.
			xCoor = (-1 * (xCoor / App.PageDensity));
			yCoor = (-1 * (yCoor / App.PageDensity));

			_startPinchScale = Scale;
			// During a pending double-tap zoom the anchor set by that zoom is kept.
			if (!_clickZoomActive)
			{
				AnchorX = 0;
				AnchorY = 0;
			}

			_panStartX = xCoor;
			_panStartY = yCoor;
		}

		public void AndroidCompleted(double xCoor, double yCoor)
		{
			// Both branches commit the shown translation; clearing both flags afterwards lets the
			// next gesture start fresh.
			if (_pinchZoomActive)
			{
				_lastTransX = TranslationX;
				_lastTransY = TranslationY;
			}
			else
			{
				_lastTransX = TranslationX;
				_lastTransY = TranslationY;
			}
			_pinchZoomActive = false;
			_clickZoomActive = false;
		}

		public async Task AndroidDoubleTouch(double xCoor, double yCoor)
		{
			xCoor = (-1 * (xCoor / App.PageDensity));
			yCoor = (-1 * (yCoor / App.PageDensity));

			// While this flag is set, pan and pinch updates are ignored until AndroidCompleted or
			// TouchCoordinates clears it.
			_clickZoomActive = true;
			if (Scale != 1)
			{
				ResetView();
			}
			else
			{
				Scale = 2.5;
				_currentScale = 2.5;
				AnchorX = 0;
				AnchorY = 0;
				// The zoom-in offset is the negated converted tap point, e.g. a tap at 300 with
				// density 2 gives -150.
				TranslationY = yCoor;
				TranslationX = xCoor;
				_lastTransX = xCoor;
				_lastTransY = yCoor;
			}
		}

		public async Task AndroidPanUpdate(double xCoor, double yCoor)
		{
			if (Scale > 1)
			{
				// Pans only when zoomed in, with no pinch running and no double-tap pending.
				if (!_pinchZoomActive)
				{
					if (!_clickZoomActive)
					{

						yCoor = (-1 * (yCoor / App.PageDensity));
						xCoor = (-1 * (xCoor / App.PageDensity));

						// Both points are negated, so deltaY is (current - start) / density: a
						// start of 100 and a current of 160 at density 2 move the image by +30.
						var deltaY = _panStartY - yCoor;
						var deltaX = _panStartX - xCoor;

						// The lower bound is the overflow of the scaled image, as on iOS.
						TranslationX = Math.Max(Math.Min(0, _lastTransX + deltaX), -Width * (Scale - 1));
						TranslationY = Math.Max(Math.Min(0, _lastTransY + deltaY), -Height * (Scale - 1));
					}
				}
			}
		}

		public async Task AndroidPinchUpdate(double xPoint, double yPoint, double scale)
		{

			if (!_clickZoomActive)
			{
				xPoint = (xPoint / App.PageDensity);
				yPoint = (yPoint / App.PageDensity);
				_currentScale += (scale - 1) * _startPinchScale;
				// The zoom is kept between 1 and 4. Unlike the other entry points, the pinch point
				// here is divided by density but not negated.
				_currentScale = Math.Max(1, Math.Min(4, _currentScale));

				// get the X pinch distance and convert it to a X transX value
				var anchorPointX = (X + _lastTransX) / Width; //calculate where the X anchor point is, clamp 0 - Width
				var fractX = (Width / (Width * _startPinchScale)); //fractional distance from Anchorpoint X to Widget border X
				var originPositionX = (xPoint - anchorPointX) * fractX; //the X,Y coordinate positions of the pinch

				// get the Y pinch distance and convert it to a Y transX value
				var anchorPointY = (Y + _lastTransY) / Height; //calculate where the Y anchor point is, clamp 0 - Height
				var fractY = (Height / (Height * _startPinchScale)); //fractional distance from Anchorpoint Y to Widget border Y
				var originPositionY = (yPoint - anchorPointY) * fractY; //the X,Y coordinate positions of the pinch

				if (!_pinchZoomActive)
				{
					// Fixed at the first update of a pinch and forced non-positive, so each later
					// update only scales this offset by (_currentScale - 1).
					_pinchStartX = originPositionX > 0 ? (-1 * originPositionX) : (originPositionX);
					_pinchStartY = originPositionY > 0 ? (-1 * originPositionY) : (originPositionY);
				}
				_pinchZoomActive = true;
				TranslationX = _pinchStartX * (_currentScale - 1);
				TranslationY = _pinchStartY * (_currentScale - 1);

				this.Scale = _currentScale;
			}

		}

		public async Task TouchCoordinates(double xCoor, double yCoor)
		{
			// Waits 200 ms so a double-tap zoom can set _clickZoomActive first. The coordinates
			// are used as given, negated but not divided by density.
			await Task.Delay(200);
			if (_clickZoomActive)
			{
				TranslationX = -1 * xCoor;
				TranslationY = -1 * yCoor;
				AnchorX = 0;
				AnchorY = 0;
				_clickZoomActive = false;
			}
		}

		double Clamp(double val, double minVal, double maxVal)
		{
			// Double.CompareTo ranks NaN below every number, so a NaN value (e.g. from a zero
			// Width) returns minVal.
			if (val.CompareTo(minVal) < 0)
				return minVal;
			else if (val.CompareTo(maxVal) > 0)
				return maxVal;
			else
				return val;
		}

		/// <summary>
		/// Performs the same steps as AndroidDoubleTouch.
		/// </summary>
		public async Task DoubleTouch(double xCoor, double yCoor)
		{
			xCoor = (-1 * (xCoor / App.PageDensity));
			yCoor = (-1 * (yCoor / App.PageDensity));

			_clickZoomActive = true;
			if (Scale != 1)
			{
				ResetView();
			}
			else
			{
				Scale = 2.5;
				_currentScale = 2.5;
				AnchorX = 0;
				AnchorY = 0;
				TranslationY = yCoor;
				TranslationX = xCoor;
				_lastTransX = xCoor;
				_lastTransY = yCoor;
			}
		}
	}
}
