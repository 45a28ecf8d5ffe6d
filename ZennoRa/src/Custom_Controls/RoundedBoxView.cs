using Xamarin.Forms;

namespace ZennoRa.Custom_Controls
{
    /*
     * CLASS LAYOUT:
     *      Represents a boxview that differs only in its ability to have rounded corners
     */

    public class RoundedBoxView : BoxView
    {
        #region Control Members
        private bool roundedCorners;
        #endregion

        #region Constructors
        /// <summary>
        /// The flag is fixed at construction; the property is read-only.
        /// </summary>
        public RoundedBoxView(bool haveRoundedCorners = false)
        {
            roundedCorners = haveRoundedCorners;
        }
        #endregion

        #region Properties
        public bool HaveRoundedCorners
        {
            get { return roundedCorners; }
        }
        #endregion
    }
}
