/*
 * Label preset to 16-point black text.
 */
using Xamarin.Forms;

namespace ZennoRa
{
  public class LabelBurgerMenuItemCaption : Label
  {
    public LabelBurgerMenuItemCaption()
    {
      FontSize=16;
      TextColor=Color.Black;
    }
  }
}
