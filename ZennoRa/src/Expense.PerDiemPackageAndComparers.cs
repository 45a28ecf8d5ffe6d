/*
 * Turns the per-diem detail of an Expense into a PerDiemDetail XML string, and loads pinned field
 * values from an incoming XML string. CreatePerDiemDetailPackage writes the header attributes
 * itself and then calls CreateDynamicFieldsXml for the Dims child. Attendee and destination
 * children are added only when their lists hold items. Numbers and dates are written in
 * invariant-culture forms, so the XML reads the same whatever the device culture. Two comparers
 * order expenses: one by a fixed sequence of status codes and then by document date, the other by
 * per-diem date, or by settlement flag and then document date, with both date directions taken
 * from App settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ZennoRa
{
    public partial class Expense : INotifyPropertyChanged
    {
        /// <summary>
        /// An enum field that is never assigned holds 0, so it reads as Unknown.
        /// </summary>
        public enum PreApprovalStatusEnum //These are predefined values, do not change
        {
            Unknown = 0,
            Pending = 1,
            Approved = 2,
            Rejected = 3,
        }

        /// <summary>
        /// Returns the XML as text. The root element carries the amount, currency, date, optional
        /// description and seven meal and service flags, followed by Dims and, when present,
        /// Attendees and Destinations.
        /// </summary>
        public string CreatePerDiemDetailPackage()
        {
            XElement perDiemDetail = new XElement("PerDiemDetail");

            //PER-DIEM DETAIL
            CultureInfo culture = CultureInfo.InvariantCulture;

            // With no amount entered, "0" is sent rather than an empty attribute.
            string amount = "0";
            if (!String.IsNullOrEmpty(PerDiemDetailAmount))
            {
                // The amount is typed in the app's culture but written in invariant form. For
                // example, "12,50" under a comma-decimal culture becomes the decimal 12.50, which
                // "G" writes as "12.50" because a decimal keeps its scale.
                amount = Convert.ToDecimal(PerDiemDetailAmount, App.AppLocalCultureInfo).ToString("G", culture);
            }
            perDiemDetail.SetAttributeValue("Amount", amount);
            perDiemDetail.SetAttributeValue("PD-CURRENCY", PerDiemDetailCurrencyCode);

            // Moving to noon before converting to UTC keeps the calendar day for offsets up to
            // twelve hours. At UTC+10, local noon becomes 02:00 UTC on the same day, whereas local
            // midnight would fall at 14:00 UTC on the previous day.
            DateTime date = PerDiemDetailDate.Date;
            date = date.AddHours(12);
            date.Date.ToString(culture);
            // XAttribute writes a DateTime through XmlConvert, so the date comes out in ISO 8601
            // form, independent of culture.
            perDiemDetail.SetAttributeValue("Date", date.ToUniversalTime().Date);

            // Description is emitted only when the PD-DESCRIPTION field passes FieldIsConfigured.
            // The flags below are always emitted.
            if (this.FieldIsConfigured("PD-DESCRIPTION"))
            {
                perDiemDetail.SetAttributeValue("Description", PerDiemDetailDescription);
            }
            perDiemDetail.SetAttributeValue("Breakfast", this.FormatBooleanValue(PerDiemDetailBreakfast));
            perDiemDetail.SetAttributeValue("Lunch", this.FormatBooleanValue(PerDiemDetailLunch));
            perDiemDetail.SetAttributeValue("Accommodation", this.FormatBooleanValue(PerDiemDetailAccommodation));
            perDiemDetail.SetAttributeValue("Dinner", this.FormatBooleanValue(PerDiemDetailDinner));
            perDiemDetail.SetAttributeValue("Drinks", this.FormatBooleanValue(PerDiemDetailDrinks));
            perDiemDetail.SetAttributeValue("Transport", this.FormatBooleanValue(PerDiemDetailTransport));
            perDiemDetail.SetAttributeValue("Entertainment", this.FormatBooleanValue(PerDiemDetailEntertainment));

            //PER-DIEM DIMENSIONS
            XElement dimensions = this.CreateDynamicFieldsXml();
            // Dims is always added, even when no dynamic field qualifies. In that case it is an
            // empty element.
            perDiemDetail.Add(dimensions);

            //ATTENDEES
            if ((attendeeList != null) && (attendeeList.Any()))
            {
                XElement attendees = new XElement("Attendees");
                // Each attendee becomes one Attendee element, in list order. Null Name or Company
                // values simply leave out that attribute, because setting an attribute to null
                // removes it.
                foreach (AttendeeDetail aD in attendeeList)
                {
                    XElement attendee = new XElement("Attendee");
                    attendee.SetAttributeValue("Type", aD.Type.ToString());
                    attendee.SetAttributeValue("Name", aD.Name);
                    attendee.SetAttributeValue("Company", aD.Company);
                    attendees.Add(attendee);
                }
                perDiemDetail.Add(attendees);
            }

            //LOCALITIES
            if ((this.perDiemDetailLocationList != null) && (this.perDiemDetailLocationList.Any()))
            {
                XElement destinations = new XElement("Destinations");
                // Each entry pairs an arrival time (the key) with a country or region (the value).
                // The Destinations are written in the order the collection enumerates them.
                foreach (KeyValuePair<TimeSpan, string> kvp in this.perDiemDetailLocationList)
                {
                    XElement destination = new XElement("Destination");
                    destination.SetAttributeValue("DestinationCountryRegion", kvp.Value);

                    string arrivalTime = DataStructure.FormatTime(kvp.Key, true);
                    destination.SetAttributeValue("ArrivalTime", arrivalTime);

                    destinations.Add(destination);
                }
                perDiemDetail.Add(destinations);            
            }

            dimensions = null;

            return perDiemDetail.ToString();
        }


        /// <summary>
        /// Builds a Dims element with one Dim per dynamic field that has a non-empty value and
        /// passes FieldIsConfigured with true. The field type from DataStructure.GetFieldType picks
        /// how the value is normalised. A value that cannot be converted is either passed through
        /// unchanged or left out, depending on the type.
        /// </summary>
        private XElement CreateDynamicFieldsXml()
        {
            XElement dims = new XElement("Dims");

            CultureInfo culture = CultureInfo.InvariantCulture;

            foreach (KeyValuePair<string, string> kvp in dynFieldValues)
            {
                if (!string.IsNullOrEmpty(kvp.Value) && this.FieldIsConfigured(kvp.Key, true))
                {
                    XElement dim = new XElement("Dim");
                    dim.SetAttributeValue("FieldName", kvp.Key);

                    string fieldValue = kvp.Value;
                    // Any type code that is not handled below falls to the default branch and is
                    // sent as the raw string.
                    int fieldType = DataStructure.GetFieldType(kvp.Key);
                    switch (fieldType)
                    {
                        case 3: //TYPEs match NAV C/AL Data Types
                            // Decimal values are parsed and rewritten with the invariant culture.
                            // If parsing fails, the original text is still sent, because
                            // fieldValue keeps kvp.Value.
                            try
                            {
                                fieldValue = Convert.ToDecimal(kvp.Value, culture).ToString("G", culture);
                            }
                            catch
                            {
                            }
                            dim.SetAttributeValue("FieldValue", fieldValue);
                            break;

                        // Date-time values are tried first as invariant text and then in the
                        // current culture. Either way the output uses the sortable "s" pattern,
                        // yyyy-MM-ddTHH:mm:ss.
                        case 9:
                            bool parsed = false;
                            try
                            {
                                DateTime result = Convert.ToDateTime(kvp.Value, CultureInfo.InvariantCulture);
                                fieldValue = result.ToString("s", culture);
                                dim.SetAttributeValue("FieldValue", fieldValue);
                                parsed = true;
                            }
                            catch (Exception)
                            {
                            }

                            // If both parses fail, no FieldValue attribute is set, but the Dim is
                            // still added with only FieldName.
                            if (!parsed)
                            {
                                try
                                {
                                    DateTime result = Convert.ToDateTime(kvp.Value);
                                    fieldValue = result.ToString("s", culture);
                                    dim.SetAttributeValue("FieldValue", fieldValue);
                                }
                                catch
                                {
                                }
                            }
                            break;

                        // Date values keep only the date part. An invariant parse yields "s" form
                        // with a 00:00:00 time, while the fallback parse in the current culture
                        // yields yyyy/MM/dd.
                        case 6: //TYPEs match NAV C/AL Data Types
                            parsed = false;
                            try
                            {
                                DateTime result = Convert.ToDateTime(kvp.Value, CultureInfo.InvariantCulture);
                                string dateValue = result.Date.ToString("s", culture);
                                dim.SetAttributeValue("FieldValue", dateValue);
                                parsed = true;
                            }
                            catch (Exception)
                            {
                            }

                            if (!parsed)
                            {
                                try
                                {
                                    DateTime result = Convert.ToDateTime(kvp.Value);
                                    fieldValue = result.Date.ToString("yyyy/MM/dd", culture);
                                    dim.SetAttributeValue("FieldValue", fieldValue);
                                }
                                catch
                                {
                                }
                            }
                            break;

                        // Integer text is tried first, then boolean text, so "true" becomes 1 and
                        // "false" becomes 0. Text such as "12.5" fails both, and the Dim gets no
                        // FieldValue.
                        case 5: //TYPEs match NAV C/AL Data Types
                            int number_val = -1;
                            bool numParsed = false;
                            try
                            {
                                number_val = Convert.ToInt32(kvp.Value);
                                numParsed = true;
                            }
                            catch
                            {
                                numParsed = false;
                            }

                            if (!numParsed)
                            {
                                try
                                {
                                    number_val = Convert.ToInt32(Convert.ToBoolean(kvp.Value));
                                    numParsed = true;
                                }
                                catch
                                {
                                    numParsed = false;
                                }
                            }

                            if (numParsed)
                            {
                                dim.SetAttributeValue("FieldValue", number_val.ToString());
                            }
                            break;

                        default:
                            dim.SetAttributeValue("FieldValue", fieldValue);
                            break;
                    }
                    dims.Add(dim);
                    // After dims.Add the element is owned by dims. Clearing the local variable
                    // does not affect the tree.
                    dim = null;
                }
            }

            return dims;
        }
        /// <summary>
        /// Gives a label of at most 30 characters. A longer description is cut back to its last
        /// space within the first 30 characters. For example, "Taxi from airport to hotel on Monday
        /// night" keeps its first 30 characters, which end in a space at index 29, and returns
        /// "Taxi from airport to hotel on". With no space, the cut falls at exactly 30 characters.
        /// </summary>
        public override string ToString()
        {
            string maxDescription = string.Empty;
            if (!string.IsNullOrEmpty(Description))
            {
                int chars = 30;
                if (Description.Length <= chars)
                {
                    return Description;
                }
                else
                {
                    maxDescription = Description.Substring(0, chars);
                    int lastSpace = maxDescription.LastIndexOf(' ');
                    if (lastSpace != -1)
                    {
                        maxDescription = maxDescription.Substring(0, lastSpace);
                    }
                }
            }
            else
            {
                // An empty description falls back to the document date, formatted in the current
                // culture.
                return "Expense " + this.DocumentDate.ToString();
            }
            return maxDescription;
        }
        /// <summary>
        /// Replaces the stored pinned values with those in the XML. Each PinnedValueList supplies
        /// FieldName and FieldFilter, and each of its children becomes a SearchDescription built
        /// from FieldHeader and FieldDescription. Every exception is swallowed, so a caller gets no
        /// signal of failure.
        /// </summary>
        public static async Task ProcessPinnedValuesData(string pinnedValuesXml)
        {
            try
            {
                XElement xmlFields = XElement.Parse(pinnedValuesXml);
                // Deletion runs only after parsing succeeds, so malformed XML leaves the existing
                // pinned values in place. A well-formed document with a different root still
                // clears them all.
                DataStructure.DeleteAllPinnedValues();

                if (xmlFields.Name.LocalName == "PinnedValues")
                {
                    foreach (XElement xmlElement in xmlFields.Elements())
                    {
                        IEnumerable<XElement> nodes = xmlElement.Elements();
                        if (xmlElement.Name.LocalName == "PinnedValueList")
                        {
                            // Casting a missing attribute to string yields null rather than
                            // throwing.
                            string keyValue1 = (string)xmlElement.Attribute("FieldName");
                            string keyValue2 = (string)xmlElement.Attribute("FieldFilter");

                            foreach (XElement xmlChild in nodes)
                            {
                                string fieldContent = (string)xmlChild.Attribute("FieldHeader");
                                string fieldDescription = (string)xmlChild.Attribute("FieldDescription");

                                SearchDescription pinnedValue = new SearchDescription(fieldContent, fieldDescription, keyValue1, keyValue2, true, false);
                                DataStructure.AddPinnedValue(keyValue1, keyValue2, pinnedValue);
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }
    }
    /// <summary>
    /// Orders expenses by status code in the sequence 8, 4, 7, 19, and by DocumentDate within the
    /// same status. SortOrderHistoryStatusLatestFirst reverses the status sequence and the
    /// placement of nulls. SortOrderDateLatestFirst reverses the date order.
    /// </summary>
    public class DocumentCompareHistoryStatus : IComparer<Expense>
    {
        public int Compare(Expense expense1, Expense expense2)
        {
            // With the flag set, EarlierDocumentRank is -1. When expense1 has status 8 and
            // expense2 has status 4, the result is -1, so status 8 sorts first. With the flag
            // cleared, the signs swap and status 19 sorts first.
            int EarlierDocumentRank = App.SortOrderHistoryStatusLatestFirst ? -1 : 1;
            int LaterDocumentRank = App.SortOrderHistoryStatusLatestFirst ? 1 : -1;

            // Two nulls are equal. With the flag set, a null expense1 returns 1 and a null
            // expense2 returns -1, so nulls sort after real expenses.
            if (expense1 == null)
            {
                if (expense2 == null)
                {
                    return 0;
                }
                else
                {
                    return LaterDocumentRank;
                }
            }
            else if(expense2 == null)
            {
                return EarlierDocumentRank;
            }
            int result = 0;

            // Each branch returns the earlier rank when expense2's status comes later in the 8, 4,
            // 7, 19 sequence and the later rank when it comes earlier. Equal statuses fall through
            // to a date comparison.
            if (expense1.ExpenseStatus == 8)
            {
                switch (expense2.ExpenseStatus)
                {
                    case 8: //same status compare on document date
                        if (App.SortOrderDateLatestFirst)
                        {
                            result =  expense2.DocumentDate.CompareTo(expense1.DocumentDate); //Latest actual first compare
                        }
                        else
                        {
                            result = expense1.DocumentDate.CompareTo(expense2.DocumentDate); //Latest default later first compare
                        }
                        break;
                    case 4:
                    case 7:
                    case 19:
                        result = EarlierDocumentRank;
                        break;
                    // Any status outside 8, 4, 7 and 19, on either side, compares as equal to
                    // everything. Such expenses keep no defined position relative to the others.
                    default:
                        result = 0;
                        break;
                }
            }
            else if (expense1.ExpenseStatus == 4)
            {
                switch (expense2.ExpenseStatus)
                {
                    case 8:
                        result = LaterDocumentRank;
                        break;
                    case 4://same status compare on document date
                        if (App.SortOrderDateLatestFirst)
                        {
                            result = expense2.DocumentDate.CompareTo(expense1.DocumentDate); //Latest actual first compare
                        }
                        else
                        {
                            result = expense1.DocumentDate.CompareTo(expense2.DocumentDate); //Latest default later first compare
                        }
                        break;
                    case 7:
                    case 19:
                        result = EarlierDocumentRank;
                        break;
                    default:
                        result = 0;
                        break;
                }
            }
            else if (expense1.ExpenseStatus == 7)
            {
                switch (expense2.ExpenseStatus)
                {
                    case 8:
                    case 4:
                        result = LaterDocumentRank;
                        break;
                    case 7://same status compare on document date
                        if (App.SortOrderDateLatestFirst)
                        {
                            result = expense2.DocumentDate.CompareTo(expense1.DocumentDate); //Latest actual first compare
                        }
                        else
                        {
                            result = expense1.DocumentDate.CompareTo(expense2.DocumentDate); //Latest default later first compare
                        }
                        break;
                    case 19:
                        result = EarlierDocumentRank;
                        break;
                    default:
                        result = 0;
                        break;
                }
            }
            else if (expense1.ExpenseStatus == 19)
            {
                switch (expense2.ExpenseStatus)
                {
                    case 8:
                    case 4:
                    case 7:
                        result = LaterDocumentRank;
                        break;
                    case 19: //same status compare on document date
                        if (App.SortOrderDateLatestFirst)
                        {
                            result = expense2.DocumentDate.CompareTo(expense1.DocumentDate); //Latest actual first compare
                        }
                        else
                        {
                            result = expense1.DocumentDate.CompareTo(expense2.DocumentDate); //Latest default later first compare
                        }
                        break;
                    default:
                        result = 0;
                        break;
                }
            }
            return result;
        }
    }
    /// <summary>
    /// Orders expenses for display. When either side is a per-diem detail, the two are compared by
    /// PerDiemDetailDate, oldest first. Otherwise, settlements and nulls come first, and the rest
    /// are ordered by DocumentDate in the direction set by App.SortOrderDateLatestFirst.
    /// </summary>
    public class ExpenseCompare : IComparer<Expense>
    {
        public int Compare(Expense expense1, Expense expense2)
        {
            // This branch is taken when at least one side is a per-diem detail. A non-per-diem
            // partner is then also compared by its PerDiemDetailDate.
            if ((expense1 != null && expense1.IsPerDiemDetail) || (expense2 != null && expense2.IsPerDiemDetail))
            {
                // A null sorts before a non-null per-diem expense: -1 when expense1 is null, 1
                // when expense2 is null.
                if (expense1 == null)
                {
                    if (expense2 == null)
                    {
                        return 0;
                    }
                    else
                    {
                        return -1;
                    }
                }
                else
                {
                    if (expense2 == null)
                    {
                        return 1;
                    }
                    else
                    {
                        DateTime ed1 = expense1.PerDiemDetailDate;
                        return ed1.CompareTo(expense2.PerDiemDetailDate); //Both of them needs to be Detail Per Diems
                    }
                }
            }
            // A null is grouped with settlements. Two such items compare equal, and either one
            // sorts before an ordinary expense.
            if ((expense1 == null) || (expense1.IsSettlement))
            {
                if ((expense2 == null) || (expense2.IsSettlement))
                {
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                if ((expense2 == null) || (expense2.IsSettlement))
                {
                    return 1;
                }
                else
                {
                    // Swapping the operands reverses the order, so the most recent DocumentDate
                    // comes first.
                    if (App.SortOrderDateLatestFirst)
                    {
                        DateTime ed2 = expense2.DocumentDate;
                        return ed2.CompareTo(expense1.DocumentDate); //Latest actual first compare
                    }
                    else
                    {
                        DateTime ed1 = expense1.DocumentDate;
                        return ed1.CompareTo(expense2.DocumentDate); //Latest default later first compare
                    }
                }
            }
        }
    }
}
