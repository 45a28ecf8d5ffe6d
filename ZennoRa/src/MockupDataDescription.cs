/*
 * Holds canned response strings for several service calls and hands them out only under two
 * conditions. The instance must have been activated at construction, and the per-call switch must
 * be on. Turning a switch on through its setter runs a matching SetTest_ method meant to fill that
 * call's payload field. Each read-only payload property first checks activation and throws
 * MockupDataNotActivatedException if it is off. It then returns string.Empty while the switch is
 * off, and otherwise the stored payload. So a caller creates the instance, turns on the switches
 * it wants, and only then reads payloads.
 */
using System;

namespace ZennoRa
{    
    /// <summary>
    /// Each service call has three pieces here: a bool switch field, a string payload field, and a
    /// setter/getter pair that connects them. All state is per instance; nothing is static.
    /// </summary>
    class MockupDataDescription
    {
        /// <summary>
        /// Set only by the constructor and never changed afterwards. An instance built with false
        /// throws from every payload getter for its whole lifetime.
        /// </summary>
        bool mockupActivated = false;

        /// <summary>
        /// All switches start false, so every payload getter on an activated instance returns
        /// string.Empty until a switch is turned on.
        /// </summary>
        bool testGetExpensesFromOnline = false;
        bool testGetExpenseSetupsWithDelegate = false;
        bool testAuthLogin = false;
        bool testFieldSetup = false;
        bool testFieldData = false;

        /// <summary>
        /// Payloads start as string.Empty and are assigned only inside the SetTest_ methods.
        /// Turning a switch back off does not clear its payload; the getter simply stops returning
        /// it.
        /// </summary>
        string devAuth_Login = string.Empty;
        string devCem_GetExpenseSetups = string.Empty;
        string devCem_GetExpensesFromOnline = string.Empty;
        string devCem_GetFieldSetup = string.Empty;
        string devCem_GetFieldData = string.Empty;

        /// <summary>
        /// The activation flag cannot be changed later, so it decides once whether any payload can
        /// be read.
        /// </summary>
        internal MockupDataDescription(bool isActivated)
        {
            this.mockupActivated = isActivated;
        }

        /// <summary>
        /// The flag is stored before the fill method runs, so the switch already reads true during
        /// the fill. Setting true again re-runs the fill, and setting false only clears the flag.
        /// </summary>
        internal bool IsTestGetExpensesFromOnline
        {
            get
            {
                return this.testGetExpensesFromOnline;
            }
            set
            {
                this.testGetExpensesFromOnline = value;

                if (value)
                    this.SetTest_GetNewExpensesFromOnline();
            }
        }

        /// <summary>
        /// Same pattern as the other switches: store the flag, then fill the payload only when the
        /// value is true.
        /// </summary>
        internal bool IsTestGetExpenseSetupsWithDelegate
        {
            get
            {
                return this.testGetExpenseSetupsWithDelegate;
            }
            set
            {
                this.testGetExpenseSetupsWithDelegate = value;

                if (value)
                    this.SetTest_GetExpenseSetupsWithDelegate();
            }
        }

        /// <summary>
        /// Same pattern: turning this on calls SetTest_Login, and turning it off leaves
        /// devAuth_Login untouched.
        /// </summary>
        internal bool IsTestAuthLogin
        {
            get
            {
                return this.testAuthLogin;
            }
            set
            {
                this.testAuthLogin = value;

                if (value)
                    this.SetTest_Login();
            }
        }

        /// <summary>
        /// Turning this on calls SetTest_GetFieldSetup, which assigns the field-setup XML to
        /// devCem_GetFieldSetup. From then on GetFieldSetup_DevCem returns that XML while the
        /// switch stays on.
        /// </summary>
        internal bool IsTestGetFieldSetup
        {
            get
            {
                return this.testFieldSetup;
            }
            set
            {
                this.testFieldSetup = value;

                if (value)
                    this.SetTest_GetFieldSetup();
            }
        }

