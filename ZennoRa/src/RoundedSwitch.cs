/*
 * A Switch with a platform-specific height, transparent on Android, that lets callers register a
 * callback through OnToggled.
 */
using System;
using Xamarin.Forms;

namespace ZennoRa
{
	public class RoundedSwitch:Switch
	{
		Func<object,ToggledEventArgs,bool> togglePredicate;

		public RoundedSwitch()
		{
			if (Device.RuntimePlatform == "Android")
			{
				this.BackgroundColor = Color.Transparent;
				this.HeightRequest = 32;
			}
			else
			{
				this.HeightRequest = 60;
			}
		}

		/// <summary>
		/// Does nothing until a callback is set. Then it copies the event value into IsToggled and
		/// calls the callback, ignoring its result.
		/// </summary>
		public void SwitchChanged(Object obj, ToggledEventArgs e)
		{
			if (togglePredicate!=null)
			{
				this.IsToggled = e.Value;
				togglePredicate((Object)this,e);
				return;
			}
		}

		public Func<object,ToggledEventArgs,bool> OnToggled
		{
			set { togglePredicate = value; }
		}
	}
}
