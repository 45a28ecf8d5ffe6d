using System;

namespace ZennoRa
{
    /// <summary>
    /// Event data that carries one value, raised through EventExtensions.Invoke.
    /// </summary>
    public class CEventArgs<T> : EventArgs
    {
        public CEventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}
