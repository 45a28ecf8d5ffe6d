/*
 * Animates a visual element's color and exposes the run as a Task. ColorTo builds a function that
 * moves each RGBA channel linearly from the start color to the end color as progress t goes from 0
 * to 1. ColorAnimation runs it under the name "ColorTo" at a 16 ms rate with linear easing by
 * default, passing each intermediate color to the callback. The task completes with the finished
 * callback's cancelled flag, and CancelAnimation aborts the run by that name.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ZennoRa
{
    public static class ViewExtensions
    {
        public static Task<bool> ColorTo(this VisualElement self, Color fromColor, Color toColor, Action<Color> callback, uint length = 250, Easing easing = null)
        {
            // At t = 0.5 from black to white, each color channel is 0.5.
            Func<double, Color> transform = (t) => Color.FromRgba(fromColor.R + t * (toColor.R - fromColor.R),
                                                                  fromColor.G + t * (toColor.G - fromColor.G),
                                                                  fromColor.B + t * (toColor.B - fromColor.B),
                                                                  fromColor.A + t * (toColor.A - fromColor.A));
            return ColorAnimation(self, "ColorTo", transform, callback, length, easing);
        }

        public static void CancelAnimation(this VisualElement self)
        {
            self.AbortAnimation("ColorTo");
        }

        static Task<bool> ColorAnimation(VisualElement element, string name, Func<double, Color> transform, Action<Color> callback, uint length, Easing easing)
        {
            easing = easing ?? Easing.Linear;
            var taskCompletionSource = new TaskCompletionSource<bool>();

            element.Animate(name, transform, callback, 16, length, easing, (v, c) => taskCompletionSource.SetResult(c));

            return taskCompletionSource.Task;
        }
    }



}
