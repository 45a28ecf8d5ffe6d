// Stand-in for the Android platform bindings Android.Views and Android.Widget: the native views that
// the renderers of ZennoRa.Droid touch, and toasts, which the phone stand-in records.
using System;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;

namespace Android.Views
{
	[Flags]
	public enum GravityFlags
	{
		NoGravity = 0,
		Top = 48,
		Bottom = 80,
		Center = 17
	}

	public class View : Java.Lang.Object
	{
		public View(Context context) { Context = context; }

		public Context Context { get; }
		public Resources Resources => Context.Resources;
		public Drawable Background { get; set; }
		public Color BackgroundColor { get; private set; }

		public event EventHandler Click;
		public event EventHandler<LongClickEventArgs> LongClick;
		public event EventHandler<TouchEventArgs> Touch;

		public void SetBackgroundColor(Color color) => BackgroundColor = color;
		public void SetBackgroundResource(int resid) => Background = new Drawable(resid);

		public bool PerformClick()
		{
			Click?.Invoke(this, EventArgs.Empty);
			return Click != null;
		}

		public bool PerformLongClick()
		{
			var args = new LongClickEventArgs(true);
			LongClick?.Invoke(this, args);
			return LongClick != null && args.Handled;
		}

		public class LongClickEventArgs : EventArgs
		{
			public LongClickEventArgs(bool handled) { Handled = handled; }
			public bool Handled { get; set; }
		}

		public class TouchEventArgs : EventArgs
		{
			public TouchEventArgs(bool handled) { Handled = handled; }
			public bool Handled { get; set; }
		}
	}
}

namespace Android.Widget
{
	public enum ToastLength
	{
		Short = 0,
		Long = 1
	}

	public sealed class Toast : Java.Lang.Object
	{
		readonly string text;
		Toast(string text) { this.text = text; }

		public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);
		/// <summary>
		/// Gravity and offsets are ignored in this stub, as is the duration in MakeText; Android
		/// uses them to place and time the toast.
		/// </summary>
		public void SetGravity(Android.Views.GravityFlags gravity, int xOffset, int yOffset) { }
		public void Show() => AndroidStandIn.Phone.ShowToast(text);
	}

	public class TextView : Android.Views.View
	{
		public TextView(Context context) : base(context) { }
		public Paint Paint { get; } = new Paint();
		public string Text { get; set; }
		public Color TextColor { get; private set; }
		public void SetTextColor(Color color) => TextColor = color;
	}

	public class EditText : TextView
	{
		public EditText(Context context) : base(context) { }
	}

	public class SearchView : Android.Views.View
	{
		public SearchView(Context context) : base(context) { }
	}

	public class ImageView : Android.Views.View
	{
		public ImageView(Context context) : base(context) { }
	}

	public class CompoundButton : TextView
	{
		bool isChecked;
		public CompoundButton(Context context) : base(context) { }

		public bool Checked
		{
			get => isChecked;
			set
			{
				if (isChecked == value)
					return;
				isChecked = value;
				CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
			}
		}

		public event EventHandler<CheckedChangeEventArgs> CheckedChange;

		public class CheckedChangeEventArgs : EventArgs
		{
			public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }
			public bool IsChecked { get; }
		}
	}

	public class Switch : CompoundButton
	{
		public Switch(Context context) : base(context) { }
		public Drawable TrackDrawable { get; set; } = new Drawable();
		public Drawable ThumbDrawable { get; private set; }
		public bool ShowText { get; set; }
		public int SwitchMinWidth { get; set; }
		public void SetThumbResource(int resId) => ThumbDrawable = new Drawable(resId);
	}

	public class SeekBar : Android.Views.View
	{
		int progress;
		public SeekBar(Context context) : base(context) { }

		/// <summary>
		/// Android's default maximum is 100; this stub starts at 1000.
		/// </summary>
		public int Max { get; set; } = 1000;
		public Drawable Thumb { get; private set; }
		public ColorStateList ProgressTintList { get; set; }
		public ColorStateList ProgressBackgroundTintList { get; set; }

		public int Progress
		{
			get => progress;
			set
			{
				value = Math.Max(0, Math.Min(Max, value));
				if (progress == value)
					return;
				progress = value;
				// The change is always reported with fromUser false, even when it comes from Drag,
				// whereas Android reports true for a change made by the user's touch.
				ProgressChanged?.Invoke(this, new ProgressChangedEventArgs(this, value, false));
			}
		}

		public void SetThumb(Drawable thumb) => Thumb = thumb;

		public event EventHandler<ProgressChangedEventArgs> ProgressChanged;
		public event EventHandler<StopTrackingTouchEventArgs> StopTrackingTouch;

		/// <summary>A finger drags the thumb to a value and lets go.</summary>
		public void Drag(int to)
		{
			Progress = to;
			StopTrackingTouch?.Invoke(this, new StopTrackingTouchEventArgs(this));
		}

		public class ProgressChangedEventArgs : EventArgs
		{
			public ProgressChangedEventArgs(SeekBar seekBar, int progress, bool fromUser) { SeekBar = seekBar; Progress = progress; FromUser = fromUser; }
			public SeekBar SeekBar { get; }
			public int Progress { get; }
			public bool FromUser { get; }
		}

		public class StopTrackingTouchEventArgs : EventArgs
		{
			public StopTrackingTouchEventArgs(SeekBar seekBar) { SeekBar = seekBar; }
			public SeekBar SeekBar { get; }
		}
	}
}
