/*
 * Holds the fixed names and values the rest of the app compares text and numbers against, so each
 * spelling lives in one place. Most members are plain string or int literals, and several alias
 * constants of other types (Device, ActionTab, NavDatatype, LimitTimePeriodDefinition,
 * AttachmentType, UserType), so their values change with those types. How exact a match must be
 * depends on the caller: some field lookups ignore case and others do not.
 */
using Xamarin.Forms;

namespace ZennoRa
{
    /// <summary>
    /// Names and values that the pages compare against: field names of the service's field setups,
    /// file names and extensions, XML names, message names and platform names.
    /// </summary>
    public static class Constants
    {
        // Platforms, as Device.RuntimePlatform names them
        public const string AndroidAbstraction = Device.Android;
        /// <summary>
        /// Device.Android and Device.iOS are the strings Device.RuntimePlatform returns, so a page
        /// can compare the running platform directly against these two constants.
        /// </summary>
        public const string iOSAbstraction = Device.iOS;

        // MessagingCenter message names that the platform project subscribes to
        public const string FuncCamera = "Camera";
        /// <summary>
        /// These strings only name messages, so a subscriber registered under any other spelling
        /// never receives them.
        /// </summary>
        public const string FuncLocation = "GeoLocation";
        public const string FuncToast = "ToastMessage";
        public const string MessageBackbutton = "BackButtonStatus";

        // ActiveMainView.ActiveButtonAction tabs and the document groups they refresh
        public const int ButtonIndexExpense = ActionTab.Open;
        /// <summary>
        /// The tab indexes alias ActionTab values and follow any change there, while the group
        /// indexes are plain numbers that do not.
        /// </summary>
        public const int ButtonIndexPerDiem = ActionTab.History;
        public const int GroupIndexExpense = 0;
        public const int GroupIndexPerDiem = 16;

        // Route errors (GeoStructure.LastRouteError)
        public const string CreateRouteErrorString1 = "FROM-ADDRESS-NOT-FOUND";
        public const string CreateRouteErrorString2 = "TO-ADDRESS-NOT-FOUND";

        // Field values as they are stored (bool.ToString())
        public const string TrueString = "True";
        /// <summary>
        /// TrueString and FalseString use the capitalised form that bool.ToString() gives, so an
        /// ordinal comparison with a lowercase "true" does not match them;
        /// DataStructure.EvaluateBooleanString lowercases its input instead and also accepts "1"
        /// and "yes".
        /// </summary>
        public const string FalseString = "False";
        public const string ZeroString = "0";

        // Field names of the field setups
        public const string FieldNameAmount = "AMOUNT";
        /// <summary>
        /// Each name has to equal the FieldName attribute of a FieldSetup row. GetPageField and
        /// FindField ignore case, but HaveCashPrivateCardField and IsMandatoryField compare
        /// exactly, so these uppercase spellings must match the service's spelling for those checks
        /// to succeed.
        /// </summary>
        public const string FieldNameCashPrivate = "CASH/PRIVATE CARD";
        public const string FieldNameCountryRegion = "COUNTRY/REGION";
        public const string FieldNameCurrency = "CURRENCY";
        public const string FieldNameDescription = "DESCRIPTION";
        public const string FieldNameDistance = "DISTANCE";
        public const string FieldNameDocumentDate = "DOCUMENT DATE";
        public const string FieldNameExpenseType = "EXPENSE TYPE";
        public const string FieldNameFromHome = "FROM HOME";
        public const string FieldNameToHome = "TO HOME";
        public const string FieldNameRouteFrom = "FROM";
        public const string FieldNameRouteTo = "TO";
        /// <summary>
        /// Per diem header fields carry a "P-" prefix and detail fields a "PD-" prefix. FindField
        /// searches every group and takes the first match, so the prefixes keep P-AMOUNT and
        /// PD-AMOUNT apart from AMOUNT.
        /// </summary>
        public const string FieldNamePerDiemAmount = "P-AMOUNT";
        public const string FieldNamePerDiemCurrency = "P-CURRENCY";
        public const string FieldNamePerDiemDepartureCountryRegionCode = "P-DEP. COUNTRY/REG";
        public const string FieldNamePerDiemDepartureDateTime = "P-DEPARTURE DATETIME";
        public const string FieldNamePerDiemDescription = "P-DESCRIPTION";
        public const string FieldNamePerDiemDestinationCountryRegionCode = "P-DEST. COUNTRY/REG";
        public const string FieldNamePerDiemPerDiemGroup = "P-PER DIEM GROUP";
        public const string FieldNamePerDiemReturnDateTime = "P-RETURN DATETIME";
        public const string FieldNamePerDiemDetailAccommodation = "PD-ACCOMMODATION";
        public const string FieldNamePerDiemDetailAmount = "PD-AMOUNT";
        public const string FieldNamePerDiemDetailBreakfast = "PD-BREAKFAST";
        public const string FieldNamePerDiemDetailCurrency = "PD-CURRENCY";
        public const string FieldNamePerDiemDetailDescription = "PD-DESCRIPTION";
        public const string FieldNamePerDiemDetailDestinationCode = "PD-DEST. COUNTRY/REG";
        public const string FieldNamePerDiemDetailDinner = "PD-DINNER";
        public const string FieldNamePerDiemDetailDrinks = "PD-DRINKS";
        public const string FieldNamePerDiemDetailEntertainment = "PD-ENTERTAINMENT";
        public const string FieldNamePerDiemDetailLunch = "PD-LUNCH";
        public const string FieldNamePerDiemDetailTransport = "PD-TRANSPORT";
        public const string FieldNameSettlementPreApprovedAmount = "S-PREAPPROVAL AMOUNT";

