/*
 * Formats and parses numbers and dates through the app's number and local cultures, and falls back
 * to the device culture when App sets none. It also turns geo positions into "lat,lng" strings in
 * the invariant culture and back again, reads a JPEG's EXIF GPS data into ImageGeoLocation, and
 * supplies colours, label styles and image sources for the pages. All the geo helpers share one
 * format: six decimals, a dot as the decimal mark and a comma between the two numbers, which is
 * why splitting on the comma recovers both parts.
 */
using System;
using System.Globalization;
using System.Linq;
using ExifLib;
using Xamarin.Forms;

namespace ZennoRa
{
    /// <summary>
    /// Numbers and dates in the app's cultures, units, geo locations and the colours and title
    /// labels of the pages.
    /// </summary>
    public partial class DataStructure
    {
        /// <summary>
        /// Both cultures are read again on every call, so a change to App's culture takes effect at
        /// once.
        /// </summary>
        private static CultureInfo NumberCulture => App.AppNumberCultureInfo ?? CultureInfo.CurrentCulture;
        private static CultureInfo LocalCulture => App.AppLocalCultureInfo ?? CultureInfo.CurrentCulture;

        public static string DecimalSeparator => NumberCulture.NumberFormat.NumberDecimalSeparator;
        public static string ThousandSeparator => NumberCulture.NumberFormat.NumberGroupSeparator;

        /// <summary>
        /// Longest attendee name or company that a document keeps.
        /// </summary>
        public const int AttendeeDataLength = 50;

        // ---------------------------------------------------------------- numbers

        /// <summary>
        /// A number typed in the app's number culture; empty or unreadable text gives 0.
        /// </summary>
        public static double GetDoubleFromString(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return 0;
            // NumberStyles.Number accepts thousands separators and a sign but no exponent, so
            // "1.5E3" gives 0 here.
            return double.TryParse(value.Trim(), NumberStyles.Number, NumberCulture, out double result) ? result : 0;
        }

        /// <summary>
        /// A number in the app's number culture or, failing that, in the invariant one; else 0.
        /// </summary>
        public static double GetDoubleValueFromString(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return 0;
            if (double.TryParse(value.Trim(), NumberStyles.Number, NumberCulture, out double result))
                return result;
            // The fallback also allows an exponent, so "1.5E3" fails the first parse in any
            // culture and gives 1500 here.
            return double.TryParse(value.Trim(), NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out result) ? result : 0;
        }

        /// <summary>
        /// Decimals the value shows (up to 15 significant digits), e.g. 12.50 gives 1.
        /// </summary>
        public static int GetNumberOfDecimals(double value)
        {
            // The custom format drops trailing zeros, and taking the absolute value keeps a minus
            // sign out of the count. For example, -3.125 becomes "3.125", the point sits at index
            // 1, and 5 - 1 - 1 gives 3.
            string text = Math.Abs(value).ToString("0.###############", CultureInfo.InvariantCulture);
            int point = text.IndexOf('.');
            return point < 0 ? 0 : text.Length - point - 1;
        }

        /// <summary>
        /// "true"/"1"/"yes" (any case) are true.
        /// </summary>
        public static bool EvaluateBooleanString(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;
            // The text is trimmed and lowercased first, so " Yes " is true; any other text, such
            // as "on", is false.
            string v = value.Trim().ToLowerInvariant();
            return v == "true" || v == "1" || v == "yes";
        }

        public static string GetDistanceUnitCaption(int distanceUnit)
        {
            // Only 1 means miles; every other number, including 0 or an unknown unit, shows
            // kilometres.
            return distanceUnit == 1 ? "mi" : "km";
        }

        public static string GetTravelTimeUnitCaption(int travelTimeUnit)
        {
            // Only 1 means hours; every other number shows minutes.
            return travelTimeUnit == 1 ? "h" : "min";
        }

        // ---------------------------------------------------------------- dates

        /// <summary>
        /// Dates at or beyond this are "not set".
        /// </summary>
        public static readonly DateTime MaxDateTime = new DateTime(9999, 12, 31);

        public static bool DateTimeDatatypeContainData(DateTime value)
        {
            // Both bounds are excluded, so DateTime.MinValue, MaxDateTime itself and any moment
            // after it all count as empty.
            return value > DateTime.MinValue && value < MaxDateTime;
        }

        public static string FormatDate(DateTime date)
        {
            return date.ToString(LocalCulture.DateTimeFormat.ShortDatePattern, LocalCulture);
        }

        public static string FormatDateTime(DateTime dateTime)
        {
            // The time part always uses the short pattern, without seconds.
            return FormatDate(dateTime) + " " + FormatTime(dateTime.TimeOfDay, false);
        }

        public static string GetTimeStyleFormat_Pattern(bool showSeconds)
        {
            return showSeconds ? LocalCulture.DateTimeFormat.LongTimePattern : LocalCulture.DateTimeFormat.ShortTimePattern;
        }

        public static string GetDateTimeStyleFormat_LongPattern()
        {
            return LocalCulture.DateTimeFormat.LongDatePattern;
        }

        public static string FormatTime(TimeSpan time, bool showSeconds = false)
        {
            // Today's date only carries the time for formatting. A span of 25 hours rolls into the
            // next day and prints as 1:00 in the chosen pattern.
            return DateTime.Today.Add(time).ToString(GetTimeStyleFormat_Pattern(showSeconds), LocalCulture);
        }

        // ---------------------------------------------------------------- geo locations

