/*
 * Gives the app one place for its colors and for the sizes used to lay out pages. Each member is a
 * getter that is worked out again on every read, so the heights follow App.PageHeight,
 * App.PageWidth, App.IsNotchPhone and the platform as they are at that moment. ContentAreaHeight
 * takes away the fixed bars from the page height, so those bars' values must stay in step with it.
 */
using System;
using System.Linq;
using Xamarin.Forms;

namespace ZennoRa
{
    static class HelperConstants
    {

        //COLOR SCHEMA

        public static Color ColorMainForegroudColor => Color.FromRgb(0, 111, 210);
        public static Color ColorSecundaryForegroundColor => Color.FromRgb(0, 100, 180);
        public static Color ColorDelegateSession => Color.FromRgb(232, 158, 99);
        public static Color SelectedRowColor => Color.FromRgb(230, 230, 230);
        public static Color ColorMainTextList => Color.FromRgb(130, 130, 130);
        public static Color ColorSubmitted => Color.FromRgb(188, 188, 188);
        public static Color ColorApproved => Color.FromRgb(19, 175, 250);
        public static Color ColorRejected => Color.FromRgb(206, 74, 0);
        public static Color ColorCompleted => Color.FromRgb(1, 111, 209);

        public static Color ColorJustAddedBackground => Color.FromRgb(230, 242, 250);
        public static Color ColorBackgroundColor => Color.FromRgb(242, 243, 247);


        /// <summary>
        /// These aliases take on any change made to ColorSecundaryForegroundColor.
        /// </summary>
        public static Color ColorTextBoxBig => ColorSecundaryForegroundColor;
        public static Color ColorUnderlineTextBoxBig => ColorSecundaryForegroundColor;
        public static Color ColorProgressIndicatorBigBox => ColorSecundaryForegroundColor;
        public static Color ColorDropDownTextBoxBig => Color.Black;
        /// <summary>
        /// An alpha of 255 makes this fully opaque, so it matches ColorSecundaryForegroundColor.
        /// </summary>
        public static Color ColorFilterPopUpWindow => Color.FromRgba(0, 100, 180, 255);
        public static Color ColorOptionListBar => ColorSecundaryForegroundColor;
        /// <summary>
        /// Android gets the secondary blue; every other platform gets the same values as
        /// ColorMainForegroudColor.
        /// </summary>
        public static Color ColorDropDownArror => Device.RuntimePlatform == Device.Android ? ColorSecundaryForegroundColor : Color.FromRgb(0, 111, 210);

        public static Color ColorMainActionTextColor => Color.Black;
        public static Color ColorListSeperatorLine => Color.FromRgb(232, 233, 237);
        public static Color ColorTopLine => ColorSecundaryForegroundColor;
        public static Color ColorForegroundBlue => ColorMainForegroudColor;
        public static Color ColorForgroundBlueBorder => Color.FromRgb(0, 90, 190);



        //DYNAMIC HEIGHTS

        public static double CompanyBarHeight
        {
            get
            {
                return DocumentPageTopBarHeight;
            }
        }

        public static double ContentAreaHeight
        {
            get
            {
                // Takes away the top bar, action bar, option bar and a 10 margin. For example, a
                // page height of 800 on a phone without a notch gives 800-90-100-55-10 = 545; on a
                // notched iOS phone it gives 800-100-130-55-10 = 505.
                return App.PageHeight - CompanyBarHeight - ActionBarHeight - OptionbarHeight - 10;
            }
        }

        public static double OneSizeCircleActionDiameter
        {
            get
            {
                // Leaves 120 of the width free, up to a cap of 400: a width of 360 gives 240, and
                // a width of 600 gives 400. Widths below 120 give a negative value.
                return Math.Min(App.PageWidth - 120, 400);
            }
        }

        /// <summary>
        /// A struct that only holds int constants, used as a named set of values.
        /// </summary>
        public struct  TopBarActionPosition
        {
            public const int Left = 1;
            public const int Right = 2; 
        }

        public static double DocumentPageTopBarHeight
        {
            get
            {
                return App.IsNotchPhone ? 100 : 90;
            }
        }

        public static double DocumentElementHeight
        {
            get
            {
                return 60;
            }
        }

        public static double StatusBarHeight
        {
            get
            {
                double noticOffset;
                // iOS falls through to 20 plus the notch offset (20 or 32). Android returns 0 and
                // any other platform returns 25 at once.
                switch (Device.RuntimePlatform)
                {
                    case Device.iOS:
                        noticOffset = App.IsNotchPhone ? 12 : 0;
                        break;
                    case Device.Android:
                        return 0;
                    default:
                        return 25;
                }

                return 20+ noticOffset;
            }
        }

        public static double ActionBarHeight
        {
            get
            {
                double offsetPurkseli = 0;
                // Only notched iOS phones get the extra 30 (130 in total); notched Android phones
                // stay at 100.
                if (App.IsNotchPhone && Device.RuntimePlatform == Device.iOS)
                    offsetPurkseli = 30;
                return 100+offsetPurkseli;
            }
        }

        public static double OptionbarHeight{get { return 55; }}
    }
}
