/*
 * Label preset to 16-point white text.
 */
using Xamarin.Forms;

namespace ZennoRa
{
  public class LabelActionCaption:Label
  {
    public LabelActionCaption()
    {
      FontSize=16;
      TextColor=Color.White;
    }
  }
}
