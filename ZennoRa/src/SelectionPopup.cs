/*
 * Holds a single Frame inside an absolute layout. The frame is built first and then added as a
 * child in the setup step.
 */
using System;
using Xamarin.Forms;

namespace ZennoRa
{
	public class SelectionPopup : AbsoluteLayout
	{
		Frame popupBox;

		public SelectionPopup()
		{
			InitializeSelectionPopup();
			SetupSelectionPopup();
		}

		void InitializeSelectionPopup()
		{
			popupBox = new Frame();			
		}

		void SetupSelectionPopup()
		{
			this.Children.Add(popupBox);	
		}

		public void AddPopupItem(String itemText, String itemIconName, Action itemAction)
		{
			
		}
	}
}
