/*
 * A stack-layout item that runs an assigned Action when tapped. Setting SelectionAction stores the
 * action and registers a single-tap recognizer whose command invokes it.
 */
using System;
using Xamarin.Forms;

namespace ZennoRa
{
	public class SelectionPopupAction : StackLayout
	{
		TapGestureRecognizer actionItemImageRecognizer;
		Image selectionImage;
		Label selectionTextLabel;
		Action selectionAction;

		public SelectionPopupAction(String itemText, String itemIconName)
		{
			
		}

		void SetupTabGesture(Action action)
		{
			actionItemImageRecognizer = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
			actionItemImageRecognizer.Command = new Command(action);
			GestureRecognizers.Add(actionItemImageRecognizer);
		}

		public Action SelectionAction
		{
			get { return selectionAction; }
			set 
			{ 
				selectionAction = value;
				SetupTabGesture(selectionAction);
			}
		}

	}
}