        /// <summary>
        /// The last found position as "lat,lng" (invariant culture, 6 decimals); empty when unknown.
        /// </summary>
        public static string GeoLocationCoordinate { get; set; } = string.Empty;

        /// <summary>
        /// The position the last picture was taken at ("lat,lng"), empty when it had none.
        /// </summary>
        public static string ImageGeoLocation { get; set; } = string.Empty;

        public static string GenerateGeoLocationFromLatitudeAndLongitude(string latitude, string longitude)
        {
            // Both values are parsed with the invariant culture, so "59,9" fails. If either value
            // fails, the result is an empty string.
            if (!double.TryParse(latitude, NumberStyles.Float, CultureInfo.InvariantCulture, out double lat) ||
                !double.TryParse(longitude, NumberStyles.Float, CultureInfo.InvariantCulture, out double lng))
                return string.Empty;
            return GenerateGeoLocation(lat, lng);
        }

        private static string GenerateGeoLocation(double latitude, double longitude)
        {
            return latitude.ToString("F6", CultureInfo.InvariantCulture) + "," + longitude.ToString("F6", CultureInfo.InvariantCulture);
        }

        public static string GetLatitudeFromGeoLocation(string geoLocation)
        {
            var parts = (geoLocation ?? string.Empty).Split(',');
            // Anything other than exactly two comma-separated parts gives an empty result, so
            // "1,2,3" or an empty input yields no latitude.
            return parts.Length == 2 ? parts[0].Trim() : string.Empty;
        }

        public static string GetLongitudeFromGeoLocation(string geoLocation)
        {
            var parts = (geoLocation ?? string.Empty).Split(',');
            return parts.Length == 2 ? parts[1].Trim() : string.Empty;
        }

        /// <summary>
        /// Keeps the picture's GPS position (degrees, minutes, seconds) in ImageGeoLocation.
        /// </summary>
        public static void SetGpsLocationfromImageInfo(JpegInfo info)
        {
            ImageGeoLocation = string.Empty;
            // ImageGeoLocation is cleared first, so a picture without GPS data does not keep the
            // previous picture's position.
            if (info == null || !info.IsValid || info.GpsLatitude == null || info.GpsLatitude.Length < 3 || info.GpsLongitude == null || info.GpsLongitude.Length < 3)
                return;
            // Degrees, minutes and seconds are summed into decimal degrees. For example, 59, 54
            // and 36 give 59 + 0.9 + 0.01 = 59.91, and a South reference turns that into
            // -59.910000.
            double lat = info.GpsLatitude[0] + info.GpsLatitude[1] / 60 + info.GpsLatitude[2] / 3600;
            double lng = info.GpsLongitude[0] + info.GpsLongitude[1] / 60 + info.GpsLongitude[2] / 3600;
            if (info.GpsLatitudeRef == ExifGpsLatitudeRef.South)
                lat = -lat;
            if (info.GpsLongitudeRef == ExifGpsLongitudeRef.West)
                lng = -lng;
            ImageGeoLocation = GenerateGeoLocation(lat, lng);
        }

        // ---------------------------------------------------------------- colours, images, titles

        public static Color HeadTitleColor()
        {
            return HelperConstants.ColorMainForegroudColor;
        }

        public static Color SubTitleColor()
        {
            // Subtitles take the delegate colour while IsDelegateSession is true.
            return IsDelegateSession ? HelperConstants.ColorDelegateSession : HelperConstants.ColorSecundaryForegroundColor;
        }

        public static Color GroupHeaderColor()
        {
            return HelperConstants.ColorBackgroundColor;
        }

        public static Color CellDetailTextColor()
        {
            return HelperConstants.ColorMainTextList;
        }

        public static void CreateTitleHeader(string title, Label label)
        {
            label.Text = title;
            label.TextColor = Color.White;
            label.FontAttributes = FontAttributes.Bold;
            // Font sizes come from the platform's named sizes, so the title and subtitle follow
            // each platform's Large and Small label sizes.
            label.FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label));
            label.HorizontalTextAlignment = TextAlignment.Center;
            label.VerticalTextAlignment = TextAlignment.Center;
            label.LineBreakMode = LineBreakMode.TailTruncation;
        }

        public static void CreateSubtitleLabel(Label label)
        {
            label.TextColor = Color.White;
            label.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
            label.HorizontalTextAlignment = TextAlignment.Center;
        }

        public static ImageSource GetPaperClipImageSource()
        {
            return ImageSource.FromFile("attachment_lightblue.png");
        }

        public static ImageSource CompanyImageTemplate => ImageSource.FromFile("empty.png");

        /// <summary>
        /// The current company's logo from its CompanyLogoUrl; null when it has none.
        /// </summary>
        public static ImageSource GetCompanyImage(Guid companyGuid, bool fromList)
        {
            // Only the current company gets a logo; its Guid is compared with WebCompanyGuid
            // without regard to case. Any other Guid, or an empty URL, returns null.
            if (!string.Equals(companyGuid.ToString(), WebCompanyGuid, StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(CompanyLogoUrl))
                return null;
            // The source is built once and kept in CompanyLogoImageSource. A URL that is not
            // absolute leaves it null, so each later call tries again.
            if (CompanyLogoImageSource == null && Uri.TryCreate(CompanyLogoUrl, UriKind.Absolute, out Uri uri))
                CompanyLogoImageSource = ImageSource.FromUri(uri);
            return CompanyLogoImageSource;
        }
    }
}
