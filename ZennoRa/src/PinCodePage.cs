/*
 * Runs a four-digit PIN keypad page in three modes: checking the stored PIN, changing it, or
 * entering a new one. The constructor takes a mode string and calls InitializePinCodePage to build
 * the controls and map the mode to a numeric step (enterType), then CreatePinCodePage to position
 * them. Each keypad press goes to UpdateInputView, which appends or removes a digit, moves the
 * circle highlight, and on the fourth digit checks it or moves to the next step. Results, attempt
 * counts and lock-out are written to the shared DataStructure settings, and every exit goes
 * through ClosePage.
 */
using ZennoRa.Resx;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ZennoRa
{
	/// <summary>
	/// Full-screen page with no navigation bar. Its public properties should be set before the page
	/// is shown, because ClosePage and the top-bar back action read them.
	/// </summary>
	public class PinCodePage : ContentPage
	{
		// Top bar.
		DocumentPageTopBar pageTopBar;

		// Complete document page.
		DocumentPageTemplate documentPageContent;

		// Components.
		RoundedFrameBox inputCircel1, inputCircel2, inputCircel3, inputCircel4;
		/// <summary>
		/// Each layout stacks a 60x60 circle under a dot image. A circle is hidden and its dot
		/// shown once its digit has been entered.
		/// </summary>
		AbsoluteLayout inputCircelLayout1, inputCircelLayout2, inputCircelLayout3, inputCircelLayout4;
		Image inputFillLabel1, inputFillLabel2, inputFillLabel3, inputFillLabel4;
		/// <summary>
		/// pinCodeInformation shows the prompt for the current step, and pinCodeStatusLabel shows
		/// in red how many attempts are left.
		/// </summary>
		Label pinCodeInformation, pinCodeStatusLabel;
		NumericKeyboard numericKeyboard;

		// Content layout.
		AbsoluteLayout pageLayout;
		/// <summary>
		/// Wraps a horizontal row of the four circle layouts so the row can be centred across the
		/// full page width.
		/// </summary>
		StackLayout circleStack;
		double keyboardHeight, keyboardWidth;

		// Enter type.
		int enterType;

        // Type of call.
        string pinCodePageState, currentPinCodeText, newPinCodeText, repeateNewPinCodeText, authenticationText;
		/// <summary>
		/// One-based index of the circle that receives the next digit (1 to 4). It also tells how
		/// many digits the active buffer holds: inputbox minus one.
		/// </summary>
		int inputbox = 1;
		/// <summary>
		/// currentPinCodeAttempt holds digits in steps 0 and 1 (the existing PIN), pinCodeAttempt1
		/// in step 2 (the new PIN), and pinCodeAttempt2 in step 3 (its repeat).
		/// </summary>
		string currentPinCodeAttempt = string.Empty, pinCodeAttempt1 = string.Empty, pinCodeAttempt2 = string.Empty;
        /// <summary>
        /// False only for the exact mode "Authentication". In that mode the top bar is hidden and
        /// the back button is reported as blocked until the page disappears.
        /// </summary>
        bool allowNavigateBack = true;
        bool allowBiometricAuth;

        // Other pages.
        public SecuritySettingsPage _SecuritySettingsPage { get; set; }
		/// <summary>
		/// Used by ClosePage to pick the pop target and run follow-up actions. The lock-out path
		/// sets its NavigateToLoginPage flag.
		/// </summary>
		public StartPage StartPage { get; set; }

		// Pin code
		public bool DisablePinCode { get; set; }

		// Modal Page.
		public bool IsModalPage { get; set; }

		public PinCodePage(string pinCodeState, bool allowBiometricAuth = false)
		{
			// Hide nav bar.
			NavigationPage.SetHasNavigationBar(this, false);

            // Set pincode page type.
            pinCodePageState = pinCodeState;
            // Decides whether NumericKeyboard is built with a biometric key.
            // BiometricAuthentication also needs TouchIdEnabled to be set.
            this.allowBiometricAuth = allowBiometricAuth;

            // Check for authentication.
            allowNavigateBack = pinCodeState != "Authentication";
            // Broadcasts a blocked back button with a message. OnDisappearing sends the matching
            // unblock message.
            if (!allowNavigateBack)
                MessagingCenter.Send(new MessageContainer(false, "Authentication is required to continue!"), "BackButtonStatus");

			// Initialize pin code page.
			InitializePinCodePage();

			// Create pin code page.
			CreatePinCodePage();

			// Set content.
			Content = documentPageContent;
		}

        /// <summary>
        /// Runs only when Touch ID is enabled and the mode is exactly "Authentication", so
        /// "AuthenticationDisablePin" never uses it. It is started from OnAppearing and from the
        /// biometric key.
        /// </summary>
        async Task BiometricAuthentication()
        {
            // Only when touch id is enabled and authentication is requested.
            if (DataStructure.TouchIdEnabled && pinCodePageState == "Authentication")
            {
                // Try to authenticate with touch id.
                bool bSuccess = await FileHelper.InvokeTouchId(DalrodexResources.PinCode_AuthenticateToProceedTouchId_Msg);

                // Check if we we're successful.
                if (bSuccess == true)
                {
                    // Reset attempt count.
                    DataStructure.PinCodeAttemptCount = 0;
                    // A successful scan clears the failed-attempt counter the same way a correct
                    // PIN does, and saves it before the page closes.
                    await DataStructure.SaveDalrodexRegSettings();
                    await ClosePage();
                }
            }
        }


        // Initialize pin code page.
        void InitializePinCodePage()
		{
			BackgroundColor = HelperConstants.ColorBackgroundColor;

			// Get keyboard height.
			keyboardHeight = App.PageHeight / 3;
			// Sizes the keypad to a third of the page height and the page width less 10 on each
			// side. For example, a 900x400 page gives a 300x380 keypad.
			keyboardWidth = App.PageWidth - 20;

			// Initialize top bar.
			pageTopBar = new DocumentPageTopBar(DalrodexResources.PinCode_PageTitle)
			{
				LeftButtonActionText = DalrodexResources.HeaderAction_Back_Title,
				LeftButtonAction = async delegate
				{
					// Cancel the disable pin code.
					if(_SecuritySettingsPage != null && this.DisablePinCode == true)
					{
						// When the user backs out of a disable request, the settings page gets
						// true. Any other back-out from a settings-launched page gets false.
						this._SecuritySettingsPage.SetUsePinCode(true);
					}
					else if (_SecuritySettingsPage != null)
					{
						this._SecuritySettingsPage.SetUsePinCode(false);
					}

					// Close current page.
					await ClosePage();
				}
			};
            // Hiding the bar removes its back action, so in "Authentication" mode the page can
            // only be left through a correct PIN, Touch ID, or lock-out.
            pageTopBar.IsVisible = allowNavigateBack;

			// Set texts.
			currentPinCodeText = DalrodexResources.PinCode_OldPinCodeLabel;
			newPinCodeText = DalrodexResources.PinCode_NewPinCodeFirstLabel;
			repeateNewPinCodeText = DalrodexResources.PinCode_NewPinCodeSecondLabel;
            authenticationText = DalrodexResources.PinCode_PinCodeLabel;

			// Offsets the 10x10 dot inside each 60x60 circle so it sits in the middle: (60 - 10) /
			// 2 = 25.
			double labelImageCenterHeight = 25;
			double labelImageCenterWidth = 25;

			// Circle for pin code
			inputCircel1 = new RoundedFrameBox(RoundedFrameBox.RoundedFrameBoxType.Circle, 60, 60, true)
			{
				BoxColor = Color.White
			};
			// Starts hidden. UpdateInputView shows it when digit 1 is entered and hides it again
			// on backspace or reset.
			inputFillLabel1 = new Image
			{
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center,
				Margin = new Thickness(0),
				IsVisible = false,
				HeightRequest = 10,
				WidthRequest = 10,
				Source = ImageSource.FromFile("dot_darkblue.png")
			};
			// Absolute positions overlay the dot on the circle instead of placing it beside the
			// circle.
			inputCircelLayout1 = new AbsoluteLayout
			{
				Children =
				{
					{
						inputCircel1,
						new Point(0, 0)
					},
					{
						inputFillLabel1,
						new Point(labelImageCenterWidth, labelImageCenterHeight)
					}
				}
			};

			// Circle for pin code
			inputCircel2 = new RoundedFrameBox(RoundedFrameBox.RoundedFrameBoxType.Circle, 60, 60, true)
			{
				BoxColor = Color.Gray
			};
			inputFillLabel2 = new Image
			{
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center,
				Margin = new Thickness(0),
				IsVisible = false,
				HeightRequest = 10,
				WidthRequest = 10,
				Source = ImageSource.FromFile("dot_darkblue.png")
			};
			inputCircelLayout2 = new AbsoluteLayout
			{
				Children =
				{
					{
						inputCircel2,
						new Point(0, 0)
					},
					{
						inputFillLabel2,
						new Point(labelImageCenterWidth, labelImageCenterHeight)
					}
				}
			};

			// Circle for pin code
			inputCircel3 = new RoundedFrameBox(RoundedFrameBox.RoundedFrameBoxType.Circle, 60, 60, true)
			{
				BoxColor = Color.Gray
			};
			inputFillLabel3 = new Image
			{
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center,
				Margin = new Thickness(0),
				IsVisible = false,
				HeightRequest = 10,
				WidthRequest = 10,
				Source = ImageSource.FromFile("dot_darkblue.png")
			};
			inputCircelLayout3 = new AbsoluteLayout
			{
				Children =
				{
					{
						inputCircel3,
						new Point(0, 0)
					},
					{
						inputFillLabel3,
						new Point(labelImageCenterWidth, labelImageCenterHeight)
					}
				}
			};

			// Circle for pin code
			inputCircel4 = new RoundedFrameBox(RoundedFrameBox.RoundedFrameBoxType.Circle, 60, 60, true)
			{
				BoxColor = Color.Gray
			};
			inputFillLabel4 = new Image
			{
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center,
				Margin = new Thickness(0),
				IsVisible = false,
				HeightRequest = 10,
				WidthRequest = 10,
				Source = ImageSource.FromFile("dot_darkblue.png")
			};
			inputCircelLayout4 = new AbsoluteLayout
			{
				Children =
				{
					{
						inputCircel4,
						new Point(0, 0)
					},
					{
						inputFillLabel4,
						new Point(labelImageCenterWidth, labelImageCenterHeight)
					}
				}
			};

			// Stack for circles.
			circleStack = new StackLayout
			{
				WidthRequest = App.PageWidth,
				HorizontalOptions = LayoutOptions.Center,
				Children =
				{
						new StackLayout
						{
							// The first circle is white and the rest gray. White marks the slot
							// that will take the next digit.
							HorizontalOptions = LayoutOptions.Center,
							Orientation = StackOrientation.Horizontal,
							Spacing = 20,
							Children =
							{
								inputCircelLayout1,
								inputCircelLayout2,
								inputCircelLayout3,
								inputCircelLayout4
							}
						},
				}
			};

			// Pin code label information.
			pinCodeInformation = new Label
			{
				WidthRequest = App.PageWidth - 20,
				HeightRequest = 100,
				HorizontalTextAlignment = TextAlignment.Center,
				VerticalTextAlignment = TextAlignment.End,
				TextColor = HelperConstants.ColorForegroundBlue,
				FontSize = 16,
            };

            // Pin code status
            pinCodeStatusLabel = new Label
            {
                Text = DataStructure.PinCodeAttemptCount > 0 ? string.Format(DalrodexResources.PinCode_AttemptsLeft, (DataStructure.PinCodeAttemptMax - DataStructure.PinCodeAttemptCount)) : "   ",
                WidthRequest = App.PageWidth - 20,
                HeightRequest = 100,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Start,
                FontSize = 16,
                TextColor = Color.Red,
            };

            // Set text depending on call type.
            if (this.pinCodePageState == "ChangePinCode")
			{
				// Step 1 collects the existing PIN, then steps 2 and 3 follow for the new PIN and
				// its repeat.
				this.pinCodeInformation.Text = this.currentPinCodeText;
				this.enterType = 1;
			}
			else if(pinCodePageState == "NewPinCode")
			{
				// Step 2 skips the old-PIN entry, but the final check in step 3 still compares
				// currentPinCodeAttempt as it stands. In this flow no digit is ever stored there.
				this.pinCodeInformation.Text = this.newPinCodeText;
				this.enterType = 2;
			}
            else if(pinCodePageState == "Authentication" || pinCodePageState == "AuthenticationDisablePin")
            {
                this.pinCodeInformation.Text = this.authenticationText;
                // Step 0 is single-entry verification. Any other mode string also leaves enterType
                // at its default of 0, but with no prompt text.
                this.enterType = 0;
            }

			BackgroundColor = HelperConstants.ColorBackgroundColor;

			// Set content page.
			pageLayout = new AbsoluteLayout
			{
				BackgroundColor = HelperConstants.ColorBackgroundColor
			};

			// Initialize numeric keyboard.
			numericKeyboard = new NumericKeyboard(keyboardWidth, keyboardHeight, allowBiometricAuth)
			{
				ActionKey0 = delegate
				{
					// Keys 0 to 9 pass their digit, backspace passes -1, and the biometric key
					// passes 10. UpdateInputView branches on these sentinel values.
					UpdateInputView(0);
				},
				ActionKey1 = delegate
				{
					UpdateInputView(1);
				},
				ActionKey2 = delegate
				{
					UpdateInputView(2);
				},
				ActionKey3 = delegate
				{
					UpdateInputView(3);
				},
				ActionKey4 = delegate
				{
					UpdateInputView(4);
				},
				ActionKey5 = delegate
				{
					UpdateInputView(5);
				},
				ActionKey6 = delegate
				{
					UpdateInputView(6);
				},
				ActionKey7 = delegate
				{
					UpdateInputView(7);
				},
				ActionKey8 = delegate
				{
					UpdateInputView(8);
				},
				ActionKey9 = delegate
				{
					UpdateInputView(9);
				},
				ActionKeyBackSpace = delegate
				{
					UpdateInputView(-1);
				},
				ActionKeyBiometricAuth = delegate
				{
					UpdateInputView(10);
				},
            };

			// Initialize page content.
			documentPageContent = new DocumentPageTemplate(pageTopBar, pageLayout, false);
		}

		// Create pin code page.
		void CreatePinCodePage()
		{
			// Vertical anchor for the prompt, dots and status label: half the page height less the
			// top bar and 200. The dots sit 110 below it and the status label 200 below it.
			double keyboardTopPositionCenter = (App.PageHeight / 2) - HelperConstants.DocumentPageTopBarHeight - 200;

			// Add the pin code label information.
			pageLayout.Children.Add(
			   pinCodeInformation,
			   new Point(10, keyboardTopPositionCenter));

			pageLayout.Children.Add(
				circleStack,
				new Point(0, keyboardTopPositionCenter + 110));

            pageLayout.Children.Add(
				pinCodeStatusLabel,
				new Point(10, keyboardTopPositionCenter + 200));

            // Add numeric keyboard.
            pageLayout.Children.Add(
				numericKeyboard,
				new Point(10, App.PageHeight - keyboardHeight - HelperConstants.DocumentPageTopBarHeight - 5));
		}


		// Update input view.
		async void UpdateInputView(int inputValue)
		{
            // Biometric authentication.
            if (inputValue == 10)
            {
                // Biometric handling replaces digit entry completely, so no buffer or circle state
                // changes on this key.
                BiometricAuthentication();
                return;
            }

            // Backspace at inputbox 1 (nothing entered) falls through every branch and does
            // nothing.
            if (inputValue == -1)
			{
				if (inputbox == 2)
				{
					if (enterType == 0 || enterType == 1)
					{
						// String.Remove(startIndex) drops everything from that index on. Remove(0)
						// empties a one-digit buffer, Remove(1) keeps one of two digits, and
						// Remove(2) keeps two of three.
						this.currentPinCodeAttempt = this.currentPinCodeAttempt.Remove(0);
					}
					else if (enterType == 2)
					{
						pinCodeAttempt1 = pinCodeAttempt1.Remove(0);
					}
					else if (enterType == 3)
					{
						pinCodeAttempt2 = pinCodeAttempt2.Remove(0);
					}
					// Undoes the display of the previous digit: shows its circle again, hides its
					// dot, and turns the slot after it back to gray.
					inputFillLabel1.IsVisible = false;
					inputCircel2.BoxColor = Color.Gray;
					inputCircel1.IsVisible = true;
					inputbox = 1;
				}
				else if (inputbox == 3)
				{
					if (enterType == 0 || enterType == 1)
					{
						this.currentPinCodeAttempt = this.currentPinCodeAttempt.Remove(1);
					}
					else if (enterType == 2)
					{
						pinCodeAttempt1 = pinCodeAttempt1.Remove(1);
					}
					else if (enterType == 3)
					{
						pinCodeAttempt2 = pinCodeAttempt2.Remove(1);
					}
					inputFillLabel2.IsVisible = false;
					inputCircel3.BoxColor = Color.Gray;
					inputCircel2.IsVisible = true;
					inputbox = 2;
				}
				else if (inputbox == 4)
				{
					if (enterType == 0 || enterType == 1)
					{
						this.currentPinCodeAttempt = this.currentPinCodeAttempt.Remove(2);
					}
					else if (enterType == 2)
					{
						pinCodeAttempt1 = pinCodeAttempt1.Remove(2);
					}
					else if (enterType == 3)
					{
						pinCodeAttempt2 = pinCodeAttempt2.Remove(2);
					}
					inputFillLabel3.IsVisible = false;
					inputCircel4.BoxColor = Color.Gray;
					inputCircel3.IsVisible = true;
					inputbox = 3;
				}
			}
			else
			{
				// Digits 1 to 3 only store the digit and move the white highlight forward. All
				// checking happens when the fourth digit arrives at inputbox 4.
				if (inputbox == 1)
				{
					if (enterType == 0 || enterType == 1)
					{
						this.currentPinCodeAttempt += inputValue.ToString();
					}
					else if (enterType == 2)
					{
						pinCodeAttempt1 += inputValue.ToString();
					}
					else if (enterType == 3)
					{
						pinCodeAttempt2 += inputValue.ToString();
					}
					inputFillLabel1.IsVisible = true;
					inputCircel1.IsVisible = false;
					inputCircel2.BoxColor = Color.White;
					inputbox = 2;
				}
				else if (inputbox == 2)
				{
					if (enterType == 0 || enterType == 1)
					{
						this.currentPinCodeAttempt += inputValue.ToString();
					}
					else if (enterType == 2)
					{
						pinCodeAttempt1 += inputValue.ToString();
					}
					else if (enterType == 3)
					{
						pinCodeAttempt2 += inputValue.ToString();
					}
					inputFillLabel2.IsVisible = true;
					inputCircel2.IsVisible = false;
					inputCircel3.BoxColor = Color.White;
					inputbox = 3;
				}
				else if (inputbox == 3)
				{
					if (enterType == 0 || enterType == 1)
					{
						this.currentPinCodeAttempt += inputValue.ToString();
					}
					else if (enterType == 2)
					{
						pinCodeAttempt1 += inputValue.ToString();
					}
					else if (enterType == 3)
					{
						pinCodeAttempt2 += inputValue.ToString();
					}
					inputFillLabel3.IsVisible = true;
					inputCircel3.IsVisible = false;
					inputCircel4.BoxColor = Color.White;
					inputbox = 4;
				}
				else if (inputbox == 4)
				{
					if (enterType == 0 || enterType == 1)
					{
						this.currentPinCodeAttempt += inputValue.ToString();
					}
					else if (enterType == 2)
					{
						pinCodeAttempt1 += inputValue.ToString();
					}
					else if (enterType == 3)
					{
						pinCodeAttempt2 += inputValue.ToString();
					}

					// In step 0 the fourth digit completes the PIN, which is compared directly
					// with the stored AppUserPinCode.
					if (enterType == 0)
					{
						inputFillLabel4.IsVisible = true;
						inputCircel4.IsVisible = false;

						// Check if this is the current pin code.
						if (this.currentPinCodeAttempt == DataStructure.AppUserPinCode)
						{
							DataStructure.PinCodeAttemptCount = 0;
                            // If pin code is disabled
						    if(this.DisablePinCode == true)
						    {
						        // In disable mode, a correct PIN clears the stored PIN and turns
						        // off Touch ID on the settings page if one was passed in.
						        DataStructure.AppUserPinCode = string.Empty;
						        if (_SecuritySettingsPage != null)
						        {
						            _SecuritySettingsPage.SetUseTouchId(false);
						        }
						    }
							DataStructure.SaveDalrodexRegSettings();
                        await ClosePage();
                    }
						else
						{
							// Set attempt count.
							DataStructure.PinCodeAttemptCount++;

							// Show error.
							String attemptsLeft = String.Format(DalrodexResources.PinCode_WrongPinCode_Err, (DataStructure.PinCodeAttemptMax - DataStructure.PinCodeAttemptCount));
                            // Shows attempts left as the maximum minus the new count. For example,
                            // with a maximum of 5, a third failure shows 2.
                            this.pinCodeStatusLabel.Text = attemptsLeft;

                            // Check amount of attempts left.
                            if (DataStructure.PinCodeAttemptCount >= DataStructure.PinCodeAttemptMax)
							{
								// Lock-out: after the alert, the session is logged out and local
								// mileage, company and expense data are cleared before the PIN is
								// reset.
								await this.DisplayAlert(
									DalrodexResources.PinCode_PageTitle,
									DalrodexResources.PinCode_NoMoreAttemptsLeft_Msg,
									DalrodexResources.Message_OK);

								// Navigate to login again.
								StartPage.NavigateToLoginPage = true;

								// Logout from current session.
								await DataStructure.LogoutFromService();
								DataStructure.mileageAddressList.Clear();
								DataStructure.companyList.Clear();

								// Clear the data for expenses.
								await App.ExpensesFolder.ClearAllExpenseLists(forceClear: true);

								// Reset the pin code.
								DataStructure.PinCodeAttemptCount = 0;
								// Removes the PIN and disables Touch ID, so neither can be used
								// after lock-out.
								DataStructure.AppUserPinCode = string.Empty;
                                DataStructure.TouchIdEnabled = false;
                                DataStructure.SaveDalrodexRegSettings();

								// Close pin code page.
								await ClosePage();
							}
							else
							{
								// On a wrong but not final attempt, all four circles are restored,
								// the dots hidden, and the buffer emptied for a fresh try.
								inputCircel1.IsVisible = true;
								inputCircel2.IsVisible = true;
								inputCircel3.IsVisible = true;
								inputCircel4.IsVisible = true;
								inputCircel2.BoxColor = Color.Gray;
								inputCircel3.BoxColor = Color.Gray;
								inputCircel4.BoxColor = Color.Gray;
								inputFillLabel1.IsVisible = false;
								inputFillLabel2.IsVisible = false;
								inputFillLabel3.IsVisible = false;
								inputFillLabel4.IsVisible = false;
								inputbox = 1;
								this.currentPinCodeAttempt = string.Empty;
							}
						}
					}
					else if (enterType == 1)
					{
						// Step 1 never checks the old PIN here. It resets the circles, keeps
						// currentPinCodeAttempt, and moves to step 2.
						inputCircel1.IsVisible = true;
						inputCircel2.IsVisible = true;
						inputCircel3.IsVisible = true;
						inputCircel4.IsVisible = true;
						inputCircel2.BoxColor = Color.Gray;
						inputCircel3.BoxColor = Color.Gray;
						inputCircel4.BoxColor = Color.Gray;
						inputFillLabel1.IsVisible = false;
						inputFillLabel2.IsVisible = false;
						inputFillLabel3.IsVisible = false;
						inputFillLabel4.IsVisible = false;
						inputbox = 1;
						this.pinCodeInformation.Text = this.newPinCodeText;
						this.enterType++;
					}
					else if (enterType == 2)
					{
						// The new PIN in pinCodeAttempt1 is kept while the circles reset for the
						// repeat entry.
						inputCircel1.IsVisible = true;
						inputCircel2.IsVisible = true;
						inputCircel3.IsVisible = true;
						inputCircel4.IsVisible = true;
						inputCircel2.BoxColor = Color.Gray;
						inputCircel3.BoxColor = Color.Gray;
						inputCircel4.BoxColor = Color.Gray;
						inputFillLabel1.IsVisible = false;
						inputFillLabel2.IsVisible = false;
						inputFillLabel3.IsVisible = false;
						inputFillLabel4.IsVisible = false;
						inputbox = 1;
						this.pinCodeInformation.Text = this.repeateNewPinCodeText;
						this.enterType++;
					}
					else if (enterType == 3)
					{
						inputFillLabel4.IsVisible = true;
						inputCircel4.IsVisible = false;

						// Success needs both the old PIN to match the stored one and the two new
						// entries to agree.
						if (this.currentPinCodeAttempt == DataStructure.AppUserPinCode && pinCodeAttempt1 == pinCodeAttempt2)
						{
							DataStructure.PinCodeAttemptCount = 0;
							DataStructure.AppUserPinCode = pinCodeAttempt2;
							DataStructure.SaveDalrodexRegSettings();
							await ClosePage();
						}
						else
						{
							// Set attempt count.
							DataStructure.PinCodeAttemptCount++;

							// Check amount of attempts left.
							if (DataStructure.PinCodeAttemptCount >= DataStructure.PinCodeAttemptMax)
							{
								// The raised count is saved before the alert in case of lock-out.
								// Unlike step 0, this path only closes the page and leaves the
								// session and PIN as they were.
								DataStructure.SaveDalrodexRegSettings();
								await this.DisplayAlert(
									DalrodexResources.ChangePasswordPageTitle,
									DalrodexResources.PinCode_WrongOldPinCodeNoMoreAttempts_Msg,
									DalrodexResources.Message_OK);

								await ClosePage();
								return;
							}

							// Picks where to restart: a wrong old PIN goes back to step 1 with the
							// old entry cleared, and a mismatched repeat goes back to step 2 with
							// the old entry kept.
							bool wrongOldPinCode = this.currentPinCodeAttempt != DataStructure.AppUserPinCode;
							if (wrongOldPinCode)
							{
								await this.DisplayAlert(
									DalrodexResources.ChangePasswordPageTitle,
									DalrodexResources.PinCode_WrongOldPinCode_Msg,
									DalrodexResources.Message_OK);
							}
							else
							{
								await this.DisplayAlert(
									DalrodexResources.ChangePasswordPageTitle,
									DalrodexResources.PinCode_NewPinCodeEnteredTwiceWrong_Err,
									DalrodexResources.Message_OK);
							}

							inputCircel1.IsVisible = true;
							inputCircel2.IsVisible = true;
							inputCircel3.IsVisible = true;
							inputCircel4.IsVisible = true;
							inputCircel2.BoxColor = Color.Gray;
							inputCircel3.BoxColor = Color.Gray;
							inputCircel4.BoxColor = Color.Gray;
							inputFillLabel1.IsVisible = false;
							inputFillLabel2.IsVisible = false;
							inputFillLabel3.IsVisible = false;
							inputFillLabel4.IsVisible = false;
							inputbox = 1;
							this.pinCodeInformation.Text = wrongOldPinCode ? this.currentPinCodeText : this.newPinCodeText;
							this.enterType = wrongOldPinCode ? 1 : 2;
							if (wrongOldPinCode)
							{
								this.currentPinCodeAttempt = string.Empty;
							}
							// Both new-PIN buffers are cleared on either retry path, so the new
							// PIN must always be entered twice again.
							this.pinCodeAttempt1 = string.Empty;
							this.pinCodeAttempt2 = string.Empty;
						}
					}
				}
			}
		}

		async Task ClosePage()
		{
            // Demo mode is confirmed on the start page before any navigation, whichever way the
            // page closes.
            if (DataStructure.DemoMode)
            {
                this.StartPage?.ConfirmDemoMode();
            }

            // Close Modal Page.
            if (IsModalPage)
            {
                // Modal instances are dismissed without running the start page's delayed action.
                await this.Navigation.PopModalAsync(animated: true);
            }
            else
            {
                // Close page.
                if (StartPage != null && StartPage.NavigateToLoginPage == true)
                {
                    // Pops to the root only after lock-out has set NavigateToLoginPage. Otherwise
                    // it returns one page.
                    await this.Navigation.PopToRootAsync(animated: true);
                }
                else
                {
                    await this.Navigation.PopAsync(animated: true);
                }

                // Runs after the pop finishes, so the delayed action runs once this page is gone.
                this.StartPage?.RunDelayedAction();
            }
		}

        /// <summary>
        /// Each time the page appears, biometric sign-in is tried, if enabled, before any key is
        /// pressed.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Do biometric authentication if allowed
            BiometricAuthentication();
        }

        protected override void OnDisappearing()
        {
            // Always re-enables the back button, matching the block sent by the constructor in
            // "Authentication" mode.
            base.OnDisappearing();
            // Enable back button.
            MessagingCenter.Send(new MessageContainer(true, string.Empty), "BackButtonStatus");
        }
    }
}
