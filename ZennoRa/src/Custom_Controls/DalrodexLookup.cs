using ZennoRa.Services;

using Xamarin.Forms;

namespace ZennoRa.Custom_Controls
{
    /*
     * CLASS LAYOUT:
     *      Represents a single line entry that also reacts to
     *      being tapped in some manner (allow for lookups)
     */
    public class DalrodexLookup : StackLayout
    {
        #region ControlMembers
        private DoneEntry entryField;
        #endregion

        #region Constructor
        /// <summary>
        /// A one-line entry that is tapped to open a lookup.
        /// </summary>
        public DalrodexLookup()
        {
            entryField = new DoneEntry();
            if (Device.OS == TargetPlatform.iOS)
            {
                // On iOS the entry is disabled so no keyboard appears; taps must then be handled
                // by this layout, not by the entry.
                entryField.IsEnabled = false;           // no keyboard
            }

            Children.Add(entryField);
        }

        #endregion

        #region Properties
        public string Text
        {
            get { return entryField.Text; }
            set { entryField.Text = value; }
        }

        public Entry EntryField
        {
            get { return entryField;  }
        }
    
        public Keyboard Keyboard
        {
            get { return entryField.Keyboard; }
            set { entryField.Keyboard = value; }
        }
        #endregion
    }
}
