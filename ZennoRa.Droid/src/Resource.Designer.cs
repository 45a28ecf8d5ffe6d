#pragma warning disable 1591

namespace ZennoRa.Droid
{
	public partial class Resource
	{
		
		public partial class Styleable
		{
			
			private Styleable()
			{
			}
		}
		
		public partial class Drawable
		{
			
			// aapt resource value: 0x7F080000
			public const int RoundedEditor = 2131230720;
			
			// aapt resource value: 0x7F080001
			public const int RoundedSwitch_checked = 2131230721;
			
			// aapt resource value: 0x7F080002
			public const int RoundedSwitch_unchecked = 2131230722;
			
			// aapt resource value: 0x7F080003
			public const int Switch_off = 2131230723;
			
			// aapt resource value: 0x7F080004
			public const int Switch_on = 2131230724;
			
			static Drawable()
			{
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Drawable()
			{
			}
		}
		
		public partial class Xml
		{
			
			// aapt resource value: 0x7F110000
			public const int file_paths = 2131820544;
			
			// aapt resource value: 0x7F110001
			public const int image_share_filepaths = 2131820545;
			
			// aapt resource value: 0x7F110002
			public const int shortcuts = 2131820546;
			
			// aapt resource value: 0x7F110003
			public const int standalone_badge = 2131820547;
			
			// aapt resource value: 0x7F110004
			public const int standalone_badge_gravity_bottom_end = 2131820548;
			
			// aapt resource value: 0x7F110005
			public const int standalone_badge_gravity_bottom_start = 2131820549;
			
			// aapt resource value: 0x7F110006
			public const int standalone_badge_gravity_top_start = 2131820550;
			
			// aapt resource value: 0x7F110007
			public const int standalone_badge_offset = 2131820551;
			
			// aapt resource value: 0x7F110008
			public const int xamarin_essentials_fileprovider_file_paths = 2131820552;
			
			static Xml()
			{
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Xml()
			{
			}
		}
	}
}
#pragma warning restore 1591
