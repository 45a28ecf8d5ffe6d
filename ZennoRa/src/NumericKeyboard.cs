/*
 * Builds a phone-style numeric keypad: a light gray box split by gray lines into three columns and
 * four rows, with 1–9 in the top rows and backspace, 0 and an optional biometric key at the
 * bottom. The constructor creates the keys, gives each one a tap recognizer that flashes its
 * background, and places everything at fixed fractions of the given size. Callers then set the
 * write-only ActionKey properties, which add a further tap recognizer holding their action. A tap
 * therefore runs both the flash and the action.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using ZennoRa.Custom_Controls;

namespace ZennoRa
{
    /// <summary>
    /// Every child is placed at an absolute Point and keeps its own size. Moving a key means
    /// changing the fractions in CreateNumericKeyboard, not any layout rule.
    /// </summary>
    public class NumericKeyboard : AbsoluteLayout
    {

        //Gesture Recognizer
        TapGestureRecognizer focusKey0;
        /// <summary>
        /// These hold the recognizers created by the ActionKey setters, kept apart from the flash
        /// recognizers made in SetupTabGestureRecognizer. Only focusKey0 is read back, so that its
        /// setter can remove the earlier recognizer.
        /// </summary>
        TapGestureRecognizer focusKey1;
        TapGestureRecognizer focusKey2;
        TapGestureRecognizer focusKey3;
        TapGestureRecognizer focusKey4;
        TapGestureRecognizer focusKey5;
        TapGestureRecognizer focusKey6;
        TapGestureRecognizer focusKey7;
        TapGestureRecognizer focusKey8;
        TapGestureRecognizer focusKey9;
        TapGestureRecognizer focusKeyBackspace;
        TapGestureRecognizer focusKeyBiometricAuth;

        //Controles
        RoundedFrameBox keyboardBox;
        /// <summary>
        /// Created in InitializeNumericKeyboard. The constructor calls that method before anything
        /// else touches these fields, so the other methods and every ActionKey setter can assume
        /// they are not null.
        /// </summary>
        NumericKeyButton keyNumber0;
        NumericKeyButton keyNumber1;
        NumericKeyButton keyNumber2;
        NumericKeyButton keyNumber3;
        NumericKeyButton keyNumber4;
        NumericKeyButton keyNumber5;
        NumericKeyButton keyNumber6;
        NumericKeyButton keyNumber7;
        NumericKeyButton keyNumber8;
        NumericKeyButton keyNumber9;
        NumericKeyButton KeyNumberBackspace;
        NumericKeyButton keyNumberBiometricAuth;

        /// <summary>
        /// The outer size passed to the constructor. Every button size, grid line and key position
        /// is derived from these two values.
        /// </summary>
        double keyboardHeigh;
        double keyboardWidth;
        /// <summary>
        /// Only decides whether the biometric key is added to the layout. The key is still built
        /// and still gets its recognizers when this is false.
        /// </summary>
        private bool allowBiometricAuthKey;
        /// <summary>
        /// Holds the return value of FileHelper.CanInvokeTouchId, not its out argument.
        /// InitializeNumericKeyboard compares it with 2 to choose the key image.
        /// </summary>
        private long authenticationBiometryType;

        /// <summary>
        /// biometricAuthKey defaults to false, so the bottom-right cell stays empty unless the
        /// caller asks for the key.
        /// </summary>
        public NumericKeyboard(double keyboardWidth, double keyboardHeigh, bool biometricAuthKey =false)
        {

            allowBiometricAuthKey = biometricAuthKey;

            //Inicializar las propiedades de tamaño
            this.keyboardHeigh = keyboardHeigh;
            this.keyboardWidth = keyboardWidth;

            // This is read before InitializeNumericKeyboard because that method uses it to pick
            // the biometric image.
            authenticationBiometryType = FileHelper.CanInvokeTouchId(out long biometryType);

            // The order matters. SetupTabGestureRecognizer and CreateNumericKeyboard both use the
            // key fields, and calling either before this line would hit null fields.
            InitializeNumericKeyboard();
            SetupTabGestureRecognizer();
            CreateNumericKeyboard();

        }

        /// <summary>
        /// Gives each of the twelve keys its own one-tap recognizer that only gives visual
        /// feedback. Because these are added first, a later ActionKey assignment adds to them
        /// rather than replacing them.
        /// </summary>
        void SetupTabGestureRecognizer()
        {
            //Click Event
            TapGestureRecognizer tapGestureRecognizerKeyNumber0 = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,

                Command = new Command(async () =>
                {
                    // Fades the key's background from gray to transparent by handing each step's
                    // color to the setter lambda. The last argument, 400, sets the length of the
                    // fade. Awaiting it inside an async command means the tap handler returns
                    // right away.
                    await keyNumber0.ColorTo(Color.Gray, Color.Transparent, c => keyNumber0.BackgroundColor = c, 400);
                })
            };
            keyNumber0.GestureRecognizers.Add(tapGestureRecognizerKeyNumber0);

            TapGestureRecognizer tapGestureRecognizerKeyNumber1 = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,

                Command = new Command(async () =>
                {
                    await keyNumber1.ColorTo(Color.Gray, Color.Transparent, c => keyNumber1.BackgroundColor = c, 400);
                })
            };
            keyNumber1.GestureRecognizers.Add(tapGestureRecognizerKeyNumber1);

            TapGestureRecognizer tapGestureRecognizerKeyNumber2 = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,

                Command = new Command(async () =>
                {
                    await keyNumber2.ColorTo(Color.Gray, Color.Transparent, c => keyNumber2.BackgroundColor = c, 400);
                })
            };
            keyNumber2.GestureRecognizers.Add(tapGestureRecognizerKeyNumber2);

            TapGestureRecognizer tapGestureRecognizerKeyNumber3 = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,

                Command = new Command(async () =>
                {
                    await keyNumber3.ColorTo(Color.Gray, Color.Transparent, c => keyNumber3.BackgroundColor = c, 400);
                })
            };
            keyNumber3.GestureRecognizers.Add(tapGestureRecognizerKeyNumber3);

            TapGestureRecognizer tapGestureRecognizerKeyNumber4 = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,

                Command = new Command(async () =>
                {
                    await keyNumber4.ColorTo(Color.Gray, Color.Transparent, c => keyNumber4.BackgroundColor = c, 400);
                })
            };
            keyNumber4.GestureRecognizers.Add(tapGestureRecognizerKeyNumber4);

            TapGestureRecognizer tapGestureRecognizerKeyNumber5 = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,

                Command = new Command(async () =>
                {
                    await keyNumber5.ColorTo(Color.Gray, Color.Transparent, c => keyNumber5.BackgroundColor = c, 400);
                })
            };
            keyNumber5.GestureRecognizers.Add(tapGestureRecognizerKeyNumber5);

            TapGestureRecognizer tapGestureRecognizerKeyNumber6 = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,

                Command = new Command(async () =>
                {
                    await keyNumber6.ColorTo(Color.Gray, Color.Transparent, c => keyNumber6.BackgroundColor = c, 400);
                })
            };
            keyNumber6.GestureRecognizers.Add(tapGestureRecognizerKeyNumber6);

            TapGestureRecognizer tapGestureRecognizerKeyNumber7 = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,

                Command = new Command(async () =>
                {
                    await keyNumber7.ColorTo(Color.Gray, Color.Transparent, c => keyNumber7.BackgroundColor = c, 400);
                })
            };
            keyNumber7.GestureRecognizers.Add(tapGestureRecognizerKeyNumber7);

            TapGestureRecognizer tapGestureRecognizerKeyNumber8 = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,

                Command = new Command(async () =>
                {
                    await keyNumber8.ColorTo(Color.Gray, Color.Transparent, c => keyNumber8.BackgroundColor = c, 400);
                })
            };
            keyNumber8.GestureRecognizers.Add(tapGestureRecognizerKeyNumber8);

            TapGestureRecognizer tapGestureRecognizerKeyNumber9 = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,

                Command = new Command(async () =>
                {
                    await keyNumber9.ColorTo(Color.Gray, Color.Transparent, c => keyNumber9.BackgroundColor = c, 400);
                })
            };
            keyNumber9.GestureRecognizers.Add(tapGestureRecognizerKeyNumber9);

            TapGestureRecognizer tapGestureRecognizerKeyNumberBack = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,

                Command = new Command(async () =>
                {
                    await KeyNumberBackspace.ColorTo(Color.Gray, Color.Transparent, c => KeyNumberBackspace.BackgroundColor = c, 400);
                })
            };
            // The backspace key shows an image instead of a digit, but it gets the same flash.
            KeyNumberBackspace.GestureRecognizers.Add(tapGestureRecognizerKeyNumberBack);

            TapGestureRecognizer tapGestureRecognizerKeyBiometricAuth = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,

                Command = new Command(async () =>
                {
                    await keyNumberBiometricAuth.ColorTo(Color.Gray, Color.Transparent, c => keyNumberBiometricAuth.BackgroundColor = c, 400);
                })
            };
            // This is attached even when the biometric key is never added to the layout, so it
            // stays harmless on a key that is not shown.
            keyNumberBiometricAuth.GestureRecognizers.Add(tapGestureRecognizerKeyBiometricAuth);
        }

        void InitializeNumericKeyboard()
        {
            // The background box covers the whole keyboard area. CreateNumericKeyboard adds it
            // first so the lines and keys are drawn on top of it.
            keyboardBox = new RoundedFrameBox(RoundedFrameBox.RoundedFrameBoxType.Rectangle, keyboardWidth, keyboardHeigh, true, false)
            {
                BoxColor = Color.LightGray
            };

            // Rows are a quarter of the height and columns a third of the width. For a 300 by 240
            // keyboard this gives 60 here and 100 on the next line.
            double buttonWidth = keyboardHeigh / 4;
            double buttonHeigh = keyboardWidth / 3;

            // The constructor receives the width divided by three as its second argument and the
            // height divided by four as its third. In the 300 by 240 example these are 100 and 60.
            keyNumber0 = new NumericKeyButton("0", buttonHeigh, buttonWidth);
            keyNumber1 = new NumericKeyButton("1", buttonHeigh, buttonWidth);
            keyNumber2 = new NumericKeyButton("2", buttonHeigh, buttonWidth);
            keyNumber3 = new NumericKeyButton("3", buttonHeigh, buttonWidth);
            keyNumber4 = new NumericKeyButton("4", buttonHeigh, buttonWidth);
            keyNumber5 = new NumericKeyButton("5", buttonHeigh, buttonWidth);
            keyNumber6 = new NumericKeyButton("6", buttonHeigh, buttonWidth);
            keyNumber7 = new NumericKeyButton("7", buttonHeigh, buttonWidth);
            keyNumber8 = new NumericKeyButton("8", buttonHeigh, buttonWidth);
            keyNumber9 = new NumericKeyButton("9", buttonHeigh, buttonWidth);
            // Loads the image by file name, so a file with this name must exist in each platform's
            // resources.
            KeyNumberBackspace = new NumericKeyButton(ImageSource.FromFile("backspace_darkblue.png"), buttonHeigh, buttonWidth);
            // A stored value of 2 selects the face image. Any other value, including an unknown
            // one, falls back to the fingerprint image.
            string imageName = authenticationBiometryType == 2 ? "faceId.png" : "fingerprint_red.png";
            keyNumberBiometricAuth = new NumericKeyButton(ImageSource.FromFile(imageName), buttonHeigh, buttonWidth);
        }

        /// <summary>
        /// Adds children in drawing order: the box, then the grid lines, then the keys. Each key is
        /// placed at the top-left corner of its cell.
        /// </summary>
        void CreateNumericKeyboard()
        {
            //frame que enmarca el teclado de números.
            Children.Add(keyboardBox, new Point(0, 0)); 

            // Row boundaries at one, two and three quarters of the height. For a height of 240
            // these are 60, 120 and 180.
            var line1Y = keyboardHeigh / 4;
            var line2Y = 2 * keyboardHeigh / 4;
            var line3Y = 3 * keyboardHeigh / 4;

            // Column boundaries at one and two thirds of the width. For a width of 300 these are
            // 100 and 200.
            var line1X = keyboardWidth / 3;
            var line2X = 2 * keyboardWidth / 3;

            // The horizontal lines start 5 in from the left and are 10 shorter than the width,
            // leaving a 5 margin on both sides.
            Children.Add(new DalrodexUnderline(1, keyboardWidth - 10, Color.Gray), new Point(5, line1Y));
            Children.Add(new DalrodexUnderline(1, keyboardWidth - 10, Color.Gray), new Point(5, line2Y));
            Children.Add(new DalrodexUnderline(1, keyboardWidth - 10, Color.Gray), new Point(5, line3Y));

            // The vertical lines start 5 down from the top and are 10 shorter than the height,
            // matching the horizontal margins.
            Children.Add(new VerticalLine(1, keyboardHeigh - 10, Color.Gray), new Point(line1X, 5));
            Children.Add(new VerticalLine(1, keyboardHeigh - 10, Color.Gray), new Point(line2X, 5));

            // The top row holds 1 to 3 and the rows below continue left to right, as on a phone
            // keypad rather than a calculator.
            Children.Add(keyNumber1, new Point(0, 0));
            Children.Add(keyNumber2, new Point(line1X, 0));
            Children.Add(keyNumber3, new Point(line2X, 0));

            Children.Add(keyNumber4, new Point(0, line1Y));
            Children.Add(keyNumber5, new Point(line1X, line1Y));
            Children.Add(keyNumber6, new Point(line2X, line1Y));

            Children.Add(keyNumber7, new Point(0, line2Y));
            Children.Add(keyNumber8, new Point(line1X, line2Y));
            Children.Add(keyNumber9, new Point(line2X, line2Y));

            // Zero sits in the middle cell of the bottom row, between backspace on the left and
            // the optional biometric key on the right.
            Children.Add(keyNumber0, new Point(line1X, line3Y));

            Children.Add(KeyNumberBackspace, new Point(0, line3Y));

            // Without this key the bottom-right cell stays empty. Its actions can still be
            // assigned, but nothing can tap it.
            if (allowBiometricAuthKey)
            {
                Children.Add(keyNumberBiometricAuth, new Point(line2X, line3Y));
            }
        }

        /// <summary>
        /// A read-only copy of the height given to the constructor. Later changes to the layout's
        /// actual size do not change it.
        /// </summary>
        public double KeyboardHeigh
        {
            get
            {
                return keyboardHeigh;
            }
        }

        /// <summary>
        /// Write-only. Assigning an action wraps it in a Command on a new one-tap recognizer, which
        /// runs alongside the flash recognizer.
        /// </summary>
        public Action ActionKey0
        {
            set
            {
                // Removes the recognizer left by an earlier assignment, so only the newest action
                // runs on this key. The flash recognizer is a different object and stays in place.
                if (focusKey0 != null && keyNumber0.GestureRecognizers.Contains(focusKey0))
                    keyNumber0.GestureRecognizers.Remove(focusKey0);

                focusKey0 = new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 1,
                    Command = new Command(value)

                };
                keyNumber0.GestureRecognizers.Add(focusKey0);
            }
        }

        /// <summary>
        /// Unlike ActionKey0, this setter never removes the earlier recognizer. Each assignment
        /// adds one more, so every action assigned so far runs on each tap. The same holds for the
        /// remaining keys below.
        /// </summary>
        public Action ActionKey1
        {
            set
            {
                focusKey1 = new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 1,
                    Command = new Command(value)

                };
                keyNumber1.GestureRecognizers.Add(focusKey1);
            }
        }

        public Action ActionKey2
        {
            set
            {
                focusKey2 = new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 1,
                    Command = new Command(value)

                };
                keyNumber2.GestureRecognizers.Add(focusKey2);
            }
        }

        public Action ActionKey3
        {
            set
            {
                focusKey3 = new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 1,
                    Command = new Command(value)

                };
                keyNumber3.GestureRecognizers.Add(focusKey3);
            }
        }

        public Action ActionKey4
        {
            set
            {
                focusKey4 = new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 1,
                    Command = new Command(value)

                };
                keyNumber4.GestureRecognizers.Add(focusKey4);
            }
        }

        public Action ActionKey5
        {
            set
            {
                focusKey5 = new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 1,
                    Command = new Command(value)

                };
                keyNumber5.GestureRecognizers.Add(focusKey5);
            }
        }

        public Action ActionKey6
        {
            set
            {
                focusKey6 = new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 1,
                    Command = new Command(value)

                };
                keyNumber6.GestureRecognizers.Add(focusKey6);
            }
        }

        public Action ActionKey7
        {
            set
            {
                focusKey7 = new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 1,
                    Command = new Command(value)

                };
                keyNumber7.GestureRecognizers.Add(focusKey7);
            }
        }

        public Action ActionKey8
        {
            set
            {
                focusKey8 = new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 1,
                    Command = new Command(value)

                };
                keyNumber8.GestureRecognizers.Add(focusKey8);
            }
        }

        public Action ActionKey9
        {
            set
            {
                focusKey9 = new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 1,
                    Command = new Command(value)

                };
                keyNumber9.GestureRecognizers.Add(focusKey9);
            }
        }

        /// <summary>
        /// Same rule as the digit setters: each assignment adds another recognizer without removing
        /// the earlier ones. The caller has to do any deleting of entered digits inside the action
        /// itself.
        /// </summary>
        public Action ActionKeyBackSpace
        {
            set
            {
                focusKeyBackspace = new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 1,
                    Command = new Command(value)

                };
                KeyNumberBackspace.GestureRecognizers.Add(focusKeyBackspace);
            }
        }

        /// <summary>
        /// The action is attached even when allowBiometricAuthKey is false. In that case the key is
        /// not in the layout and the action can never fire.
        /// </summary>
        public Action ActionKeyBiometricAuth
        {
            set
            {
                focusKeyBiometricAuth = new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 1,
                    Command = new Command(value)

                };
                // Assigning again adds another recognizer rather than replacing this one, so every
                // biometric action assigned so far runs on each tap.
                keyNumberBiometricAuth.GestureRecognizers.Add(focusKeyBiometricAuth);
            }
        }

    }
}
