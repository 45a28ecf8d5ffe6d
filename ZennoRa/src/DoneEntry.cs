/*
 * Entry that, on Android only, rewrites separators typed into a numeric field. Setting Keyboard to
 * Numeric turns on IsNumericKeyboard. The TextChanged handler then replaces both comma and dot
 * with DataStructure.DecimalSeparator whenever the text holds the thousand separator.
 * SetTextNoDelimiterValidate sets text while skipping that rewrite for one change.
 */
using System;
using System.Linq;
using Xamarin.Forms;

namespace ZennoRa
{
  public class DoneEntry : Entry
  {
    /// <summary>
    /// Cleared by SetTextNoDelimiterValidate for a single change; the handler sets it back to true
    /// after every change.
    /// </summary>
    bool validateInput = true;

    public DoneEntry()
    {
      IsNumericKeyboard=false;
      TextColor=Device.RuntimePlatform == "iOS" ? Color.Black : Color.Black;
      BackgroundColor=Color.Transparent;

      if (Device.RuntimePlatform == Device.Android)
      {
        TextChanged += DoneEntry_TextChanged;
      }
    }

    public void SetTextNoDelimiterValidate( string value )
    {
      validateInput=false;
      Text=value;
    }

    ~DoneEntry()
    {
      if (Device.RuntimePlatform == Device.Android)
      {
        TextChanged -= DoneEntry_TextChanged;
      }
    }

    void DoneEntry_TextChanged( object sender, TextChangedEventArgs e )
    {
      if (IsNumericKeyboard && validateInput)
      {

        if (sender is Entry entry)
        {
          string input = (sender as Entry).Text;
          // Example: with thousand separator "," and decimal separator ".", input "1,5" becomes
          // "1.5". Assigning Text raises TextChanged again, but the new text lacks "," so no
          // further rewrite happens.
          if (input != null && input.Contains(DataStructure.ThousandSeparator))
          {
            // Fix for dot input
            string validatedInput = input.Replace(",", DataStructure.DecimalSeparator);
            validatedInput = validatedInput.Replace(".", DataStructure.DecimalSeparator);
            entry.Text=validatedInput;
          }
        }
      }
      validateInput=true;
    }

    public string DoneCaption
    {
      get
      {
        return ZennoRa.Resx.DalrodexResources.Action_Done_Caption;
      }
    }

    public bool FieldIsEnabled
    {
      get
      {
        return this.IsEnabled;
      }
      set
      {
        IsEnabled=value;

        // Defauilt you cant set color when field is disabled
        if (Device.RuntimePlatform == "Android")
        {
          TextColor=value == true ? Color.Default : Color.Black;
        }

      }
    }

    public new Keyboard Keyboard
    {
      get
      {
        return base.Keyboard;
      }
      set
      {
        // Only Numeric switches the flag on; assigning another keyboard afterwards does not switch
        // it off.
        if (value == Keyboard.Numeric)
        {
          IsNumericKeyboard=true;
        }
        base.Keyboard=value;
      }
    }

    public bool IsNumericKeyboard
    {
      get;set;
    }


  }
}
