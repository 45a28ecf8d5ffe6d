/*
 * Time picker that adds a nullable time. A null value saves the current display format and
 * switches Format to "...". A non-null value restores the saved format and sets Time. Any change
 * to Time is copied back into NullableTime, which runs the same format logic again.
 */
using System;
using Xamarin.Forms;

namespace ZennoRa
{
    public class DalrodexTimePicker : TimePicker {
        private string localFormat;

        public TimeSpan? NullableTime {
            get {
                return (TimeSpan?) GetValue(NullableTimeProperty);
            }
            set {
                SetValue(NullableTimeProperty, value);
                UpdateTime();
            }
        }

        public static readonly BindableProperty NullableTimeProperty =
            BindableProperty.Create<DalrodexTimePicker, TimeSpan?>(p => p.NullableTime, defaultValue:null, defaultBindingMode:BindingMode.TwoWay, propertyChanged:null);

        public string DoneCaption {
            get {
                return Resx.DalrodexResources.Action_Done_Caption;
            }
        }

        private void UpdateTime() {
            if (NullableTime.HasValue) {
                if (localFormat != null) {
                    Format = localFormat;
                }
                Time = NullableTime.Value;
            } else {
                // Saving is skipped when the format is already "...", so a second null in a row
                // does not overwrite the remembered format.
                if (this.Format != "...") {
                    localFormat = this.Format;
                }
                Format = "...";
            }
        }

        /// <summary>
        /// NullableTimeProperty has no change callback, so a value set other than through the
        /// NullableTime setter is only applied to the format and Time here.
        /// </summary>
        protected override void OnBindingContextChanged() {
            base.OnBindingContextChanged();
            UpdateTime();
        }
        protected override void OnPropertyChanged(string propertyName = null) {
            base.OnPropertyChanged(propertyName);
            if(propertyName == "Time") {
                NullableTime = Time;
            }
        }
    }
}
