using System;
using Xamarin.Forms;

namespace ZennoRa
{
    /// <summary>
    /// Hidden date and time pickers sit at the same origin beneath a label that shows the value or
    /// the placeholder. Tapping opens the date picker. On Android, leaving it opens the time
    /// picker. Leaving the time picker joins both into the value and raises DateTimeChangedHandler.
    /// </summary>
    public class DalrodexDateTimePicker : AbsoluteLayout
    {
        //containter data for date  time picker
        private TapGestureRecognizer dateTimeTapRecognizer;
        private DalrodexDatePicker datePicker;
        private DalrodexTimePicker timePicker;
        private string pickerDateTimeValueString;
        private LabelDocumenValue elementValueLabel;
        private string placeHolderString;
        private double pickerWidth;
        private double pickerHeight;
        private DateTime pickerDateTime;

        private DateTime initDateTime;
        private bool allowGetInitDate;

        private bool headerFieldType;

        //event handlers
        public event EventHandler<DateTimeChangedEventArgs> DateTimeChangedHandler; //event for time changing
        public event EventHandler<DateTimeUnfocusedEventArgs> DateTimeUnfocusedHandler; //event for timer unfocussed

        //event handler methods
        public void HandleDateTimeChanged(object sender, DateTimeChangedEventArgs e)
        {
            DateTimeChangedHandler?.Invoke(this, e);
        }
        public void HandlerDateTimeUnfocused(object sender, DateTimeUnfocusedEventArgs e)
        {
            DateTimeUnfocusedHandler?.Invoke(this, e);
        }

        //constructor
        public DalrodexDateTimePicker(double width, double height, DateTime value, bool forHeaderField)
        {
            headerFieldType = forHeaderField;
            //set up the entry box required
            pickerDateTime = value;
            pickerDateTimeValueString = value.ToString();
            pickerWidth = width;
            pickerHeight = height;
            // Initialize must run first, because Create adds the label and pickers that Initialize
            // builds.
            InitializeDalrodexDateTimePicker();
            CreateDalrodexDateTimePicker();
        }

        ~DalrodexDateTimePicker ()
        {
            datePicker.Unfocused -= DatePicker_Unfocused;
            datePicker.DateSelected -= DatePicker_DateSelected;
            timePicker.Unfocused -= TimePicker_Unfocused;
        }

        //private methods
        private void InitializeDalrodexDateTimePicker()
        {
            WidthRequest = pickerWidth;
            HeightRequest = pickerHeight;
            //evaluated rows for label within layout
            elementValueLabel = new LabelDocumenValue(pickerDateTimeValueString, headerFieldType)
            {
                WidthRequest = pickerWidth,
                HeightRequest = pickerHeight,
                VerticalTextAlignment = headerFieldType ? TextAlignment.Center : TextAlignment.Start  //if header as more fields so needs to be aligned better
            };
            datePicker = new DalrodexDatePicker { WidthRequest = pickerWidth, HeightRequest = pickerHeight, NullableDate = null, Format = "d", HorizontalOptions = LayoutOptions.FillAndExpand, IsVisible = false, IsDateTimePicker = true, _DateTimePicker = this };
            datePicker.Unfocused += DatePicker_Unfocused;
            timePicker = new DalrodexTimePicker { WidthRequest = pickerWidth, HeightRequest = pickerHeight, NullableTime = null, Format = "d", HorizontalOptions = LayoutOptions.FillAndExpand, IsVisible = false };
            timePicker.Unfocused += TimePicker_Unfocused;
            string dmin = datePicker.MaximumDate.ToString();
            datePicker.Date = pickerDateTime;
            // Only hours, minutes and seconds reach the time picker, so milliseconds are dropped.
            timePicker.Time = new TimeSpan(pickerDateTime.Hour, pickerDateTime.Minute, pickerDateTime.Second);
            FormatDateTime(); //added to force presentation as adding the date/time loads these in but doesn't trigger any value event
            dateTimeTapRecognizer = new TapGestureRecognizer()
            {
                NumberOfTapsRequired = 1,
                Command = new Command(() => {
                    datePicker.Focus(); //deliberate
                    return;
                })
            };
        }

        /// <summary>
        /// A value that DataStructure.DateTimeDatatypeContainData rejects shows the placeholder in
        /// italic at 0.7 opacity. Otherwise the formatted value shows at full opacity. The
        /// constructor calls this before any placeholder is set, so the label text can be null at
        /// first.
        /// </summary>
        public void FormatDateTime()
        {
            // check if need to reset to placeholder string in case there is some strange string presentation
            if (!DataStructure.DateTimeDatatypeContainData(pickerDateTime))
            {
                elementValueLabel.Text = placeHolderString;
                elementValueLabel.FontAttributes = FontAttributes.Italic;
                elementValueLabel.Opacity = 0.7;
                return;
            }
            if (headerFieldType)
            {
                elementValueLabel.FontAttributes = FontAttributes.Bold;
            }
            elementValueLabel.Opacity = 1;
            elementValueLabel.FontAttributes = FontAttributes.None;
            elementValueLabel.Opacity = 1;
            string strDate = DataStructure.FormatDateTime(pickerDateTime);
            elementValueLabel.Text = strDate;
        }

