/*
 * Declares a bare view with two one-way bindable properties, a Color called Foreground and a
 * string called Source. The class only stores and returns these values and draws nothing from them
 * itself.
 */
using Xamarin.Essentials;
using Xamarin.Forms;


namespace ZennoRa
{
    public class CustomImageView : View
    {
        /// <summary>
        /// Defaults to default(Color). Binding is one-way, so bound values flow into the view and
        /// are not written back.
        /// </summary>
        public static readonly BindableProperty ForegroundProperty = BindableProperty.Create("Foreground", typeof(Color), typeof(CustomImageView), default(Color), BindingMode.OneWay);

        public Color Foreground
        {
            get { return (Color)GetValue(ForegroundProperty); }
            set { SetValue(ForegroundProperty, value); }
        }

        /// <summary>
        /// Defaults to null, so Source stays null until it is set or bound.
        /// </summary>
        public static readonly BindableProperty SourceProperty = BindableProperty.Create("Source", typeof(string), typeof(CustomImageView), null, BindingMode.OneWay);

        public string Source
        {
            get { return (string)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }
    }
}
