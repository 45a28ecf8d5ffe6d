/*
 * Popup box that reports progress while historic data is copied. SetInitializingValue builds a
 * label row and cycles zero to three trailing dots, one step per second, until the shared
 * runInitString flag is cleared. SetProgressValue hides that row and shows the bar plus a
 * done-versus-total count; SetCopyDataDone swaps in a done message and reveals the close link, and
 * CloseDialog hides everything. SetProgressValue and both closing methods use
 * prepareDownloadStack, which only the initializing step creates, so that step must run first.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;
using ZennoRa.Custom_Controls;
using ZennoRa.Model;

namespace ZennoRa
{
	public class TransportHistoricData : AbsoluteLayout
	{
    /// <summary>
    /// Height and width for the dot label, and height for the preparing text.
    /// </summary>
    const double initHeightRequest = 100;
    const double initWidthRequest = 50;
    DalrodexBox progressWindow;
    ProgressBar progressBar;
    Label countData, initializeText, dotDotDotText, transferHeader, closeWindow, transferDescription;
    StackLayout closeWindowStack;
    double boxWidth;
    double boxHeight;
    StackLayout prepareDownloadStack;
    int maxNumberOfData;
    bool allowInsertInitText = true;
    /// <summary>
    /// Static, so shared by every instance: clearing it stops the dot loop of any running
    /// animation, and only this initializer sets it true.
    /// </summary>
    static bool runInitString = true;

    public TransportHistoricData(int maxNumberOfData, double width, double height)
		{
      this.maxNumberOfData=maxNumberOfData;
      boxWidth=width;
      boxHeight=height;
      
      progressWindow=new DalrodexBox(1, boxWidth, boxHeight, true) { BoxColor=Color.White, FrameColor=Color.Black, HaveShadow=true};

      progressBar=new ProgressBar() {Progress=0,WidthRequest=boxWidth-6,IsVisible=false };

      transferHeader=new Label() { WidthRequest=boxWidth,HorizontalTextAlignment=TextAlignment.Center,Text=ZennoRa.Resx.DalrodexResources.RestoreHistoric_TransferDataHeaderTitle,FontAttributes=FontAttributes.Bold,FontSize=18};
      transferDescription = new Label()
      {
        WidthRequest = boxWidth - 10,
        HeightRequest = 90,
        FontSize=14,
        HorizontalTextAlignment=TextAlignment.Center,
        VerticalTextAlignment=TextAlignment.Center,
        Text=ZennoRa.Resx.DalrodexResources.RestoreHistoric_DownloadingDataKeepOpen_Msg,
      };

      countData=new Label() {WidthRequest=boxWidth-10,HeightRequest=45,HorizontalTextAlignment=TextAlignment.Center,VerticalTextAlignment=TextAlignment.Center,FontSize=14 };

      initializeText=new Label() { IsVisible=false, HeightRequest=initHeightRequest, HorizontalTextAlignment=TextAlignment.Start,VerticalTextAlignment=TextAlignment.Center,FontSize=14,Text=ZennoRa.Resx.DalrodexResources.RestoreHistoric_PrepareDataText };
      dotDotDotText = new Label() { IsVisible=true, WidthRequest=initWidthRequest, HeightRequest=initHeightRequest, HorizontalTextAlignment=TextAlignment.Start, VerticalTextAlignment=TextAlignment.Center, FontSize=14 };

      closeWindow=new Label() {  WidthRequest=(boxWidth/2)-20, HorizontalTextAlignment=TextAlignment.End,TextColor=Color.Blue,Text=ZennoRa.Resx.DalrodexResources.ActionMenu_Close };

      closeWindowStack = new StackLayout() { Padding=new Thickness(10, 10, 10, 10),IsVisible=false };
      closeWindowStack.Children.Add(closeWindow);

      // Tapping the close area only hides this view; it does not clear runInitString.
      var recognizer = new TapGestureRecognizer()
      {
        Command=new Command(async () =>
        {
          this.IsVisible=false;
        }),
        NumberOfTapsRequired=1
      };
      closeWindowStack.GestureRecognizers.Add(recognizer);

      Children.Add(progressWindow, new Point(0, 0));

      Children.Add(transferHeader, new Point(0, 8));
      Children.Add(transferDescription, new Point(5, 25));
      Children.Add(countData, new Point(5, 100));
      // The bar sits 10 above the box bottom, 3 in from each side, and is 8 tall.
      Children.Add(progressBar, new Rectangle(3, boxHeight-10, boxWidth - 6, 8), AbsoluteLayoutFlags.None);

      // The close link sits in the right half, 40 above the bottom.
      Children.Add(closeWindowStack, new Point(boxWidth / 2, boxHeight - 40));
    }

    /// <summary>
    /// A maxNumber of -1 keeps the earlier total. Example: value 25 of 100 sets the bar to 0.25. A
    /// total of 0 gives infinity or NaN, which fails the range check and leaves the bar unchanged,
    /// though the count text still updates.
    /// </summary>
    public void SetProgressValue(int value, int maxNumber = -1)
    {
      runInitString=false;

      initializeText.IsVisible=false;
      prepareDownloadStack.IsVisible=false;
      transferDescription.IsVisible=true;

      if (maxNumber != -1)
      {
        maxNumberOfData=maxNumber;
      }

      if (!progressBar.IsVisible)
      {
        progressBar.IsVisible=true;
      }

      if (!IsVisible)
      {
        IsVisible=true;
      }

      double valueAsPercent = (double)value / (double)maxNumberOfData;
      if (valueAsPercent >= 0 && valueAsPercent <= 1)
      {
        progressBar.Progress = valueAsPercent;
      }

      string countText = string.Format(ZennoRa.Resx.DalrodexResources.RestoreHistoric_DownloadCountText, value,maxNumberOfData);
      countData.Text=countText;
    }

    /// <summary>
    /// Called without await, so it keeps running after the caller returns. Each pass checks the
    /// flag before writing and then waits one second, so stopping takes effect within a second.
    /// </summary>
    async Task StartInitializeIndiction()
    {
      transferDescription.IsVisible=false;
      string initString = initializeText.Text;
      double offSet = 0;
      if (Device.RuntimePlatform == "iOS")
      {
        offSet=10;
      }
      double stringLenght = initString.GetTextLength();
      initializeText.IsVisible=true;
      // Centers the row from the GetTextLength of the text; iOS shifts it 10 further right.
      double x = (boxWidth - stringLenght) / 2 ;

      prepareDownloadStack = new StackLayout
      {
        Orientation=StackOrientation.Horizontal,
        Spacing=2,
        Margin=new Thickness(0, 0, 0, 0),
        Padding=new Thickness(0, 0, 0, 0),
        Children =
        {
          initializeText,
          dotDotDotText
        }
      };
      // Each call adds a new stack to the layout.
      base.Children.Add(prepareDownloadStack, new Point(x + offSet, 30));

      string dotString = string.Empty;

      int numberOfDots = 0;
      do
      {
        if (!runInitString)
        {
          return;
        }
        // Trace: passes show "", ".", "..", "..."; on the fifth pass the count has reached 4, so
        // the text resets to "" and the cycle repeats.
        if (numberOfDots >= 4)
        {
          dotString = string.Empty;
          numberOfDots = 0;
        }
        if (runInitString)
        {
          dotDotDotText.Text=dotString;
          dotString+=".";
        }
        numberOfDots+=1;

        await Task.Delay(1000);
      } while (runInitString);
    }

    public void SetInitializingValue()
    {
      StartInitializeIndiction();
    }

    public void CloseDialog()
    {
      runInitString=false;
      initializeText.IsVisible=false;
      prepareDownloadStack.IsVisible=false;
      progressBar.IsVisible=false;
      closeWindowStack.IsVisible=false;
      this.IsVisible=false;
    }

    public void SetCopyDataDone()
    {
      runInitString=false;
      initializeText.IsVisible=false;
      prepareDownloadStack.IsVisible=false;
      progressBar.IsVisible=false;
      // Only completion reveals the close link; CloseDialog hides it again.
      closeWindowStack.IsVisible=true;
      countData.Text=string.Empty;
      countData.IsVisible=false;
      transferDescription.Text=ZennoRa.Resx.DalrodexResources.RestoreHistoric_DownloadDoneMessage;
    }
  }
}
