/*
 * Builds a white settings row with a large caption on the left, a RoundedSwitch near the right
 * edge and a bottom separator line. FieldValue reads and writes the switch's toggled state.
 */
using Xamarin.Forms;
using ZennoRa.Custom_Controls;
using System;

namespace ZennoRa
{
    public class BooleanFieldElement : AbsoluteLayout
    {
        LabelDocumentCaption elementcaptionLabel;
        RoundedSwitch booleanField2;

        public BooleanFieldElement(string fieldCaption, bool fieldValue)
        {
            // Stored before the views are built, because the switch takes its initial IsToggled
            // from this field.
            selected = fieldValue;

            InitializeBooleanFieldElement(fieldCaption);
            CreateBooleanFieldElement();
        }

        // Create Boolean Field
        void InitializeBooleanFieldElement(string fieldCaption)
        {
            seperatorLine = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);

            // Set size of Boolean Field
            HeightRequest = HelperConstants.DocumentElementHeight;
            WidthRequest = App.PageWidth;
            BackgroundColor = Color.White;

            // Create Boolean Field Caption
            elementcaptionLabel = new LabelDocumentCaption(fieldCaption) { CaptionSize = "Large", HeightRequest = HelperConstants.DocumentElementHeight };

            // Create Boolean Field Label
            booleanField2 = new RoundedSwitch { HeightRequest = 35, IsToggled = selected, OnToggled = SettingsElementSwitch_Toggled };
        }

        bool SettingsElementSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            return true;
        }

        void CreateBooleanFieldElement()
        {
            // Add Boolean field elements
            Children.Add(elementcaptionLabel, new Point(20, 0));
            // x = PageWidth - 80 puts the switch 80 points from the right edge of the page.
            Children.Add(booleanField2, new Point(App.PageWidth - 80, 10));
            Children.Add(seperatorLine, new Point(0, HeightRequest - 1));
        }

        DalrodexUnderline seperatorLine;
        bool selected;
        public bool FieldValue
        {
            get
            {
                // The switch is only null before InitializeBooleanFieldElement runs; in that case
                // false is returned.
                if (booleanField2 == null)
                {
                    return false;
                }

                return booleanField2.IsToggled;
            }
            set
            {
                // Keeps the cached flag and the switch in step. Unlike the getter, this requires
                // the switch to exist already.
                selected = value;
                booleanField2.IsToggled = value;
            }
        }

        public string FieldName { get; set; }
    }
}
