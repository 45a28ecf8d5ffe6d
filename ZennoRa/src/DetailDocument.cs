/*
 * Defines a document type that offers property-change notifications to subscribers.
 */
using System.ComponentModel;

namespace ZennoRa
{
    public class DetailDocument : INotifyPropertyChanged
    {
        /// <summary>
        /// Stays null until a handler subscribes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
