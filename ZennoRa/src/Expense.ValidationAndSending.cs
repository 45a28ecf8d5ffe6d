/*
 * Implements the validation, number formatting, local persistence and server send logic of the
 * partial Expense class, which covers expense, mileage, settlement and per diem documents selected
 * by RegistrationType. Field rules come from the page field lists and dependency values held in
 * DataStructure: visibility, mandatory checks and decimal formatting each look a field up by name
 * and then apply dependency rules against current field values. Visibility checks have a side
 * effect, since a field found invisible by MakeFieldVisibel has its stored value cleared, so
 * running validation can change the document. SendExpenseAsync drives upload by ExpenseStatus, and
 * reply XML is interpreted by ParseExpenseId, IsErrorResponse, GetHttpStatusCode and
 * ExpenseIsProcessed, which records problems in the attention log. Default and pinned values are
 * kept in two local XML files written and read by the save and load methods.
 */
using System;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Xamarin.Essentials;
using ZennoRa.Reg;
using ZennoRa.Resx;
using ZennoRa.PageClasses;
using System.ComponentModel;

namespace ZennoRa
{
    public partial class Expense : INotifyPropertyChanged
    {
        /// <summary>
        /// Loads the default field values first and the pinned values second inside one try block;
        /// any exception is swallowed, so a failure while reading or parsing the defaults file also
        /// skips loading pinned values, and the caller never sees an error.
        /// </summary>
        public async Task LoadDefaultValuesAsync()
        {
            try
            {
                await LoadDefaultFieldsAsync();
                await LoadPinnedValuesAsync();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the defaults file without first checking that it exists, unlike
        /// LoadPinnedValuesAsync, and hands its whole text to ParseDefaultValuesXml; failures
        /// propagate to the caller, which LoadDefaultValuesAsync catches.
        /// </summary>
        public async Task LoadDefaultFieldsAsync()
        {
            string content = await FileHelper.ReadTextAsync(DataStructure.FileNameDefaultValues);
            await ParseDefaultValuesXml(content);
        }

        public async Task LoadPinnedValuesAsync()
        {
            // The pinned values file is optional: a missing file or empty content leaves the
            // pinned values untouched and nothing is parsed.
            if (await FileHelper.ExistsAsync(DataStructure.FileNamePinnedValues))
            { 
                string content = await FileHelper.ReadTextAsync(DataStructure.FileNamePinnedValues);
                if (!string.IsNullOrEmpty(content))
                {
                    await ParsePinnedValuesXml(content);
                }
            }
        }

        /// <summary>
        /// Only expense documents store defaults: a single Receipt element whose CountryRegion and
        /// CurrencyCode attributes carry the current values is written to the defaults file. For
        /// other registration types nothing is written and an already completed task is returned.
        /// </summary>
        public Task SaveDefaultValuesAsync()
        {
            if (IsExpense)
            {
                var xml = new XElement("Receipt");
                xml.SetAttributeValue("CountryRegion", CountryRegion);
                xml.SetAttributeValue("CurrencyCode", CurrencyCode);

                string xmlAsString = xml.ToString();
                return FileHelper.WriteTextAsync(DataStructure.FileNameDefaultValues, xmlAsString);
            }
            return Task.FromResult(true);

        }

        /// <summary>
        /// Serialises DataStructure.pinnedValues into one PinnedValues root with a PinnedValueList
        /// element per field key, identified by FieldName and FieldFilter, each holding one Pin
        /// element per pinned search pair. When no key has values the root is still written, empty.
        /// </summary>
        public Task SavePinnedValuesAsync()
        {
            var xml = new XElement("PinnedValues");
            foreach (var item in DataStructure.pinnedValues)
            {
                // Keys whose value list is empty are skipped, so no empty PinnedValueList elements
                // are produced.
                if (item.Value.GetValues().Any())
                {
                    var pinnedValuesList = new XElement("PinnedValueList");
                    pinnedValuesList.SetAttributeValue("FieldName", item.Key.FieldName);
                    pinnedValuesList.SetAttributeValue("FieldFilter", item.Key.FieldFilter);

                    foreach (SearchDescription searchPair in item.Value.GetValues())
                    {
                        var pinnedValue = new XElement("Pin");
                        pinnedValue.SetAttributeValue("FieldHeader", searchPair.SearchHeader);
                        // XElement.SetAttributeValue omits the attribute when given null, so a
                        // null SearchDetails yields a Pin without FieldDescription, while an empty
                        // string writes an empty attribute.
                        pinnedValue.SetAttributeValue("FieldDescription", searchPair.SearchDetails); // Can be null or empty string
                        pinnedValuesList.Add(pinnedValue);
                    }

                    xml.Add(pinnedValuesList);
                }
            }

            string xmlAsString = xml.ToString();
            return FileHelper.WriteTextAsync(DataStructure.FileNamePinnedValues, xmlAsString);
        }

        /// <summary>
        /// Reads the server-assigned Id and DocumentVersionNo from a reply and returns true only
        /// when a non-empty Id was found. Any parse exception, or a missing child element for the
        /// current registration type, yields false.
        /// </summary>
        private bool ParseExpenseId(string responseXml)
        {
            try
            {
                XElement responseElements = XElement.Parse(responseXml);
                // The reply root wraps a child element named after the document type; for a
                // registration type not listed here the root itself is searched for the
                // attributes.
                switch (RegistrationType)
                {
                    case (byte)RegistrationEnum.EXPENSE:
                        responseElements = responseElements.Element("Receipt");
                        break;
                    case (byte)RegistrationEnum.MILEAGE:
                        responseElements = responseElements.Element("Mileage");
                        break;
                    case (byte)RegistrationEnum.SETTLEMENT:
                        responseElements = responseElements.Element("Settlement");
                        break;
                    case (byte)RegistrationEnum.PERDIEM:
                        responseElements = responseElements.Element("PerDiem");
                        break;
                }

                if (responseElements != null)
                {
                    // ExpenseId is overwritten with whatever is read, even Guid.Empty, before the
                    // check; DocumentVersionNo is only updated when the Id is non-empty.
                    ExpenseId = DataStructure.ReadRegAttributeGuid(responseElements, "Id", Guid.Empty);
                    if (ExpenseId != Guid.Empty)
                    {
                        DocumentVersionNo = DataStructure.ReadRegAttributeGuid(responseElements, "DocumentVersionNo", Guid.Empty);
                        return true;
                    }
                }
                return false ;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Appends an entry to attentionLog. Entries are separated by a blank line, and each entry
        /// is the local timestamp on its own line, then the comment, then, when additionalInfo is
        /// given, one more line with the localized label, a space and the info. For example a
        /// second call with comment "X" and info "11 - Id=..." appends two CRLFs, the timestamp,
        /// CRLF, "X", CRLF, then the label and info.
        /// </summary>
        public void AddExpenseAttention(string comment, string additionalInfo = "")
        {
            string separatorLine = string.IsNullOrEmpty(attentionLog) ? "" : "\r\n\r\n";
            string addInfo = string.Empty;
            if (!string.IsNullOrEmpty(additionalInfo))
            {
                addInfo = "\r\n" + DalrodexResources.AdditionalInfo_Label + " " + additionalInfo;
            }
            string extraInfo = DateTime.Now.ToString();
            attentionLog = attentionLog + separatorLine + extraInfo + "\r\n" + comment + addInfo;
        }

        public void ClearExpenseAttentionLog()
        {
            attentionLog = "";
        }

        /// <summary>
        /// Resets the stored value of one field, matched exactly against upper-case names. Date
        /// fields are set to DateTime.MaxValue, text fields to an empty string and the address and
        /// distance objects are cleared; MakeFieldVisibel calls this when a field turns out to be
        /// invisible.
        /// </summary>
        private void ClearFieldValue(string fieldName)
        {
            switch (fieldName)
            {
                case "DOCUMENT DATE":
                    DocumentDate = DateTime.MaxValue;
                    break;

                case "DESCRIPTION":
                    Description = string.Empty;
                    break;

                case "DESCRIPTION 2":
                    Description2 = string.Empty;
                    break;

                case "AMOUNT":
                    Amount = string.Empty;
                    break;

                case "COUNTRY/REGION":
                    CountryRegion = string.Empty;
                    break;

                case "CURRENCY":
                    CurrencyCode = string.Empty;
                    break;

                case "EXPENSE TYPE":
                    ExpenseType = string.Empty;
                    break;

                case "EMPLOYEE NO.":
                    EmployeeNo = string.Empty;
                    break;

                case "FROM":
                    this.AddressFrom.Clear();
                    break;

                case "TO":
                    this.AddressTo.Clear();
                    break;

                case "DISTANCE":
                    this.Distance.Clear();
                    break;

                case "P-DEPARTURE DATETIME":
                    PerDiemDepartureDateTime = DateTime.MaxValue;
                    break;

                case "P-RETURN DATETIME":
                    PerDiemReturnDateTime = DateTime.MaxValue;
                    break;

                case "P-AMOUNT":
                    PerDiemAmount = string.Empty;
                    break;

                case "P-DEP. COUNTRY/REG":
                    PerDiemDepartureCountryRegion = string.Empty;
                    break;

                case "P-CURRENCY":
                    PerDiemCurrencyCode = string.Empty;
                    break;

                case "P-DESCRIPTION":
                    PerDiemDescription = string.Empty;
                    break;

                case "PD-CURRENCY":
                    PerDiemDetailCurrencyCode = string.Empty;
                    break;

                case "PD-AMOUNT":
                    PerDiemDetailAmount = string.Empty;
                    break;

                case "PD-DESCRIPTION":
                    PerDiemDetailDescription = string.Empty;
                    break;

                case "S-PREAPPROVAL AMOUNT":
                    SettlementPreApprovalAmount = string.Empty;
                    break;

                // Any other name is either an attendee-type field, which empties the whole
                // attendee list, or a dynamic field; a name matching neither changes nothing.
                default:
                    if (DataStructure.GetFieldType(fieldName) == (byte)FieldTypeEnum.ATTENDEE)
                        attendeeList.Clear();
                    else
                    {
                        // The dynamic field is found by exact key comparison and the loop stops
                        // immediately after the assignment, so the collection is not read again
                        // once its value has changed.
                        var numOfFields = dynFieldValues.Count();
                        for (var i = 0; i < numOfFields; i++)
                        {
                            var item = dynFieldValues.ElementAt(i);
                            if (item.Key == fieldName)
                            {
                                dynFieldValues[item.Key] = string.Empty;
                                break;
                            }
                        }
                    }

                    break;
            }
        }

        /// <summary>
        /// Decides visibility in priority order: on expense documents the CASH/PRIVATE CARD field
        /// follows only the corporate credit card setting; otherwise a field visible by default is
        /// shown; otherwise the dependency rules in MakeFieldVisibel decide, and these can clear
        /// the field's value.
        /// </summary>
        public bool FieldIsVisible(FieldDefinition field)
        {
            if (IsExpense && (field.FieldName == "CASH/PRIVATE CARD"))
                return DataStructure.CorporateCreditCard;

            if (field.DefaultVisibility)
                return true;

            return MakeFieldVisibel(field.FieldName);
        }

        /// <summary>
        /// Checks the field against the page fields of the current registration type.
        /// </summary>
        public bool FieldIsConfigured(string fieldName, bool configuredDimFieldOnly)
        {
            return (FieldIsConfigured(fieldName, configuredDimFieldOnly, RegistrationType));
        }

        /// <summary>
        /// Compares names case-insensitively. With configuredDimFieldOnly false, any configured
        /// field counts; with it true, a configured field counts only when IsDynamicField accepts
        /// it. A null page list, or no matching name, gives false.
        /// </summary>
        public bool FieldIsConfigured(string fieldName, bool configuredDimFieldOnly, int registrationType)
        {
            var fields = DataStructure.GetPageFields(registrationType);

            if (fields != null)
                foreach (var field in fields)
                {
                    if (field.FieldName.ToUpper() == fieldName.ToUpper())
                    {
                        if (!configuredDimFieldOnly)
                            return true;

                        if (IsDynamicField(fieldName))
                            return true;
                    }
                }
            return false;
        }

        /// <summary>
        /// Returns the visibility of the first page field whose name matches case-insensitively, or
        /// false when the field is not configured for the current registration type; because it
        /// goes through FieldIsVisible, it can clear that field's value.
        /// </summary>
        public bool FieldIsConfiguredAndVisible(string fieldName)
        {
            var pageFields = DataStructure.GetPageFields(RegistrationType);

            if (pageFields != null)
                foreach (var field in pageFields)
                {
                    if (field.FieldName.ToUpper() == fieldName.ToUpper())
                        return FieldIsVisible(field);
                }
            return false;
        }

        /// <summary>
        /// Scans the dependency rules in which this field is the reference field, and the first
        /// rule that is met shows the field. A Visible rule is met when the controlling value
        /// equals the rule value (Booelan type) or is non-empty (EmptyString type). If no rule is
        /// met, the primary field check below decides, and failing that the value is cleared.
        /// </summary>
        private bool MakeFieldVisibel(string fieldName)
        {
            // Dependency field value rule
            foreach (var dependency in DataStructure.pageDependencyValues)
            {
                // only validate visibility for dependent fields
                if (dependency.ReferenceFieldName.ToUpper() == fieldName.ToUpper() && dependency.ReferenceFieldType == (byte)DependencyTypeEnum.Visible)
                {
                    string currentFieldValue = GetFieldValue(dependency.FieldName);

                    // field is visible when condition parameters is true
                    if ((currentFieldValue == dependency.FieldValue && dependency.FieldValueType == (byte)DependencyValueTypeEnum.Booelan)
                        || (dependency.FieldValueType == (byte)DependencyValueTypeEnum.EmptyString && !string.IsNullOrEmpty(currentFieldValue)))
                        return true;
                }

                // An Enable rule ignores FieldValueType and needs an exact, case-sensitive match
                // between the controlling field's value and the rule value; for example a rule
                // value of "1" is met only by "1".
                if (dependency.ReferenceFieldName.ToUpper() == fieldName.ToUpper() && dependency.ReferenceFieldType == (byte)DependencyTypeEnum.Enable) // Uses only field value 
                {
                    string currentFieldValue = GetFieldValue(dependency.FieldName);

                    if (dependency.FieldValue == currentFieldValue)
                        return true;
                }
            }

            //
            // This are used when we change registration type (document type) or this data is loaded from server. 
            // We use only master field such as account no. and customer no.
            //
            FieldDefinition fieldDefinition = DataStructure.GetPageField(fieldName, RegistrationType);

            // See if primary fields contains data, if true the field should be visible 
            if (!string.IsNullOrEmpty(GetFieldValue(fieldDefinition.PrimaryField)))
                return true;

            // Remove invisible fields data
            ClearFieldValue(fieldName);
            return false;
        }

        /// <summary>
        /// Looks up the definition in the field list of the current registration type with an
        /// exact, case-sensitive name match, unlike the upper-casing comparisons used elsewhere in
        /// this class; an unknown name or registration type gives false.
        /// </summary>
        public bool IsMandatory(string fieldName)
        {
            // Locate the logic field definition for this page / number series
            FieldDefinition fieldDefinition = null;

            switch (RegistrationType)
            {
                case (byte)RegistrationEnum.MILEAGE:
                    fieldDefinition = DataStructure.mileagePageFields.Find(x => x.FieldName == fieldName);
                    break;

                case (byte)RegistrationEnum.EXPENSE:
                    fieldDefinition = DataStructure.expensePageFields.Find(x => x.FieldName == fieldName);
                    break;

                case (byte)RegistrationEnum.SETTLEMENT:
                    fieldDefinition = DataStructure.settlementPageFields.Find(x => x.FieldName == fieldName);
                    break;

                case (byte)RegistrationEnum.PERDIEM:
                    fieldDefinition = DataStructure.perDiemPageFields.Find(x => x.FieldName == fieldName);
                    break;
            }

            return fieldDefinition != null && IsMandatory(fieldDefinition);
        }

        /// <summary>
        /// Walks the dependency list in order and returns on the first decisive rule. A Visible or
        /// Enable rule whose controlling field is configured and visible makes this field mandatory
        /// when the controlling value meets the rule (equal value for Booelan, any non-empty value
        /// for EmptyString). A Mandatory rule whose controlling value equals the rule value makes
        /// it optional. If no rule decides, the field's own Mandatory flag is returned.
        /// </summary>
        private bool IsMandatory(FieldDefinition field)
        {
            string fieldName = field.FieldName;

            // Dependency field value rule
            foreach (var dependency in DataStructure.pageDependencyValues)
            {
                // only validate mandatory for dependent fields
                if (dependency.ReferenceFieldName.ToUpper() == fieldName.ToUpper())
                {
                    if (dependency.ReferenceFieldType == (byte)DependencyTypeEnum.Visible ||
                        dependency.ReferenceFieldType == (byte)DependencyTypeEnum.Enable    )
                    {
                        // Checking visibility here can clear the controlling field's value as a
                        // side effect when that field is found invisible.
                        if (!FieldIsConfiguredAndVisible(dependency.FieldName))
                            continue; // Referenced field not visible, so no restrictions

                        string currentFieldValue = GetFieldValue(dependency.FieldName);

                        // field is mandatory when condition parameters is true
                        if ((currentFieldValue == dependency.FieldValue && dependency.FieldValueType == (byte)DependencyValueTypeEnum.Booelan)
                             || (dependency.FieldValueType == (byte)DependencyValueTypeEnum.EmptyString && !string.IsNullOrEmpty(currentFieldValue)))
                            return true;
                    }
                }

                if (dependency.ReferenceFieldName.ToUpper() == fieldName.ToUpper() && dependency.ReferenceFieldType == (byte)DependencyTypeEnum.Mandatory)
                {
                    if (GetFieldValue(dependency.FieldName) == dependency.FieldValue)
                        return false; // Field is forced to be non-mandatory based on value of other field!!
                }
            }

            return field.Mandatory;
        }

        /// <summary>
        /// Returns true for a field that is not shown, since hidden fields are never required.
        /// Otherwise it asks DataStructure for the lookup rows of the field, passing its primary
        /// field value and reference values, to tell whether a dimension has real codes to choose
        /// from.
        /// </summary>
        private bool MandatoryFieldIsFilled(FieldDefinition field)
        {
            if (!FieldIsVisible(field))
                return true;

            var fieldSearchResult = new List<string[]>();
            var masterValues = PrimaryFieldCodeValue(field.FieldName);
            DataStructure.GetLookupValues(fieldSearchResult, field.FieldName, masterValues, GetReferenceValues(field.FieldName));
            var isMandatory = IsMandatory(field);
            var relatedField = DataStructure.IsRelatedField(field.FieldName);
            var fieldContainData = FieldContainData(field.FieldName);
            var fieldContainMultipleJournalLinesCodeValues = fieldSearchResult.Count() > 1;        // Because we always add 1 empty string array in a list
            byte fieldType = DataStructure.GetFieldType(field.FieldName);

            // A dimension field that is empty and mandatory fails only when its lookup offers at
            // least one real code beyond the placeholder row; with nothing to pick it passes. A
            // dimension that has data or is not mandatory always passes.
            if (field.FieldType == (byte)FieldTypeEnum.DIMENSION)
            {
                if (!fieldContainData && isMandatory)
                {
                    if (fieldContainMultipleJournalLinesCodeValues)
                        return false;
                }
                else
                    return true;
            }
            else
            if (fieldType != (byte)FieldTypeEnum.BOOLEAN && isMandatory && !FieldContainData(field.FieldName))
            {
                // Any other field fails when it is mandatory, is not a boolean field and holds no
                // data; boolean fields are never treated as unfilled.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks the page fields of the current registration type in order and stops at the first
        /// field that is unfilled and not excluded; a null page list counts as all filled.
        /// </summary>
        public bool MandatoryFieldsAreFilled()
        {
            var pageFields = DataStructure.GetPageFields(RegistrationType);

            if (pageFields != null)
                foreach (var field in pageFields)
                {
                    // MandatoryFieldIsFilled runs before the exclusion check, so its visibility
                    // side effects happen for every field reached, excluded or not.
                    if (!MandatoryFieldIsFilled(field) && !IsFieldExcludedFromValidation(field))
                    {
                        return false;
                    }
                }

            return true;
        }

        /// <summary>
        /// Applied by MandatoryFieldsAreFilled to a field that has already failed its check;
        /// S-PREAPPROVAL AMOUNT is the only field name that can ever be excluded.
        /// </summary>
        private bool IsFieldExcludedFromValidation(FieldDefinition field)
        {
            // Exclude settlement.pre-approval amount when feature is not enable in BC
            if (IsSettlement && field.FieldName == "S-PREAPPROVAL AMOUNT" && PreApprovalStatus == PreApprovalStatusEnum.Unknown)
            {
                // Only a settlement whose pre-approval status is Unknown skips this check, and only
                // when the feature is Disabled or Optional.
                if ((int)DataStructure.PreApprovalEnabled == (byte)DataStructure.PreApprovalEnabledEnum.Disabled 
                    || DataStructure.PreApprovalEnabled == DataStructure.PreApprovalEnabledEnum.Optional)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns false exactly when the document is an expense, has no images attached and its
        /// expense type's attachment expectation is MANDATORY_WITH_MSG; in every other case,
        /// including all non-expense documents, it returns true.
        /// </summary>
        public bool MandatoryAttachmentMissing()
        {
            var messageType = DataStructure.GetAttachmentExpectationMessageType(ExpenseType);
            if ((IsExpense) &&
                (!imageList.Any()) &&
                (messageType == (byte)ExpenseAttachmentExpectationMessageTypeEnum.MANDATORY_WITH_MSG)
               )
                return false;

            return true;
        }

        /// <summary>
        /// A document counts as settlement related when it is itself a settlement, or when it is an
        /// expense, mileage or per diem document linked to a settlement through a non-empty
        /// SettlementGuid.
        /// </summary>
        public bool SettlementRelatedDocument()
        {
            if (IsSettlement)
                return true;

            if ((IsExpense || IsMileage || IsPerDiem) && SettlementGuid != Guid.Empty)
                return true;

            return false;
        }

        /// <summary>
        /// Returns the signed difference between the summed allocation amounts and the document
        /// Amount, positive when the allocations exceed it; documents without allocations give 0.
        /// Differences smaller than 0.0001 in size are reported as 0, for example allocations of 10
        /// and 5 against an amount of 15.00001 give -0.00001, which becomes 0.
        /// </summary>
        public double AlloctionLinesDifference()
        {
            if (HaveAllocations) // Expense amount can never be zero !!!
            {
                double totalAllocationAmount = 0;
                foreach (var allocation in this.allocationList)
                {
                    double allocationAmount = DataStructure.GetDoubleValueFromString(allocation.Amount);
                    totalAllocationAmount = totalAllocationAmount + allocationAmount;
                }

                double expenseAmount = DataStructure.GetDoubleValueFromString(this.Amount);

                var numberDifference = totalAllocationAmount - expenseAmount;

                if (numberDifference < 0) { numberDifference = -1 * numberDifference; }

                // Client GUI may cause editing errors in double values !!
                if (numberDifference != 0 && numberDifference < 0.0001)
                {
                    return 0;
                }               

                return (totalAllocationAmount - expenseAmount);
            }
            return 0;
        }

        /// <summary>
        /// Calculate allocation line diffrence on temp allocation lines. The base need to be the same as normal method
        /// </summary>
        /// <param name="allocationListTemp"></param>
        /// <returns></returns>
        public double AlloctionLinesDifference(IList<Expense> allocationListTemp)
        {
            // Same calculation as the parameterless overload, but the amounts are summed from the
            // given temporary list while the target is still this document's Amount and
            // HaveAllocations flag.
            if (HaveAllocations) // Expense amount can never be zero !!!
            {
                double totalAllocationAmount = 0;
                foreach (var allocation in allocationListTemp)
                {
                    double allocationAmount = DataStructure.GetDoubleValueFromString(allocation.Amount);
                    totalAllocationAmount = totalAllocationAmount + allocationAmount;
                }

                double expenseAmount = DataStructure.GetDoubleValueFromString(this.Amount);

                var numberDifference = totalAllocationAmount - expenseAmount;

                if (numberDifference < 0) { numberDifference = -1 * numberDifference; }

                // Client GUI may cause editing errors in double values !!
                if (numberDifference != 0 && numberDifference < 0.0001)
                {
                    return 0;
                }

                return (totalAllocationAmount - expenseAmount);
            }
            return 0;
        }

        /// <summary>
        /// Checks this document's own allocation lines.
        /// </summary>
        public bool AllocationLineHaveWrongOperationalSign()
        {
            return AllocationLineHaveWrongOperationalSign(allocationList);
        }

        /// <summary>
        /// Flags each allocation line whose sign disagrees with the document: a positive document
        /// (IsNegativeAmount false) expects no negative lines and a negative one expects no
        /// positive lines, while zero amounts never fail. All lines are visited so every wrong line
        /// gets HaveSubmitError set to WrongOperationalSign; lines that pass keep their previous
        /// HaveSubmitError value.
        /// </summary>
        public bool AllocationLineHaveWrongOperationalSign(IList<Expense> allocationListTemp)
        {
            var numOfLines = allocationListTemp.Count;

            var unexpectedDifferenceFound = false;
            for (int i = 0; i < numOfLines; i++)
            {
                var allocationAmount = DataStructure.GetDoubleValueFromString(allocationListTemp[i].Amount);
                if ((!IsNegativeAmount && (allocationAmount < 0) || (IsNegativeAmount && (allocationAmount > 0))))
                {
                    allocationListTemp[i].HaveSubmitError = (byte)SubmitErrorTypeEnum.WrongOperationalSign;
                    unexpectedDifferenceFound = true;
                }
            }

            return unexpectedDifferenceFound;
        }

        /// <summary>
        /// Runs the full mandatory check on every allocation line and marks each failing line with
        /// MissingMandatoryOnAllocation; it does not stop at the first failure, so all bad lines
        /// are marked, and an empty list returns true. Each line is checked under its own
        /// RegistrationType and can have its invisible field values cleared.
        /// </summary>
        public bool MandatoryFieldsOnAllocationsAreFilled()
        {
            var allocationDepth = allocationList.Count;

            var allMandatoryFieldsAreFilled = true;
            for (int i = 0; i < allocationDepth; i++)
            {
                if(!allocationList[i].MandatoryFieldsAreFilled())
                {
                    allocationList[i].HaveSubmitError = (byte)SubmitErrorTypeEnum.MissingMandatoryOnAllocation;
                    allMandatoryFieldsAreFilled = false;
                }
            }

            return allMandatoryFieldsAreFilled;
        }

        /// <summary>
        /// The per diem detail counterpart of the allocation check: every detail line is checked
        /// and each failing one is marked MissingMandatoryPerDiemDetail.
        /// </summary>
        public bool MandatoryFieldsOnPerDiemDetailAreFilled()
        {
            var detailDepth = detailList.Count;

            var allMandatoryFieldsAreFilled = true;
            for (int i = 0; i < detailDepth; i++)
            {
                if (!detailList[i].MandatoryFieldsAreFilled())
                {
                    detailList[i].HaveSubmitError = (byte)SubmitErrorTypeEnum.MissingMandatoryPerDiemDetail;
                    allMandatoryFieldsAreFilled = false;
                }
            }

            return allMandatoryFieldsAreFilled;
        }

        /// <summary>
        /// A null or empty attendee list passes; otherwise every attendee needs a non-empty Name.
        /// </summary>
        public bool AttendeeNamesAreFilled()
        {
            if (attendeeList != null && attendeeList.Any())
            {
                foreach(var item in attendeeList)
                { 
                    if (String.IsNullOrEmpty(item.Name))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the maximum decimal places of the first case-insensitively matching page field,
        /// falling back to 2 when the field is not configured or the page list is null.
        /// </summary>
        public int GetMaxDecimalPlaces(string fieldName)
        {
            var pageFields = DataStructure.GetPageFields(RegistrationType);

            if(pageFields != null)
                foreach (var field in pageFields)
                {
                    if (field.FieldName.ToUpper() == fieldName.ToUpper())
                        return field.DecimalPlacesMaximum();
                }

            return 2;
        }
        
        /// <summary>
        /// Encodes a boolean as "1" or "0".
        /// </summary>
        public string FormatBooleanValue(bool boolValue)
        {
            if (!boolValue)
                return "0";
            return "1";
        }

        /// <summary>
        /// Parses with GetDoubleFromString, whereas FormatAmountValue uses
        /// GetDoubleValueFromString; both then share FormatDoubleValue. Here formatAsAmount has no
        /// default, while FormatAmountValue defaults it to true.
        /// </summary>
        public string FormatDecimalValue(string fieldName, string valueStr, bool formatAsAmount, bool returnEmptyIfZero = true)
        {
            double decimalValue = DataStructure.GetDoubleFromString(valueStr);
            return FormatDoubleValue(fieldName, decimalValue, formatAsAmount, returnEmptyIfZero);
        }

        public string FormatAmountValue(string fieldName, string valueStr, bool formatAsAmount = true, bool returnEmptyIfZero = true)
        {
            double amountValue = DataStructure.GetDoubleValueFromString(valueStr); // do not use as double - used as double-currency !
            return FormatDoubleValue(fieldName, amountValue, formatAsAmount, returnEmptyIfZero);
        }

        /// <summary>
        /// Builds a custom .NET numeric format string from the field's decimal settings. Zero
        /// becomes an empty string unless returnEmptyIfZero is false. A field whose minimum and
        /// maximum decimals are both 0 is printed as a whole number with the local culture;
        /// otherwise the built pattern is applied with the number culture.
        /// </summary>
        public string FormatDoubleValue(string fieldName, double value, bool formatAsAmount, bool returnEmptyIfZero = true, bool searchAllDocumentPageLists = false)
        {
            // An AMOUNT field on an allocation line uses 4 as its maximum, regardless of the page
            // field setting.
            bool useMaxNoOfDecimalsOnDouble = IsAllocation && fieldName == "AMOUNT";

            if (value == 0 && returnEmptyIfZero)
                return string.Empty;

            // Only values of 1000 or more formatted as amounts get digit grouping through the
            // "0,0" pattern; smaller and negative values start from "0".
            string valueFormat = ((formatAsAmount && value >= 1000) ? "0,0" : "0");
            int numberOfDecimals = DataStructure.GetNumberOfDecimals(value);

            if (GetMaxDecimalPlaces(fieldName) == 0 && GetMinDecimalPlaces(fieldName, searchAllDocumentPageLists) == 0)
                return (value).ToString("0", App.AppLocalCultureInfo);

            bool addSeparator = true;
            // The minimum is raised to the number of decimals GetNumberOfDecimals reports for the
            // value, so digits the value already carries are kept when the maximum allows them.
            int minDecimals = Math.Max(GetMinDecimalPlaces(fieldName, searchAllDocumentPageLists), numberOfDecimals);
            int maxDecimals = useMaxNoOfDecimalsOnDouble ? 4 : GetMaxDecimalPlaces(fieldName);
            // One decimal point is added when the maximum is above zero, then a fixed "0" for each
            // position below both the maximum and the minimum, so the printed decimals equal the
            // smaller of the two. For example with a minimum of 2 and a maximum of 4, 1234.5
            // formatted as an amount gets "0,0.00"; with a minimum of 3 and a maximum of 2 it gets
            // "0,0.00" too.
            for (int i = 0; i < maxDecimals; i++)
            {
                if (addSeparator)
                {
                    addSeparator = false;
                    valueFormat += ".";
                }
                if (i < minDecimals)
                    valueFormat += "0";
            }

            return (value).ToString(valueFormat, App.AppNumberCultureInfo);
        }

        /// <summary>
        /// Returns the minimum decimal places of a field, matched case-insensitively. With
        /// searchAllDocumentTypes it searches the expense, mileage, settlement and per diem lists
        /// in that order and takes the first hit, so a name configured on several types uses the
        /// earliest list's setting; otherwise only the current registration type's page fields are
        /// searched. An unmatched name gives 2.
        /// </summary>
        public int GetMinDecimalPlaces(string fieldName, bool searchAllDocumentTypes = false)
        {
            if (searchAllDocumentTypes)
            {
                FieldDefinition fieldDef = DataStructure.expensePageFields.Find(
                    delegate (FieldDefinition x) { return x.FieldName.ToUpper() == fieldName.ToUpper(); });
                if (fieldDef != null)
                    return fieldDef.DecimalPlacesesMinimum();

                fieldDef = DataStructure.mileagePageFields.Find(
                    delegate (FieldDefinition x) { return x.FieldName.ToUpper() == fieldName.ToUpper(); });
                if (fieldDef != null)
                    return fieldDef.DecimalPlacesesMinimum();

                fieldDef = DataStructure.settlementPageFields.Find(
                    delegate (FieldDefinition x) { return x.FieldName.ToUpper() == fieldName.ToUpper(); });
                if (fieldDef != null)
                    return fieldDef.DecimalPlacesesMinimum();

                fieldDef = DataStructure.perDiemPageFields.Find(
                    delegate (FieldDefinition x) { return x.FieldName.ToUpper() == fieldName.ToUpper(); });
                if (fieldDef != null)
                    return fieldDef.DecimalPlacesesMinimum();

            }
            else
            { 
                var pageFields = DataStructure.GetPageFields(RegistrationType);

                if (pageFields != null)
                    foreach (var field in pageFields)
                    {
                        if (field.FieldName.ToUpper() == fieldName.ToUpper())
                            return field.DecimalPlacesesMinimum();
                    }
            }
            return 2;
        }

        /// <summary>
        /// Sends one document according to its ExpenseStatus. Allocation lines are not sent on
        /// their own and only get their status changed. Otherwise an access token is fetched;
        /// without one, nothing is sent and only an invalid-credentials error changes the status.
        /// </summary>
        public async Task SendExpenseAsync()
        {
            if (IsAllocation)
            {
                // allocations are sent with new parent
                ExpenseStatus = (int)DataStructure.ExpenseStatusEnum.waiting_to_be_sent_with_parent;
                return;
            }

            string token = await DataStructure.GetAccessToken();

            if (!string.IsNullOrEmpty(token))
            {
                // Resets DocumentNeedToFinishSyncWithOnline before any send step.
                DocumentNeedToFinishSyncWithOnline = 0;

                // A settlement waiting to be sent is marked DocumentCompleted before sending;
                // GetHttpStatusCode then treats an empty reply as an empty status instead of as
                // "500".
                if (ExpenseStatus == (int)DataStructure.ExpenseStatusEnum.waiting_to_be_sent_settlement && IsSettlement)
                {
                    DocumentCompleted = true;
                    await SendDocumentEntirely(token);
                    await SaveLocalAsync();
                }


                // The status checks are separate if statements rather than one chain, and each
                // reads ExpenseStatus afresh, so a status changed by an earlier step within this
                // call can make a later block run too. Each step saves the document locally after
                // its send.
                if ((ExpenseStatus == (int)DataStructure.ExpenseStatusEnum.waiting_to_be_deleted 
                    || ExpenseStatus == (int)DataStructure.ExpenseStatusEnum.waiting_to_be_deleted_pending_send))
                {
                    await SendDeleteExpense(token);
                    await SaveLocalAsync();
                }

                if (ExpenseStatus == (int)DataStructure.ExpenseStatusEnum.waiting_to_be_reconciled)
                {
                    await SendRecocileExpense(token);
                    await SaveLocalAsync();
                }

                if (ExpenseStatus == (int)DataStructure.ExpenseStatusEnum.waiting_to_be_sent)
                {
                    await SendDocumentEntirely(token);
                    await SaveLocalAsync();
                }
            }
            else
            {
                // The token error text is compared ignoring case against a fixed message; a match
                // marks the document wrong_authentication and saves it, while any other token
                // failure leaves the status and the stored document as they were.
                if (DataStructure.lastAccessTokenError.ToLower() == "Invalid client credentials".ToLower())
                {
                    ExpenseStatus = (int)DataStructure.ExpenseStatusEnum.wrong_authentication;
                    await SaveLocalAsync();
                }
            }
        }

        /// <summary>
        /// Returns the Message attribute when the reply's root element is named Error, or an empty
        /// string for any other root or unparseable XML.
        /// </summary>
        private string IsErrorResponse(string responseXml)
        {
            try
            {
                var xml = XElement.Parse(responseXml);
                var name = xml.Name;
                if (name != null && name.LocalName == "Error")
                {
                    // The cast returns null when the Message attribute is missing.
                    // ExpenseIsProcessed treats a null result as an empty message.
                    return (string)xml.Attribute("Message");
                }
                return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Extracts the HttpStatusCode attribute of an Error reply. A null or empty reply counts as
        /// "500" unless DocumentCompleted is set, in which case it gives an empty string; a
        /// non-error reply or a parse failure also gives an empty string, and an Error without the
        /// attribute gives null.
        /// </summary>
        private string GetHttpStatusCode(string responseXml)
        {

            try
            {
                if (string.IsNullOrEmpty(responseXml))
                    return DocumentCompleted ? string.Empty : "500";

                var xml = XElement.Parse(responseXml);
                var name = xml.Name;
                if (name != null && name.LocalName == "Error")
                {
                    return (string)xml.Attribute("HttpStatusCode");
                }
                return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Classifies a server reply. It returns false when the reply carries neither an error
        /// message nor status 500, and true when the error is recognised or more than 20 attempts
        /// have been counted; an unrecognised error is logged and returns false until then.
        /// allowContinue is 0 by default, 1 for an expense already updated elsewhere, 2 for
        /// recognised errors outside API version 1, 3 for status 500 and 4 for the settlement
        /// already-sent or null errors. Texts are matched upper-cased as substrings in a fixed
        /// order, and the first match wins.
        /// </summary>
        private bool ExpenseIsProcessed(string responseXml, out int allowContinue)
        {
            string errorMessage = IsErrorResponse(responseXml);
            string statusCode = GetHttpStatusCode(responseXml);
            allowContinue = 0;

            // Each reply that enters error handling increments NumberOfSendAttempt.
            if ( !(string.IsNullOrEmpty(errorMessage)) || (statusCode == "500"))
            {
                string msg = (errorMessage ?? string.Empty).ToUpper();

                string additionalInfo = string.Empty;

                NumberOfSendAttempt = NumberOfSendAttempt + 1;
                try
                { 
                    additionalInfo = "Id=" + ExpenseId.ToString() + " Company=" + DataStructure.CurrentCompanyName;
                }
                catch
                {
                    additionalInfo = string.Empty;
                }

                // A 500 status sets allowContinue to 3 but does not return, so a later branch that
                // sets its own value overwrites it; with no message the empty text is logged and
                // true is returned only past 20 attempts.
                if (statusCode == "500")
                {
                    allowContinue = 3;
                }
                else if (msg.Contains("This expense has already been updated elsewhere".ToUpper())   ||
                        msg.Contains("Not a valid combination of company- and receiptGUID".ToUpper())
                    )
                {
                    // Both texts log an attention entry with code 10; only "already updated
                    // elsewhere" sets allowContinue to 1, while the invalid company and GUID
                    // combination sets it to 0.
                    string attMsg = msg.Contains("This expense has already been updated elsewhere".ToUpper()) ?
                        DalrodexResources.AttentionInfo_AlreadyUpdated  :  // "The expense has already been sent to the server and can not be changed.";
                        DalrodexResources.AttentionInfo_NoMatch;           // "ID of deleted expense is not found on server."

                    AddExpenseAttention(attMsg, "10 - " + additionalInfo);

                    // Delete pending send expense, since this expense have been updated fromn another client/office
                    // Delete deleted expense that allready is deleted on server.
                    allowContinue = msg.Contains("This expense has already been updated elsewhere".ToUpper()) ? 1 : 0;
                    return true;
                }

                // A not-found reply logs its resource message with code 11 and returns true,
                // leaving allowContinue at 0, or at 3 after a 500 status.
                if (msg.Contains("No expense was found with the given parameters".ToUpper()))
                {
                    string attMsg = DalrodexResources.UploadeComplete_ExpenseNotFound_Err;
                    AddExpenseAttention(attMsg, "11 - " + additionalInfo);
                    return true;
                }

                // Error in code, must be shown to user !
                if (msg.Contains("EXP-UNABLE-TO-UPDATE".ToUpper()))
                {
                    // With API version 1 this branch, like the similar ones below, logs a
                    // synchronisation attention entry; with any other version it sets
                    // allowContinue to 2 and logs nothing.
                    if (DataStructure.DalrodexApiVersion == 1)
                    {
                        string attMsg = DalrodexResources.AttentionInfo_CannotUpdateSynchronize;
                        AddExpenseAttention(attMsg, "12 - " + additionalInfo);
                    }
                    else
                    {
                        allowContinue = 2;
                    }
                    return true;
                }

                // Error in code, must be shown to user !
                if (msg.Contains("MIL-UNABLE-TO-UPDATE".ToUpper()))
                {
                    if (DataStructure.DalrodexApiVersion == 1)
                    {
                        string attMsg = DalrodexResources.AttentionInfo_CannotUpdateSynchronize;
                        AddExpenseAttention(attMsg, "13 - " + additionalInfo);
                    }
                    else
                    {
                        allowContinue = 2;
                    }
                    return true;
                }

                // Error in code, must be shown to user !
                if (msg.Contains("SET-UNABLE-TO-UPDATE".ToUpper()))
                {
                    if (DataStructure.DalrodexApiVersion == 1)
                    {
                        string attMsg = DalrodexResources.AttentionInfo_CannotUpdateSynchronize;
                        AddExpenseAttention(attMsg, "14 - " + additionalInfo);
                    }
                    else
                    {
                        allowContinue = 2;
                    }
                    return true;
                }

                // Error in code, must be shown to user !
                if (msg.Contains("-NOT-FOUND".ToUpper()))
                {
                    // Unlike its sibling branches, the path for other API versions here also adds
                    // an attention entry, with an empty comment and code 15.
                    if (DataStructure.DalrodexApiVersion == 1)
                    {
                        string attMsg = DalrodexResources.AttentionInfo_CannotUpdateSynchronize;
                        AddExpenseAttention(attMsg, "15 - " + additionalInfo);
                    }
                    else
                    {
                        AddExpenseAttention("", "15 - " + additionalInfo);
                        allowContinue = 2;
                    }
                    return true;
                }

                // Error in code, must be shown to user !
                if (msg.Contains("-UNABLE-DEPR".ToUpper()))
                {
                    if (DataStructure.DalrodexApiVersion == 1)
                    {
                        string attMsg = DalrodexResources.AttentionInfo_CannotUpdateSynchronize;
                        AddExpenseAttention(attMsg, "16 - " + additionalInfo);
                    }
                    else
                    {
                        allowContinue = 2;
                    }
                    return true;
                }

                // Error in code, must be shown to user !
                if (msg.Contains("-UNABLE-DEL".ToUpper()))
                {
                    if (DataStructure.DalrodexApiVersion == 1)
                    {
                        string attMsg = DalrodexResources.AttentionInfo_CannotUpdateSynchronize;
                        AddExpenseAttention(attMsg, "17 - " + additionalInfo);
                    }
                    else
                    {
                        allowContinue = 2;
                    }
                    return true;
                }

                // Error in code, must be shown to user !
                if (msg.Contains("-GUID-EMPTY".ToUpper()))
                {
                    if (DataStructure.DalrodexApiVersion == 1)
                    {
                        string attMsg = DalrodexResources.AttentionInfo_CannotUpdateSynchronize;
                        AddExpenseAttention(attMsg, "18 - " + additionalInfo);
                    }
                    else
                    {
                        allowContinue = 2;
                    }
                    return true;
                }

                // Error in code, must be shown to user 
                if (msg.Contains("PD-UNABLE-TO-UPDATE".ToUpper()))
                {
                    if (DataStructure.DalrodexApiVersion == 1)
                    {
                        string attMsg = DalrodexResources.AttentionInfo_CannotUpdateSynchronize;
                        AddExpenseAttention(attMsg, "19 - " + additionalInfo);
                    }
                    else
                    {
                        allowContinue = 2;
                    }
                    return true;
                }

                // Error in code, must be shown to user !
                if (msg.Contains("-IS-HISTORY".ToUpper()))
                {
                    if (DataStructure.DalrodexApiVersion == 1)
                    {
                        string attMsg = DalrodexResources.AttentionInfo_CannotUpdateSynchronize;
                        AddExpenseAttention(attMsg, "20 - " + additionalInfo);
                    }
                    else
                    {
                        allowContinue = 2;
                    }
                    return true;
                }

                // Ignore these errors when API V2 is in use
                if (msg.Contains("SET-ALREADY-SENT".ToUpper()) ||
                    msg.Contains("SETTLEMENT-ALREADY-SENT".ToUpper()))
                {
                    // Can only happend with API V2 since it send progress as documents not fields !
                    allowContinue = 4;
                    // Both settlement errors set allowContinue to 4 and add no attention entry.
                    return true;
                }

                // Ignore these errors when API V2 is in use
                if (msg.Contains("SET-NULL".ToUpper()))
                {
                    // Can only happend with API V2 since it send progress as documents not fields !
                    allowContinue = 4;
                    return true;
                }


                // Any unrecognised error message is logged as-is with code 19; errorMessage may be
                // null or empty here after a bare 500 status.
                AddExpenseAttention(errorMessage, "19 - " + additionalInfo);

                // From the 21st failing reply on, an unrecognised error also returns true.
                if (NumberOfSendAttempt > 20) //Allow to many tries
                {
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Builds an image name from "AppImage" plus a 17-character UTC timestamp ending in
        /// milliseconds, the prefix and width IsMobileImageFilename slices.
        /// </summary>
        public string GenerateImageFilename()
        {
            DateTime utcNow = DateTime.UtcNow;

            return ("AppImage" + utcNow.ToString("yyyyMMddhhmmssfff"));
        }

        /// <summary>
        /// Route image names use "RouImage" plus a 17-digit UTC timestamp in 24-hour form, with a
        /// .thm extension for thumbnails and .jpg otherwise, giving 29 characters, the length
        /// IsMobileImageFilename expects for mileage.
        /// </summary>
        public string GenerateMileageRouteFilename(bool isThumbnailImage = false)
        {
            DateTime utcNow = DateTime.UtcNow;

            if (isThumbnailImage)
                return ("RouImage" + utcNow.ToString("yyyyMMddHHmmssfff") + ".thm");
            else
                return ("RouImage" + utcNow.ToString("yyyyMMddHHmmssfff") + ".jpg");
        }

        // To grant unique name per expense on server with more than one file with same file name (images)
        public string MakeExpenseDependedFilename(string filenameOrg, Guid expenseId)
        {
            // Prefixes "EXP" and the GUID in its default 36-character form to the name;
            // GetOriginalFilenameWithoutExpenseId reverses this.
            return ("EXP" + expenseId.ToString() + filenameOrg); // Legacy problems
        }

        // To grant unique name per expense on server with more than one file with same file name (images)
        private string GetOriginalFilenameWithoutExpenseId(string filenameWithExpenseId)
        {
            // The length of a freshly generated GUID string, 36 in the default format, serves only
            // as the expected width of the embedded id.
            string guidIdString = Guid.NewGuid().ToString();
            int expenseIdLength = guidIdString.Length;

            // Names of 39 characters or fewer, or not starting with "EXP", are returned unchanged
            // because they cannot hold the prefix, an id and a remaining name.
            if (filenameWithExpenseId.Length <= (expenseIdLength + 3) || !(filenameWithExpenseId.StartsWith("EXP"))) // Legacy app-image filename stared with Con
            {
                return filenameWithExpenseId;
            }
            else
            {
                // Validate is storing expense id in filename
                string expenseIdStr = filenameWithExpenseId.Substring(3, expenseIdLength);
                Guid IdAsGuid;
                try
                {
                    // The 36 characters after "EXP" must parse as a GUID, otherwise the name comes
                    // back unchanged; for example "EXP" plus an id plus "AppImage....jpg" returns
                    // just the "AppImage....jpg" part.
                    IdAsGuid = Guid.Parse(expenseIdStr);
                }
                catch
                {
                    return filenameWithExpenseId; // Not parseable as guid
                }

                // Remove expenseId number and EXP starting string
                return filenameWithExpenseId.Substring(expenseIdLength + 3);
            }
        }

        /// <summary>
        /// Recognises names made by this class's image name generators. For expenses it accepts a
        /// 29-character name starting with "AppImage" or a 24-character name starting with "Con",
        /// in both cases requiring the 17 characters after the prefix to convert to a double, while
        /// the trailing characters are not inspected. For mileage it accepts 29-character
        /// "RouImage" names on the same test. Any other name or document type gives false.
        /// </summary>
        public bool IsMobileImageFilename(string filename)
        {
            if (IsExpense)
            {
                if (filename.Length == 29 && filename.StartsWith("AppImage")) // NEW AppImage+dateFormat format
                {
                    string unixTimeStampTest = filename.Substring("AppImage".Length, 17);
                    try
                    {
                        double convertToDouble = Convert.ToDouble(unixTimeStampTest);
                    }
                    catch
                    {
                        return false;   // Last part of filename was not unix tick and not able to convert toi double
                    }
                    return true;   // We are absolutly sure this is a Dalrodex mobile app imagename
                }
                else if (filename.Length == 24 && filename.StartsWith("Con")) // LEGACY format
                {
                    string unixTimeStampTest = filename.Substring("Con".Length, 17);
                    try
                    {
                        double convertToDouble = Convert.ToDouble(unixTimeStampTest);
                    }
                    catch
                    {
                        return false;   // Last part of filename was not unix tick and not able to convert toi double
                    }
                    return true;   // We are absolutly sure this is a Dalrodex mobile app imagename
                }
            }
            else if (IsMileage)
            {
                if (filename.Length == 29 && filename.StartsWith("RouImage"))
                {
                    string unixTimeStampTest = filename.Substring("RouImage".Length, 17);
                    try
                    {
                        double convertToDouble = Convert.ToDouble(unixTimeStampTest);
                    }
                    catch
                    {
                        // For a route name whose timestamp part does not convert, the result falls
                        // back to whether the name contains a fixed marker text.
                        return filename.Contains("#DalrodexRouteImage");
                    }
                    return true;   // We are absolutly sure this is a Dalrodex mobile app imagename
                }
            }

            return false;   // All file starting with Con are not from the Dalrodex mobile app !
        }

        /// <summary>
        /// With API version 1 the reply is returned as is. Otherwise the list element matching the
        /// registration type is extracted and returned as XML text; an unknown type gives an empty
        /// string.
        /// </summary>
        private string GetDocumentFromResponse(string responseString)
        {
            // API V1 has old single expense push documents
            if (DataStructure.DalrodexApiVersion == 1)
                return (responseString);

            try
            {
                var x = XElement.Parse(responseString);
                switch (RegistrationType)
                {
                    case (byte)RegistrationEnum.EXPENSE:
                        return x.Element("ReceiptList").ToString();
                    case (byte)RegistrationEnum.MILEAGE:
                        return x.Element("MileageList").ToString();
                    case (byte)RegistrationEnum.SETTLEMENT:
                        return x.Element("SettlementList").ToString();
                    case (byte)RegistrationEnum.PERDIEM:
                        return x.Element("PerDiemList").ToString();
                    default:
                        return string.Empty;
                }
            }
            catch
            {
                // A parse failure and a missing list element, where calling ToString on the null
                // result throws, both end here and return the reply unchanged.
                return responseString; // Send back unchanged original response string
            }
        }

    }
}
