/*
 * Adds a typed GetValue that casts a bindable property's value to T.
 */
using Xamarin.Forms;

namespace ZennoRa
{
    public static class BindableObjectExtensions
    {
        public static T GetValue<T>(this BindableObject bindableObject, BindableProperty property)
        {
            return (T)bindableObject.GetValue(property);
        }
    }
}
