/*
 * Wraps a single DalrodexEditor in a StackLayout. Text and Keyboard read and write the editor's
 * own properties, so they share its state, and EditorField hands out the editor itself. On iOS the
 * editor is disabled, so there its text changes only through code.
 */
using ZennoRa.Services;

using Xamarin.Forms;

namespace ZennoRa.Custom_Controls
{
    /*
     * CLASS LAYOUT:
     *      Represents a single line entry that also reacts to
     *      being tapped in some manner (allow for lookups)
     */
    public class DalrodexLookupEditor : StackLayout
    {
        #region ControlMembers
        private DalrodexEditor dalrodexEditor;
        #endregion

        #region Constructor
        public DalrodexLookupEditor()
        {
            dalrodexEditor = new DalrodexEditor();
            if (Device.OS == TargetPlatform.iOS)
            {
                dalrodexEditor.IsEnabled = false;           // no keyboard
            }

            Children.Add(dalrodexEditor);
        }

        #endregion

        #region Properties
        public string Text
        {
            get { return dalrodexEditor.Text; }
            set { dalrodexEditor.Text = value; }
        }

        public DalrodexEditor EditorField
        {
            get { return dalrodexEditor;  }
        }

        public Keyboard Keyboard
        {
            get { return dalrodexEditor.Keyboard; }
            set { dalrodexEditor.Keyboard = value; }
        }
        #endregion
    }
}
