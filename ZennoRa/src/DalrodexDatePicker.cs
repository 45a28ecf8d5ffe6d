/*
 * Date picker that can hold no date: when NullableDate is null the shown format is swapped for the
 * placeholder " ... ", and the saved format comes back once a date is set. Time calls are passed
 * to a linked date-time picker when one is attached.
 */
using ZennoRa.Resx;
using System;
using Xamarin.Forms;

namespace ZennoRa
{
    public class DalrodexDatePicker : Xamarin.Forms.DatePicker
    {
        public bool IsDateTimePicker { get; set; }
        public DalrodexDateTimePicker _DateTimePicker { get; set; }

        /// <summary>
        /// Returns an empty string when no date-time picker is linked.
        /// </summary>
        public String GetInitTimeFromDateTime()
        {
            if (_DateTimePicker != null)
            {
                return _DateTimePicker.GetInitTimeFromDateTime();
            }
            else
            {
                return string.Empty;
            }
        }

        public void SetDateTimeValue(DateTime datetime)
        {
            if (_DateTimePicker != null)
            {
                _DateTimePicker.SetDateTimeValue(datetime);
            }
        }
        // https://docs.microsoft.com/en-us/xamarin/xamarin-forms/user-interface/pickers/date-time#making-nullabledatetimepicker-xnulldate-bindable
        public static readonly BindableProperty NullableDateProperty = BindableProperty.Create<DalrodexDatePicker, DateTime?>(p => p.NullableDate, null, BindingMode.TwoWay);

        public DateTime? NullableDate
        {
            get { return (DateTime?)GetValue(NullableDateProperty); }
            // UpdateDate runs only through this setter, keeping Format and Date in step with the
            // nullable value.
            set { SetValue(NullableDateProperty, value); UpdateDate(); }
        }
        public string DoneCaption
        {
            get { return DalrodexResources.Action_Done_Caption; }
        }
        void UpdateDate()
        {
            if (NullableDate.HasValue)
            {
                if (localFormat != null)
                    Format = localFormat;
                Date = NullableDate.Value;
            }
            else
            {
                // The real format is saved only if the placeholder is not already shown, so a
                // second null does not overwrite it with " ... ".
                if (Format != " ... ")
                    localFormat = Format;
                Format = " ... ";

            }
        }
        string localFormat;

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            UpdateDate();
        }
        /// <summary>
        /// Any change to Date is copied into NullableDate, so picking a date removes the
        /// placeholder and restores the format.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == "Date")
                NullableDate = Date;
        }

    }
}
