/*
 * Holds a code and a date as strings and raises PropertyChanged whenever either is set, so bound
 * listeners can refresh.
 */
using System.ComponentModel;


namespace ZennoRa
{
    public class ActivityDescription : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        string activityCode;
        string activityDate;

        /// <summary>
        /// Writes the fields directly, so no change event fires for the initial values.
        /// </summary>
        public ActivityDescription(string code, string date)
        {
            activityCode = code;
            activityDate = date;
        }

        public string ActivityCode
        {
            get { return activityCode; }
            set
            {
                activityCode = value;
                // Skips raising when nobody subscribed; otherwise it fires on every set, even an
                // unchanged value.
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("ActivityCode"));
            }
        }

        public string ActivityDate
        {
            get { return activityDate; }
            set
            {
                activityDate = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("ActivityDate"));
            }
        }
    }
}
