/*
 * Bold 13-point black label, left aligned and truncated at the tail.
 */
using Xamarin.Forms;
using ZennoRa.Model;

namespace ZennoRa
{
  public class LabelImportant:Label
  {
    public LabelImportant()
    {
			FontAttributes= FontAttributes.Bold;
			FontSize=13;
			HorizontalTextAlignment=TextAlignment.Start;
			LineBreakMode=LineBreakMode.TailTruncation;
			TextColor=Color.Black;
    }
  }
}
