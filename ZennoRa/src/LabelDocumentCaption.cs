/*
 * Label and entry presets for document pages: a gray caption whose size switches between two named
 * presets, a small caption, a value label, a centered address label with placeholder styling, and
 * a bold header entry. The address label and the header entry both grow and shrink their font one
 * point per call within fixed bounds, so a caller can step the size until text fits. The address
 * label can be frozen with StopChanging until its TextValue is set again.
 */
using Xamarin.Forms;

namespace ZennoRa
{
  public class LabelDocumentCaption : Label
  {
    public const string Large = "Large";
    public const string Small = "Small";
    const double largeSize = 17;
    const double smallSize = 14;
    double labelHeight = 35;
    /// <summary>
    /// Set once LabelHeight is assigned; until then iOS captions keep their natural height.
    /// </summary>
    bool labelHeightChangedFromDefault = false;
    public LabelDocumentCaption(string caption)
    {
      FontSize=largeSize;
      Text=caption;

      TextColor=Color.Gray;
      BackgroundColor=Color.Transparent;
      VerticalTextAlignment=TextAlignment.Center;

      // Only Android gets the fixed 35 height and 0.6 opacity at construction.
      switch (Device.RuntimePlatform)
      {
        case Device.Android:
          {
            HeightRequest=labelHeight;
            Opacity=0.6;
            break;
          }
        case Device.iOS:
          {

            break;
          }
      }
    }

    public double LabelHeight
    {
      get
      {
        return labelHeight;
      }
      set
      {
        labelHeight=value;
        // Sets marker to let the set between tab size know when use height 
        labelHeightChangedFromDefault=true;
        HeightRequest=labelHeight;
      }
    }

    public string CaptionSize
    {
      get
      {
        // Any other size, such as 16 set from outside, reads as an empty string.
        if (FontSize == largeSize)
        {
          return Large;
        }
        else if (FontSize == smallSize)
        {
          return Small;
        }
        else
        {
          return string.Empty;
        }
      }
      set
      {
        // An unknown value leaves the font unchanged but still reapplies the height rules below.
        if (value == Large)
        {
          FontSize=largeSize;
        }
        else if (value == Small)
        {
          FontSize=smallSize;
        }
        switch (Device.RuntimePlatform)
        {
          case Device.Android:
            {
              HeightRequest=labelHeight;
              break;
            }
          case Device.iOS:
            {
              if (labelHeightChangedFromDefault)
              {
                HeightRequest=labelHeight;
              }
              break;
            }
        }
      }
    }
  }

  public class LabelDocumentCaptionHaveValue:Label
  {
    public LabelDocumentCaptionHaveValue(string caption)
    {
      FontSize=11;
      Text=caption;
      TextColor=Color.Gray;
    }
  }

  public class LabelDocumenValue:Label
  {
    public LabelDocumenValue(string value, bool forHeaderValue = false)
    {
      // Android starts at 16; a header value uses 19 on every platform, and otherwise iOS keeps
      // the default size.
      if (Device.RuntimePlatform == Device.Android)
      {
        FontSize=16;
      }
      if (forHeaderValue)
      {
        FontSize=19;
      }
      Text=value;
      TextColor=forHeaderValue ? HelperConstants.ColorTextBoxBig : Color.Black;
      VerticalTextAlignment=TextAlignment.Center;
      HorizontalTextAlignment= forHeaderValue ? TextAlignment.Center : TextAlignment.Start;
      BackgroundColor=Color.Transparent;

      LineBreakMode=LineBreakMode.TailTruncation;
    }
  }

  public class LabelAddressValue:Label
  {
    readonly double maxFontSize = 23;
    /// <summary>
    /// After any TextValue assignment this is an empty string rather than null, while Text may show
    /// the placeholder instead.
    /// </summary>
    string textValue ;
    string placeholderString;
    double minFontSize=12;
    bool allowChanging = true;

    public LabelAddressValue(string placeholderString)
    {
      this.placeholderString=placeholderString;
      FontSize=maxFontSize;
      
      TextColor=HelperConstants.ColorTextBoxBig;
      BackgroundColor=Color.Transparent;
      HorizontalTextAlignment=TextAlignment.Center;
      FontAttributes=FontAttributes.Bold;      
    }

    public string TextValue
    {
      get
      {
        return textValue;
      }
      set
      {
        // Any new value re-enables font stepping that StopChanging had frozen.
        allowChanging = true;
        if (string.IsNullOrEmpty(value))
        {
          Opacity=0.7;
          TextColor=HelperConstants.ColorForegroundBlue;
          FontAttributes=FontAttributes.Italic;
          Text=placeholderString;
          textValue = string.Empty;
        }
        else
        {
          Opacity=1;
          TextColor=HelperConstants.ColorTextBoxBig;
          FontAttributes=FontAttributes.Bold;
          Text=value;
          textValue=value;
        }
      }
    }

    /// <summary>
    /// Steps one point at a time up to 23; from 21, two calls reach 23 and a third does nothing.
    /// </summary>
    public void IncreaseFontSize()
    {
      if (allowChanging && FontSize < maxFontSize)
      {
        FontSize+=1;
      }
    }


    public void DecreaseFontSize()
    {
      if (allowChanging && FontSize > minFontSize)
      {
        FontSize-=1;
      }
    }

    public void StopChanging()
    {
      allowChanging = false;
    }
  }

  public class EntryHeaderValue:DoneEntry
  {
    readonly double maxFontSize = 26;
    double minFontSize = 12;

    public EntryHeaderValue()
    {
      FontSize=maxFontSize;
      
      FontAttributes=FontAttributes.Bold;
      TextColor=HelperConstants.ColorTextBoxBig;
      HorizontalOptions=LayoutOptions.Center;
      HorizontalTextAlignment=TextAlignment.Center;
      BackgroundColor=Color.Transparent;
      // Goes through DoneEntry's Keyboard property; this is not Numeric, so the separator rewrite
      // stays off.
      Keyboard=Keyboard.Create(KeyboardFlags.CapitalizeSentence);

      VerticalTextAlignment=TextAlignment.Center;
    }

    public string DoneCaption
    {
      get
      {
        return ZennoRa.Resx.DalrodexResources.Action_Done_Caption;
      }
    }

    /// <summary>
    /// Zero at full size and negative once shrunk; at 22 points it returns -4.
    /// </summary>
    public double FontSizeChange
    {
      get
      {
        return FontSize - maxFontSize;
      }
    }

    public void IncreaseFontSize()
    {
      if (FontSize < maxFontSize)
      {
        FontSize+=1;
      }
    }


    public void DecreaseFontSize()
    {
      if (FontSize > minFontSize)
      {
        FontSize-=1;
      }
    }



  }
}