        //add the layout items to the page view within defined layout
        private void CreateDalrodexDateTimePicker()
        {
            // All three children share point (0, 0). The label is added last so it draws over the
            // hidden pickers.
            Children.Add(datePicker, new Point(0, 0));
            Children.Add(timePicker, new Point(0, 0));
            Children.Add(elementValueLabel, new Point(0, 0));
        }

        //set the datetime value to the datetime picker and effect the display
        public void SetDateTimeValue(DateTime datetime)
        {
            // Only the stored value and the label change here; the pickers keep their old date and
            // time, unlike the NullableDateTime setter.
            pickerDateTime = datetime;
            FormatDateTime();
            var datetimeargs = new DateTimeChangedEventArgs() { DateTimeChanged = true }; //event to force recalc of page layout
            HandleDateTimeChanged(this, datetimeargs);
        }

        //send datetime picker time unfocused event
        public void SetDateTimeUnfocused(DateTime datetime)
        {
            var datetimeargs = new DateTimeUnfocusedEventArgs() { DateTimeUnfocused = true, DateTimeValue = datetime }; //parameters to prevent from running the same event twice as is still required elswhere
            HandlerDateTimeUnfocused(this, datetimeargs);
        }
        
        // get init date time for datetime being switched to allowing for Window change feature
        public string GetInitTimeFromDateTime()
        {
            // Returns "hours,minutes" without padding, e.g. 9:05 gives "9,5". It does so once per
            // GiveFocus(DateTime) call, and afterwards returns an empty string.
            if (allowGetInitDate) //only read once
            {
                allowGetInitDate = false;
                var hours = initDateTime.Hour.ToString();
                var minutes = initDateTime.Minute.ToString();
                return hours + "," + minutes;
            }
            return string.Empty;
        }

        //control events
        private void DatePicker_Unfocused(object sender, FocusEventArgs e)
        {
            // datepicker has finished so go to time
            if (Device.RuntimePlatform == "Android")
            {
                // focus on time picker now that date is set
                timePicker.Focus();
            }
            // On iOS the unfocused event carries the stored value, not the picker's date, since
            // the stored value changes only when the time picker is left.
            if (Device.RuntimePlatform == "iOS")
            {
                //set unfocused event
                SetDateTimeUnfocused(this.NullableDateTime);
                return;
            }
        }

        private void DatePicker_DateSelected(object sender, DateChangedEventArgs e)
        {
            if (Device.RuntimePlatform == "iOS")
            {
                DalrodexDatePicker instance = sender as DalrodexDatePicker;
                if (instance != null)
                {
                    var date = instance.Date.ToString();
                }
            }
        }

        private void TimePicker_Unfocused(object sender, FocusEventArgs e)
        {
            // datepicker and timepicker both have values so combine these and send out the new value
            pickerDateTime = new DateTime(datePicker.Date.Year, datePicker.Date.Month, datePicker.Date.Day, timePicker.Time.Hours, timePicker.Time.Minutes, timePicker.Time.Seconds);
            FormatDateTime();
            var datetimeargs = new DateTimeChangedEventArgs() { DateTimeChanged = true }; //event to force recalc of page layout
            HandleDateTimeChanged(this, datetimeargs);
        }

        //get the focus of the first control in chain
        public void GiveFocus()
        {
            // A value at or beyond DataStructure.MaxDateTime is treated as unset, so the pickers
            // open on the current date and time.
            if (pickerDateTime >= DataStructure.MaxDateTime)
            {
                DateTime cc = DateTime.Now;
                datePicker.Date = cc;
                timePicker.Time = new TimeSpan(cc.Hour, cc.Minute, cc.Second);
            }
            datePicker.Focus();
        }

        //give focus with initial datetime for datepicker
        public void GiveFocus(DateTime initDateTime)
        {
            this.initDateTime = initDateTime;
            allowGetInitDate = true;
            var plat = Device.RuntimePlatform;
            //on iOS needs to set the init date before giving focus
            if (plat == "iOS")
            {
                datePicker.Date = initDateTime;
                timePicker.Time = new TimeSpan(initDateTime.Hour, initDateTime.Minute, initDateTime.Second);
            }
            else if (plat == "Android")
            {
                if (pickerDateTime >= DataStructure.MaxDateTime)
                {
                    datePicker.Date = initDateTime;
                    timePicker.Time = new TimeSpan(initDateTime.Hour, initDateTime.Minute, initDateTime.Second);
                }
            }
            //get focus
            datePicker.Focus();
        }

        //properties
        public string PlaceholderString
        {
            get { return placeHolderString; }
            set
            { //also display the gray placeholder
                placeHolderString = value;
                // Replaces the label text only while it is empty, so a value already shown is not
                // overwritten.
                if (string.IsNullOrEmpty(elementValueLabel.Text))
                {
                    elementValueLabel.Text = value;
                    elementValueLabel.FontAttributes = FontAttributes.Italic;
                    elementValueLabel.Opacity = 0.7;
                }
            }
        }
        public DateTime NullableDateTime
        {
            get { return pickerDateTime; }
            // Keeps the pickers and label in step with the value but raises no
            // DateTimeChangedHandler event.
            set
            {
                pickerDateTime = value;
                datePicker.Date = pickerDateTime;
                timePicker.Time = new TimeSpan(pickerDateTime.Hour, pickerDateTime.Minute, pickerDateTime.Second);
                FormatDateTime();
            }
        }
    }
}
