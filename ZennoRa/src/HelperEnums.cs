/*
 * Groups the app's named constants as structs, or a static class, of const fields. Callers
 * therefore compare plain ints and strings rather than enum values. The constants cover action
 * tabs, attachment reporting and kinds, checkbox and pin-code states, limit periods, login and
 * sync results, quick expense sources, field rule types, user types and submit status codes. The
 * structs carry no instance data.
 */
namespace ZennoRa
{
    public struct ActionTab
    {
        public const int Open = 0;
        public const int CreateNew = 1;
        public const int History = 2;
    }

    /// <summary>
    /// Chooses how a missing attachment is reported: as a warning (0), as an error (1), or not at
    /// all (2).
    /// </summary>
    public struct AttachmentExpectationDefinition
    {
        public const int WarningMessage = 0;
        public const int ErrorMessage = 1;
        public const int NoMessage = 2;
    }

    public struct AttachmentType
    {
        /// <summary>
        /// The value differs from the member name, because MileageRouteAttachment is stored as
        /// "MapAttachment"; compare against the constant, not the name.
        /// </summary>
        public const string OtherAttachment = "OtherAttachment";
        public const string MileageRouteAttachment = "MapAttachment";
    }

    /// <summary>
    /// PartialChecked (2) is a third state beside plain unchecked and checked.
    /// </summary>
    public struct CheckboxState
    {
        public const int Unchecked = 0;
        public const int Checked = 1;
        public const int PartialChecked = 2;
    }

    /// <summary>
    /// This struct, like ReferenceFieldTypeDefinition, is internal, so only this assembly can use
    /// it.
    /// </summary>
    internal struct DependencyFieldTypeDefinition
    {
        public const int SpecificValue = 0;
        public const int AllValues = 1;
    }

    /// <summary>
    /// The period over which a limit applies, from 0 for a single document up to 4 for a year.
    /// </summary>
    public struct LimitTimePeriodDefinition
    {
        public const int Document = 0;
        public const int Daily = 1;
        public const int Weekly = 2;
        public const int Monthly = 3;
        public const int Yearly = 4;
    }

    /// <summary>
    /// Ok is 0; the two nonzero codes separate "not logged in" from "no company".
    /// </summary>
    public struct LoginReturnCodeDefinition
    {
        public const int Ok = 0;
        public const int NotLoggedIn = 1;
        public const int NoCompany = 2;
    }

    public struct OnlineUpdateType
    {
        public const int All = 0;
        public const int ItemOnly = 1;
    }

    /// <summary>
    /// These states are strings, not ints, so they are compared by text.
    /// </summary>
    public struct PinCodePageState
    {
        public const string NewPinCodeState = "NewPinCode";
        public const string ChangePinCodeState = "ChangePinCode";
        public const string AuthenticationState = "Authentication";
        public const string AuthenticationDisablePinState = "AuthenticationDisablePin";
    }

    public struct QuickExpenseType
    {
        public const int Template = 0;
        public const int Camera = 1;
        public const int CameraRoll = 2;
    }


    internal struct ReferenceFieldTypeDefinition
    {
        public const int Mandatory = 0;
        public const int SpecificValue = 1;
        public const int Empty = 2;
    }

    /// <summary>
    /// The codes are grouped by number range: 1 to 4 for allocation setup, 5 to 7 for settlement
    /// lines, 10 to 22 for per-document checks, and 30 to 32 and 40 for wider document errors.
    /// </summary>
    public static class SubmitStatus
    {
        public const int Ok = 0;

        public const int SetAllocation_AllocationLineHaveNegativeAmount = 1;
        public const int SetAllocation_MandatoryFieldNotFilled = 2;

        public const int SetAllocation_OnlyOneLine = 3;
        public const int SetAllocation_AllocationLineAmountsDoNotMatchHeader = 4;

        public const int SettlementLine_ExpensesHaveNotAllAttacment = 5;
        public const int SettlementLine_MandatoryFieldNotFilled = 6;
        public const int SettlementLine_MandatoryAttachmentMissingError = 7;

        public const int Document_ExpenseMandatoryFieldNotFilled = 10;
        public const int Document_MileageMandatoryFieldNotFilled = 11;
        public const int Document_SettlementMandatoryFieldNotFilled = 12;
        public const int Document_PerDiemMandatoryFieldNotFilled = 13;
        public const int Document_OnlyOneAllocationline = 14;
        public const int Document_NotAllMandatoryFieldsAreFieldOnAllocationLines = 15;
        public const int Document_AllocationLineAmountsDoNotMatchHeader = 16;
        public const int Document_AllocationLineHaveNegativeAmount = 17;
        /// <summary>
        /// This is the warning form of a missing image; 32 is the error form of the same check.
        /// </summary>
        public const int Document_ExpenseHaveNotImageAttachedWarning = 18;
        public const int Document_MileageHaveAlternativeRoute = 19;
        /// <summary>
        /// This code sits beside 17, the negative-amount code, so allocation amounts are checked in
        /// both directions.
        /// </summary>
        public const int Document_AllocationLineHavePositiveAmount = 20;
        public const int Document_AttendeeNameNotFilled = 21;
        public const int Document_NotAllDetailFieldsAreFieldOnPerDiemDetailLines = 22;


        public const int Document_OneOrMoreDocumentsHaveError = 30;
        public const int Document_NotSyncedWithOnline = 31;
        public const int Document_ExpenseHaveNotImageAttachedError = 32;
        public const int Document_SettlementHaveNoDocumentsError = 40;
    }

    /// <summary>
    /// SyncOk is 0; the two failure codes record whether the failure came with a save or a submit.
    /// </summary>
    public struct SynchronizeStatus
    {
        public const int SyncOk = 0;
        public const int SyncFail_Saved = 1;
        public const int SyncFail_Submitted = 2;
    }

    /// <summary>
    /// Unknown is 0, so an unset int field reads as Unknown.
    /// </summary>
    public struct UserType
    {
        public const int Unknown = 0;
        public const int Pro = 1;
        public const int Light = 2;
    }
}
