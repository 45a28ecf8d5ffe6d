/*
 * Moves field values in and out of an expense registration. InsertFieldValue, SetFieldValue and
 * the settlement methods send a field name either to a fixed property of the current registration
 * kind (expense, mileage, settlement, per diem or per diem detail) or to the dynFieldValues
 * dictionary; DataStructure decides which page fields may be stored there. FieldContainData,
 * IsDynamicField and DynamicFieldExists answer questions about the same field names, so their
 * fixed-name lists must stay in step with the insert methods. LookupValuesStillValid checks stored
 * lookup values against DataStructure's lookup lists, blanks the stale ones and reports their
 * fields. The remaining methods keep imageList, the attachment icon, the attendee summary and
 * field captions.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using System.ComponentModel;
using System.Linq;
using ZennoRa.Resx;
using System.Globalization;
using System.Timers;
using System.IO;
using Xamarin.Essentials;

namespace ZennoRa
{
    public partial class Expense : INotifyPropertyChanged
    {
        public int ExpenseStatus
        {
            get => expenseStatus;
            set
            {
                // The derived flags are computed from the incoming value before expenseStatus is
                // stored. ActivityIsRunning also needs DataStructure.IsConnected at the moment of
                // assignment, and this setter does not look at connectivity again afterwards.
                ActivityIsRunning = (value == 1 || value == 13 || value == 17) && DataStructure.IsConnected;
                // Worked example: status 13 gives gray italic text, and ActivityIsRunning when
                // connected. Status 17 gives default upright text, ActivityIsRunning when
                // connected and SetReconcileAllowed false. Any other value, such as 0, gives
                // default text, no activity and reconcile allowed.
                CellTextColor = value == 1 || value == 13 ? Color.Gray : Color.Default;
                CellFontAttribute = value == 1 || value == 13 ? FontAttributes.Italic : FontAttributes.None;
                SetReconcileAllowed = value != 17;
                expenseStatus = value;
            }
        }

        public int ExpenseStatusBeforeSubmit { get; set; }

        public Guid GetSettlementGuid()
        {
            return SettlementGuid;
        }

        /// <summary>
        /// Only the first true flag among IsExpense, IsMileage, IsSettlement, IsPerDiem and
        /// IsPerDiemDetail picks the fixed-field switch. A match writes the property and returns at
        /// once, so that name never reaches dynFieldValues. Any unmatched name falls through to
        /// type-based normalisation and then to the dictionary.
        /// </summary>
        public void InsertFieldValue(string fieldName, string value, int fieldtype)
        {
            if (IsExpense)
            {
                //Expense data                        
                switch (fieldName)
                {
                    case "DESCRIPTION":
                        Description = value;
                        return;
                    case "DESCRIPTION 2":
                        Description2 = value;
                        return;
                    case "DOCUMENT DATE":
                        // Convert.ToDateTime parses with the current culture and is not wrapped in
                        // try here, so unparsable text throws to the caller. A null string yields
                        // DateTime.MinValue.
                        DocumentDate = Convert.ToDateTime(value);
                        return;
                    case "AMOUNT":
                        Amount = value;
                        return;
                    case "CURRENCY":
                        CurrencyCode = value;
                        return;
                    case "COUNTRY/REGION":
                        CountryRegion = value;
                        return;
                    case "EXPENSE TYPE":
                        ExpenseType = value;
                        return;
                }
            }
            else if (IsMileage)
            {
                //Mileage data
                switch (fieldName)
                {
                    case "DESCRIPTION":
                        Description = value;
                        return;
                    case "DESCRIPTION 2":
                        Description2 = value;
                        return;
                    case "DOCUMENT DATE":
                        DocumentDate = Convert.ToDateTime(value);
                        return;
                    case "DISTANCE":
                        Distance.DistanceEntered = value;
                        // Assigning Distance to itself sends the object just changed back through
                        // the Distance property setter, so that setter runs after DistanceEntered
                        // has been updated.
                        Distance = Distance;
                        return;
                    // FROM HOME and TO HOME are consumed without storing anything, which keeps
                    // them out of dynFieldValues as well.
                    case "FROM HOME":                        
                        return;
                    case "TO HOME":
                        return;                    
                }
            }
            else if (IsSettlement)
            {
                //ADVANCE data
                switch (fieldName)
                {
                    case "DESCRIPTION":
                        Description = value;
                        return;
                    // The pre-approval amount is kept as raw text, with no number normalisation,
                    // unlike dynamic number fields below.
                    case "S-PREAPPROVAL AMOUNT":                        
                        SettlementPreApprovalAmount = value;
                        return;
                    case "DESCRIPTION 2":
                        Description2 = value;
                        return;
                }
            }
            else if (IsPerDiem)
            {
                //Per diem
                switch (fieldName)
                {
                    case "P-DEPARTURE DATETIME":
                        PerDiemDepartureDateTime = Convert.ToDateTime(value);
                        return;
                    case "P-RETURN DATETIME":
                        PerDiemReturnDateTime = Convert.ToDateTime(value);
                        return;
                    case "P-DESCRIPTION":
                        PerDiemDescription = value;
                        return;
                    case "P-PER DIEM GROUP":
                        PerDiemGroup = value;
                        return;
                    case "P-DEST. COUNTRY/REG":
                        PerDiemCountryRegion = value;
                        return;
                    case "P-AMOUNT":
                        PerDiemAmount = value;
                        return;
                    case "P-CURRENCY":
                        PerDiemCurrencyCode = value;
                        return;
                    case "P-DEP. COUNTRY/REG":
                        PerDiemDepartureCountryRegion = value;
                        return;
                }
            }
            else if (IsPerDiemDetail)
            {
                //Per diem detail
                switch (fieldName)
                {
                    case "PD-AMOUNT":
                        PerDiemDetailAmount = value;
                        return;
                    case "PD-BREAKFAST":
                        // Server booleans count as true only for "TRUE" in any letter case or for
                        // "1". For example "true" gives true, while "0" and "yes" give false.
                        // ToUpper needs a non-null value.
                        PerDiemDetailBreakfast = value.ToUpper() == "TRUE" || value == "1"; //From server
                        return;
                    case "PD-LUNCH":
                        PerDiemDetailLunch = value.ToUpper() == "TRUE" || value == "1"; //From server
                        return;
                    case "PD-ACCOMMODATION":
                        PerDiemDetailAccommodation = value.ToUpper() == "TRUE" || value == "1"; //From server
                        return;
                    case "PD-DESCRIPTION":
                        PerDiemDetailDescription = value;
                        return;
                    case "PD-DATE":
                        // PD-DATE is parsed with the current culture and is not caught, unlike the
                        // dynamic date case further down.
                        PerDiemDetailDate = Convert.ToDateTime(value); //From server  
                        return;
                    case "PD-DINNER":
                        PerDiemDetailDinner = value.ToUpper() == "TRUE" || value == "1"; //From server
                        return;
                    case "PD-DRINKS":
                        PerDiemDetailDrinks = value.ToUpper() == "TRUE" || value == "1"; //From server
                        return;
                    case "PD-TRANSPORT":
                        PerDiemDetailTransport = value.ToUpper() == "TRUE" || value == "1"; //From server
                        return;
                    case "PD-ENTERTAINMENT":
                        PerDiemDetailEntertainment = value.ToUpper() == "TRUE" || value == "1"; //From server
                        return;
                    case "PD-CURRENCY":
                        PerDiemDetailCurrencyCode = value;
                        return;   
                }
            }

            //Insert dynamic fieldvalue. Format based on field datatype
            switch (fieldtype)
            {
                // The datetime type is reparsed with the current culture and rewritten in
                // invariant form, so stored text no longer depends on device culture. If parsing
                // fails, the value is kept exactly as received.
                case 6:     //DateTime
                    try
                    {
                        // There is no empty check here. A null value becomes the invariant text of
                        // DateTime.MinValue, while an empty string throws, is caught and stays
                        // empty.
                        DateTime result = Convert.ToDateTime(value);
                        value = result.ToString(CultureInfo.InvariantCulture);
                    }
                    catch
                    { }
                    break;
                case 9:     //Date
                    try
                    {
                        // The date type skips null and empty values, so they are stored as
                        // received instead of being turned into a default date.
                        if (!String.IsNullOrEmpty(value))
                        {
                            value = Convert.ToDateTime(value).ToString(CultureInfo.InvariantCulture);
                        }
                    }
                    catch
                    { }
                    break;
                case 3:     //Number
                    try
                    {
                        if (!String.IsNullOrEmpty(value))
                        {
                            // Numbers are parsed with App.AppNumberCultureInfo and written with
                            // "G" in invariant culture. If that culture uses a comma separator,
                            // "12,50" becomes the decimal 12.50 and is stored as "12.50", with the
                            // scale kept. Unparsable text is left unchanged.
                            value = Convert.ToDecimal(value, App.AppNumberCultureInfo).ToString("G", CultureInfo.InvariantCulture);
                        }
                    }
                    catch
                    { }
                    break;
            }
            // An existing key is always overwritten. A new key is added only when DataStructure
            // says the field belongs to the page for RegistrationType; otherwise the value is
            // dropped without notice.
            if (dynFieldValues.ContainsKey(fieldName))
            {
                dynFieldValues[fieldName] = value;
                return;
            }
            if (DataStructure.FieldBelongsToPage(RegistrationType, fieldName))
            {
                dynFieldValues.Add(fieldName, value);
            }
        }

        /// <summary>
        /// SettlementGuid is set before any value is applied. Keys already in dynFieldValues take
        /// the settlement text as it comes, with no datetime or number normalisation. The other
        /// keys go to AddValueToExpenseFromSettlement, and only when the field belongs to the page.
        /// </summary>
        public void InsertSettlementDefaultValues(Guid settlementGuid, IDictionary<string, string> valuesFromSettlement)
        {
            SetSettlementValue(settlementGuid);

            foreach (KeyValuePair<string, string> keyValuePair in valuesFromSettlement)
            {
                //Overwrite normal values, which may have incorrect default values from NAV
                if (dynFieldValues.ContainsKey(keyValuePair.Key))
                {
                    dynFieldValues[keyValuePair.Key] = keyValuePair.Value;
                    continue;
                }

                //Add the value, which means the field is not visible on the page (not configured in NAV or suppressed)
                //The register document in NAV will however use the values to populate fields in NAV table, so we need to supply these values for those fields
                //This is based on user setup - whether the field is supposed to be visible or not
                if (DataStructure.FieldBelongsToPage(RegistrationType, keyValuePair.Key))
                {
                    AddValueToExpenseFromSettlement(keyValuePair.Key, keyValuePair.Value);
                }
            }           
        }

        /// <summary>
        /// The only caller shown passes keys missing from dynFieldValues, so the final Add does not
        /// meet a duplicate key there. Fixed names go to properties; for expense and mileage,
        /// DOCUMENT DATE is set to DateTime.MaxValue whatever fieldValue holds.
        /// </summary>
        private void AddValueToExpenseFromSettlement(string fieldName,  string fieldValue)
        {
            if (IsExpense)
            {
                switch (fieldName)
                {
                    case "DOCUMENT DATE":
                        DocumentDate = DateTime.MaxValue; 
                        return;
                    case "DESCRIPTION":
                        Description = fieldValue;
                        return;
                    case "DESCRIPTION 2":
                        Description2 = fieldValue;
                        return;
                    case "AMOUNT":
                        Amount = fieldValue;
                        return;
                    case "COUNTRY/REGION":
                        CountryRegion = fieldValue;
                        return;
                    case "CURRENCY":
                        CurrencyCode = fieldValue;
                        return;
                    case "EXPENSE TYPE":
                        ExpenseType = fieldValue; 
                        return;
                }
            }
            else if (IsMileage)
            {
                switch (fieldName)
                {
                    case "DOCUMENT DATE":
                        DocumentDate = DateTime.MaxValue;
                        return;
                    case "DESCRIPTION":
                        Description = fieldValue; 
                        return;
                    case "DESCRIPTION 2":
                        Description2 = fieldValue;
                        return;
                }
            }
            else if (IsPerDiem)   //Default values with the same fieldname, will have different fieldnames for per diems
            {
                try
                {
                    // PerDiemDepartureDateTime and PerDiemReturnDateTime must use invariant culture                            
                    switch (fieldName)
                    {
                        case "S-DEPARTURE DATETIME":
                            PerDiemDepartureDateTime = Convert.ToDateTime(fieldValue, CultureInfo.InvariantCulture);
                            return;
                        case "S-RETURN DATETIME":
                            PerDiemReturnDateTime = Convert.ToDateTime(fieldValue, CultureInfo.InvariantCulture);
                            return;
                    }
                }
                catch (Exception)
                { }
            }
            // Reached by every name not handled above, including all names for settlement and per
            // diem detail kinds.
            dynFieldValues.Add(fieldName, fieldValue);
        }

        /// <summary>
        /// Validates country/region, currency (skipped for bank transactions), expense type, and
        /// every dynamic field whose type is LOOKUP. A value not found in its lookup list is
        /// replaced by an empty string and its page field is added to the result. When everything
        /// matches, an empty list is returned.
        /// </summary>
        public IList<FieldDefinition> LookupValuesStillValid()
        {
            IList<FieldDefinition> invalidValueList = new List<FieldDefinition>();
            string validValue;

            //Get page fieldcollection
            IList<FieldDefinition> pageFields = DataStructure.GetPageFields(RegistrationType);

            validValue = GetValidValueFromLookupList(CountryRegion, "COUNTRY/REGION"); //If validvalue == "", the there has been a change in the field value on NAV side
            if (validValue != CountryRegion)
            {
                FieldDefinition field = DataStructure.GetPageField("COUNTRY/REGION", RegistrationType);   //NAV does not support more than one invalid field
                invalidValueList.Add(field);
            }
            // Assigned even when the value is valid; in that case it receives the same text again.
            CountryRegion = validValue;

            if (!BankTransaction)
            {
                validValue = GetValidValueFromLookupList(CurrencyCode, "CURRENCY"); 
                if (validValue != CurrencyCode)
                {
                    FieldDefinition field = DataStructure.GetPageField("CURRENCY", RegistrationType);   //NAV does not support more than one invalid field
                    invalidValueList.Add(field);
                }
                CurrencyCode = validValue;
            }

            validValue = GetValidValueFromLookupList(ExpenseType, "EXPENSE TYPE");
            if (validValue != ExpenseType)
            {
                FieldDefinition field = DataStructure.GetPageField("EXPENSE TYPE", RegistrationType);   //NAV does not support more than one invalid field
                invalidValueList.Add(field);
            }
            ExpenseType = validValue;

            // Stepping by index with ElementAt means no enumerator is open while
            // dynFieldValues[key] is assigned. Updating an existing key leaves the count
            // unchanged, so the cached cnt stays correct. Each ElementAt call walks the dictionary
            // from its start.
            int cnt = dynFieldValues.Count();
            for (int i = 0; i < cnt; i++)
            {
                KeyValuePair<string, string> keyAndValue = dynFieldValues.ElementAt(i);
                if (DataStructure.GetFieldType(keyAndValue.Key) != (int)FieldDataTypes.LOOKUP)
                {
                    continue;
                }
                validValue = GetValidValueFromLookupList(keyAndValue.Value, keyAndValue.Key);
                if (validValue != keyAndValue.Value)
                {
                    FieldDefinition field = DataStructure.GetPageField(keyAndValue.Key, RegistrationType);   //NAV does not support more than one invalid field
                    invalidValueList.Add(field);
                }
                dynFieldValues[keyAndValue.Key] = validValue;
            }

            return invalidValueList;
        }

        /// <summary>
        /// The field's primary code and reference values are passed with the value to
        /// DataStructure.ValidateValueInLookupList. A match returns the value unchanged, and
        /// anything else returns an empty string. An empty value therefore comes back empty either
        /// way and is never reported as changed by the caller.
        /// </summary>
        private string GetValidValueFromLookupList(string value, string fieldName)
        {            
            string fieldcode = PrimaryFieldCodeValue(fieldName);

            if (DataStructure.ValidateValueInLookupList(value, fieldName, fieldcode, GetReferenceValues(fieldName)))
            {
                return value;
            }

            //Value is not valid any more, since no match is found on expected field
            return String.Empty;
        }

        /// <summary>
        /// No attendees gives an empty string. One attendee gives "Name, Company", or whichever
        /// part is non-empty. Two or more give the count followed by the resource text, for example
        /// "3 " plus Attendee_NumberOfAttendees.
        /// </summary>
        public string FormatAttendeeValue()
        {
            if (!attendeeList.Any())
            {
                return string.Empty;
            }
            if (attendeeList.Count() == 1)
            {
                if (String.IsNullOrEmpty(attendeeList[0].Name))
                {
                    return attendeeList[0].Company;
                }
                if (String.IsNullOrEmpty(attendeeList[0].Company))
                {
                    return attendeeList[0].Name;
                }
                return attendeeList[0].Name + ", " + attendeeList[0].Company;
            }                
            return attendeeList.Count().ToString() + " " + DalrodexResources.Attendee_NumberOfAttendees;
        }

        /// <summary>
        /// Names are compared case-insensitively through ToUpper. If DataStructure has no field
        /// list for this registration type, the method returns false.
        /// </summary>
        public bool IsFieldConfigured(string fieldName)
        {            
            IList<FieldDefinition> fields = DataStructure.GetPageFields(RegistrationType);
            if (fields != null)
            {
                foreach (FieldDefinition field in fields)
                {
                    if (field.FieldName.ToUpper() == fieldName.ToUpper())
                    {
                        return true;
                    }
                }                
            }
            return false;
        }

        /// <summary>
        /// Fixed fields are tested on their properties, and dates go through
        /// DataStructure.DateTimeDatatypeContainData. Any other name is checked as an attendee
        /// field by its type, then in dynFieldValues. Name matching here is case-sensitive, unlike
        /// IsFieldConfigured.
        /// </summary>
        public bool FieldContainData(string fieldName) //Check whether a field contains data (for validation)
        {
            if (IsExpense)
            {
                //Expense data                        
                switch (fieldName)
                {
                    case "DOCUMENT DATE":
                        return DataStructure.DateTimeDatatypeContainData(DocumentDate);
                    case "DESCRIPTION":
                        return !String.IsNullOrEmpty(Description);
                    case "DESCRIPTION 2":
                        return !String.IsNullOrEmpty(Description2);
                    case "AMOUNT":
                        return !String.IsNullOrEmpty(Amount);
                    case "COUNTRY/REGION":
                        return !String.IsNullOrEmpty(CountryRegion);
                    case "CURRENCY":
                        return !String.IsNullOrEmpty(CurrencyCode);
                    case "EXPENSE TYPE":
                        return !String.IsNullOrEmpty(ExpenseType);
                    case "EMPLOYEE NO.":
                        return !String.IsNullOrEmpty(EmployeeNo);
                }
            }
            else if (IsMileage)
            {
                //Mileage data
                switch (fieldName)
                {
                    case "DOCUMENT DATE":
                        return DataStructure.DateTimeDatatypeContainData(DocumentDate);
                    case "DESCRIPTION":
                        return !String.IsNullOrEmpty(Description);
                    case "DESCRIPTION 2":
                        return !String.IsNullOrEmpty(Description2);                   
                    case "EMPLOYEE NO.":
                        return !String.IsNullOrEmpty(EmployeeNo);
                    case "FROM":
                        // AddressFrom, AddressTo and Distance are dereferenced directly, so
                        // mileage checks need those objects to be present.
                        return !String.IsNullOrEmpty(AddressFrom.AddressDetails);
                    case "TO":
                        return !String.IsNullOrEmpty(AddressTo.AddressDetails);
                    case "DISTANCE":
                        return !String.IsNullOrEmpty(Distance.FormatField());
                }
            }
            else if (IsSettlement)
            {
                switch (fieldName)
                {
                    case "DESCRIPTION":
                        return !String.IsNullOrEmpty(Description);
                    case "DESCRIPTION 2":
                        return !String.IsNullOrEmpty(Description2);
                    case "EMPLOYEE NO.":
                        return !String.IsNullOrEmpty(EmployeeNo);
                    case "S-PREAPPROVAL AMOUNT":
                        return !String.IsNullOrEmpty(SettlementPreApprovalAmount);
                }
            }
            else if (IsPerDiem)
            {
                switch (fieldName)
                {
                    case "P-DEPARTURE DATETIME":
                        return DataStructure.DateTimeDatatypeContainData(PerDiemDepartureDateTime);
                    case "P-RETURN DATETIME":
                        return DataStructure.DateTimeDatatypeContainData(PerDiemReturnDateTime);
                    case "P-DEST. COUNTRY/REG":
                        return !String.IsNullOrEmpty(PerDiemCountryRegion);
                    case "P-DESCRIPTION":
                        return !String.IsNullOrEmpty(PerDiemDescription);
                    case "P-PER DIEM GROUP":
                        return !String.IsNullOrEmpty(PerDiemGroup);
                    case "P-DEP. COUNTRY/REG":
                        return !String.IsNullOrEmpty(PerDiemDepartureCountryRegion);
                }
            }
            else if (IsPerDiemDetail)
            {
                switch (fieldName)
                {
                    case "PD-DESCRIPTION":
                        return !String.IsNullOrEmpty(PerDiemDetailDescription);
                }
            }

            // The attendee check depends only on the field's type, so any ATTENDEE-typed name is
            // answered from attendeeList, not from the dictionary.
            if (DataStructure.GetFieldType(fieldName) == (int)FieldDataTypes.ATTENDEE) // Attendee field separate field
            {
                return attendeeList.Any();    //If attendee list is not empty, then the field has values
            }

            //Check if field is configured as a dynamic field in the page        
            foreach (KeyValuePair<string, string> keyValue in dynFieldValues)
            {
                if (keyValue.Key == fieldName)
                {
                    if (!String.IsNullOrEmpty(keyValue.Value))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The page field is found case-insensitively. DISTANCE and TRAVELTIME get the configured
        /// unit caption added in parentheses after the field caption. If the field list is null,
        /// the raw fieldName is returned.
        /// </summary>
        public string GetFieldCaption(string fieldName)
        {            
            try
            {
                // Get all page fields
                IList<FieldDefinition> pageFields = DataStructure.GetPageFields(RegistrationType);
                if (pageFields != null)
                {
                    // First throws when no field matches. The empty catch below turns that into
                    // the raw fieldName fallback.
                    FieldDefinition pageField = pageFields.First(x => x.FieldName.ToUpper() == fieldName.ToUpper());    //exception if null
                    if (pageField != null)
                    {
                        // if fieldname is Distance or Traveltime, we add the settings for unit of measure
                        if (fieldName.ToUpper() == "DISTANCE")
                        {
                            return $"{pageField.FieldCaption} ({DataStructure.GetDistanceUnitCaption(MileageDistanceUnit)})";
                        }
                        if (fieldName.ToUpper() == "TRAVELTIME")
                        {
                            return $"{pageField.FieldCaption} ({DataStructure.GetTravelTimeUnitCaption(MileageTravelTimeUnit)})";
                        }

                        return pageField.FieldCaption;
                    }                    
                }
            }
            catch
            { }

            return fieldName;
        }

        /// <summary>
        /// Names outside the fixed list for the current kind count as dynamic, and so does every
        /// name when no kind flag is set. SETTLEMENT is treated as fixed for expense and mileage so
        /// it is never stored as a dynamic value.
        /// </summary>
        public bool IsDynamicField(string fieldName)
        {
            if (IsExpense)
            {
                switch (fieldName)  //fixed fields on the page
                {
                    case "EMPLOYEE NO.":
                    case "DOCUMENT DATE":
                    case "DESCRIPTION":
                    case "DESCRIPTION 2":
                    case "EXPENSE TYPE":
                    case "COUNTRY/REGION":
                    case "CURRENCY":
                    case "AMOUNT":
                    case "SETTLEMENT":  //Ignore when reading settlement data
                        return false;
                }
            }
            else if (IsMileage)
            {
                switch (fieldName)
                {
                    case "EMPLOYEE NO.":
                    case "DOCUMENT DATE":
                    case "DESCRIPTION":
                    case "DESCRIPTION 2":                    
                    case "FROM":
                    case "TO":
                    case "DISTANCE":
                    case "MILEAGE TYPE":
                    case "TRAVELTIME":
                    case "FROM HOME":   
                    case "TO HOME":
                    case "SETTLEMENT":
                        return false;
                }
            }
            else if (IsSettlement)
            {
                switch (fieldName)
                {
                    case "EMPLOYEE NO.":
                    case "S-PREAPPROVAL AMOUNT":
                    case "DESCRIPTION":
                        return false;
                }
            }
            else if (IsPerDiem)
            {
                switch (fieldName)
                {
                    case "EMPLOYEE NO.":
                    case "P-DEPARTURE DATETIME":
                    case "P-RETURN DATETIME":
                    case "P-PER DIEM GROUP":
                    case "P-DESCRIPTION":
                    case "P-DEST. COUNTRY/REG":
                    case "P-AMOUNT":
                    case "P-CURRENCY":
                    case "P-DEP. COUNTRY/REG":
                        return false;
                }
            }
            else if (IsPerDiemDetail)
            {
                switch (fieldName)
                {
                    case "EMPLOYEE NO.":
                    case "PD-DATE":
                    case "PD-DESCRIPTION":
                    case "PD-BREAKFAST":
                    case "PD-LUNCH":
                    case "PD-ACCOMMODATION":
                    case "PD-AMOUNT":
                    case "PD-CURRENCY":
                    case "PD-DINNER":
                    case "PD-DRINKS":
                    case "PD-TRANSPORT":
                    case "PD-ENTERTAINMENT":
                        return false;
                }
            }
            return true;    //If there are further fields configured in the page, the must be dynamic fields
        }

        /// <summary>
        /// The flags are set even when imagePath was not in the list. Only when the list becomes
        /// empty does the icon return to empty.png.
        /// </summary>
        public void ClearImage(string imagePath)
        {
            imageList.Remove(imagePath);
            ImageListIsModified = true;
            AttachmentsIsChanged = true;
            if (!imageList.Any())
            {
                AttachmentImage = ImageSource.FromFile("empty.png");
            }
        }

        /// <summary>
        /// For mileage, index becomes the number of route images already in imageList, and the new
        /// image is inserted at that position. Example: [r1#DalrodexRouteImage,
        /// r2#DalrodexRouteImage, c] gives index 2, so the image goes before c. Otherwise index
        /// stays -1 and the other overload appends.
        /// </summary>
        internal void SetImage(string imageFilePath, bool addToList, bool isAttachmentforMileage)
        {
            int index = -1;
            if (isAttachmentforMileage)
            {
                index = 0;
                foreach (string filePath in imageList)
                {
                    if (IsMileageRouteImage(filePath))
                    {
                        index += 1;
                    }
                }
            }
            SetImage(imageFilePath, "OtherAttachment", addToList, index);
        }
        /// <summary>
        /// Image paths are stored without their extension. Map attachments additionally get the
        /// route-image marker appended. For example, "trip.jpg" as a MapAttachment is stored as
        /// "trip#DalrodexRouteImage".
        /// </summary>
        public void SetImage(string imageFilePath, string attachmentType, bool addToList = true, int index = -1)
        {
            // The path is cut at the first place the extension text occurs anywhere in it, so
            // "trip.jpg" is stored as "trip".
            string imageSuffix = Path.GetExtension(imageFilePath);
            string imageWithoutSuffix = string.IsNullOrEmpty(imageSuffix) ? imageFilePath : imageFilePath.Remove(imageFilePath.IndexOf(imageSuffix));
            string suffix = attachmentType == "MapAttachment" ? "#DalrodexRouteImage" : string.Empty;
            // An index of -1 or past the end appends when addToList is set and otherwise inserts
            // at the front. Example: [r1#DalrodexRouteImage] with index 1 and addToList false
            // places the image first. Inside the range, a map attachment without addToList
            // replaces the entry at index, and every other case inserts there.
            if (index == -1 || index >= imageList.Count())
            {
                if (addToList)
                {
                    imageList.Add(imageWithoutSuffix + suffix);
                }
                else
                {
                    imageList.Insert(0, imageWithoutSuffix + suffix);
                }                
            }
            else
            {
                if (attachmentType == "MapAttachment" & addToList)
                {
                    imageList.Insert(index, imageWithoutSuffix + suffix);
                }
                else if (attachmentType == "MapAttachment")
                {
                    imageList[index] = imageWithoutSuffix + suffix;
                }
                else
                {
                    imageList.Insert(index, imageWithoutSuffix + suffix);
                }                                          
            }
            
            ImageListIsModified = true;
            // Any added image switches the attachment icon to the paper clip image.
            AttachmentImage = DataStructure.GetPaperClipImageSource();
        }
        /// <summary>
        /// Documents are stored with their full path and extension, unlike images, which are stored
        /// without the extension.
        /// </summary>
        public void SetDocument(string documentPath)
        {
            imageList.Add(documentPath);
            ImageListIsModified = true;
            AttachmentImage = DataStructure.GetPaperClipImageSource();
        }

        public void SetSettlementValue(Guid settlementGuid)
        {
            SettlementGuid = settlementGuid;
        }

        /// <summary>
        /// Only file names are compared, case-sensitively. Image names lose their extension first
        /// to match how SetImage stores them, while other files keep theirs to match SetDocument.
        /// Stored map images carry the route marker, so "trip.jpg" does not match
        /// "trip#DalrodexRouteImage".
        /// </summary>
        public bool ContainAttachment(string attachmentFile)
        {
            string mobileFileName = Path.GetFileName(attachmentFile);
            if (DataStructure.IsImageFile(mobileFileName))
            {
                string imageSuffix = Path.GetExtension(mobileFileName);
                mobileFileName = string.IsNullOrEmpty(imageSuffix) ? mobileFileName : mobileFileName.Remove(mobileFileName.IndexOf(imageSuffix));
            }

            foreach (string filePath in imageList)
            {
                string savedFilename = Path.GetFileName(filePath);
                if (mobileFileName == savedFilename)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Null or empty gives false. A single character is read as an integer, so "1" gives true,
        /// "0" gives false and "x" throws and gives false. Longer text goes to Convert.ToBoolean,
        /// which accepts "True" or "false" in any case; "10" throws there and gives false.
        /// </summary>
        public bool GetBooleanValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            string processvalue = value;
            try
            {
                if (processvalue.Length == 1)
                {
                    return Convert.ToInt32(processvalue) != 0;
                }
                return Convert.ToBoolean(processvalue);
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Check if dynamic field exists in expense - fixed fields name as parameter will return false
        /// </summary>
        /// <param name="fieldname"></param>
        /// <returns></returns>
        public bool DynamicFieldExists(string fieldname)
        {
            // Fixed names return false without looking at the page. The page field list is then
            // searched by exact, case-sensitive name.
            if (!IsDynamicField(fieldname))
            {
                return false;
            }

            IList<FieldDefinition> fieldCollection = DataStructure.GetPageFields(RegistrationType);
            return fieldCollection.Any(x => x.FieldName == fieldname);
        }

        /// <summary>
        /// Set the value of a field (fixed or dynamic).
        /// Frage in named fieldnames, then assume it is dynamic field and put field and value in dictionary
        /// </summary>
        /// <param name="fieldname"></param>
        /// <param name="fieldvalue"></param>
        /// <returns></returns>
        public bool SetFieldValue(string fieldname, string fieldvalue)
        {
            // The fixed names here are the expense fields whatever the registration kind is. Any
            // other name is stored only when DynamicFieldExists confirms it. Example: "FROM" on a
            // mileage entry is fixed there, not dynamic, so nothing is stored and false is
            // returned.
            bool isValidField = true;
            switch (fieldname)
            {
                case "DOCUMENT DATE":
                    // Parsed with the current culture; a parse failure is not caught and reaches
                    // the caller.
                    DocumentDate = Convert.ToDateTime(fieldvalue);
                    break;
                case "DESCRIPTION":
                    Description = fieldvalue;
                    break;
                case "COUNTRY/REGION":
                    CountryRegion = fieldvalue;
                    break;                
                case "AMOUNT":
                    Amount = fieldvalue;
                    break;
                case "CURRENCY":
                    CurrencyCode = fieldvalue;
                    break;
                case "EXPENSE TYPE":
                    ExpenseType = fieldvalue;
                    break;
                case "DESCRIPTION 2":
                    Description2 = fieldvalue;
                    break;                
                default:
                    if (DynamicFieldExists(fieldname))
                    {
                        if (dynFieldValues.ContainsKey(fieldname))
                        {
                            dynFieldValues[fieldname] = fieldvalue;
                        }
                        else
                        {
                            dynFieldValues.Add(fieldname, fieldvalue);
                        }
                    }
                    else
                    {
                        isValidField = false;
                    }                    
                    break;
            }
            return isValidField;
        }
    }
}
