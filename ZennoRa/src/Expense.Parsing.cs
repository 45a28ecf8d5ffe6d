/*
 * Turns one expense document in XML, read either from a local file or from the web API, into the
 * fields of this Expense. It also rebuilds child expenses for allocations and per-diem days, fills
 * the dynamic dimension values and makes sure each listed attachment is on the device and in the
 * attachment list. ParseExpenseXml reads the header attributes first, then walks the element's
 * direct children; allocation and detail children are parsed by recursive calls on new Expense
 * objects. Attachment entries go through DownloadAttachmentFromLink, which picks a local file name
 * and then either reuses the file already on the device or downloads it with
 * DownloadImagefileAsync or DownloadDocumentfileAsync. LoadLocalAsync is the entry point for local
 * files; it parses them as non-web data and then refreshes the list line values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Xml.Linq;
using static ZennoRa.DataStructure;
using Plugin.Media.Abstractions;
using Plugin.Media;
using System.Globalization;
using ExifLib;
using System.IO;
using System.ComponentModel;

namespace ZennoRa
{
    public partial class Expense : INotifyPropertyChanged
    {

        /// <summary>
        /// Fills this expense from expenseXml. fromWeb chooses between the web API attribute forms
        /// and the local file forms. When refreshExistingExpense is true, the whole header block is
        /// skipped and only the approval status dimension and the Attachments element are applied.
        /// isAllocationExpense is set only on the recursive calls for allocation children, so they
        /// skip the date, currency and country that they later copy from their parent.
        /// </summary>
        public async Task ParseExpenseXml(string expenseXml, bool fromWeb, bool refreshExistingExpense, bool isAllocationExpense = false, bool  isHistoryDocumentXml =false)
        {
            // Any exception thrown anywhere below, including one from an awaited download, ends
            // the parse through the empty catch at the end. Fields assigned before the failure
            // keep their new values, and later ones keep their old values.
            try
            {
                // We are only interested in various xml elements for different expense registration types.
                XElement doc = XElement.Parse(expenseXml);
                // Becomes true only when a web document carries a HistoryStatus above unknown. The
                // Dims loop then lets that status win over an "Approval Status" dimension.
                bool historyStatusIsSet = false;
                //
                //  Fields common for all registration types
                //
                if (!refreshExistingExpense)
                {
                    // Only local XML carries the bookkeeping attributes below, such as company,
                    // employee, template flags, sync state and period dates. Web data gets fixed
                    // values in the else branch instead.
                    if (fromWeb == false)
                    {
                        string companyGuid = ReadRegAttributeString(doc, "CompanyGUID", CompanyGuid = DataStructure.WebCompanyGuid);
                        CompanyGuid = companyGuid;
                        EmployeeNo = ReadRegAttributeString(doc, "EmployeeNo", string.Empty);
                        // An empty or missing AttentionLog clears the expense's attention log
                        // through ClearExpenseAttentionLog, rather than only leaving the field
                        // empty.
                        attentionLog = DataStructure.ReadRegAttributeString(doc, "AttentionLog", string.Empty);
                        if (string.IsNullOrEmpty(attentionLog)) ClearExpenseAttentionLog();
                        // RegistrationType is read only on this local path. Web data and the
                        // recursive child parses rely on the value the object already holds, and
                        // the IsPerDiem, IsSettlement and IsMileage checks further down depend on
                        // it.
                        RegistrationType = DataStructure.ReadRegAttributeInt(doc, "RegistrationType", (int)expenseConstants.registrationTypeEnum.Expense);
                        LastModified = DataStructure.ReadRegAttributeDateTime(doc, "LastModified", DateTime.Today);
                        ExpenseJustAdded = DataStructure.ReadRegAttributeBool(doc, "JustAdded", false);
                        AttachmentsIsChanged = DataStructure.ReadRegAttributeBool(doc, "AttachmentIsChanged", true);
                        HaveAllocations = DataStructure.ReadRegAttributeBool(doc, "HaveAllocations", false);
                        DocumentNeedToFinishSyncWithOnline = DataStructure.ReadRegAttributeInt(doc, "DocumentNeedToFinishSyncWithOnline", 0);
                        RouteName = DataStructure.ReadRegAttributeString(doc, "RouteName", string.Empty);
                        IsRouteTemplate = ReadRegAttributeBool(doc, "IsRouteTemplate", false);
                        IsExpenseTemplate = ReadRegAttributeBool(doc, "IsExpenseTemplate", false);
                        IsPerDiemTemplate = ReadRegAttributeBool(doc, "IsPerDiemTemplate", false);
                        // The newer "Reconciled" attribute takes precedence. When it is absent,
                        // the value of the older "IsReconciled" attribute is used as its default,
                        // so both file forms still load.
                        bool isReconciledOldValueTag = DataStructure.ReadRegAttributeBool(doc, "IsReconciled", false);
                        IsReconciled = DataStructure.ReadRegAttributeBool(doc, "Reconciled", isReconciledOldValueTag);
                        AllowReOpen = ReadRegAttributeBool(doc, "AllowReOpen", false);
                        // DateTime.MaxValue serves as the "no date" value for the period dates,
                        // and the same value is used for web documents in the else branch.
                        PeriodStartDate = ReadRegAttributeDateTime(doc, "PeriodStartDate", DateTime.MaxValue);
                        PeriodEndDate = ReadRegAttributeDateTime(doc, "PeriodEndDate", DateTime.MaxValue);
                    }
                    else
                    {
                        LastModified = DateTime.Today;
                        DocumentNeedToFinishSyncWithOnline = 0;
                        // Web documents are never marked reconciled unless they come from history
                        // XML. In that case the "Reconciled" attribute is read, defaulting to
                        // false.
                        IsReconciled = isHistoryDocumentXml ? DataStructure.ReadRegAttributeBool(doc, "Reconciled", false) : false;
                        // The flag is inverted: NavIsLastActor="true", or a missing attribute,
                        // gives AllowReOpen false, and only an explicit false allows reopening.
                        AllowReOpen = !DataStructure.ReadRegAttributeBool(doc, "NavIsLastActor", true);
                        PeriodStartDate = DateTime.MaxValue;
                        PeriodEndDate = DateTime.MaxValue;
                    }
                    // These fields are read in every non-refresh parse, whatever the source and
                    // whatever the registration type.
                    Description = DataStructure.ReadRegAttributeString(doc, "Description", string.Empty);
                    LimitExceededTimePeriod = DataStructure.ReadRegAttributeInt(doc, "LimitExceededTimePeriod", 0);
                    LimitValueExceeded = DataStructure.ReadRegAttributeString(doc, "LimitValueExceeded", string.Empty);
                    // Allocation children skip these three fields because the recursive caller
                    // overwrites DocumentDate, CurrencyCode and CountryRegion with the parent's
                    // values right after parsing.
                    if (!isAllocationExpense)
                    {
                        // I knew that invalid date was represented by 1753-01-01 according to MS when using Navision or NAST-10
                        // when NST-12 is used then invalid date is represented by DateTime.MinValue which should be the same as 1753-01-01 definition.
                        DateTime documentDate = DataStructure.ReadRegAttributeDateTime(doc, "DocumentDate", DateTime.Today.Date);
                        // Any date at or past DataStructure.MaxDateTime is normalised to
                        // DateTime.MaxValue. That way every out-of-range sentinel compares equal
                        // to the "no date" value used elsewhere in this method.
                        DocumentDate = documentDate >= DataStructure.MaxDateTime ? DateTime.MaxValue : documentDate;
                        CurrencyCode = DataStructure.ReadRegAttributeString(doc, "CurrencyCode", string.Empty);
                        CountryRegion = DataStructure.ReadRegAttributeString(doc, "CountryRegion", string.Empty);
                    }
                    ExpenseLineType = DataStructure.ReadRegAttributeString(doc, "ExpenseLineHeader", string.Empty);
                    // Only the four listed registration types set ExternalDocumentNo. For any
                    // other type, the value it already holds is kept.
                    switch (RegistrationType)
                    {
                        case (int)expenseConstants.registrationTypeEnum.Expense:
                        case (int)expenseConstants.registrationTypeEnum.PerDiem:
                        case (int)expenseConstants.registrationTypeEnum.Distance:
                            ExternalDocumentNo = DataStructure.ReadRegAttributeString(doc, "DocumentNo", string.Empty);
                            break;
                        case (int)expenseConstants.registrationTypeEnum.Settlement:
                            var documentNo = DataStructure.ReadRegAttributeString(doc, "DocumentNo", string.Empty);
                            // Settlements fall back to SettlementNo when DocumentNo is missing or
                            // empty. For example, DocumentNo="" with SettlementNo="S-7" gives
                            // "S-7".
                            ExternalDocumentNo = string.IsNullOrEmpty(documentNo) ? DataStructure.ReadRegAttributeString(doc, "SettlementNo", string.Empty): documentNo;
                            break;
                    }
                    SettlementGuid = DataStructure.ReadRegAttributeGuid(doc, "SettlementId", Guid.Empty);
                    BankTransaction = DataStructure.ReadRegAttributeBool(doc, "BankTransaction", false);
                    CompanyLessAskCashPrivate = DataStructure.ReadRegAttributeBool(doc, "CompanyLessAskCashPrivate", false);
                    DocumentVersionNo = DataStructure.ReadRegAttributeGuid(doc, "DocumentVersionNo", Guid.Empty);
                    DocumentCompleted = DataStructure.ReadRegAttributeBool(doc, "DocumentCompleted", false);
                    // The integer is cast straight to the enum, so a value with no named member is
                    // kept as a raw number and is not rejected.
                    PreApprovalStatus = (Expense.PreApprovalStatusEnum)DataStructure.ReadRegAttributeInt(doc, "PreApprovalStatus", 0);
                    //
                    //  PerDiem registration type - fields
                    //
                    if (IsPerDiem)
                    {
                        PerDiemDepartureDateTime = DataStructure.ReadRegAttributeDateTime(doc, "DepartureDateTime", DateTime.MaxValue);
                        PerDiemReturnDateTime = DataStructure.ReadRegAttributeDateTime(doc, "ReturnDateTime", DateTime.MaxValue);
                        // Amounts in the XML use the invariant format. A blank value becomes "0"
                        // before conversion, and a zero amount is stored as an empty string rather
                        // than "0". A value of "12.50" becomes 12.50m and is shown as "12,50" in a
                        // culture that uses a comma decimal separator.
                        string tmpStr = DataStructure.ReadRegAttributeString(doc, "Amount", "0");
                        tmpStr = string.IsNullOrEmpty(tmpStr) || String.IsNullOrWhiteSpace(tmpStr) ? "0" : tmpStr;
                        decimal tmpValue = Convert.ToDecimal(tmpStr, CultureInfo.InvariantCulture);
                        PerDiemAmount = tmpValue != 0.0m ? tmpValue.ToString(App.AppLocalCultureInfo) : string.Empty;
                        PerDiemCurrencyCode = DataStructure.ReadRegAttributeString(doc, "CurrencyCode", string.Empty);
                        PerDiemCountryRegion = DataStructure.ReadRegAttributeString(doc, "DestinationCountryRegion", string.Empty);
                        // PerDiemDescription reads the same Description attribute already stored
                        // in Description above, so both fields start with the same text.
                        PerDiemDescription = DataStructure.ReadRegAttributeString(doc, "Description", string.Empty);
                        PerDiemGroup = DataStructure.ReadRegAttributeString(doc, "PerDiemGroupCode", string.Empty);
                        PerDiemDepartureCountryRegion = DataStructure.ReadRegAttributeString(doc, "DepartureCountryRegion", string.Empty);
                    }
                    //
                    //  Fields in PerDiemDetail
                    //
                    if (IsPerDiemDetail)
                    {
                        string tmpStr = DataStructure.ReadRegAttributeString(doc, "Amount", "0");
                        tmpStr = string.IsNullOrEmpty(tmpStr) || String.IsNullOrWhiteSpace(tmpStr) ? "0" : tmpStr;
                        decimal tmpValue = Convert.ToDecimal(tmpStr, CultureInfo.InvariantCulture);
                        PerDiemDetailAmount = tmpValue != 0.0m ? tmpValue.ToString(App.AppLocalCultureInfo) : string.Empty;
                        // This local DocumentDate shadows the DocumentDate property, so the
                        // property set earlier is not changed here. The value only feeds
                        // PerDiemDetailDate, using the same MaxDateTime normalisation.
                        DateTime DocumentDate = DataStructure.ReadRegAttributeDateTime(doc, "Date", DateTime.MaxValue);
                        PerDiemDetailDate = DocumentDate >= DataStructure.MaxDateTime ? DateTime.MaxValue : DocumentDate;
                        PerDiemDetailDescription = DataStructure.ReadRegAttributeString(doc, "Description", string.Empty);
                        PerDiemDetailCurrencyCode = DataStructure.ReadRegAttributeString(doc, "CurrencyCode", string.Empty);
                        // Every meal and service flag defaults to true when its attribute is
                        // missing.
                        PerDiemDetailBreakfast = DataStructure.ReadRegAttributeBool(doc, "Breakfast", true);
                        PerDiemDetailLunch = DataStructure.ReadRegAttributeBool(doc, "Lunch", true);
                        PerDiemDetailDinner = DataStructure.ReadRegAttributeBool(doc, "Dinner", true);
                        PerDiemDetailDrinks = DataStructure.ReadRegAttributeBool(doc, "Drinks", true);
                        PerDiemDetailEntertainment = DataStructure.ReadRegAttributeBool(doc, "Entertainment", true);
                        PerDiemDetailTransport = DataStructure.ReadRegAttributeBool(doc, "Transport", true);
                        PerDiemDetailAccommodation = DataStructure.ReadRegAttributeBool(doc, "Accommodation", true);
                    }
                    if (IsSettlement)
                    {
                        // Same blank-to-"0" and zero-to-empty conversion as the per-diem amounts,
                        // applied to the settlement's pre-approval amount.
                        string tmpStr = ReadRegAttributeString(doc, "PreApprovalAmount", "0");
                        tmpStr = string.IsNullOrEmpty(tmpStr) || String.IsNullOrWhiteSpace(tmpStr) ? "0" : tmpStr;
                        decimal tmpValue = Convert.ToDecimal(tmpStr, CultureInfo.InvariantCulture);
                        SettlementPreApprovalAmount = tmpValue != 0.0m ? tmpValue.ToString(App.AppLocalCultureInfo) : string.Empty;
                    }
                    // Specific properties when data is retrieved from Web API and data should not be used when data is retrieved from local Xml file
                    if (fromWeb == true)
                    {
                        // A document taken from the web starts with no unsaved attachment changes,
                        // unlike local data, where AttachmentIsChanged defaults to true.
                        AttachmentsIsChanged = false;
                        decimal tmpValue = Convert.ToDecimal(ReadRegAttributeString(doc, "Amount", "0"), CultureInfo.InvariantCulture);
                        // Web amounts are converted from invariant text to
                        // App.AppNumberCultureInfo. As elsewhere, zero becomes an empty string.
                        Amount = tmpValue != 0.0m ? tmpValue.ToString(App.AppNumberCultureInfo) : string.Empty;
                        tmpValue = Convert.ToDecimal(ReadRegAttributeString(doc, "AmountLCY", "0"), CultureInfo.InvariantCulture);
                        AmountLCY = tmpValue != 0.0m ? tmpValue.ToString(App.AppNumberCultureInfo) : string.Empty;
                        //
                        //  Fields in Expense with RegistrationType = Distance
                        //
                        if (IsMileage)
                        {
                            // Web documents give the route ends as address text plus separate
                            // latitude and longitude attributes. These are combined into each
                            // address's AddressLocation.
                            AddressFrom = DataStructure.FindAddressInfoFromAddressDetails(DataStructure.ReadRegAttributeString(doc, "From", string.Empty));
                            AddressTo = DataStructure.FindAddressInfoFromAddressDetails(DataStructure.ReadRegAttributeString(doc, "To", string.Empty));
                            string fromAddressLatitude = DataStructure.ReadRegAttributeString(doc, "FromAddressLatitude", string.Empty);
                            string fromAddressLongitude = DataStructure.ReadRegAttributeString(doc, "FromAddressLongitude", string.Empty);
                            string toAddressLatitude = DataStructure.ReadRegAttributeString(doc, "ToAddressLatitude", string.Empty);
                            string toAddressLongitude = DataStructure.ReadRegAttributeString(doc, "ToAddressLongitude", string.Empty);
                            AddressFrom.AddressLocation = DataStructure.GenerateGeoLocationFromLatitudeAndLongitude(fromAddressLatitude, fromAddressLongitude);
                            AddressTo.AddressLocation = DataStructure.GenerateGeoLocationFromLatitudeAndLongitude(toAddressLatitude, toAddressLongitude);
                            FromHome = DataStructure.ReadRegAttributeBool(doc, "FromHome", false);
                            ToHome = DataStructure.ReadRegAttributeBool(doc, "ToHome", false);
                            // The home flags are copied onto the address objects so each address
                            // carries its own home marker. Both flags are read again after this
                            // block for all sources.
                            AddressFrom.HomeAddress = FromHome;
                            AddressTo.HomeAddress = ToHome;
                            string distance = DataStructure.ReadRegAttributeString(doc, "Distance", "0");
                            // "Distance" is the distance entered and "CalculatedDistance" the
                            // distance measured. Both default to "0" and are re-rendered in the
                            // local culture with the "G" format.
                            string calculatedDistance = DataStructure.ReadRegAttributeString(doc, "CalculatedDistance", "0");            // From Server to Client
                            // An existing MileageDistance is updated in place rather than
                            // replaced, so any code holding a reference to that object sees the
                            // new values.
                            if (this.Distance == null)
                            {
                                tmpValue = Convert.ToDecimal(distance, CultureInfo.InvariantCulture);
                                string tmpDistance = tmpValue.ToString("G", App.AppLocalCultureInfo);
                                tmpValue = Convert.ToDecimal(calculatedDistance, CultureInfo.InvariantCulture);
                                this.Distance = new MileageDistance(tmpDistance, tmpValue.ToString("G", App.AppLocalCultureInfo));
                            }
                            else
                            {
                                this.Distance.DistanceEntered = Convert.ToDecimal(distance, CultureInfo.InvariantCulture).ToString("G", App.AppLocalCultureInfo);
                                this.Distance.DistanceMeasured = (Convert.ToDecimal(calculatedDistance, CultureInfo.InvariantCulture)).ToString("G", App.AppLocalCultureInfo);
                            }
                            string travelTime = DataStructure.ReadRegAttributeString(doc, "TravelTime", string.Empty);
                            // TravelTime is only changed when the attribute has a value. An empty
                            // value keeps whatever TravelTime held before.
                            if (!string.IsNullOrEmpty(travelTime))
                            {
                                tmpValue = Convert.ToDecimal(travelTime, CultureInfo.InvariantCulture);
                                TravelTime = tmpValue.ToString("G", App.AppLocalCultureInfo);
                            }
                        }
                    }
                    else    // Data from local or Server XML file
                    {
                        // Local files already store amounts and totals in display form, so they
                        // are copied as text without any number conversion.
                        Amount = DataStructure.ReadRegAttributeString(doc, "Amount", string.Empty);
                        AmountLCY = DataStructure.ReadRegAttributeString(doc, "AmountLCY", string.Empty);
                        TotalSettlementAmount = DataStructure.ReadRegAttributeString(doc, "TotalSettlementAmount", string.Empty);
                        //
                        //  Fields in Expense with RegistrationType = Distance
                        //
                        if (AddressFrom == null)
                            AddressFrom = new MileageAddress(DataStructure.ReadRegAttributeString(doc, "From", ";;" + false.ToString()));
                        else
                            AddressFrom.SetValue(DataStructure.ReadRegAttributeString(doc, "From", ";;" + false.ToString()));
                        // As with Distance, existing address objects are updated through SetValue
                        // rather than replaced.
                        if (AddressTo == null)
                            AddressTo = new MileageAddress(DataStructure.ReadRegAttributeString(doc, "To", ";;" + false.ToString()));
                        else
                            AddressTo.SetValue(DataStructure.ReadRegAttributeString(doc, "To", ";;" + false.ToString()));
                        // Local files store each location as one string, which is assigned
                        // directly without the latitude and longitude combination used for web
                        // data.
                        AddressFrom.AddressLocation = DataStructure.ReadRegAttributeString(doc, "FromLocation", string.Empty);
                        AddressTo.AddressLocation = DataStructure.ReadRegAttributeString(doc, "ToLocation", string.Empty);

                        // The default ";" is the stored form of a distance whose two parts are
                        // both empty.
                        if (this.Distance == null)
                            this.Distance = new MileageDistance(DataStructure.ReadRegAttributeString(doc, "Distance", ";"));
                        else this.Distance.SetValue(DataStructure.ReadRegAttributeString(doc, "Distance", ";"));
                        TravelTime = DataStructure.ReadRegAttributeString(doc, "TravelTime", string.Empty);
                        // The saved route details are replaced only when a DalrodexRoutes element
                        // is present. Without it, the current routeDetailList is left untouched.
                        XElement dalrodexRoutes = doc.Element("DalrodexRoutes");
                        if (dalrodexRoutes != null)
                        {
                            // Route is mandatory in UI and therefore no missing Route situation can occur
                            this.routeDetailList.Clear();
                            foreach (XElement route in dalrodexRoutes.Elements("Dim"))
                            {
                                string routeDistance = ReadRegAttributeString(route, "Distance", string.Empty);
                                string routePolyline = ReadRegAttributeString(route, "Polyline", string.Empty);
                                // When the OrgDistance or OrgPolyline attribute is absent, the
                                // original values default to the current route values, so older
                                // files without them load with identical current and original
                                // data.
                                string orgRouteDistance = ReadRegAttributeString(route, "OrgDistance", routeDistance);
                                string orgRoutePolyline = ReadRegAttributeString(route, "OrgPolyline", routePolyline);
                                string ferryDistance = ReadRegAttributeString(route, "FerryDistance", string.Empty);
                                string ferryDistanceOrg = ReadRegAttributeString(route, "OrgFerryDistance", string.Empty);
                                string viaPoints = ReadRegAttributeString(route, "ViaPoints", string.Empty);
                                // The fifth constructor argument is always passed as an empty
                                // string here, and the ferry distances are assigned as properties
                                // afterwards.
                                RouteDetail routeDetail = new RouteDetail(routePolyline, orgRoutePolyline, routeDistance, orgRouteDistance, string.Empty, viaPoints);
                                routeDetail.FerryDistance = ferryDistance;
                                routeDetail.FerryDistanceOrg = ferryDistanceOrg;
                                routeDetailList.Add(routeDetail);
                            }
                        }
                    }
                    // These unit and home attributes are read for both sources. On the web path
                    // this re-reads FromHome and ToHome, which were already set above.
                    MileageDistanceUnit = DataStructure.ReadRegAttributeInt(doc, "DistanceUnit", 0);
                    MileageTravelTimeUnit = DataStructure.ReadRegAttributeInt(doc, "TravelTimeUnit", 0);
                    FromHome = DataStructure.ReadRegAttributeBool(doc, "FromHome", false);
                    ToHome = DataStructure.ReadRegAttributeBool(doc, "ToHome", false);
                    ExpenseType = DataStructure.ReadRegAttributeString(doc, "ExpenseType", string.Empty);
                    // Fallback for documents where only a shortcut key exists: ReceiptType is used
                    // when ExpenseType is missing or empty.
                    if (string.IsNullOrEmpty(ExpenseType))
                    {
                        // Fallback solution to be used when both Expense Type Code and Expense Type Name are not defined on Web (only shortcut key is defined).
                        ExpenseType = DataStructure.ReadRegAttributeString(doc, "ReceiptType", string.Empty);
                    }
                    // ExpenseId must be set before the child loop below, because
                    // DownloadAttachmentFromLink uses it to build file names for attachments. On a
                    // refresh the ID is not re-read, so the existing one is used.
                    ExpenseId = DataStructure.ReadRegAttributeGuid(doc, "Id", Guid.Empty);
                    // Web documents start from a fixed status of 3. A completed document then
                    // becomes Sent, and a known HistoryStatus can override either result.
                    ExpenseStatus = fromWeb ? 3 : DataStructure.ReadRegAttributeInt(doc, "ExpenseStatus", (int)ExpenseStatusEnum.Open);
                    if (DocumentCompleted && fromWeb)
                    {
                        ExpenseStatus = (int)ExpenseStatusEnum.Sent;
                    }
                    // When the attribute is missing, the status before submit defaults to the
                    // status that was just worked out.
                    ExpenseStatusBeforeSubmit = DataStructure.ReadRegAttributeInt(doc, "ExpenseStatusBeforeSubmit", ExpenseStatus);
                    if (fromWeb)
                    {

                        int historyStatus = DataStructure.ReadRegAttributeInt(doc, "HistoryStatus", (int)HistoryStatusEnum.HistoryStatusUnknown);
                        // Any value above unknown counts as a history status, even one without a
                        // case in the switch below. That is still enough to stop the approval
                        // status dimension from changing ExpenseStatus later.
                        historyStatusIsSet = historyStatus > (int)HistoryStatusEnum.HistoryStatusUnknown;
                        switch (historyStatus)
                        {
                            case (int)HistoryStatusEnum.HistoryApproved:
                                ExpenseStatus = (int)ExpenseStatusEnum.Approved;
                                break;
                            // Approved with changes maps to the same Approved status as a plain
                            // approval.
                            case (int)HistoryStatusEnum.HistoryApprovedWithChanges:
                                ExpenseStatus = (int)ExpenseStatusEnum.Approved;
                                break;
                            case (int)HistoryStatusEnum.HistoryRejected:
                                ExpenseStatus = (int)ExpenseStatusEnum.Rejected;
                                break;
                            case (int)HistoryStatusEnum.HistoryNotReleased:
                                ExpenseStatus = (int)ExpenseStatusEnum.NotReleased;
                                break;
                            default:
                                break;
                        }
                    }
                    // The second cell line starts as the raw Amount text, so it has a value even
                    // if later formatting does not succeed.
                    ExpenseCellDataline2 = Amount; // default so application can work if number format is not recognized
                    //
                    //  Element "Attendees" 
                    //
                    XElement attendees = doc.Element("Attendees");
                    // Attendees, destinations, allocations and per-diem details each replace their
                    // list only when their element exists. A missing element keeps the current
                    // list.
                    if (attendees != null)
                    {
                        attendeeList.Clear();
                        foreach (XElement att in attendees.Elements("Attendee"))
                        {
                            string attName = DataStructure.ReadRegAttributeString(att, "Name", string.Empty);
                            string attCompany = DataStructure.ReadRegAttributeString(att, "Company", string.Empty);
                            string attEmail = DataStructure.ReadRegAttributeString(att, "Email", string.Empty);
                            string attAddress = DataStructure.ReadRegAttributeString(att, "Address", string.Empty);
                            int attType = DataStructure.ReadRegAttributeInt(att, "Type", 0);
                            // An attendee without an Id attribute gets a new Guid, so its ID
                            // changes every time the same XML is parsed.
                            Guid attId = DataStructure.ReadRegAttributeGuid(att, "Id", Guid.NewGuid());
                            attendeeList.Add(new AttendeeDetail(attId, attName, attCompany, attType) { Email = attEmail, Address = attAddress });
                        }
                    }
                    //
                    //  Element "Destinations" 
                    //
                    XElement destinations = doc.Element("Destinations");
                    if (destinations != null)
                    {
                        this.perDiemDetailLocationList.Clear();
                        foreach (XElement destination in destinations.Elements("Destination"))
                        {
                            string countryRegion = DataStructure.ReadRegAttributeString(destination, "DestinationCountryRegion", string.Empty);
                            TimeSpan arrivalTime = EvaluateTime(DataStructure.ReadRegAttributeString(destination, "ArrivalTime", string.Empty));
                            // Each destination is added under its arrival time, parsed by
                            // EvaluateTime, together with its country or region code.
                            this.perDiemDetailLocationList.Add(arrivalTime, countryRegion);
                        }
                    }
                    //
                    //  Element "Allocations" 
                    //
                    XElement allocations = doc.Element("Allocations");
                    if (allocations != null)
                    {
                        allocationList.Clear();
                        bool updateAllocationOrder = false;
                        foreach (XElement alloc in allocations.Elements("ReceiptAllocation"))
                        {
                            int allocationOrder = DataStructure.ReadRegAttributeInt(alloc, "Order", 0);
                            // Each allocation is built as a separate Expense, marked as an
                            // allocation, with its order from the XML as the starting
                            // AllocationId.
                            Expense allocationExpense = new Expense(string.Empty, 2) { IsAllocation = true, AllocationId = allocationOrder };
                            // The recursive parse passes isAllocationExpense true and never
                            // refresh mode. The child's date, currency, country and status are
                            // then taken from this parent, which has already been read above.
                            await allocationExpense.ParseExpenseXml(alloc.ToString(), fromWeb, false, true);
                            allocationExpense.DocumentDate = this.DocumentDate;
                            allocationExpense.CurrencyCode = this.CurrencyCode;
                            allocationExpense.CountryRegion = this.CountryRegion;
                            allocationExpense.ExpenseStatus = this.ExpenseStatus;
                            this.InsertAllocation(allocationExpense, allocationOrder);
                            // HaveAllocations is set only when at least one ReceiptAllocation
                            // element exists. An empty Allocations element clears the list but
                            // does not reset the flag.
                            this.HaveAllocations = true;
                            updateAllocationOrder = true;
                        }
                        // After loading, the top-level expense renumbers its allocations 0, 1, 2
                        // and so on in list order. Orders 5, 7 and 9 become 0, 1 and 2. Nested
                        // allocation parses skip this step.
                        if (updateAllocationOrder && !isAllocationExpense)
                        {
                            int allocationNo = 0;
                            foreach (Expense allocation in this.allocationList)
                            {
                                allocation.AllocationId = allocationNo++;
                            }
                        }
                    }
                    //
                    //  Element "PerDiemDetails" 
                    //
                    XElement perDiemDetails = doc.Element("PerDiemDetails");
                    if (perDiemDetails != null)
                    {
                        this.detailList.Clear();
                        foreach (XElement perDiemDetail in perDiemDetails.Elements("PerDiemDetail"))
                        {
                            int detailId = DataStructure.ReadRegAttributeInt(perDiemDetail, "Order", 0);
                            Expense detailExpense = new Expense(string.Empty, (int)expenseConstants.registrationTypeEnum.PerDiemDetail);
                            // Details are parsed recursively with the same source flag. The Order
                            // attribute read above does not decide their position.
                            await detailExpense.ParseExpenseXml(perDiemDetail.ToString(), fromWeb, false);
                            this.detailList.Add(detailExpense);
                        }
                        var compareColumn = new ExpenseCompare();
                        // Details are sorted with ExpenseCompare and then numbered from 1 in the
                        // sorted order. Three details get day counts 1, 2 and 3, and each is
                        // marked as changed.
                        this.detailList.Sort(compareColumn);
                        int perDiemDayNo= 1;
                        foreach (Expense detailExpense in this.detailList)
                        {
                            detailExpense.SetPerDiemDetailIsChanged();
                            detailExpense.PerDiemDetailDocumentDayCount = perDiemDayNo;
                            perDiemDayNo++;
                        }
                    }
                }
                //
                //   Dynamic dimensions
                //
                if (!refreshExistingExpense)
                {
                    this.dynFieldValues.Clear();
                    this.imageList.Clear();
                }
                //
                // Use new XAPI (standard web XAPI) 
                //
                IEnumerable<XElement> dataCollection = doc.Elements();
                // The direct children are handled in document order. Only Dims, Attachments and,
                // on a full parse, DalrodexAttachments are acted on; other element names are
                // ignored here.
                foreach (XElement data in dataCollection)
                {
                    IEnumerable<XElement> child = data.Elements();
                    if (data.Name.LocalName == "Dims")
                    {
                        foreach (XElement dim in child)
                        {
                            string fieldname = (string)dim.Attribute("FieldName");
                            string fieldvalue = (string)dim.Attribute("FieldValue");
                            // FieldValue is trimmed before it is compared or stored, so
                            // surrounding spaces never reach dynFieldValues.
                            fieldvalue = fieldvalue.Trim();
                            if (!string.IsNullOrEmpty(fieldname))
                            {
                                // On a full parse, an ExpenseImage dimension is not stored as a
                                // dynamic field. Images come from the attachment elements instead.
                                if (!refreshExistingExpense && fieldname == "ExpenseImage")
                                {
                                    this.ImageListIsModified = this.ImageListIsModified;
                                }
                                else if (fieldname.ToLower() == "APPROVAL STATUS".ToLower() && !historyStatusIsSet && fromWeb)
                                {
                                    if (fieldvalue.ToLower() == "APPROVED".ToLower())
                                    {
                                        this.ExpenseStatus = (int)ExpenseStatusEnum.Approved;
                                    }
                                    else if (fieldvalue.ToLower() == "REJECTED".ToLower())
                                    {
                                        this.ExpenseStatus = (int)ExpenseStatusEnum.Rejected;
                                    }
                                }
                                else
                                {
                                    // Only the first occurrence of a field name is stored. Later
                                    // duplicates are skipped because the key is already present,
                                    // and on a refresh nothing is added at all.
                                    if (!refreshExistingExpense && !this.dynFieldValues.ContainsKey(fieldname))
                                    {
                                        // When getting value from XML they are in invariant culture format 
                                        var tmpType = DataStructure.GetFieldType(fieldname);
                                        // The field's lookup type decides the conversion. Web
                                        // values are normalised to invariant text, while local
                                        // values are stored exactly as read.
                                        switch (tmpType)
                                        {
                                            case (int)DataStructure.DimLookupType.DecimalInput:
                                                if (fromWeb)
                                                {
                                                    try
                                                    {
                                                        // A web decimal is parsed and written back in
                                                        // invariant "G" form, for example "1,234.50" becomes
                                                        // "1234.50". Text that does not parse is dropped
                                                        // silently, so the field is simply absent.
                                                        decimal dec = Convert.ToDecimal(fieldvalue, CultureInfo.InvariantCulture);
                                                        this.dynFieldValues.Add(fieldname, dec.ToString("G", CultureInfo.InvariantCulture));
                                                    }
                                                    catch { }
                                                }
                                                else
                                                {
                                                    this.dynFieldValues.Add(fieldname, fieldvalue);
                                                }
                                                break;
                                            case (int)DataStructure.DimLookupType.Date:
                                                if (fromWeb)
                                                {
                                                    try
                                                    {
                                                        // Date fields keep only the date part, written in
                                                        // the invariant general format with a zero time.
                                                        // Values that do not parse are skipped.
                                                        DateTime dat2 = Convert.ToDateTime(fieldvalue, CultureInfo.InvariantCulture);
                                                        this.dynFieldValues.Add(fieldname, dat2.Date.ToString(CultureInfo.InvariantCulture));
                                                    }
                                                    catch { }
                                                }
                                                else
                                                {
                                                    this.dynFieldValues.Add(fieldname, fieldvalue);
                                                }
                                                break;
                                            case (int)DataStructure.DimLookupType.DateTime:
                                                if (fromWeb)
                                                {
                                                    try
                                                    {
                                                        DateTime dat2 = Convert.ToDateTime(fieldvalue, CultureInfo.InvariantCulture);
                                                        DateTime dat3 = DateTime.Parse(fieldvalue, CultureInfo.InvariantCulture);
                                                        // The full date and time is kept, in the invariant
                                                        // general format. Unparsable values are skipped as
                                                        // for dates.
                                                        this.dynFieldValues.Add(fieldname, dat2.ToString(CultureInfo.InvariantCulture));
                                                    }
                                                    catch { }
                                                }
                                                else
                                                {
                                                    this.dynFieldValues.Add(fieldname, fieldvalue);
                                                }
                                                break;
                                            case (int)DataStructure.DimLookupType.Boolean:
                                                // Local data must be stored as true/false, not as 1/0
                                                this.dynFieldValues.Add(fieldname, fromWeb ? GetBooleanValue(fieldvalue).ToString() : fieldvalue);
                                                break;
                                            default:
                                                this.dynFieldValues.Add(fieldname, fieldvalue);
                                                break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else if (data.Name.LocalName == "Attachments")
                    {
                        foreach (XElement imgAtt in child)
                        {
                            string imgOrgFile = (string)imgAtt.Attribute("OriginalFilename");
                            string attLink = (string)imgAtt.Attribute("AttachmentLink");
                            // When no AttachmentType is given, expenses default to
                            // "OtherAttachment", mileage to "MapAttachment", and other types to an
                            // empty string.
                            string defAttType = IsExpense ? "OtherAttachment" : this.IsMileage ? "MapAttachment" : string.Empty;
                            string attType = DataStructure.ReadRegAttributeString(imgAtt, "AttachmentType", defAttType);
                            // Downloads are allowed unless the XML is history document XML. This
                            // also runs on a refresh, so files missing from an already listed
                            // attachment can be fetched again.
                            await DownloadAttachmentFromLink(imgOrgFile, attType, attLink, refreshExistingExpense, isHistoryDocumentXml == false);
                        }
                    }
                    else if (!refreshExistingExpense && data.Name.LocalName == "DalrodexAttachments")
                    {
                        foreach (XElement imgAtt in child)
                        {
                            string fieldname = (string)imgAtt.Attribute("FieldName");
                            string fieldvalue = (string)imgAtt.Attribute("FieldValue");
                            string defAttType = IsExpense ? "OtherAttachment" : this.IsMileage ? "MapAttachment" : string.Empty;
                            string attType = DataStructure.ReadRegAttributeString(imgAtt, "AttachmentType", defAttType);
                            // Mileage attachments may only be map or other attachments. Any other
                            // type is forced to "MapAttachment", the same rule
                            // DownloadAttachmentFromLink applies.
                            if (this.IsMileage)
                            {
                                if (attType != "MapAttachment" && attType != "OtherAttachment")
                                    attType = "MapAttachment";
                            }
                            if (!string.IsNullOrEmpty(fieldname))
                            {
                                // The stored value is re-rooted to the app's file location using
                                // only its file name. ContainAttachment then checks that path, so
                                // a file already listed is not added twice.
                                fieldvalue = await this.UpdateFullFilePath(fieldvalue);
                                if (fieldname == "ExpenseImage" && !this.ContainAttachment(fieldvalue))
                                {
                                    string tmpExtension = Path.GetExtension(fieldvalue);
                                    // A value with no extension is added as an image, while one
                                    // with an extension is added as a document. The modified flag
                                    // is cleared afterwards so loading does not count as a user
                                    // change.
                                    if (String.IsNullOrEmpty(tmpExtension))
                                    {
                                        this.SetImage(fieldvalue, attType, true, -1);
                                        this.ImageListIsModified = false;
                                    }
                                    else
                                    {
                                        this.SetDocument(fieldvalue);
                                    }
                                    this.ImageListIsModified = false;
                                }
                            }//if (!string.IsNullOrEmpty(fieldname))
                        }//foreach
                    }
                }
            }
            catch
            {
            };
        }//ParseExpenseXml (async)

        //
        //
        //
        public async Task DownloadAttachmentFromLink(string filename, string attachmentType, string attachmentLink, bool refreshExistingExpense, bool allowDownloadAttachment)
        {
            // Obtains the file for one attachment entry and makes sure it appears in the
            // attachment list. Images and other documents follow the same three cases: re-download
            // a listed file whose local copy is missing, add an unlisted file by downloading or
            // linking it, or attach an unlisted file already on the device. A listed file that
            // exists locally needs no action.
            if (this.IsMileage)
            {
                if (attachmentType != "MapAttachment" && attachmentType != "OtherAttachment")
                    attachmentType = "MapAttachment";
            }
            string ext = Path.GetExtension(filename);
            bool isImageFile = DataStructure.IsImageFile(filename);
            if (isImageFile)
            {
                // Dots are removed from an image's base name. "scan.v2.jpg" becomes "scanv2" plus
                // ".jpg", giving "scanv2.jpg". The extension itself is kept.
                filename = filename.Replace(ext, "");
                filename = filename.Replace(".", "");
                filename += ext;
            }
            string tmpFilename = filename;
            // Names that IsMobileImageFilename does not accept are replaced with a name built from
            // the original and this expense's ExpenseId. The existence and list checks below use
            // that final name.
            if (!IsMobileImageFilename(tmpFilename)) filename = MakeExpenseDependedFilename(tmpFilename, this.ExpenseId);
            bool imageFileExists = await FileHelper.ExistsAsync(filename);
            bool containAttachment = this.ContainAttachment(filename);
            if (isImageFile)
            {
                // The attachment is already listed but its file is missing, so it is downloaded
                // again without another list entry, which is why insertInAttachmentList is false.
                if (containAttachment && !imageFileExists && !string.IsNullOrEmpty(attachmentLink))
                {
                    await DownloadImagefileAsync(attachmentLink, filename, attachmentType, false, true, -1, false);
                }
                else if (!containAttachment && !imageFileExists && !refreshExistingExpense)
                {
                    // For a history document with history-in-online enabled and downloads not
                    // allowed, the expected local path is added without fetching the file.
                    if (IsHistoryDocument == true && DataStructureBase.HistoryInOnlineEnabled == true && allowDownloadAttachment == false)
                    {
                        SetImage(await FileHelper.GetFullFilePath(filename), attachmentType, true, -1);
                    }
                    else
                    {
                        // Otherwise the file is downloaded and its thumbnail is added to the
                        // attachment list.
                        await DownloadImagefileAsync(attachmentLink, filename, attachmentType, true, true, -1, false);
                    }
                }
                else if (!containAttachment && imageFileExists && !refreshExistingExpense)
                {
                    // The file already exists locally, so it is attached directly. The modified
                    // flag is cleared because nothing changed from the user's side.
                    string existingFile = await FileHelper.GetFullFilePath(filename);
                    SetImage(existingFile, attachmentType, true, -1);
                    ImageListIsModified = false;
                }
            }
            else
            {
                // Non-image files follow the same three cases but go through
                // DownloadDocumentfileAsync and SetDocument, and there is no thumbnail.
                if (containAttachment && !imageFileExists && !string.IsNullOrEmpty(attachmentLink))
                {
                    await DownloadDocumentfileAsync(attachmentLink, filename, false);
                }
                else if (!containAttachment && !imageFileExists && !refreshExistingExpense)
                {
                    if (IsHistoryDocument == true && DataStructureBase.HistoryInOnlineEnabled == true && allowDownloadAttachment == false)
                    {
                        string tmpFilePath = await FileHelper.GetFullFilePath(filename);
                        SetDocument(tmpFilePath);
                    }
                    else
                    {
                        await DownloadDocumentfileAsync(attachmentLink, filename, true);
                    }
                }
                else if (!containAttachment && imageFileExists && !refreshExistingExpense)
                {
                    string existingFile = await FileHelper.GetFullFilePath(filename);
                    SetDocument(existingFile);
                }
            }
        }

        /// <summary>
        /// Gives every allocation the same status. An empty allocation list leaves nothing to
        /// change.
        /// </summary>
        public void SetAllocationStatus(int newStatus)
        {
            foreach (Expense allocation in this.allocationList)
            {
                allocation.ExpenseStatus = newStatus;
            }
        }

        /// <summary>
        /// Builds the full local path from the file name alone, dropping any directory part of the
        /// input. Both branches return the path FileHelper produced, since they differ only when
        /// the two strings are unequal.
        /// </summary>
        private async Task<string> UpdateFullFilePath(string filePath)
        {
            string fullFilePath = await FileHelper.GetFullFilePath(Path.GetFileName(filePath));
            if (filePath != fullFilePath)
            {
                return fullFilePath;
            }
            else
            {
                return filePath;
            }
        }

        /// <summary>
        /// Downloads an image, saves it under filename, creates a thumbnail and optionally adds the
        /// thumbnail's path, not the full image's path, to the attachment list at index. Nothing
        /// happens while DataStructureBase.IsConnected is false. ConnectionNotAllowedException is
        /// swallowed, and any other exception goes back to the caller.
        /// </summary>
        public async Task DownloadImagefileAsync(string attachmentLink, string filename, string attachmentType, bool insertInAttachmentList, bool addToList = true, int index = -1, bool googleMap = false)
        {
            if (DataStructureBase.IsConnected == true)
            {
                try
                {
                    // A null result means nothing was received, and in that case no file is
                    // written and nothing is added.
                    byte[] imageFile = await WebServiceHelper.WebDownloadAttachmentAsync(attachmentLink);
                    if (imageFile != null)
                    {
                        if (googleMap)
                        {
                            UserActions.WriteLogStaticMap();
                        }
                        await FileHelper.WriteImagefileAsync(filename, imageFile, false, false);
                        // The thumbnail is produced from the downloaded bytes with a size argument
                        // of 300 and the configured picture quality.
                        byte[] thumbnailImage = await FileHelper.ResizeImage(imageFile, 300f, DataStructureBase.PictureQuality, true);
                        imageFile = null; // avoid huge memory space in phone
                        string tmpExtension = Path.GetExtension(filename);
                        // The thumbnail name replaces the extension with ".thm", so "receipt.jpg"
                        // becomes "receipt.thm". An existing thumbnail is reused instead of being
                        // written again.
                        string thumbnailFile = filename.Replace(tmpExtension, ".thm");
                        string thumbnailFilePath = string.Empty;
                        if (await FileHelper.ExistsAsync(thumbnailFile))
                        {
                            thumbnailFilePath = await FileHelper.GetFullFilePath(thumbnailFile);
                        }
                        else
                        {
                            thumbnailFilePath = await FileHelper.WriteImagefileAsync(thumbnailFile, thumbnailImage, false, false);
                        }
                        thumbnailImage = null; // avoid huge memory space in phone
                        if (insertInAttachmentList)
                        {
                            this.SetImage(thumbnailFilePath, attachmentType, addToList, index);
                        }
                    }
                }
                catch (ConnectionNotAllowedException) { };// Does not do any download - service not connected
            }
        }

        /// <summary>
        /// Downloads a non-image attachment, writes it with WriteDocumentfileAsync and, when
        /// requested, adds the returned path as a document. Unlike the image download, it does not
        /// check IsConnected first and relies on ConnectionNotAllowedException, which is swallowed,
        /// to skip the download.
        /// </summary>
        private async Task DownloadDocumentfileAsync(string attachmentLink, string filename, bool insertInAttachmentList)
        {
            try
            {
                byte[] docFile = await WebServiceHelper.WebDownloadAttachmentAsync(attachmentLink);
                if (docFile != null)
                {
                    string docFilePath = await FileHelper.WriteDocumentfileAsync(filename, docFile);
                    if (insertInAttachmentList)
                    {
                        this.SetDocument(docFilePath);
                    }
                }
            }
            catch (ConnectionNotAllowedException) { };// Does not do any download - service not connected
        }

        /// <summary>
        /// Loads this expense from its own local file through the non-web, non-refresh parse.
        /// </summary>
        public async Task LoadLocalAsync()
        {
            string tmpExpenseXml = await FileHelper.ReadTextAsync(this.Filename);
            // An empty or missing file is not parsed, but SetListLineValues still runs so the list
            // values reflect the current fields.
            if (!string.IsNullOrEmpty(tmpExpenseXml))
                await this.ParseExpenseXml(tmpExpenseXml, false, false);
            SetListLineValues();
        }
    }//class Expense
}//namespace
