/*
 * A tappable burger-menu icon that closes the burger menu page or opens it, depending on the flag
 * given at construction. The constructor stores the flag, builds the tap recognizer, action and
 * image, then places the image in an absolute layout inside this stack; setup needs the objects
 * that initialization creates. A single tap runs one shared async action that checks DataStructure
 * before navigating.
 */
using System;

using Xamarin.Forms;
using ZennoRa.Model;

namespace ZennoRa
{
	public class BurgerMenuAction : StackLayout
	{
    AbsoluteLayout burgerImageLayout;
    Image burgerImage;
    TapGestureRecognizer actionItemImageRecognizer;
    Action burgerMenuAction;

    public BurgerMenuAction( bool burgerMenuIsOpen=false )
    {
      BurgerMenuIsOpen=burgerMenuIsOpen;
      InitializeBurgerMenuAction();
      SetupBurgerMenuAction();
    }

    void InitializeBurgerMenuAction()
    {
      actionItemImageRecognizer=new TapGestureRecognizer() {NumberOfTapsRequired=1};

      burgerImageLayout=new AbsoluteLayout();

      // When open, pops the page. Otherwise, if DelayedLoginStartupActive (given this same action)
      // and AllowBurgerButtonClick both return true, the top bar opens the PIN page. Failing that,
      // if clicks are allowed, the menu page is pushed.
      burgerMenuAction=async () =>
      {
        if (BurgerMenuIsOpen)
        {
          // Reset back button timer date
          DataStructure.allowBurgerButtonClick=DateTime.MinValue;
          await Navigation.PopAsync(true);
        }
        else if (await DataStructure.DelayedLoginStartupActive(burgerMenuAction) && DataStructure.AllowBurgerButtonClick)
        {
          _CompanySelectTopBar?.OpenPinCodePage();
        }
        else if( DataStructure.AllowBurgerButtonClick)
        {
          await Navigation.PushAsync(new BurgerMenuPage(), true);
          _CompanySelectTopBar.ToggleCompanyList(true);
        }
      };

			// Command takes the async lambda as a plain Action, so a tap does not wait for
			// navigation to finish.
			actionItemImageRecognizer.Command=new Command(burgerMenuAction);

			GestureRecognizers.Add(actionItemImageRecognizer);

			// Scale 0.6 draws the 45×45 icon at 60 percent; the icon is the close image when the
			// menu is open.
			burgerImage=new Image() { Scale=0.6, HeightRequest=45, WidthRequest=45, Source = BurgerMenuIsOpen ? ImageSource.FromFile("CloseBurgerMenuAction.png") : ImageSource.FromFile("BurgerMenuAction.png") };
    }

    void SetupBurgerMenuAction()
    {
      burgerImageLayout.Children.Add(burgerImage);

			Children.Add(burgerImageLayout);
    }

    public CompanySelectTopBar _CompanySelectTopBar
    {
      get;set;
    }

    bool BurgerMenuIsOpen
    {
      get;set;
    }
  }
}
