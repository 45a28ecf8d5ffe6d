/*
 * Fixed-size key for an on-screen number pad, built from either an image or a text label. The
 * image variant centers a square icon half the key's height; the text variant stretches a bold
 * centered label over the whole key.
 */
using Xamarin.Forms;

namespace ZennoRa
{
  public class NumericKeyButton:AbsoluteLayout
  {
    Label labelString;
    Image imageKey;
    public NumericKeyButton(ImageSource imageKeySource, double keyWidth, double keyHeigh)
    {
      double imageWidth = keyHeigh/2;
      double imageHeight = keyHeigh/2;

      // Example: a 90×60 key gives a 30×30 image placed at (30, 15).
      double imageX = (keyWidth / 2) - (imageWidth / 2);
      double imageY = (keyHeigh / 2) - (imageHeight / 2);

      imageKey=new Image() { Source=imageKeySource,WidthRequest=imageWidth,HeightRequest=imageHeight };
      WidthRequest=keyWidth;
      HeightRequest=keyHeigh;
      Children.Add(imageKey, new Point(imageX, imageY));
    }

    public NumericKeyButton(string labelString, double keyWidth, double keyHeigh)
    {
      this.labelString=new Label() { Text=labelString,WidthRequest=keyWidth,HeightRequest=keyHeigh,BackgroundColor=Color.Transparent,FontSize=17,FontAttributes=FontAttributes.Bold,HorizontalTextAlignment=TextAlignment.Center,VerticalTextAlignment=TextAlignment.Center };
      WidthRequest=keyWidth;
      HeightRequest=keyHeigh;
      Children.Add(this.labelString, new Point(0, 0));
    }

  }
}
