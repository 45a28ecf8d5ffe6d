namespace ZennoRa
{
    /// <summary>
    /// Document types; the numbers are the FieldBelongsTo flags that Expense.RegistrationType holds.
    /// </summary>
    public enum ExpenseRegistrationType
    {
        Mileage = 1,
        Expense = 2,
        Settlement = 4,
        PerDiem = 8,
        PerDiemDetail = 16,
    }

    /// <summary>
    /// Document status, on the ExpenseStatusDefinition scale that is stored with each document; do not change.
    /// </summary>
    public enum ExpenseStatusEnum
    {
        ReOpen = 0,
        Submitted = 1,
        Open = 3,
        Sent = 4,
        NotReleased = 4,
        Error = 6,
        Approved = 7,
        Rejected = 8,
        Deleted = 10,
        Completed = 13,
    }

    public enum ExpenseReturnStatusTag
    {
        ReturnToDocument = 0,
        ReturnViaYourDocument = 1,
        UserCancel = 2,
    }

    public enum PerDiemDateTimeChangeError
    {
        Ok = 0,
        BeforeDeparture = 1,
        AfterReturn = 2,
    }

    /// <summary>
    /// Result of the checks made before a document or a settlement is submitted. The open list's
    /// submit reads 5 and the SubmitStatus codes 16, 18 and 19 by number.
    /// </summary>
    public enum SubmitExpenseReturnStatus
    {
        Ok = 0,
        NoAttachment = 1,
        AmountIsMissing = 2,
        DescriptionIsMissing = 3,
        SettlementHaveDifferentTotalAmount = 5,
        MissingApproverInformation = 8,
        AllocationLinesMustEqualTotalAmount = SubmitStatus.Document_AllocationLineAmountsDoNotMatchHeader,
        SubmitConfirmNoImageAttachment = SubmitStatus.Document_ExpenseHaveNotImageAttachedWarning,
        RouteDetailIsMissing = SubmitStatus.Document_MileageHaveAlternativeRoute,
    }

    /// <summary>
    /// Expense.HaveSubmitError values of allocation and per diem detail lines.
    /// </summary>
    public enum SubmitErrorTypeEnum : byte
    {
        None = 0,
        WrongOperationalSign = 1,
        MissingMandatoryOnAllocation = 2,
        MissingMandatoryPerDiemDetail = 3,
    }

    public enum RegistrationEnum : byte
    {
        MILEAGE = 1,
        EXPENSE = 2,
        SETTLEMENT = 4,
        PERDIEM = 8,
        PERDIEMDETAIL = 16,
    }

    /// <summary>
    /// FieldType of a field setup, as the service sends it (the NavDatatype numbers).
    /// </summary>
    public enum FieldTypeEnum : byte
    {
        INTEGER = 0,
        TEXT = 1,
        DIMENSION = 2,
        DECIMAL = 3,
        OPTION = 4,
        BOOLEAN = 5,
        DATE = 6,
        ADDRESS = 7,
        ATTENDEE = 8,
        DATETIME = 9,
        SETTLEMENT = 20,
    }

    /// <summary>
    /// ReferenceFieldType of a field dependency, as the service sends it.
    /// </summary>
    public enum DependencyTypeEnum : byte
    {
        Visible = 0,
        Enable = 1,
        Mandatory = 2,
    }

    /// <summary>
    /// FieldValueType of a field dependency, as the service sends it.
    /// </summary>
    public enum DependencyValueTypeEnum : byte
    {
        Booelan = 0,
        EmptyString = 1,
    }

    /// <summary>
    /// AttachmentExpectation of an expense type lookup value (the AttachmentExpectationDefinition numbers).
    /// </summary>
    public enum ExpenseAttachmentExpectationMessageTypeEnum : byte
    {
        WARNING_WITH_MSG = 0,
        MANDATORY_WITH_MSG = 1,
        NO_MSG = 2,
    }

    /// <summary>
    /// Document type of a status notification.
    /// </summary>
    public enum StatusNotificationDocumentTypeEnum
    {
        Expense = 0,
        Mileage = 1,
        Settlement = 2,
        PerDiem = 3,
    }
}
