/*
 * Holds the bindable data of one expense document, where mileage, expense, settlement, per diem
 * and per diem detail lines share this class and allocation and detail lines nest inside a parent,
 * and turns that data into list row text, field values by name, local XML and mileage routes.
 * Setters raise PropertyChanged so bound rows refresh, while SetListLineValues and
 * SetPerDiemDetailIsChanged recompute row texts and must run after the data changes. GetFieldValue
 * is the name-to-value lookup that lookup filling and dependency checks build on. The route
 * methods keep routeDetailList, the route images in imageList and TravelTime in step, with index 0
 * as the document's route.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xamarin.Forms;

namespace ZennoRa
{
    public partial class Expense : INotifyPropertyChanged
    {
        // Registration types as FieldBelongsTo numbers them.
        public const int PAGE_MILEAGE = 1;
        public const int PAGE_EXPENSE = 2;
        public const int PAGE_PERDIEM = 8;

        /// <summary>
        /// Same numbers as the PAGE_ constants above and as ExpenseRegistrationType.
        /// </summary>
        public static class RegistrationTypeCategory
        {
            public const int Mileage = 1;
            public const int Expense = 2;
            public const int Perdiem = 8;
        }

        /// <summary>
        /// ExpenseStatus values as ExpenseStatusDefinition numbers them.
        /// </summary>
        public static class ExpenseStatusCategory
        {
            /// <summary>
            /// WaitingToBeSent, SentAndAccepted and Deleted share 1, 4 and 10 with Submitted, Sent
            /// and Deleted in ExpenseStatusEnum.
            /// </summary>
            public const int WaitingToBeSent = 1;
            public const int SentAndAccepted = 4;
            public const int WaitingForAlloc = 7;
            public const int AllocFinished = 8;
            public const int Deleted = 10;
            public const int UnderProcess = 17;
        }

        /// <summary>
        /// Its numbers match ReOpen, Submitted, Open, Approved and Rejected in ExpenseStatusEnum.
        /// </summary>
        public enum DocumentStatus
        {
            Draft = 0,
            Sent = 1,
            Open = 3,
            Approved = 7,
            Rejected = 8,
        }

        /// <summary>
        /// Values of DocumentNeedToFinishSyncWithOnline.
        /// </summary>
        public enum DocumentSyncState
        {
            None = 0,
            Synchronize = 1,
            Supportive = 2,
            Failed = 3,
        }

        // Field types as the FieldSetups XML numbers them (NAV C/AL data types).
        public enum FieldDataTypes
        {
            /// <summary>
            /// These are compared with DataStructure.GetFieldType; 2 and 8 are DIMENSION and
            /// ATTENDEE in FieldTypeEnum, so a lookup field here is a dimension field there.
            /// </summary>
            LOOKUP = 2,
            ATTENDEE = 8,
        }

        public static class expenseConstants
        {
            /// <summary>
            /// Same numbers as ExpenseRegistrationType and RegistrationEnum.
            /// </summary>
            public enum registrationTypeEnum
            {
                Distance = 1,
                Expense = 2,
                Settlement = 4,
                PerDiem = 8,
                PerDiemDetail = 16,
            }
        }

        /// <summary>
        /// Every setter in this file calls this after storing, also when the value did not change,
        /// so a bound row redraws on each assignment.
        /// </summary>
        void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string Description
        {
            get => description;
            // Null is stored as an empty string, so after an assignment the getter never returns
            // null; most text setters below follow the same rule.
            set { description = value ?? string.Empty; OnPropertyChanged(nameof(Description)); }
        }

        public string Description2
        {
            get => description2;
            set { description2 = value ?? string.Empty; OnPropertyChanged(nameof(Description2)); }
        }

        public DateTime DocumentDate
        {
            get => documentDate;
            set { documentDate = value; OnPropertyChanged(nameof(DocumentDate)); }
        }

        public string Amount
        {
            get => amount;
            set { amount = value ?? string.Empty; OnPropertyChanged(nameof(Amount)); }
        }

        /// <summary>
        /// Initialised to empty so the getter returns a string even before the first assignment.
        /// </summary>
        private string amountLCY = string.Empty;
        public string AmountLCY
        {
            get => amountLCY;
            set { amountLCY = value ?? string.Empty; OnPropertyChanged(nameof(AmountLCY)); }
        }

        private string amountPct = string.Empty;
        public string AmountPct
        {
            get => amountPct;
            // This setter, like those of TotalSettlementAmount and the row text properties, stores
            // null as given.
            set { amountPct = value; OnPropertyChanged(nameof(AmountPct)); }
        }

        public string CurrencyCode
        {
            get => currencyCode;
            set { currencyCode = value ?? string.Empty; OnPropertyChanged(nameof(CurrencyCode)); }
        }

        public string CountryRegion
        {
            get => countryRegion;
            set { countryRegion = value ?? string.Empty; OnPropertyChanged(nameof(CountryRegion)); }
        }

        public string ExpenseType
        {
            get => expenseType;
            set { expenseType = value ?? string.Empty; OnPropertyChanged(nameof(ExpenseType)); }
        }

        public MileageAddress AddressFrom
        {
            get => addressFrom;
            set { addressFrom = value; OnPropertyChanged(nameof(AddressFrom)); }
        }

        public MileageAddress AddressTo
        {
            get => addressTo;
            set { addressTo = value; OnPropertyChanged(nameof(AddressTo)); }
        }

        public MileageDistance Distance
        {
            get => distance;
            set { distance = value; OnPropertyChanged(nameof(Distance)); }
        }

        private string travelTime = string.Empty;
        public string TravelTime
        {
            get => travelTime;
            set { travelTime = value ?? string.Empty; OnPropertyChanged(nameof(TravelTime)); }
        }

        private bool fromHome;
        public bool FromHome
        {
            get => fromHome;
            set { fromHome = value; OnPropertyChanged(nameof(FromHome)); }
        }

        private bool toHome;
        public bool ToHome
        {
            get => toHome;
            set { toHome = value; OnPropertyChanged(nameof(ToHome)); }
        }

        public DateTime PerDiemDepartureDateTime
        {
            get => perDiemDepartureDateTime;
            set { perDiemDepartureDateTime = value; OnPropertyChanged(nameof(PerDiemDepartureDateTime)); }
        }

        public DateTime PerDiemReturnDateTime
        {
            get => perDiemReturnDateTime;
            set { perDiemReturnDateTime = value; OnPropertyChanged(nameof(PerDiemReturnDateTime)); }
        }

        private string perDiemAmount = string.Empty;
        public string PerDiemAmount
        {
            get => perDiemAmount;
            set { perDiemAmount = value ?? string.Empty; OnPropertyChanged(nameof(PerDiemAmount)); }
        }

        private string perDiemCurrencyCode = string.Empty;
        public string PerDiemCurrencyCode
        {
            get => perDiemCurrencyCode;
            set { perDiemCurrencyCode = value ?? string.Empty; OnPropertyChanged(nameof(PerDiemCurrencyCode)); }
        }

        private string perDiemCountryRegion = string.Empty;
        public string PerDiemCountryRegion
        {
            get => perDiemCountryRegion;
            set { perDiemCountryRegion = value ?? string.Empty; OnPropertyChanged(nameof(PerDiemCountryRegion)); }
        }

        private string perDiemDepartureCountryRegion = string.Empty;
        public string PerDiemDepartureCountryRegion
        {
            get => perDiemDepartureCountryRegion;
            set { perDiemDepartureCountryRegion = value ?? string.Empty; OnPropertyChanged(nameof(PerDiemDepartureCountryRegion)); }
        }

        private string perDiemDescription = string.Empty;
        public string PerDiemDescription
        {
            get => perDiemDescription;
            set { perDiemDescription = value ?? string.Empty; OnPropertyChanged(nameof(PerDiemDescription)); }
        }

        private string perDiemGroup = string.Empty;
        public string PerDiemGroup
        {
            get => perDiemGroup;
            set { perDiemGroup = value ?? string.Empty; OnPropertyChanged(nameof(PerDiemGroup)); }
        }

        /// <summary>
        /// DateTime.MaxValue marks a day not yet set; SetPerDiemDetailIsChanged and GetFieldValue
        /// show it as an empty string.
        /// </summary>
        private DateTime perDiemDetailDate = DateTime.MaxValue;
        public DateTime PerDiemDetailDate
        {
            get => perDiemDetailDate;
            set { perDiemDetailDate = value; OnPropertyChanged(nameof(PerDiemDetailDate)); }
        }

        private string perDiemDetailDescription = string.Empty;
        public string PerDiemDetailDescription
        {
            get => perDiemDetailDescription;
            set { perDiemDetailDescription = value ?? string.Empty; OnPropertyChanged(nameof(PerDiemDetailDescription)); }
        }

        private string perDiemDetailAmount = string.Empty;
        public string PerDiemDetailAmount
        {
            get => perDiemDetailAmount;
            set { perDiemDetailAmount = value ?? string.Empty; OnPropertyChanged(nameof(PerDiemDetailAmount)); }
        }

        private string perDiemDetailCurrencyCode = string.Empty;
        public string PerDiemDetailCurrencyCode
        {
            get => perDiemDetailCurrencyCode;
            set { perDiemDetailCurrencyCode = value ?? string.Empty; OnPropertyChanged(nameof(PerDiemDetailCurrencyCode)); }
        }

        /// <summary>
        /// These flags and the day count raise no change notification when set.
        /// </summary>
        public bool PerDiemDetailBreakfast { get; set; }
        public bool PerDiemDetailLunch { get; set; }
        public bool PerDiemDetailDinner { get; set; }
        public bool PerDiemDetailDrinks { get; set; }
        public bool PerDiemDetailEntertainment { get; set; }
        public bool PerDiemDetailTransport { get; set; }
        public bool PerDiemDetailAccommodation { get; set; }
        public int PerDiemDetailDocumentDayCount { get; set; }

        /// <summary>
        /// The day's destinations, always read from its location list; callers that clear it after
        /// changing the list make its row read them again.
        /// </summary>
        public string PerDiemDetailDestinations
        {
            // Destinations are ordered by their arrival time key: "A" arriving at 14:00 and "B" at
            // 08:30 give "B, A".
            get => string.Join(", ", perDiemDetailLocationList.OrderBy(x => x.Key).Select(x => x.Value));
            // The assigned value is discarded; assigning only raises the notification so the row
            // reads the getter again.
            set => OnPropertyChanged(nameof(PerDiemDetailDestinations));
        }

        /// <summary>
        /// The two are complements: a day whose amount text is empty is pending.
        /// </summary>
        public bool PerDiemDetailHaveAmount => !string.IsNullOrEmpty(PerDiemDetailAmount);
        public bool PerDiemDetailIsPending => string.IsNullOrEmpty(PerDiemDetailAmount);

        private string settlementPreApprovalAmount = string.Empty;
        public string SettlementPreApprovalAmount
        {
            get => settlementPreApprovalAmount;
            set { settlementPreApprovalAmount = value ?? string.Empty; OnPropertyChanged(nameof(SettlementPreApprovalAmount)); }
        }

        private string totalSettlementAmount = string.Empty;
        public string TotalSettlementAmount
        {
            get => totalSettlementAmount;
            set { totalSettlementAmount = value; OnPropertyChanged(nameof(TotalSettlementAmount)); }
        }

        /// <summary>
        /// These totals are plain properties, without null handling and without notification.
        /// </summary>
        public string TotalExpenseCardAmount { get; set; }
        public string TotalExpenseCashAmount { get; set; }
        public string TotalMileageAmount { get; set; }
        public string TotalMileageDistance { get; set; }
        public string TotalPerDiemAmount { get; set; }

        private string externalDocumentNo = string.Empty;
        public string ExternalDocumentNo
        {
            get => externalDocumentNo;
            set { externalDocumentNo = value ?? string.Empty; OnPropertyChanged(nameof(ExternalDocumentNo)); }
        }

        public string ExpenseLineType
        {
            get => expenseLineType;
            set { expenseLineType = value ?? string.Empty; OnPropertyChanged(nameof(ExpenseLineType)); }
        }

        public string ExpenseLineDescription
        {
            get => expenseLineDescription;
            set { expenseLineDescription = value; OnPropertyChanged(nameof(ExpenseLineDescription)); }
        }

        public string ExpenseCellDataline1
        {
            get => expenseCellDataline1;
            set { expenseCellDataline1 = value; OnPropertyChanged(nameof(ExpenseCellDataline1)); }
        }

        public string ExpenseCellDataline2
        {
            get => expenseCellDataline2;
            set { expenseCellDataline2 = value; OnPropertyChanged(nameof(ExpenseCellDataline2)); }
        }

        public string ExpenseCellDataline3
        {
            get => expenseCellDataline3;
            set { expenseCellDataline3 = value; OnPropertyChanged(nameof(ExpenseCellDataline3)); }
        }

        private string valueUnitCaption = string.Empty;
        public string ValueUnitCaption
        {
            get => valueUnitCaption;
            set { valueUnitCaption = value; OnPropertyChanged(nameof(ValueUnitCaption)); }
        }

        private string reconcileLineActionDescription = string.Empty;
        public string ReconcileLineActionDescription
        {
            get => reconcileLineActionDescription;
            set { reconcileLineActionDescription = value; OnPropertyChanged(nameof(ReconcileLineActionDescription)); }
        }

        /// <summary>
        /// The caption of a history document's status, empty for other documents.
        /// </summary>
        public string HistoryStatusLine => IsHistoryDocument ? ExpenseStatusDefinition.GetCaption(ExpenseStatus) : string.Empty;

        /// <summary>
        /// A non-empty LimitValueExceeded text is what marks the document as over its limit.
        /// </summary>
        public int LimitExceededTimePeriod { get; set; }
        public string LimitValueExceeded { get; set; } = string.Empty;
        public bool IsLimitValueExceeded => !string.IsNullOrEmpty(LimitValueExceeded);

        /// <summary>
        /// A settlement counts as over the limit when one of its documents is.
        /// </summary>
        public bool IsLimitValueExceededForSettlement =>
            IsLimitValueExceeded || (App.ExpensesFolder != null && App.ExpensesFolder.reminderList.Any(x => x.SettlementGuid == ExpenseId && ExpenseId != Guid.Empty && x.IsLimitValueExceeded));

        /// <summary>
        /// False when the dynamic field is absent; otherwise its text goes through GetBooleanValue.
        /// </summary>
        public bool CashPrivateCardValue => dynFieldValues.ContainsKey("CASH/PRIVATE CARD") && GetBooleanValue(dynFieldValues["CASH/PRIVATE CARD"]);

        public bool BelongsToSettlement => DocumentBelongsToSettlement;

        /// <summary>
        /// ElementCell2 binds its spinner's running state and visibility to ActivityIsRunning.
        /// </summary>
        private bool activityIsRunning;
        public bool ActivityIsRunning
        {
            get => activityIsRunning;
            set { activityIsRunning = value; OnPropertyChanged(nameof(ActivityIsRunning)); }
        }

        /// <summary>
        /// ElementCell2 binds the value label's colour to this and the data lines' and value's font
        /// to CellFontAttribute; Color.Default and FontAttributes.None leave the labels' own
        /// defaults.
        /// </summary>
        private Color cellTextColor = Color.Default;
        public Color CellTextColor
        {
            get => cellTextColor;
            set { cellTextColor = value; OnPropertyChanged(nameof(CellTextColor)); }
        }

        private FontAttributes cellFontAttribute = FontAttributes.None;
        public FontAttributes CellFontAttribute
        {
            get => cellFontAttribute;
            set { cellFontAttribute = value; OnPropertyChanged(nameof(CellFontAttribute)); }
        }

        /// <summary>
        /// Starts true; ElementCell offers the reconcile item only while this is true and the
        /// reconcile caption is non-empty.
        /// </summary>
        private bool setReconcileAllowed = true;
        public bool SetReconcileAllowed
        {
            get => setReconcileAllowed;
            set { setReconcileAllowed = value; OnPropertyChanged(nameof(SetReconcileAllowed)); }
        }

        /// <summary>
        /// Refreshes what a per diem detail line shows: the day, its meals, the amount and the
        /// destinations.
        /// </summary>
        public void SetPerDiemDetailIsChanged()
        {
            // The modified flag is set for any document, but the row texts below are recomputed
            // only for per diem detail lines.
            PerDiemDetailIsModified = true;
            if (!IsPerDiemDetail)
                return;
            // A day still at DateTime.MaxValue gives an empty first data line; otherwise the short
            // date pattern of the app culture is used.
            ExpenseCellDataline1 = PerDiemDetailDate == DateTime.MaxValue ? string.Empty : PerDiemDetailDate.ToString("d", App.AppLocalCultureInfo);
            ExpenseLineDescription = PerDiemDetailDescription;
            // An empty amount leaves the value line empty; otherwise FormatAmountValue formats it
            // as the PD-AMOUNT field.
            ExpenseCellDataline2 = string.IsNullOrEmpty(PerDiemDetailAmount) ? string.Empty : FormatAmountValue("PD-AMOUNT", PerDiemDetailAmount);
            ValueUnitCaption = PerDiemDetailCurrencyCode;
            // These derived properties are announced here so bound rows read them again.
            OnPropertyChanged(nameof(PerDiemDetailDestinations));
            OnPropertyChanged(nameof(PerDiemDetailHaveAmount));
            OnPropertyChanged(nameof(PerDiemDetailIsPending));
        }

        /// <summary>
        /// Fills what a document's row in the lists shows: description, date, amount (or distance)
        /// and its unit. Settlement rows keep the document counts in their data lines.
        /// </summary>
        internal void SetListLineValues()
        {
            // Section boxes keep the caption they have, and per diem detail lines are filled by
            // SetPerDiemDetailIsChanged instead, so both are left untouched.
            if (IsListSectionBox != 0 || IsPerDiemDetail)
                return;
            // The row title falls back when Description is empty: a mileage row takes its
            // destination address name (null when AddressTo is null), a per diem row prefers
            // PerDiemDescription over Description, and any other row uses the expense type.
            if (IsMileage)
                ExpenseLineDescription = string.IsNullOrEmpty(Description) ? AddressTo?.GetName(false) : Description;
            else if (IsPerDiem)
                ExpenseLineDescription = string.IsNullOrEmpty(PerDiemDescription) ? Description : PerDiemDescription;
            else
                ExpenseLineDescription = string.IsNullOrEmpty(Description) ? ExpenseType : Description;
            // A completed document can be marked as reconciled, and back, from its row's menu.
            ReconcileLineActionDescription = !IsHistoryDocument ? string.Empty : IsReconciled ? Resx.DalrodexResources.ReconcileDocument_Undo_Action : Resx.DalrodexResources.ReconcileDocument_Action;
            // Settlement rows stop here after clearing the unit, leaving their date and value
            // lines as they were.
            if (IsSettlement)
            {
                ValueUnitCaption = string.Empty;
                return;
            }
            // Per diem rows show the departure date, all others the document date; MaxValue shows
            // as empty.
            DateTime date = IsPerDiem ? PerDiemDepartureDateTime : DocumentDate;
            ExpenseCellDataline1 = date == DateTime.MaxValue ? string.Empty : date.ToString("d", App.AppLocalCultureInfo);
            try
            {
                if (IsMileage)
                {
                    ExpenseCellDataline2 = Distance?.FormatField();
                    // The unit caption follows MileageDistanceUnit, the same unit
                    // GetDistanceInLocalUnit converts to.
                    ValueUnitCaption = DataStructure.GetDistanceUnitCaption(MileageDistanceUnit);
                }
                else if (IsPerDiem)
                {
                    ExpenseCellDataline2 = string.IsNullOrEmpty(PerDiemAmount) ? string.Empty : FormatAmountValue("P-AMOUNT", PerDiemAmount);
                    ValueUnitCaption = PerDiemCurrencyCode;
                }
                else
                {
                    // Plain expenses format the AMOUNT field and show the currency code as unit.
                    ExpenseCellDataline2 = string.IsNullOrEmpty(Amount) ? string.Empty : FormatAmountValue("AMOUNT", Amount);
                    ValueUnitCaption = CurrencyCode;
                }
            }
            catch
            {
                // If formatting throws, the row shows the unformatted text: the distance's own
                // field format, the per diem amount or the amount as stored.
                ExpenseCellDataline2 = IsMileage ? Distance?.FormatField() : IsPerDiem ? PerDiemAmount : Amount;
            }
        }

        /// <summary>
        /// Whether the field is on this document's page.
        /// </summary>
        public bool FieldIsConfigured(string fieldName)
        {
            return FieldIsConfigured(fieldName, false);
        }

        /// <summary>
        /// The value of a page field, fixed or dynamic, as text. Unknown fields give an empty
        /// string.
        /// </summary>
        public string GetFieldValue(string fieldName)
        {
            // A null or empty name gives an empty string before any lookup.
            if (string.IsNullOrEmpty(fieldName))
                return string.Empty;
            // Fixed fields are matched by upper-cased name, so "Amount" and "AMOUNT" reach the
            // same case; DESCRIPTION returns the per diem description on per diem documents.
            switch (fieldName.ToUpper())
            {
                case "DESCRIPTION":
                    return IsPerDiem ? PerDiemDescription : Description;
                case "DESCRIPTION 2":
                    return Description2;
                case "DOCUMENT DATE":
                    // Dates are returned in invariant culture and DateTime.MaxValue, the unset
                    // marker, as an empty string; the per diem and detail dates below follow the
                    // same rule.
                    return DocumentDate == DateTime.MaxValue ? string.Empty : DocumentDate.ToString(CultureInfo.InvariantCulture);
                case "AMOUNT":
                    return Amount;
                case "CURRENCY":
                    return CurrencyCode;
                case "COUNTRY/REGION":
                    return CountryRegion;
                case "EXPENSE TYPE":
                    return ExpenseType;
                case "EMPLOYEE NO.":
                    return EmployeeNo;
                case "FROM":
                    return AddressFrom?.AddressName ?? string.Empty;
                case "TO":
                    return AddressTo?.AddressName ?? string.Empty;
                case "DISTANCE":
                    return Distance?.FormatField() ?? string.Empty;
                case "FROM HOME":
                    // Booleans come back as "True" or "False", which GetReferenceValues compares
                    // with a dependency's FieldValue as exact text.
                    return FromHome.ToString();
                case "TO HOME":
                    return ToHome.ToString();
                case "S-PREAPPROVAL AMOUNT":
                    return SettlementPreApprovalAmount;
                case "P-DEPARTURE DATETIME":
                    return PerDiemDepartureDateTime == DateTime.MaxValue ? string.Empty : PerDiemDepartureDateTime.ToString(CultureInfo.InvariantCulture);
                case "P-RETURN DATETIME":
                    return PerDiemReturnDateTime == DateTime.MaxValue ? string.Empty : PerDiemReturnDateTime.ToString(CultureInfo.InvariantCulture);
                case "P-DESCRIPTION":
                    return PerDiemDescription;
                case "P-PER DIEM GROUP":
                    return PerDiemGroup;
                case "P-DEST. COUNTRY/REG":
                    return PerDiemCountryRegion;
                case "P-AMOUNT":
                    return PerDiemAmount;
                case "P-CURRENCY":
                    return PerDiemCurrencyCode;
                case "P-DEP. COUNTRY/REG":
                    return PerDiemDepartureCountryRegion;
                case "PD-AMOUNT":
                    return PerDiemDetailAmount;
                case "PD-DESCRIPTION":
                    return PerDiemDetailDescription;
                case "PD-CURRENCY":
                    return PerDiemDetailCurrencyCode;
                case "PD-DATE":
                    return PerDiemDetailDate == DateTime.MaxValue ? string.Empty : PerDiemDetailDate.ToString(CultureInfo.InvariantCulture);
                case "PD-BREAKFAST":
                    return PerDiemDetailBreakfast.ToString();
                case "PD-LUNCH":
                    return PerDiemDetailLunch.ToString();
                case "PD-DINNER":
                    return PerDiemDetailDinner.ToString();
                case "PD-DRINKS":
                    return PerDiemDetailDrinks.ToString();
                case "PD-TRANSPORT":
                    return PerDiemDetailTransport.ToString();
                case "PD-ENTERTAINMENT":
                    return PerDiemDetailEntertainment.ToString();
                case "PD-ACCOMMODATION":
                    return PerDiemDetailAccommodation.ToString();
            }
            // Only names no case matched get here; an attendee field is formatted from the
            // attendee list instead of a stored value.
            if (DataStructure.GetFieldType(fieldName) == (int)FieldDataTypes.ATTENDEE)
                return FormatAttendeeValue();
            // Dynamic keys are compared upper-cased, so the stored key's spelling need not match
            // the name; a missing key or a null value gives an empty string.
            var key = dynFieldValues.Keys.FirstOrDefault(x => x.ToUpper() == fieldName.ToUpper());
            return key == null ? string.Empty : (dynFieldValues[key] ?? string.Empty);
        }

        /// <summary>
        /// The code in this document of the field that the given field's lookup values are
        /// filtered by (its PrimaryField), or empty when it has none.
        /// </summary>
        public string PrimaryFieldCodeValue(string fieldName)
        {
            // The definition is looked up for this document's RegistrationType; a missing
            // definition or an empty PrimaryField gives an empty string. If field JOB has
            // PrimaryField PROJECT and PROJECT holds P100 here, the result is P100.
            var fieldDefinition = DataStructure.GetPageField(fieldName, RegistrationType);
            if (fieldDefinition == null || string.IsNullOrEmpty(fieldDefinition.PrimaryField))
                return string.Empty;
            // Read through GetFieldValue, so the primary field can be a fixed or a dynamic one.
            return GetFieldValue(fieldDefinition.PrimaryField);
        }

        /// <summary>
        /// The values that field dependencies give the field as reference, for the dependencies
        /// whose controlling field holds the value they ask for in this document.
        /// </summary>
        public List<string> GetReferenceValues(string fieldName)
        {
            var referenceValues = new List<string>();
            foreach (var dependency in DataStructure.pageDependencyValues)
            {
                // Only dependencies that name this field as their reference field and carry a
                // reference value take part; names are compared upper-cased.
                if (dependency.ReferenceFieldName.ToUpper() != fieldName.ToUpper() || string.IsNullOrEmpty(dependency.ReferenceFieldValue))
                    continue;
                // The controlling field's current value decides: an EmptyString dependency applies
                // when that field is not empty, any other when its text equals FieldValue exactly.
                // A dependency on FROM HOME with FieldValue "True" applies once FromHome is true.
                string currentFieldValue = GetFieldValue(dependency.FieldName);
                if ((dependency.FieldValueType == (byte)DependencyValueTypeEnum.EmptyString && !string.IsNullOrEmpty(currentFieldValue))
                    || (dependency.FieldValueType != (byte)DependencyValueTypeEnum.EmptyString && currentFieldValue == dependency.FieldValue))
                    referenceValues.Add(dependency.ReferenceFieldValue);
            }
            return referenceValues;
        }

        /// <summary>
        /// Fills every empty lookup field of the page whose lookup list holds exactly one value
        /// (besides the empty entry) with that value.
        /// </summary>
        public void InsertLookupValuesIfOnlyOne()
        {
            InsertLookupValuesIfOnlyOne(false);
        }

        /// <summary>
        /// As InsertLookupValuesIfOnlyOne, and returns the fields that were filled.
        /// </summary>
        public IList<FieldDefinition> InsertLookupValueIfOnlyOneForChangedField()
        {
            return InsertLookupValuesIfOnlyOne(true);
        }

        IList<FieldDefinition> InsertLookupValuesIfOnlyOne(bool onlyVisibleFields)
        {
            var changedFields = new List<FieldDefinition>();
            // A registration type without page fields fills nothing and returns an empty list.
            var pageFields = DataStructure.GetPageFields(RegistrationType);
            if (pageFields == null)
                return changedFields;
            // The loop walks a copy of the page fields and reads current values on each pass, so a
            // field filled earlier can change the primary field code and reference values that
            // later fields are filtered by.
            foreach (var field in pageFields.ToList())
            {
                // Only lookup fields that are still empty are considered; a value already set is
                // never replaced.
                if (DataStructure.GetFieldType(field.FieldName) != (int)FieldDataTypes.LOOKUP || !string.IsNullOrEmpty(GetFieldValue(field.FieldName)))
                    continue;
                // InsertLookupValueIfOnlyOneForChangedField passes true, so hidden fields are
                // skipped there; InsertLookupValuesIfOnlyOne fills hidden fields too.
                if (onlyVisibleFields && !FieldIsVisible(field))
                    continue;
                var lookupValues = new List<string[]>();
                DataStructure.GetLookupValues(lookupValues, field.FieldName, PrimaryFieldCodeValue(field.FieldName), GetReferenceValues(field.FieldName));
                // Entries with an empty code do not count: an empty entry plus code A gives one
                // code and A is filled, while codes A and B leave the field empty.
                var codes = lookupValues.Where(x => x != null && x.Length > 0 && !string.IsNullOrEmpty(x[0])).ToList();
                if (codes.Count == 1)
                {
                    InsertFieldValue(field.FieldName, codes[0][0], field.FieldType);
                    changedFields.Add(field);
                }
            }
            return changedFields;
        }

        /// <summary>
        /// Hides the fields that depend on the given field and are no longer visible; their values
        /// are cleared and their names added to changedFieldNames.
        /// </summary>
        public void ClearPendingField(string fieldName, List<string> changedFieldNames)
        {
            // Walks a copy of the dependency list. Each dependency controlled by fieldName (names
            // compared upper-cased) points at a dependent reference field; fields visible by
            // default are skipped, and a dependent that FieldIsVisible now reports hidden is added
            // to changedFieldNames once.
            foreach (var dependency in DataStructure.pageDependencyValues.ToList())
            {
                if (dependency.FieldName.ToUpper() != fieldName.ToUpper())
                    continue;
                var reference = DataStructure.GetPageField(dependency.ReferenceFieldName, RegistrationType);
                if (reference == null || reference.DefaultVisibility)
                    continue;
                if (!FieldIsVisible(reference) && !changedFieldNames.Contains(reference.FieldName))
                    changedFieldNames.Add(reference.FieldName);
            }
        }

        /// <summary>
        /// Puts an allocation line into the list by its order.
        /// </summary>
        public void InsertAllocation(Expense allocation, int order)
        {
            // The line goes before the first one whose AllocationId exceeds order, or at the end
            // when none does: with ids 1, 3 and 5 and order 4 it lands before 5. Order only picks
            // the position; the line keeps its own AllocationId.
            int index = allocationList.FindIndex(x => x.AllocationId > order);
            if (index < 0)
                allocationList.Add(allocation);
            else
                allocationList.Insert(index, allocation);
        }

        /// <summary>
        /// Reads an arrival time written by DataStructure.FormatTime; text that does not parse
        /// gives midnight.
        /// </summary>
        private TimeSpan EvaluateTime(string timeText)
        {
            if (string.IsNullOrEmpty(timeText))
                return TimeSpan.Zero;
            // Invariant TimeSpan text such as "08:30:00" parses first.
            if (TimeSpan.TryParse(timeText, CultureInfo.InvariantCulture, out TimeSpan time))
                return time;
            // Otherwise the text is read as a date and time, in the app culture and then
            // invariant, and only its time of day kept: "2:30 PM" gives 14:30.
            if (DateTime.TryParse(timeText, App.AppLocalCultureInfo, DateTimeStyles.None, out DateTime dateTime)
                || DateTime.TryParse(timeText, CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime))
                return dateTime.TimeOfDay;
            return TimeSpan.Zero;
        }

        public async Task ParseDefaultValuesXml(string defaultValuesXml)
        {
            if (string.IsNullOrEmpty(defaultValuesXml))
                return;
            // XElement.Parse throws on malformed XML; the defaults are read as attributes of the
            // root element.
            XElement xml = XElement.Parse(defaultValuesXml);
            // Defaults only fill empty fields, so a country or currency already on the document is
            // kept; a missing attribute gives an empty string.
            if (string.IsNullOrEmpty(CountryRegion))
                CountryRegion = (string)xml.Attribute("CountryRegion") ?? string.Empty;
            if (string.IsNullOrEmpty(CurrencyCode))
                CurrencyCode = (string)xml.Attribute("CurrencyCode") ?? string.Empty;
        }

        /// <summary>
        /// Only delegates; what pinned values change is decided in ProcessPinnedValuesData.
        /// </summary>
        public Task ParsePinnedValuesXml(string pinnedValuesXml)
        {
            return ProcessPinnedValuesData(pinnedValuesXml);
        }

        //
        //  Local storage: the document file holds the XML that ParseExpenseXml reads for local data.
        //

        /// <summary>
        /// Writes the document to its own file. Documents without a file name (allocation and per
        /// diem detail lines) are stored inside their parent.
        /// </summary>
        public async Task SaveLocalAsync()
        {
            // Without a file name nothing is written.
            if (string.IsNullOrEmpty(Filename))
                return;
            // The whole document, with its nested lines, is written under a root element named
            // Document, replacing the file's earlier text.
            await FileHelper.WriteTextAsync(Filename, CreateLocalXml("Document").ToString());
        }

        /// <summary>
        /// Deletes the document file and its attachment files.
        /// </summary>
        public async Task DeleteAsync()
        {
            // Walks a copy of imageList. A stored name without extension stands for files of
            // several kinds, so each allowed image extension and .thm is tried; a name with an
            // extension deletes only that one file.
            foreach (string image in imageList.ToList())
            {
                string name = Path.GetFileName(GetOrgRouteImageFilename(image));
                if (string.IsNullOrEmpty(Path.GetExtension(name)))
                {
                    foreach (var extension in DataStructure.AllowedImageExtensionList.Concat(new[] { ".thm" }))
                    {
                        if (await FileHelper.ExistsAsync(name + extension))
                            await FileHelper.DeleteFileAsync(name + extension);
                    }
                }
                else if (await FileHelper.ExistsAsync(name))
                {
                    await FileHelper.DeleteFileAsync(name);
                }
            }
            // The document file goes last, after its attachments.
            if (!string.IsNullOrEmpty(Filename) && await FileHelper.ExistsAsync(Filename))
                await FileHelper.DeleteFileAsync(Filename);
        }

        /// <summary>
        /// Builds the element recursively: allocation and per diem detail lines call this again
        /// with their own element names. XElement.SetAttributeValue leaves an attribute out when
        /// its value is null, so a document without addresses or distance writes no From, To or
        /// Distance attributes.
        /// </summary>
        internal XElement CreateLocalXml(string elementName)
        {
            var culture = CultureInfo.InvariantCulture;
            var doc = new XElement(elementName);
            doc.SetAttributeValue("CompanyGUID", CompanyGuid);
            doc.SetAttributeValue("EmployeeNo", EmployeeNo);
            doc.SetAttributeValue("AttentionLog", attentionLog);
            doc.SetAttributeValue("RegistrationType", RegistrationType);
            doc.SetAttributeValue("LastModified", LastModified);
            doc.SetAttributeValue("JustAdded", ExpenseJustAdded);
            doc.SetAttributeValue("AttachmentIsChanged", AttachmentsIsChanged);
            doc.SetAttributeValue("HaveAllocations", HaveAllocations);
            doc.SetAttributeValue("DocumentNeedToFinishSyncWithOnline", DocumentNeedToFinishSyncWithOnline);
            doc.SetAttributeValue("RouteName", RouteName);
            doc.SetAttributeValue("IsRouteTemplate", IsRouteTemplate);
            doc.SetAttributeValue("IsExpenseTemplate", IsExpenseTemplate);
            doc.SetAttributeValue("IsPerDiemTemplate", IsPerDiemTemplate);
            doc.SetAttributeValue("Reconciled", IsReconciled);
            doc.SetAttributeValue("AllowReOpen", AllowReOpen);
            doc.SetAttributeValue("PeriodStartDate", PeriodStartDate);
            doc.SetAttributeValue("PeriodEndDate", PeriodEndDate);
            // Description and currency depend on the line kind: a per diem writes its own
            // description when non-empty and its own currency, a per diem detail its detail
            // description and currency, any other document Description and CurrencyCode.
            doc.SetAttributeValue("Description", IsPerDiem && !string.IsNullOrEmpty(PerDiemDescription) ? PerDiemDescription : IsPerDiemDetail ? PerDiemDetailDescription : Description);
            doc.SetAttributeValue("LimitExceededTimePeriod", LimitExceededTimePeriod);
            doc.SetAttributeValue("LimitValueExceeded", LimitValueExceeded);
            doc.SetAttributeValue("DocumentDate", DocumentDate);
            doc.SetAttributeValue("CurrencyCode", IsPerDiem ? PerDiemCurrencyCode : IsPerDiemDetail ? PerDiemDetailCurrencyCode : CurrencyCode);
            doc.SetAttributeValue("CountryRegion", CountryRegion);
            doc.SetAttributeValue("ExpenseLineHeader", ExpenseLineType);
            doc.SetAttributeValue("DocumentNo", ExternalDocumentNo);
            doc.SetAttributeValue("SettlementId", SettlementGuid);
            doc.SetAttributeValue("BankTransaction", BankTransaction);
            doc.SetAttributeValue("CompanyLessAskCashPrivate", CompanyLessAskCashPrivate);
            doc.SetAttributeValue("DocumentVersionNo", DocumentVersionNo);
            doc.SetAttributeValue("DocumentCompleted", DocumentCompleted);
            // The enum is written as its number.
            doc.SetAttributeValue("PreApprovalStatus", (int)PreApprovalStatus);
            // Departure, return and destination attributes are written only for per diem
            // documents, and the meal flags only for detail lines.
            if (IsPerDiem)
            {
                doc.SetAttributeValue("DepartureDateTime", PerDiemDepartureDateTime);
                doc.SetAttributeValue("ReturnDateTime", PerDiemReturnDateTime);
                doc.SetAttributeValue("DestinationCountryRegion", PerDiemCountryRegion);
                doc.SetAttributeValue("PerDiemGroupCode", PerDiemGroup);
                doc.SetAttributeValue("DepartureCountryRegion", PerDiemDepartureCountryRegion);
            }
            if (IsPerDiemDetail)
            {
                doc.SetAttributeValue("Date", PerDiemDetailDate);
                doc.SetAttributeValue("Breakfast", PerDiemDetailBreakfast);
                doc.SetAttributeValue("Lunch", PerDiemDetailLunch);
                doc.SetAttributeValue("Dinner", PerDiemDetailDinner);
                doc.SetAttributeValue("Drinks", PerDiemDetailDrinks);
                doc.SetAttributeValue("Entertainment", PerDiemDetailEntertainment);
                doc.SetAttributeValue("Transport", PerDiemDetailTransport);
                doc.SetAttributeValue("Accommodation", PerDiemDetailAccommodation);
            }
            // Per diem amounts are read back in invariant culture; other amounts as they stand.
            if (IsPerDiem || IsPerDiemDetail)
                doc.SetAttributeValue("Amount", ToInvariantNumber(IsPerDiem ? PerDiemAmount : PerDiemDetailAmount));
            else
                doc.SetAttributeValue("Amount", Amount);
            // A settlement's preapproval amount is stored as an invariant number through
            // ToInvariantNumber.
            if (IsSettlement)
                doc.SetAttributeValue("PreApprovalAmount", ToInvariantNumber(SettlementPreApprovalAmount));
            doc.SetAttributeValue("AmountLCY", AmountLCY);
            doc.SetAttributeValue("TotalSettlementAmount", TotalSettlementAmount);
            doc.SetAttributeValue("From", AddressFrom?.ToString());
            doc.SetAttributeValue("To", AddressTo?.ToString());
            doc.SetAttributeValue("FromLocation", AddressFrom?.AddressLocation);
            doc.SetAttributeValue("ToLocation", AddressTo?.AddressLocation);
            doc.SetAttributeValue("Distance", Distance?.ToString());
            doc.SetAttributeValue("TravelTime", TravelTime);
            doc.SetAttributeValue("DistanceUnit", MileageDistanceUnit);
            doc.SetAttributeValue("TravelTimeUnit", MileageTravelTimeUnit);
            doc.SetAttributeValue("FromHome", FromHome);
            doc.SetAttributeValue("ToHome", ToHome);
            doc.SetAttributeValue("ExpenseType", ExpenseType);
            doc.SetAttributeValue("Id", ExpenseId);
            doc.SetAttributeValue("ExpenseStatus", ExpenseStatus);
            doc.SetAttributeValue("ExpenseStatusBeforeSubmit", ExpenseStatusBeforeSubmit);

            // Each route becomes a Dim element with its current and original distance and
            // polyline, both ferry distances and its via points joined by semicolons; no via
            // points writes an empty string.
            if (routeDetailList.Any())
            {
                var routes = new XElement("DalrodexRoutes");
                foreach (var route in routeDetailList)
                {
                    var dim = new XElement("Dim");
                    dim.SetAttributeValue("Distance", route.Distance);
                    dim.SetAttributeValue("Polyline", route.PolyLineData);
                    dim.SetAttributeValue("OrgDistance", route.DistanceOrg);
                    dim.SetAttributeValue("OrgPolyline", route.PolyLineDataOrg);
                    dim.SetAttributeValue("FerryDistance", route.FerryDistance);
                    dim.SetAttributeValue("OrgFerryDistance", route.FerryDistanceOrg);
                    dim.SetAttributeValue("ViaPoints", route.ViaPoints == null ? string.Empty : string.Join(";", route.ViaPoints));
                    routes.Add(dim);
                }
                doc.Add(routes);
            }
            if (attendeeList.Any())
            {
                var attendees = new XElement("Attendees");
                foreach (var attendee in attendeeList)
                {
                    var att = new XElement("Attendee");
                    att.SetAttributeValue("Id", attendee.Id);
                    att.SetAttributeValue("Name", attendee.Name);
                    att.SetAttributeValue("Company", attendee.Company);
                    att.SetAttributeValue("Email", attendee.Email);
                    att.SetAttributeValue("Address", attendee.Address);
                    att.SetAttributeValue("Type", attendee.Type);
                    attendees.Add(att);
                }
                doc.Add(attendees);
            }
            if (perDiemDetailLocationList.Any())
            {
                var destinations = new XElement("Destinations");
                foreach (var location in perDiemDetailLocationList)
                {
                    var destination = new XElement("Destination");
                    destination.SetAttributeValue("DestinationCountryRegion", location.Value);
                    // Arrival times are written in the TimeSpan constant format, such as 08:30:00.
                    destination.SetAttributeValue("ArrivalTime", location.Key.ToString("c", culture));
                    destinations.Add(destination);
                }
                doc.Add(destinations);
            }
            if (allocationList.Any())
            {
                var allocations = new XElement("Allocations");
                foreach (var allocation in allocationList)
                {
                    // Each allocation's Order is its AllocationId, the key InsertAllocation places
                    // lines by.
                    var alloc = allocation.CreateLocalXml("ReceiptAllocation");
                    alloc.SetAttributeValue("Order", allocation.AllocationId);
                    allocations.Add(alloc);
                }
                doc.Add(allocations);
            }
            if (detailList.Any())
            {
                var details = new XElement("PerDiemDetails");
                // Per diem details get Order from their list position, 0, 1, 2 and on, not from a
                // stored id.
                int order = 0;
                foreach (var detail in detailList)
                {
                    var detailElement = detail.CreateLocalXml("PerDiemDetail");
                    detailElement.SetAttributeValue("Order", order++);
                    details.Add(detailElement);
                }
                doc.Add(details);
            }
            // The Dims element is always written, empty when there are no dynamic fields; a null
            // field value is stored as an empty string.
            var dims = new XElement("Dims");
            foreach (var fieldValue in dynFieldValues)
            {
                var dim = new XElement("Dim");
                dim.SetAttributeValue("FieldName", fieldValue.Key);
                dim.SetAttributeValue("FieldValue", fieldValue.Value ?? string.Empty);
                dims.Add(dim);
            }
            doc.Add(dims);
            if (imageList.Any())
            {
                var attachments = new XElement("DalrodexAttachments");
                foreach (string image in imageList)
                {
                    var dim = new XElement("Dim");
                    dim.SetAttributeValue("FieldName", "ExpenseImage");
                    // Each attachment stores the name GetOrgRouteImageFilename gives and is typed
                    // MapAttachment or OtherAttachment by IsMileageRouteImage.
                    dim.SetAttributeValue("FieldValue", GetOrgRouteImageFilename(image));
                    dim.SetAttributeValue("AttachmentType", IsMileageRouteImage(image) ? "MapAttachment" : "OtherAttachment");
                    attachments.Add(dim);
                }
                doc.Add(attachments);
            }
            return doc;
        }

        static string ToInvariantNumber(string localValue)
        {
            // Converts an amount from the app culture to invariant text: in a culture with comma
            // decimals "1.234,5" becomes "1234.5". Blank input gives "0", and text that does not
            // convert comes back unchanged.
            if (string.IsNullOrWhiteSpace(localValue))
                return "0";
            try
            {
                return Convert.ToDecimal(localValue, App.AppLocalCultureInfo).ToString("G", CultureInfo.InvariantCulture);
            }
            catch
            {
                return localValue;
            }
        }

        //
        //  Mileage routes, through GeoStructure
        //

        /// <summary>
        /// A distance in km (invariant text, as routes hold it) in the document's distance unit and
        /// the app's culture.
        /// </summary>
        public string GetDistanceInLocalUnit(string distanceKm)
        {
            if (string.IsNullOrEmpty(distanceKm))
                return string.Empty;
            // Text that is not an invariant number comes back unchanged.
            if (!double.TryParse(distanceKm, NumberStyles.Float, CultureInfo.InvariantCulture, out double km))
                return distanceKm;
            // Unit 1 turns kilometres into miles; the result is rounded to one decimal and printed
            // without a trailing zero, so "16.09344" gives "10", and "12.34" in kilometres gives
            // "12.3", or "12,3" in a comma culture.
            double value = MileageDistanceUnit == 1 ? km / 1.609344 : km;
            return Math.Round(value, 1).ToString("0.#", App.AppLocalCultureInfo);
        }

        /// <summary>
        /// Finds the routes between the two addresses. Returns the first route's distance in the
        /// local unit, or the route error (Constants.CreateRouteErrorString1/2) when none is found.
        /// </summary>
        public async Task<string> CreateRoutes(bool regenerateAll)
        {
            // The search starts without via points; regenerateAll is passed on to GeoStructure.
            var routes = await GeoStructure.GetRoutes(AddressFrom, AddressTo, new List<string>(), regenerateAll);
            // No route gives GeoStructure's last route error, or CreateRouteErrorString2 when it
            // has none, and leaves the existing routes in place; callers get a string either way.
            if (routes == null || !routes.Any())
                return string.IsNullOrEmpty(GeoStructure.LastRouteError) ? Constants.CreateRouteErrorString2 : GeoStructure.LastRouteError;
            // Found routes replace the old list whole, and the travel time follows route 0.
            routeDetailList.Clear();
            routeDetailList.AddRange(routes);
            SetTravelTime(0);
            // 1 when alternative routes exist to be checked, 0 for a single route.
            AlternativeRoutesNeedValidate = routes.Count > 1 ? 1 : 0;
            return GetDistanceInLocalUnit(routes[0].Distance);
        }

        /// <summary>
        /// Reads entry routeIndex of GeoStructure.LastRouteTravelTimes; an index past its end
        /// leaves TravelTime unchanged.
        /// </summary>
        void SetTravelTime(int routeIndex)
        {
            if (routeIndex < GeoStructure.LastRouteTravelTimes.Count)
            {
                double minutes = GeoStructure.LastRouteTravelTimes[routeIndex];
                // MileageTravelTimeUnit 1 turns minutes into hours, so 90 becomes 1.5; otherwise
                // minutes are shown, rounded to one decimal.
                double value = MileageTravelTimeUnit == 1 ? minutes / 60.0 : minutes;
                TravelTime = Math.Round(value, 1).ToString("0.#", App.AppLocalCultureInfo);
            }
        }

        /// <summary>
        /// Recalculates one route through the given via points.
        /// </summary>
        public async Task ModifyRoute(int routeIndex, IList<string> viaPoints)
        {
            // An index outside the routes does nothing.
            if (routeIndex < 0 || routeIndex >= routeDetailList.Count)
                return;
            // Only the first route of the new search is used; when none is found the route keeps
            // its old data.
            var routes = await GeoStructure.GetRoutes(AddressFrom, AddressTo, viaPoints, false);
            if (routes == null || !routes.Any())
                return;
            var route = routeDetailList[routeIndex];
            route.PolyLineData = routes[0].PolyLineData;
            route.Distance = routes[0].Distance;
            route.FerryDistance = routes[0].FerryDistance;
            // Via points are copied into a new list, and the route counts as customized only while
            // it has any.
            route.ViaPoints = viaPoints == null ? new List<string>() : viaPoints.ToList();
            route.IsCustomized = route.ViaPoints.Any();
            // TravelTime is set from GeoStructure's first travel time after this search, whatever
            // routeIndex was.
            SetTravelTime(0);
        }

        /// <summary>
        /// Makes the chosen route the document's route: it moves to the front of the routes, and
        /// its map to the front of the route images.
        /// </summary>
        public async Task SetRouteIndex(int routeIndex)
        {
            // Index 0 is already the document's route, so it and out-of-range indexes do nothing.
            if (routeIndex <= 0 || routeIndex >= routeDetailList.Count)
                return;
            var route = routeDetailList[routeIndex];
            routeDetailList.RemoveAt(routeIndex);
            routeDetailList.Insert(0, route);
            // Route images belong to routes by their order among the route images in imageList:
            // the i-th route image is route i's map.
            var routeImages = imageList.Where(x => IsMileageRouteImage(x)).ToList();
            // The image moves to where the first route image was, so both lists shift alike:
            // routes r0, r1, r2 with images [R0, X, R1, R2] and index 2 become r2, r0, r1 and [R2,
            // R0, X, R1]. Too few route images leave imageList as it is.
            if (routeIndex < routeImages.Count)
            {
                int imageIndex = imageList.IndexOf(routeImages[routeIndex]);
                var image = imageList[imageIndex];
                imageList.RemoveAt(imageIndex);
                imageList.Insert(imageList.IndexOf(routeImages[0]), image);
                ImageListIsModified = true;
                AttachmentsIsChanged = true;
            }
            // Entered and measured distance come from the chosen route's current and original
            // distance, in the local unit.
            Distance.DistanceEntered = GetDistanceInLocalUnit(route.Distance);
            Distance.DistanceMeasured = GetDistanceInLocalUnit(route.DistanceOrg);
        }

        /// <summary>
        /// Downloads the route's map and keeps it as the route image at the route's index.
        /// </summary>
        public async Task AddRouteMapToAttachments(RouteDetail route, IList<string> viaPoints, bool fromRouteDetail, int routeIndex)
        {
            string url = GeoStructure.GetRouteMapUrl(route, viaPoints);
            // A new file name is used even when an existing map is replaced.
            string filename = GenerateMileageRouteFilename();
            int routeImageCount = imageList.Count(x => IsMileageRouteImage(x));
            // A route index that already has a route image replaces it, a higher one adds a new
            // image; the old image is remembered before the download.
            bool replace = routeIndex < routeImageCount;
            string oldImage = replace ? imageList.Where(x => IsMileageRouteImage(x)).ElementAt(routeIndex) : null;
            await DownloadImagefileAsync(url, filename, "MapAttachment", true, !replace, routeIndex, true);
            route.MapFileName = filename;
            // When the download left the old image out of imageList, its .jpg and .thm files are
            // deleted; an old image still listed keeps its files.
            if (oldImage != null && !imageList.Contains(oldImage))
            {
                string oldName = Path.GetFileName(GetOrgRouteImageFilename(oldImage));
                foreach (var extension in new[] { ".jpg", ".thm" })
                {
                    if (await FileHelper.ExistsAsync(oldName + extension))
                        await FileHelper.DeleteFileAsync(oldName + extension);
                }
            }
            AttachmentsIsChanged = true;
        }

        /// <summary>
        /// Gives every route its map as a route image.
        /// </summary>
        public async Task SetDistanceMapAsAttachment()
        {
            // Routes are handled one after another by index, so route i gets or replaces the i-th
            // route image.
            for (int i = 0; i < routeDetailList.Count; i++)
            {
                await AddRouteMapToAttachments(routeDetailList[i], routeDetailList[i].ViaPoints, false, i);
            }
        }

        /// <summary>
        /// Removes the routes and their map images.
        /// </summary>
        public async Task ClearExistingRouteDetails()
        {
            // Route details are dropped first; then each route image is removed from imageList and
            // its .jpg and .thm files deleted.
            routeDetailList.Clear();
            foreach (var image in imageList.Where(x => IsMileageRouteImage(x)).ToList())
            {
                imageList.Remove(image);
                string name = Path.GetFileName(GetOrgRouteImageFilename(image));
                foreach (var extension in new[] { ".jpg", ".thm" })
                {
                    if (await FileHelper.ExistsAsync(name + extension))
                        await FileHelper.DeleteFileAsync(name + extension);
                }
                // Set inside the loop, so the flags change only when at least one route image
                // existed.
                ImageListIsModified = true;
                AttachmentsIsChanged = true;
            }
        }

        /// <summary>
        /// As ClearExistingRouteDetails, and the changed addresses no longer ask for new routes.
        /// </summary>
        public async Task ClearMileageDetails()
        {
            await ClearExistingRouteDetails();
            // After the routes and maps are gone, the address change no longer counts as pending.
            mileageAddressIsChanged = false;
        }
    }
}
