using Xamarin.Forms;

namespace ZennoRa
{
    /// <summary>
    /// The document row from service version 6.50 on: an ElementCell whose data lines follow the
    /// sending state (CellTextColor, CellFontAttribute) with a spinner while the document is being
    /// sent, and whose context actions can be switched off for read-only lists.
    /// </summary>
    public class ElementCell2 : ElementCell
    {
        /// <param name="isAllocation">The row is an allocation line, which shows no status icons.</param>
        public ElementCell2(bool forceUpdateSize, bool isSelectionMode, bool isAllocation = false)
            : base(forceUpdateSize, isSelectionMode)
        {
            foreach (Label dataLabel in new[] { dataLine1Label, dataLine3Label, valueLabel })
            {
                dataLabel.SetBinding(Label.FontAttributesProperty, "CellFontAttribute");
            }
            valueLabel.SetBinding(Label.TextColorProperty, "CellTextColor");

            var indicator = new ActivityIndicator { WidthRequest = 12, HeightRequest = 12, HorizontalOptions = LayoutOptions.End };
            indicator.SetBinding(ActivityIndicator.IsRunningProperty, "ActivityIsRunning");
            indicator.SetBinding(VisualElement.IsVisibleProperty, "ActivityIsRunning");
            valueStack.Children.Add(indicator);
            statusStack.IsVisible = !isAllocation;
        }

        public bool ForceNoListAction { get; set; }

        protected override bool NoListActions => base.NoListActions || ForceNoListAction;
    }
}
