using System;

namespace ZennoRa
{
    // EventArgs subclass that tells whether the DateTime value changed.
    public class DateTimeChangedEventArgs : EventArgs
    {
        /// <summary>
        /// True when the date value changed.
        /// </summary>
        public bool DateTimeChanged { get; set; }
    }
}
