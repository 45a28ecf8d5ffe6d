using System;
using System.ComponentModel;

namespace ZennoRa
{

    public static class EventExtensions
    {
        /// <summary>
        /// Wraps a bare value in CEventArgs and raises the event; with no subscribers it does
        /// nothing.
        /// </summary>
        public static void Invoke<T>(this EventHandler<CEventArgs<T>> handler, object sender, T value)
        {
            handler?.Invoke(sender, new CEventArgs<T>(value));
        }

        /// <summary>
        /// Returns whether any handler was attached, which lets callers fall back when none
        /// listens.
        /// </summary>
        public static bool TryInvoke<T>(this EventHandler<T> handler, object sender, T args) where T : EventArgs
        {
            if (handler == null)
            {
                return false;
            }

            handler.Invoke(sender, args);

            return true;
        }

        /// <summary>
        /// Passes the source's changes to the target while it lives: the source holds the target
        /// only through a weak reference, and the subscription removes itself once the target has
        /// been collected.
        /// </summary>
        public static void SubscribeWeakly<T>(this INotifyPropertyChanged source, T target, Action<T, object, PropertyChangedEventArgs> handler) where T : class
        {
            var weakTarget = new WeakReference<T>(target);
            PropertyChangedEventHandler relay = null;
            relay = (sender, e) =>
            {
                if (weakTarget.TryGetTarget(out T alive))
                    handler(alive, sender, e);
                else
                    source.PropertyChanged -= relay;
            };
            source.PropertyChanged += relay;
        }
    }
}
