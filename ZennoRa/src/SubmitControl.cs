/*
 * Slide-to-submit bar: a rounded white frame behind a 0–100 slider, with a centered title label,
 * all on an absolute layout as wide as the page. The constructor stores the sizes and owning
 * DocumentPage before building children, because the layout offsets are computed from them. The
 * slider is given this control, and Submit forwards to the page's SubmitDocument.
 */
using Xamarin.Forms;

using ZennoRa.Model;
using ZennoRa.Resx;

namespace ZennoRa
{
  public class SubmitControl:AbsoluteLayout
  {
    SubmitSlider submitSlider;
    RoundedFrameBox submitFrameBox;
    Label sliderTitle;
    DocumentPage documentPage;

    float sliderWidth;
    float sliderHeight;

    public SubmitControl(DocumentPage documentPage, float sliderWidth, float sliderHeight)
    {
      this.sliderHeight=sliderHeight;
      this.sliderWidth=sliderWidth;
      this.documentPage=documentPage;

      InitialiazeSubmitControl();
      SetupSubmitControl();
    }

    public void SetToMinimum()
    {
      // Sets the thumb to 1, not the range minimum of 0.
      submitSlider.SetSliderValue(1);
    }

    void InitialiazeSubmitControl()
    {
      // The control is 12 taller than the slider and the frame 4 taller, leaving margin around
      // both; a 40-tall slider gives a 52-tall control.
      double heightBox=sliderHeight+12;
        submitSlider=new SubmitSlider(this,sliderWidth,sliderHeight, "ThumpSliderImage.png") {Minimum=0,Maximum=100}; ;
      // The platforms differ only in which frame-style flag is set.
      if (Device.RuntimePlatform=="Android")
      {
        submitFrameBox=new RoundedFrameBox(RoundedFrameBox.RoundedFrameBoxType.RoundedRectangle,sliderWidth + 8, sliderHeight + 4, haveShadow:true) { BoxColor = Color.White,IsSliderBackground=true};
      }
      else
      {
        submitFrameBox=new RoundedFrameBox(RoundedFrameBox.RoundedFrameBoxType.RoundedRectangle,sliderWidth + 8, sliderHeight + 4, haveShadow:true) { BoxColor = Color.White,IsTextBox=true};
      }

      sliderTitle=new Label()
      {
        Text=DalrodexResources.ToolbarButton_SubmitExpense,
        WidthRequest=App.PageWidth,
        HeightRequest=heightBox,
        HorizontalTextAlignment=TextAlignment.Center,
        VerticalTextAlignment=TextAlignment.Center,
        FontSize=20,
        TextColor=HelperConstants.ColorForegroundBlue
      };

      BackgroundColor=HelperConstants.ColorBackgroundColor;
      WidthRequest=App.PageWidth;
      HeightRequest=heightBox;
    }

    void SetupSubmitControl()
    {
      // Children are added frame, label, slider, so each later one draws over the earlier. Example
      // on Android with page width 400 and a 300×40 slider: frame at (48, 4), slider at (54, 6).
      if (Device.RuntimePlatform=="Android")
      {
        // frame box
        Children.Add(submitFrameBox,new Point((WidthRequest - sliderWidth - 4) / 2,((HeightRequest - sliderHeight) / 2) - 2));
        // label 
        Children.Add(sliderTitle,new Point(0,0));

        // slider
        Children.Add(submitSlider,new Point((WidthRequest - sliderWidth + 8) / 2,(HeightRequest - sliderHeight) / 2));
      }
      else
      {
        // frame box
        Children.Add(submitFrameBox,new Point((WidthRequest - sliderWidth - 8) / 2,((HeightRequest - sliderHeight) / 2) - 2));
        // label 
        Children.Add(sliderTitle,new Point(0,0));

        // slider
        Children.Add(submitSlider,new Point((WidthRequest - sliderWidth - 2) / 2,((HeightRequest - sliderHeight + 4) / 2) - 2 ));
      }
    }

    public void Submit()
    {
      documentPage.SubmitDocument();
    }
  }
}
