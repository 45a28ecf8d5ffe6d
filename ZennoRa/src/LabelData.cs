/*
 * Gray 12-point label, left aligned and tail-truncated, shown bold in the delegate-session color
 * while a delegate session is active. The constructor reads DataStructure.IsDelegateSession once;
 * IsDelegateForSession applies the same styling later on demand.
 */
using Xamarin.Forms;

namespace ZennoRa
{
  public class LabelData:Label
  {
    public LabelData()
    {
      FontSize=12;
      TextColor=ZennoRa.DataStructure.IsDelegateSession ? HelperConstants.ColorDelegateSession : Color.Gray;
      FontAttributes=ZennoRa.DataStructure.IsDelegateSession ? FontAttributes.Bold : FontAttributes.None;
      HorizontalTextAlignment=TextAlignment.Start;
      LineBreakMode=LineBreakMode.TailTruncation;
    }

    public bool IsDelegateForSession
    {
      set
      {
        TextColor=value ? HelperConstants.ColorDelegateSession : Color.Gray;
        FontAttributes=value ? FontAttributes.Bold : FontAttributes.None;
      }
    }
  }
}
