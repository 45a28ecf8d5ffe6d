/*
 * A 66x66 absolute layout that holds a single white camera MainBarAction. A tap either shows a
 * "not supported" alert, handles a missing camera permission in a way specific to each platform,
 * or starts a quick image capture. When parentControl is null, the alerts are skipped, so on those
 * paths the tap does nothing visible. The control starts hidden.
 */
using System;
using Xamarin.Forms;
using ZennoRa;
using ZennoRa.Resx;
using Xamarin.Essentials;
using ZennoRa.Core;

namespace ZennoRa
{
    /// <summary>
    /// This class defines the quick image control, wich basically contains a Camera MainBarAction icon
    /// </summary>
	public class QuickImageControl
	: AbsoluteLayout
	{
		MainBarAction 	cameraAction;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="parentControl">Parent control used as a source for the DisplayAlert messages before switching intent to 
        /// the native image picker.</param>
		public QuickImageControl (Page parentControl = null)
		{
            // The same image is used for both states, so changing selection does not change the
            // icon.
            cameraAction  = new MainBarAction ( ImageSource.FromFile ("camera_darkblue.png"),
                                                ImageSource.FromFile ("camera_darkblue.png"),
                                                haveShadow: true,
                                                haveHighContrastShadow: false
                                              )
                                                { MainActionColor = Color.White, Selected = false };

            cameraAction.MainAction = async () =>
            {
                // When ClickLearnEnabled is set, or the app runs on a virtual device such as a
                // simulator, the camera is not opened and an alert is shown instead.
                if ((DataStructure.ClickLearnEnabled) || (Xamarin.Essentials.DeviceInfo.DeviceType == Xamarin.Essentials.DeviceType.Virtual))
                {
                    string message = ZennoRa.Resx.DalrodexResources.Simulator_CameraAndCamerarollNotSupported_Err;
                    string title   = ZennoRa.Resx.DalrodexResources.ExpenseListPageTitle;
                    
                    if ( parentControl != null )
					    await parentControl.DisplayAlert(title,
						                                   message,
						                                   ZennoRa.Resx.DalrodexResources.Message_OK);
                }
                else
                {
                    // Awaited before any capture; a false result leads to the platform-specific
                    // branches below.
                    bool result = await ZennoRa.FileHelper.CameraPermissionAllowed();
                    if ( result == false )
                    {
						if ( Device.RuntimePlatform == "Android" )
        				{
            				// On Android, a MessageContainer with the message "Camera" is
            				// published through MessagingCenter, for whatever subscriber listens
            				// for that sender type and message.
            				MessagingCenter.Send<MessageContainer>( new MessageContainer ( "Camera" ) , "Camera" ); 
						}
						else if ( Device.RuntimePlatform == "iOS" )
						{
							if ( parentControl != null )
							{
								// Fills the resource format string with the localised name of the
								// camera permission.
								var attributeString = string.Format(ZennoRa.Resx.DalrodexResources.Permission_NotGranted_Err,
																	ZennoRa.Resx.DalrodexResources.Permission_Camera);
								
                            	await parentControl.DisplayAlert(ZennoRa.Resx.DalrodexResources.ExpenseListPageTitle, 
                                	                             attributeString, 
                                    	                         ZennoRa.Resx.DalrodexResources.Message_OK);
							}
						}
                    }
                    else
					{
						// Permission was granted; the capture is started with false as its
						// argument.
						await App.ExpensesFolder.QuickCaptureImage ( false );
					}
                }
            };
            
            RoundedFrameBox quickImageControlFrame = new RoundedFrameBox 
                                                     ( RoundedFrameBox.RoundedFrameBoxType.Circle, 
                                                       66, 
                                                       66, 
                                                       false,
                                                       false
                                                     );
            quickImageControlFrame.BoxColor = HelperConstants.ColorBackgroundColor;

			// A 66 square leaves 3 units on each side of the 60 button placed at (3, 3).
			HeightRequest = 66;
            WidthRequest  = 66;
			Children.Add (cameraAction, new Point (3,3));
			
            // Starts hidden; other code must set IsVisible to true to show it.
            IsVisible = false;
		}
	}

}
