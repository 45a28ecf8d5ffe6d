using System;

namespace ZennoRa
{
    // EventArgs subclass that carries the unfocus state and the current DateTime value.
    public class DateTimeUnfocusedEventArgs : EventArgs
    {
        /// <summary>
        /// True when the field lost focus; DateTimeValue holds the value at that moment.
        /// </summary>
        public bool DateTimeUnfocused { get; set; }
        public DateTime DateTimeValue { get; set; }
    }
}
