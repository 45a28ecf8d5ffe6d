using Xamarin.Forms;

namespace ZennoRa
{
    /// <summary>
    /// Base of the lookup search rows: a cell whose row height follows the view it shows, so a
    /// separator row that swaps its view in OnBindingContextChanged gets its own height.
    /// </summary>
    public class LookupSearchCellView : ViewCell
    {
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            ForceUpdateSize();
        }
    }
}
