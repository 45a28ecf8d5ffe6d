using Xamarin.Forms;

namespace ZennoRa
{
    /// <summary>
    /// This class defines a custom StackLayout to be used with the MainPageTemplate
    /// It overrides the propertyChanged action to adjust the actionPos in the MainPageTemplate
    /// once the layout is completed in the renderization
    /// </summary>
    public class ActionStackLayout 
    : StackLayout
    {
        MainPageTemplate    mainPageTemplate;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="mainPageTemplate">Main page template.</param>
        public ActionStackLayout(MainPageTemplate mainPageTemplate)
        {
            this.mainPageTemplate = mainPageTemplate;
        }

        /// <summary>
        /// The base implementation is called first, then the Height check runs here.
        /// </summary>
        protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            // The action position depends on the final height, which is known only after layout; a
            // null template is skipped.
            if ( ( propertyName == "Height" ) && (mainPageTemplate != null ))
            {
                mainPageTemplate.AdjustActionPos();
            }   
        }

    }
}
