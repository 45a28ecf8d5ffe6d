/*
 * Shows a one-line notice bar: a warning icon and a tail-truncated message on a light gray strip,
 * with an underline along its bottom edge. The constructor creates the controls and only then
 * places them, because placement reads the fields that initialization set. After that, callers
 * change the bar only through write-only properties. These swap its colour, text, icon or tap
 * handler, or animate its height in and out.
 */
using System;

using Xamarin.Forms;

using ZennoRa.Custom_Controls;

namespace ZennoRa
{
    public class InformationFieldElement : AbsoluteLayout
    {
        TapGestureRecognizer attentionTapGestureRecognizer;
        Image attentionImage;
        Label attentionTextLabel;

        Expense documentExpense;

        DalrodexUnderline underLine;


        public InformationFieldElement(Expense documentExpense, string textMessage)
        {
            this.documentExpense = documentExpense;

            InitializeAttentionLogFieldElement(textMessage);
            CreateAttentionLogFieldElement();
        }

        void InitializeAttentionLogFieldElement(string textMessage)
        {
            BackgroundColor = Color.LightGray;

            // The 30-unit height is what the visibility animation grows to and shrinks from, and
            // the underline is placed at it, so these values must change together.
            HeightRequest = 30;
            WidthRequest = App.PageWidth;

            underLine = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);

            attentionImage = new Image
            {
                Source = ImageSource.FromFile("warning.png"),
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                Margin = new Thickness(0),
                HeightRequest = 20,
                WidthRequest = 20,
            };

            // The width leaves room for the row's offset, icon and spacing. The row starts 20 in,
            // the icon takes 20 and the spacing 5, which is 45, so 55 leaves 10 spare at the
            // right.
            attentionTextLabel = new Label
            {
                HeightRequest = 20,
                VerticalTextAlignment = TextAlignment.Center,
                Text = textMessage,
                FontSize = 14,
                TextColor = Color.Black,
                LineBreakMode = LineBreakMode.TailTruncation,
                WidthRequest = App.PageWidth - 55
            };
        }

        void CreateAttentionLogFieldElement()
        {
            StackLayout attentionStackLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 5
            };

            attentionStackLayout.Children.Add(attentionImage);
            attentionStackLayout.Children.Add(attentionTextLabel);

            // A 20-high row placed 5 down sits centred in the 30-high bar.
            Children.Add(attentionStackLayout, new Point(20, 5));

            // The underline's y is read from HeightRequest once, here, so later height changes do
            // not move it.
            Children.Add(underLine, new Point(0, HeightRequest));
        }

        public Action FieldClickAction
        {
            set
            {
                // Clearing first makes each assignment replace the previous tap handler rather
                // than add another beside it.
                GestureRecognizers.Clear();
                attentionTapGestureRecognizer = new TapGestureRecognizer() { NumberOfTapsRequired = 1 };
                attentionTapGestureRecognizer.Command = new Command(value);
                GestureRecognizers.Add(attentionTapGestureRecognizer);
            }
        }

        public Color InformationBackgroundColor
        {
            set
            {
                BackgroundColor = value;
            }
        }

        public string InformationText
        {
            set
            {
                attentionTextLabel.Text = value;
            }
        }

        public ImageSource InformationImageSource
        {
            set
            {
                attentionImage.Source = value;
            }
        }

        public bool InformationFieldIsVisible
        {
            set
            {
                if (value)
                {
                    IsVisible = true;
                    // The height steps from 0 to 30 every 16 ms for 200 ms. The children stay
                    // hidden on intermediate frames (d = 15, for example) and appear only when d
                    // reaches exactly 30 on the final frame.
                    new Animation(d =>
                    {
                        HeightRequest = d;
                        attentionImage.IsVisible = d == 30;
                        attentionTextLabel.IsVisible = d == 30;
                        underLine.IsVisible = d == 30;
                    }, 0, 30, Easing.Linear).Commit(this, "ToggleAttentionLog", 16, 200);
                }
                else
                {
                    // This uses the same animation name as the expand, and it leaves the
                    // children's visibility untouched.
                    new Animation(d =>
                    {
                        HeightRequest = d;
                    }, 30, 0, Easing.Linear).Commit(this, "ToggleAttentionLog", 16, 200);

                    IsVisible = false;
                }
                
            }
        }

    }
}