        /// <summary>
        /// Same pattern: turning this on calls SetTest_GetFieldData, and turning it off leaves
        /// devCem_GetFieldData as it is.
        /// </summary>
        internal bool IsTestGetFieldData
        {
            get
            {
                return this.testFieldData;
            }
            set
            {
                this.testFieldData = value;

                if (value)
                    this.SetTest_GetFieldData();
            }
        }

        /// <summary>
        /// The activation check comes before the switch check. For example, new
        /// MockupDataDescription(false) throws here even with the switch off, while new
        /// MockupDataDescription(true) with the switch off returns string.Empty.
        /// </summary>
        internal string GetExpensesFromOnline_DevCem
        {
            get
            {
                IsMockupActivateds();

                if (!this.IsTestGetExpensesFromOnline)
                    return string.Empty;

                return this.devCem_GetExpensesFromOnline;
            }
        }

        /// <summary>
        /// Returns devCem_GetExpenseSetups only when the instance is activated and
        /// IsTestGetExpenseSetupsWithDelegate is true; otherwise it throws or returns string.Empty
        /// as described for the other getters.
        /// </summary>
        internal string GetExpenseSetupsWithDelegate_DevCem
        {
            get
            {
                IsMockupActivateds();

                if (!this.IsTestGetExpenseSetupsWithDelegate)
                    return string.Empty;

                return this.devCem_GetExpenseSetups;
            }
        }

        /// <summary>
        /// Same gating, applied to the login payload held in devAuth_Login.
        /// </summary>
        internal string GetLogin_DevAuth
        {
            get
            {
                IsMockupActivateds();

                if (!this.IsTestAuthLogin)
                    return string.Empty;

                return this.devAuth_Login;
            }
        }

        /// <summary>
        /// Traced case: new MockupDataDescription(true), then IsTestGetFieldSetup = true, then
        /// reading this property returns the XML assigned in SetTest_GetFieldSetup. Reading it
        /// before the switch is set returns string.Empty.
        /// </summary>
        internal string GetFieldSetup_DevCem
        {
            get
            {
                IsMockupActivateds();

                if (!this.IsTestGetFieldSetup)
                    return string.Empty;

                return this.devCem_GetFieldSetup;
            }
        }

        /// <summary>
        /// Same gating, applied to devCem_GetFieldData.
        /// </summary>
        internal string GetFieldData_DevCem
        {
            get
            {
                IsMockupActivateds();

                if (!this.IsTestGetFieldData)
                    return string.Empty;

                return this.devCem_GetFieldData;
            }
        }

        /// <summary>
        /// Returns nothing. Its only effect is to throw when the instance was not activated, which
        /// is how every payload getter stops early.
        /// </summary>
        private void IsMockupActivateds()
        {
            if (!this.mockupActivated)
                throw new MockupDataNotActivatedException("Mockup Definition is not activated!");
        }

        private void SetTest_GetNewExpensesFromOnline()
        {
        }

        private void SetTest_GetExpenseSetupsWithDelegate()
        {
        }

        private void SetTest_Login()
        {
        }

