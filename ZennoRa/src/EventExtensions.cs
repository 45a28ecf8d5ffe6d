using System;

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
    }
}
