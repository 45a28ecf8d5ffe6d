/*
 * Label preset to 12-point text in the shared foreground blue.
 */
using Xamarin.Forms;

namespace ZennoRa
{
  public class LabelTopBarActionCaption : Label
  {
    public LabelTopBarActionCaption()
    {
      FontSize=12;
      TextColor=HelperConstants.ColorForegroundBlue;
    }
  }
}