        /// <summary>
        /// Assigns a verbatim string in which each doubled quote becomes one quote character in the
        /// XML. The root FieldSetups element declares the xsd and xsi namespaces and contains the
        /// sections Expense, Mileage, Settlement, PerDiem and PerDiemDetail. Each FieldSetup
        /// element carries the attributes UserId, FieldName, Mandatory, Length, FieldType,
        /// PrimaryField, FieldCaption, Editable, DecimalPlaces, DefaultVisibility and Order. Order
        /// values are not ascending in document order: in Mileage, TRAVEL DATETIME (160000) follows
        /// TO HOME (200000). A consumer that needs display order must sort by Order rather than
        /// rely on element position.
        /// </summary>
        private void SetTest_GetFieldSetup()
        {
            this.devCem_GetFieldSetup = @"<FieldSetups xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
  <Expense>
    <FieldSetup UserId="""" FieldName=""AMOUNT"" Mandatory=""1"" Length=""0"" FieldType=""3"" PrimaryField="""" FieldCaption=""Amount"" Editable=""1"" DecimalPlaces=""2:2"" DefaultVisibility=""1"" Order=""10000"" />
    <FieldSetup UserId="""" FieldName=""DOCUMENT DATE"" Mandatory=""0"" Length=""0"" FieldType=""6"" PrimaryField="""" FieldCaption=""Document Date"" Editable=""1"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""20000"" />
    <FieldSetup UserId="""" FieldName=""EXPENSE TYPE"" Mandatory=""1"" Length=""20"" FieldType=""2"" PrimaryField="""" FieldCaption=""Expense Type"" Editable=""1"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""110000"" />
    <FieldSetup UserId="""" FieldName=""DESCRIPTION"" Mandatory=""0"" Length=""50"" FieldType=""1"" PrimaryField="""" FieldCaption=""Description"" Editable=""1"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""170000"" />
    <FieldSetup UserId="""" FieldName=""ATTENDEES"" Mandatory=""0"" Length=""50"" FieldType=""8"" PrimaryField="""" FieldCaption=""Attendees"" Editable=""1"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""180000"" />
    <FieldSetup UserId="""" FieldName=""CURRENCY"" Mandatory=""1"" Length=""10"" FieldType=""2"" PrimaryField="""" FieldCaption=""Currency"" Editable=""1"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""210000"" />
    <FieldSetup UserId="""" FieldName=""CASH/PRIVATE CARD"" Mandatory=""1"" Length=""0"" FieldType=""5"" PrimaryField="""" FieldCaption=""Cash/Private Card"" Editable=""1"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""220000"" />
    <FieldSetup UserId="""" FieldName=""ADMINCOMMENT"" Mandatory=""0"" Length=""250"" FieldType=""1"" PrimaryField="""" FieldCaption=""Admin Comment"" Editable=""1"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""230000"" />
    <FieldSetup UserId="""" FieldName=""DEPARTMENT"" Mandatory=""1"" Length=""20"" FieldType=""2"" PrimaryField="""" FieldCaption=""Department"" Editable=""1"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""240000"" />
    <FieldSetup UserId="""" FieldName=""JOBNO"" Mandatory=""0"" Length=""20"" FieldType=""2"" PrimaryField="""" FieldCaption=""Job No."" Editable=""1"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""310000"" />
    <FieldSetup UserId="""" FieldName=""TASK"" Mandatory=""0"" Length=""20"" FieldType=""2"" PrimaryField=""JOBNO"" FieldCaption=""Job Task No."" Editable=""1"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""320000"" />
  </Expense>
  <Mileage>
    <FieldSetup UserId="""" FieldName=""DOCUMENT DATE"" Mandatory=""0"" Length=""0"" FieldType=""6"" PrimaryField="""" FieldCaption=""Document Date"" Editable=""1"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""10000"" />
    <FieldSetup UserId="""" FieldName=""DESCRIPTION"" Mandatory=""1"" Length=""50"" FieldType=""1"" PrimaryField="""" FieldCaption=""Description"" Editable=""1"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""20000"" />
    <FieldSetup UserId="""" FieldName=""ADMINCOMMENT"" Mandatory=""0"" Length=""250"" FieldType=""1"" PrimaryField="""" FieldCaption=""Admin Comment"" Editable=""1"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""50000"" />
    <FieldSetup UserId="""" FieldName=""DEPARTMENT"" Mandatory=""1"" Length=""20"" FieldType=""2"" PrimaryField="""" FieldCaption=""Department"" Editable=""1"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""90000"" />
    <FieldSetup UserId="""" FieldName=""PROJECT"" Mandatory=""1"" Length=""20"" FieldType=""2"" PrimaryField="""" FieldCaption=""Project"" Editable=""1"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""100000"" />
    <FieldSetup UserId="""" FieldName=""FROM"" Mandatory=""1"" Length=""250"" FieldType=""7"" PrimaryField="""" FieldCaption=""From address"" Editable=""1"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""110000"" />
    <FieldSetup UserId="""" FieldName=""TO"" Mandatory=""1"" Length=""250"" FieldType=""7"" PrimaryField="""" FieldCaption=""To address"" Editable=""1"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""120000"" />
    <FieldSetup UserId="""" FieldName=""DISTANCE"" Mandatory=""1"" Length=""0"" FieldType=""3"" PrimaryField="""" FieldCaption=""Distance"" Editable=""1"" DecimalPlaces=""0:1"" DefaultVisibility=""1"" Order=""130000"" />
    <FieldSetup UserId="""" FieldName=""JOBNO"" Mandatory=""0"" Length=""20"" FieldType=""2"" PrimaryField="""" FieldCaption=""Job No."" Editable=""1"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""140000"" />
    <FieldSetup UserId="""" FieldName=""TASK"" Mandatory=""0"" Length=""20"" FieldType=""2"" PrimaryField=""JOBNO"" FieldCaption=""Job Task No."" Editable=""1"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""150000"" />
    <FieldSetup UserId="""" FieldName=""TRAVEL TIME"" Mandatory=""0"" Length=""0"" FieldType=""3"" PrimaryField="""" FieldCaption=""Travel time"" Editable=""1"" DecimalPlaces=""0:0"" DefaultVisibility=""1"" Order=""180000"" />
    <FieldSetup UserId="""" FieldName=""FROM HOME"" Mandatory=""0"" Length=""0"" FieldType=""5"" PrimaryField="""" FieldCaption=""From home"" Editable=""1"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""190000"" />
    <FieldSetup UserId="""" FieldName=""TO HOME"" Mandatory=""0"" Length=""0"" FieldType=""5"" PrimaryField="""" FieldCaption=""To home"" Editable=""1"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""200000"" />
    <FieldSetup UserId="""" FieldName=""TRAVEL DATETIME"" Mandatory=""0"" Length=""0"" FieldType=""9"" PrimaryField="""" FieldCaption=""Travel DateTime"" Editable=""1"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""160000"" />
    <FieldSetup UserId="""" FieldName=""TRAVEL DATE"" Mandatory=""0"" Length=""0"" FieldType=""6"" PrimaryField="""" FieldCaption=""Travel Date"" Editable=""1"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""170000"" />
  </Mileage>
  <Settlement>
    <FieldSetup UserId="""" FieldName=""DESCRIPTION"" Mandatory=""0"" Length=""50"" FieldType=""1"" PrimaryField="""" FieldCaption=""Description"" Editable=""1"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""10000"" />
    <FieldSetup UserId="""" FieldName=""ADMINCOMMENT"" Mandatory=""0"" Length=""250"" FieldType=""1"" PrimaryField="""" FieldCaption=""Admin Comment"" Editable=""1"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""40000"" />
    <FieldSetup UserId="""" FieldName=""S-PREAPPROVAL AMOUNT"" Mandatory=""1"" Length=""20"" FieldType=""3"" PrimaryField="""" FieldCaption=""Pre-approval Amount"" Editable=""1"" DecimalPlaces=""2:2"" DefaultVisibility=""1"" Order=""50000"" />
  </Settlement>
  <PerDiem>
    <FieldSetup UserId="""" FieldName=""P-DEST. COUNTRY/REG"" Mandatory=""0"" Length=""10"" FieldType=""2"" PrimaryField="""" FieldCaption=""Destination Country/Region"" Editable=""1"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""150000"" />
    <FieldSetup UserId="""" FieldName=""P-DEPARTURE DATETIME"" Mandatory=""1"" Length=""0"" FieldType=""9"" PrimaryField="""" FieldCaption=""Departure Date Time"" Editable=""1"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""160000"" />
    <FieldSetup UserId="""" FieldName=""P-RETURN DATETIME"" Mandatory=""1"" Length=""0"" FieldType=""9"" PrimaryField="""" FieldCaption=""Return Date Time"" Editable=""1"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""170000"" />
    <FieldSetup UserId="""" FieldName=""P-DESCRIPTION"" Mandatory=""1"" Length=""50"" FieldType=""1"" PrimaryField="""" FieldCaption=""Description"" Editable=""1"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""180000"" />
    <FieldSetup UserId="""" FieldName=""P-ADMINCOMMENT"" Mandatory=""0"" Length=""250"" FieldType=""1"" PrimaryField="""" FieldCaption=""Admin Comment"" Editable=""1"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""190000"" />
    <FieldSetup UserId="""" FieldName=""DEPARTMENT"" Mandatory=""1"" Length=""20"" FieldType=""2"" PrimaryField="""" FieldCaption=""Department"" Editable=""1"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""200000"" />
    <FieldSetup UserId="""" FieldName=""PROJECT"" Mandatory=""1"" Length=""20"" FieldType=""2"" PrimaryField="""" FieldCaption=""Project"" Editable=""1"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""210000"" />
    <FieldSetup UserId="""" FieldName=""P-AMOUNT"" Mandatory=""0"" Length=""0"" FieldType=""3"" PrimaryField="""" FieldCaption=""Amount"" Editable=""0"" DecimalPlaces=""2:2"" DefaultVisibility=""1"" Order=""220000"" />
    <FieldSetup UserId="""" FieldName=""P-CURRENCY"" Mandatory=""0"" Length=""10"" FieldType=""2"" PrimaryField="""" FieldCaption=""Currency"" Editable=""0"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""230000"" />
    <FieldSetup UserId="""" FieldName=""P-DEP. COUNTRY/REG"" Mandatory=""1"" Length=""10"" FieldType=""2"" PrimaryField="""" FieldCaption=""Departure Country/Region"" Editable=""1"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""140000"" />
  </PerDiem>
  <PerDiemDetail>
    <FieldSetup UserId="""" FieldName=""PD-DATE"" Mandatory=""0"" Length=""0"" FieldType=""6"" PrimaryField="""" FieldCaption=""Date"" Editable=""0"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""140000"" />
    <FieldSetup UserId="""" FieldName=""PD-ADMINCOMMENT"" Mandatory=""0"" Length=""250"" FieldType=""1"" PrimaryField="""" FieldCaption=""Admin Comment"" Editable=""1"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""150000"" />
    <FieldSetup UserId="""" FieldName=""PD-AMOUNT"" Mandatory=""0"" Length=""0"" FieldType=""3"" PrimaryField="""" FieldCaption=""Amount"" Editable=""0"" DecimalPlaces=""2:2"" DefaultVisibility=""1"" Order=""200000"" />
    <FieldSetup UserId="""" FieldName=""PD-CURRENCY"" Mandatory=""0"" Length=""10"" FieldType=""2"" PrimaryField="""" FieldCaption=""Currency"" Editable=""0"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""210000"" />
    <FieldSetup UserId="""" FieldName=""PD-BREAKFAST"" Mandatory=""1"" Length=""0"" FieldType=""5"" PrimaryField="""" FieldCaption=""Breakfast"" Editable=""1"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""220000"" />
    <FieldSetup UserId="""" FieldName=""PD-DEST. COUNTRY/REG"" Mandatory=""0"" Length=""10"" FieldType=""2"" PrimaryField="""" FieldCaption=""Destination Country/Region"" Editable=""1"" DecimalPlaces="""" DefaultVisibility=""1"" Order=""130000"" />
  </PerDiemDetail>
</FieldSetups>";
        }

        private void SetTest_GetFieldData()
        {
        }
    }
}