        // FieldDefinition.FieldType values
        public const int FieldTypeCodeEnum = NavDatatype.Code;
        /// <summary>
        /// These alias NavDatatype values, so they stay equal to the FieldType numbers that
        /// ParseMetadata reads into each FieldDefinition.
        /// </summary>
        public const int FieldTypeAddressEnum = NavDatatype.Address;
        public const int FieldTypeAttendeesEnum = NavDatatype.Attendees;

        // Images
        public const string ImageApprovedItem = "approved_item.png";
        /// <summary>
        /// Each image name is a file name passed to ImageSource.FromFile.
        /// </summary>
        public const string ImageRejectedItem = "rejected_item.png";
        public const string ImageWarning = "warning.png";
        public const string ImageEmpty = "empty.png";

        // Expense.LimitExceededTimePeriod
        public const int LimitPrDocument = LimitTimePeriodDefinition.Document;
        /// <summary>
        /// These alias LimitTimePeriodDefinition values, so they compare directly with the numbers
        /// in Expense.LimitExceededTimePeriod.
        /// </summary>
        public const int LimitPrDay = LimitTimePeriodDefinition.Daily;
        public const int LimitPrWeek = LimitTimePeriodDefinition.Weekly;
        public const int LimitPrMonth = LimitTimePeriodDefinition.Monthly;
        public const int LimitPrYear = LimitTimePeriodDefinition.Yearly;

        /// <summary>
        /// Thickness is a struct and cannot be a const, so the value is static readonly; each read
        /// gives a copy, so callers cannot change the shared zero margin.
        /// </summary>
        public static readonly Thickness MarginsAllZero = new Thickness(0);

        // Files on the device
        public const string NameExpenseFileExt = ".expense";
        /// <summary>
        /// Each extension includes its leading dot.
        /// </summary>
        public const string NameImageFileExt = ".jpg";
        public const string NameThumbnailFileExt = ".thm";
        public const string NameImageDataFileExt = ".dat";

        // Elements of a quick image's data file
        public const string NameGpsLocation = "GpsLocation";
        /// <summary>
        /// Whatever writes a quick image's data file and whatever reads it must use these same two
        /// names.
        /// </summary>
        public const string NameImageName = "ImageName";

        // Attachment lists the service sends
        public const string NameAttachments = "Attachments";
        /// <summary>
        /// NameAttachments and OriginalFilename are plain XML names, while the two attachment types
        /// alias AttachmentType constants and change with them.
        /// </summary>
        public const string OriginalFilename = "OriginalFilename";
        public const string NameXMLattachmentlink = "AttachmentLink";
        public const string NameXMLattachmenttype = "AttachmentType";
        public const string NameOtherAttachment = AttachmentType.OtherAttachment;
        public const string NameMapAttachment = AttachmentType.MileageRouteAttachment;

        // Company user type that may not submit mileage
        public const int UserTypeExpM = UserType.Light;
    }
}
