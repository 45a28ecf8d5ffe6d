/*
 * Plain Entry subclass with no added behavior of its own.
 */
using Xamarin.Forms;

using ZennoRa.Model;

namespace ZennoRa
{
  public class TextField:Entry
  {
    public TextField()
    {
     
    }


  }
}
