/*
 * Loads the current company's field setups, lookup values and field dependencies from the web
 * service and parses them into static lists that every page shares. It also caches the raw XML per
 * company in a file named "Metadata" plus the company Guid plus ".xml". LoadPageDatastructureAsync
 * fetches the three XML texts and hands them to ParseMetadata; on success it writes the cache, and
 * when fetching or parsing fails it reads that cache instead. The query methods then read the
 * lists: page fields per document type, lookup values filtered by primary code and reference
 * codes, and settlement rows from the expenses folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace ZennoRa
{
    /// <summary>
    /// The form definitions of the current company: field setups per document type, the lookup
    /// values of the fields (field data) and the field dependencies, read from the service and
    /// cached on the device per company.
    /// </summary>
    public partial class DataStructure
    {
        /// <summary>
        /// Each list holds one document type's fields sorted by Order. ParseMetadata replaces these
        /// list objects rather than clearing them, so code holding an old list keeps the previous
        /// definitions.
        /// </summary>
        public static List<FieldDefinition> expensePageFields = new List<FieldDefinition>();
        public static List<FieldDefinition> mileagePageFields = new List<FieldDefinition>();
        public static List<FieldDefinition> settlementPageFields = new List<FieldDefinition>();
        public static List<FieldDefinition> perDiemPageFields = new List<FieldDefinition>();
        public static List<FieldDefinition> perDiemDetailPageFields = new List<FieldDefinition>();

        internal static List<DependencyDefinition> pageDependencyValues = new List<DependencyDefinition>();
        /// <summary>
        /// fieldLookupValues groups the FieldData rows by field name, with one LookupValuesForField
        /// per name.
        /// </summary>
        internal static List<LookupValuesForField> fieldLookupValues = new List<LookupValuesForField>();

        /// <summary>
        /// Guids of the companies whose form definitions are cached on the device.
        /// </summary>
        public static List<string> expenseCachedMetadataExist = new List<string>();

        /// <summary>
        /// A field name that a document type's setup holds twice; such a setup can't be used.
        /// </summary>
        public static string DublicatedFieldName { get; set; } = string.Empty;

        /// <summary>
        /// Only a successful parse of service data sets this flag, and only ClearPageDefinitions
        /// resets it; falling back to the cache leaves it as it was.
        /// </summary>
        private static bool metadataReadFromService;

        /// <summary>
        /// Field types that Expense reads dynamic field values by (the FieldTypeEnum numbers).
        /// </summary>
        public enum DimLookupType
        {
            Text = 1,
            Code = 2,
            DecimalInput = 3,
            Boolean = 5,
            Date = 6,
            DateTime = 9,
        }

        private const string MetadataFilePrefix = "Metadata";
        private const string MetadataFileExt = ".xml";

        /// <summary>
        /// For a company Guid g the file name is "Metadata" + g + ".xml"; FindCachedMetadataAsync
        /// reverses this by stripping the prefix and the extension.
        /// </summary>
        private static string MetadataFileName(string companyGuid) => MetadataFilePrefix + companyGuid + MetadataFileExt;

        /// <summary>
        /// True once the current company's form definitions came from the service in this session.
        /// </summary>
        public static bool ReadXmlMetadataFromService()
        {
            return metadataReadFromService;
        }

        /// <summary>
        /// Reads the field setups, field data and dependencies from the service and caches them;
        /// when the service can't give them, the cached ones of the company are used.
        /// </summary>
        public static async Task LoadPageDatastructureAsync()
        {
            // The company is captured before any await, so the check after the downloads can tell
            // whether the user switched company in the meantime.
            string companyGuid = WebCompanyGuid;
            if (string.IsNullOrEmpty(companyGuid))
                return;

            string fieldSetups = string.Empty;
            string fieldData = string.Empty;
            string fieldDependencies = string.Empty;
            try
            {
                // No token is requested when connections are not allowed. An empty token skips the
                // downloads and leads straight to the cache.
                string token = IsConnectionAllowed ? await GetAccessToken() : string.Empty;
                if (!string.IsNullOrEmpty(token))
                {
                    string query = "?userId=" + Uri.EscapeDataString(SessionAppId ?? string.Empty);
                    // A null task from the helper leaves fieldSetups empty.
                    Task<string> setupTask = WebServiceHelper.WebGetFieldSetupAsync(CompanyApiUrl + "GetFieldSetup" + query, token);
                    if (setupTask != null)
                        fieldSetups = await setupTask;
                    // Field data and dependencies are only fetched once the setups came back
                    // non-empty, because without setups nothing would be parsed.
                    if (!string.IsNullOrEmpty(fieldSetups))
                    {
                        fieldData = await WebServiceHelper.WebGetFieldDataAsync(CompanyApiUrl + "GetFieldData" + query, token);
                        fieldDependencies = await WebServiceHelper.WebGetFieldDependenciesAsync(CompanyApiUrl + "GetFieldDependencies" + query, token);
                    }
                }
            }
            catch (Exception)
            {
                // Any failure, even in the later data or dependency download, clears the setups. A
                // partly fetched set is then never parsed, and the cache is used instead.
                fieldSetups = string.Empty;
            }

            // If WebCompanyGuid changed during the awaits, the results belong to the previous
            // company and are dropped without touching the definitions or the cache.
            if (companyGuid != WebCompanyGuid)
                return;

            if (!string.IsNullOrEmpty(fieldSetups) && ParseMetadata(fieldSetups, fieldData, fieldDependencies))
            {
                metadataReadFromService = true;
                // The three texts are stored as the text content of child elements, which XElement
                // escapes, so LoadCachedMetadataAsync gets the same strings back through its
                // string casts.
                var cache = new XElement("Metadata",
                    new XElement("FieldSetupsXml", fieldSetups),
                    new XElement("FieldDataXml", fieldData ?? string.Empty),
                    new XElement("FieldDependenciesXml", fieldDependencies ?? string.Empty));
                try
                {
                    await FileHelper.WriteTextAsync(MetadataFileName(companyGuid), cache.ToString());
                    // The Guid is recorded only after the file has been written. A failed write is
                    // ignored and leaves the parsed definitions in place.
                    if (!expenseCachedMetadataExist.Contains(companyGuid))
                        expenseCachedMetadataExist.Add(companyGuid);
                }
                catch (Exception)
                {
                }
            }
            else
            {
                await LoadCachedMetadataAsync(companyGuid);
            }
        }

        private static async Task LoadCachedMetadataAsync(string companyGuid)
        {
            try
            {
                // Without a cache file, the current definitions stay as they are.
                if (!await FileHelper.ExistsAsync(MetadataFileName(companyGuid)))
                    return;
                XElement cache = XElement.Parse(await FileHelper.ReadTextAsync(MetadataFileName(companyGuid)));
                // A missing FieldSetupsXml element casts to null and makes ParseMetadata fail, so
                // the Guid is added only for a cache that parsed. Read and XML errors are
                // swallowed.
                if (ParseMetadata((string)cache.Element("FieldSetupsXml"), (string)cache.Element("FieldDataXml"), (string)cache.Element("FieldDependenciesXml"))
                    && !expenseCachedMetadataExist.Contains(companyGuid))
                    expenseCachedMetadataExist.Add(companyGuid);
            }
            catch (Exception)
            {
            }
        }

        private static async Task FindCachedMetadataAsync()
        {
            try
            {
                foreach (string file in await FileHelper.GetFilesAsync())
                {
                    if (file.StartsWith(MetadataFilePrefix) && file.EndsWith(MetadataFileExt))
                    {
                        // A name made of "Metadata", a 36-character Guid and ".xml" is 48
                        // characters long, so the substring from index 8 with length 48 - 8 - 4 =
                        // 36 is the Guid. A name that fits the pattern is skipped unless that
                        // middle part parses as a Guid.
                        string guid = file.Substring(MetadataFilePrefix.Length, file.Length - MetadataFilePrefix.Length - MetadataFileExt.Length);
                        if (Guid.TryParse(guid, out _) && !expenseCachedMetadataExist.Contains(guid))
                            expenseCachedMetadataExist.Add(guid);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private static void ClearPageDefinitions()
        {
            // The lists are cleared in place, and the duplicate name and the service flag are
            // reset, so every holder of the current list objects sees them empty.
            expensePageFields.Clear();
            mileagePageFields.Clear();
            settlementPageFields.Clear();
            perDiemPageFields.Clear();
            perDiemDetailPageFields.Clear();
            pageDependencyValues.Clear();
            fieldLookupValues.Clear();
            DublicatedFieldName = string.Empty;
            metadataReadFromService = false;
        }

        /// <summary>
        /// FieldSetups: groups Expense, Mileage, Settlement, PerDiem and PerDiemDetail of FieldSetup
        /// rows, sorted here by Order. FieldDatas: FieldData rows (FieldName, PrimaryCode, Code,
        /// Description, SettlementId, Icon, AttachmentExpectation). FieldDependencies: FieldDependency
        /// rows with DependencyDefinition's values.
        /// </summary>
        private static bool ParseMetadata(string fieldSetupsXml, string fieldDataXml, string fieldDependenciesXml)
        {
            XElement setups;
            try
            {
                // Setups text that cannot be parsed, or whose root is not FieldSetups, returns
                // false before anything changes, so the previous definitions stay.
                setups = XElement.Parse(fieldSetupsXml);
            }
            catch (Exception)
            {
                return false;
            }
            if (setups.Name.LocalName != "FieldSetups")
                return false;

            var lookups = new List<LookupValuesForField>();
            if (!string.IsNullOrEmpty(fieldDataXml))
            {
                try
                {
                    // Descendants finds FieldData rows at any depth. A parse or read error stops
                    // the loop but keeps the rows read so far, and the setups still load.
                    foreach (XElement row in XElement.Parse(fieldDataXml).Descendants().Where(e => e.Name.LocalName == "FieldData"))
                    {
                        string fieldName = ReadRegAttributeString(row, "FieldName", string.Empty);
                        // Rows are grouped by exact field name in document order. For example,
                        // three rows for CURRENCY and one for EXPENSE TYPE give two groups,
                        // holding three values and one value.
                        var values = lookups.FirstOrDefault(l => l.FieldName == fieldName);
                        if (values == null)
                        {
                            values = new LookupValuesForField(fieldName);
                            lookups.Add(values);
                        }
                        values.lookupValues.Add(new LookupDefinition(fieldName, ReadRegAttributeString(row, "PrimaryCode", string.Empty),
                            ReadRegAttributeString(row, "Code", string.Empty), ReadRegAttributeString(row, "Description", string.Empty),
                            ReadRegAttributeGuid(row, "SettlementId", Guid.Empty), ReadRegAttributeString(row, "Icon", string.Empty),
                            ReadRegAttributeInt(row, "AttachmentExpectation", AttachmentExpectationDefinition.NoMessage)));
                    }
                }
                catch (Exception)
                {
                }
            }

            var dependencies = new List<DependencyDefinition>();
            if (!string.IsNullOrEmpty(fieldDependenciesXml))
            {
                try
                {
                    foreach (XElement row in XElement.Parse(fieldDependenciesXml).Descendants().Where(e => e.Name.LocalName == "FieldDependency"))
                    {
                        // Missing attributes fall back to empty strings, the Booelan value type
                        // and the Visible dependency type.
                        dependencies.Add(new DependencyDefinition(ReadRegAttributeString(row, "FieldName", string.Empty), ReadRegAttributeString(row, "FieldValue", string.Empty),
                            ReadRegAttributeInt(row, "FieldValueType", (int)DependencyValueTypeEnum.Booelan), ReadRegAttributeString(row, "ReferenceFieldName", string.Empty),
                            ReadRegAttributeString(row, "ReferenceFieldValue", string.Empty), ReadRegAttributeInt(row, "ReferenceFieldType", (int)DependencyTypeEnum.Visible)));
                    }
                }
                catch (Exception)
                {
                }
            }

            string duplicated = string.Empty;
            // ReadGroup is a local function, so it can record the first duplicated name in the
            // shared duplicated variable across all five groups.
            List<FieldDefinition> ReadGroup(string groupName, int belongsTo)
            {
                var fields = new List<FieldDefinition>();
                XElement group = setups.Elements().FirstOrDefault(e => e.Name.LocalName == groupName);
                // A missing group gives an empty list, which HavePageFields then reports as false.
                if (group == null)
                    return fields;
                foreach (XElement row in group.Elements().Where(e => e.Name.LocalName == "FieldSetup"))
                {
                    string fieldName = ReadRegAttributeString(row, "FieldName", string.Empty);
                    if (string.IsNullOrEmpty(fieldName))
                        continue;
                    // Names are compared exactly here. The first row with a name is kept and later
                    // ones are skipped, and only the first duplicate found is remembered, in the
                    // group order Expense, Mileage, Settlement, PerDiem, PerDiemDetail.
                    if (fields.Any(f => f.FieldName == fieldName))
                    {
                        if (string.IsNullOrEmpty(duplicated))
                            duplicated = fieldName;
                        continue;
                    }
                    var field = new FieldDefinition(fieldName, ReadRegAttributeString(row, "FieldCaption", string.Empty), ReadRegAttributeInt(row, "FieldType", NavDatatype.Text),
                        ReadRegAttributeInt(row, "Length", 0), ReadRegAttributeBool(row, "Mandatory", false), DateTime.Now, belongsTo,
                        ReadRegAttributeString(row, "PrimaryField", string.Empty), ReadRegAttributeBool(row, "Editable", true),
                        ReadRegAttributeBool(row, "DefaultVisibility", true), ReadRegAttributeString(row, "DecimalPlaces", string.Empty), ReadRegAttributeInt(row, "Order", 0));
                    // A field gets lookup values only when a FieldData group has exactly its name.
                    var values = lookups.FirstOrDefault(l => l.FieldName == fieldName);
                    if (values != null)
                        field.LookupValues = values.lookupValues;
                    fields.Add(field);
                }
                // OrderBy is stable, so fields with equal Order keep their XML order. For example,
                // orders 20, 10, 10 put the two 10s first in file order, then 20.
                return fields.OrderBy(f => f.FieldOrder).ToList();
            }

            // Each group replaces its list as soon as it is read; the lookups, dependencies and
            // duplicate name are assigned after the five groups.
            expensePageFields = ReadGroup("Expense", FieldBelongsTo.Expense);
            mileagePageFields = ReadGroup("Mileage", FieldBelongsTo.Mileage);
            settlementPageFields = ReadGroup("Settlement", FieldBelongsTo.Settlement);
            perDiemPageFields = ReadGroup("PerDiem", FieldBelongsTo.PerDiem);
            perDiemDetailPageFields = ReadGroup("PerDiemDetail", FieldBelongsTo.PerDiemDetail);
            fieldLookupValues = lookups;
            pageDependencyValues = dependencies;
            DublicatedFieldName = duplicated;
            return true;
        }

        // ---------------------------------------------------------------- reading the definitions

        public static List<FieldDefinition> GetPageFields(int registrationType)
        {
            // The stored list itself is returned, so a caller that changes it changes the
            // definitions every page reads. An unknown registration type gets a fresh empty list.
            switch (registrationType)
            {
                case FieldBelongsTo.Mileage:
                    return mileagePageFields;
                case FieldBelongsTo.Expense:
                    return expensePageFields;
                case FieldBelongsTo.Settlement:
                    return settlementPageFields;
                case FieldBelongsTo.PerDiem:
                    return perDiemPageFields;
                case FieldBelongsTo.PerDiemDetail:
                    return perDiemDetailPageFields;
            }
            return new List<FieldDefinition>();
        }

        public static bool HavePageFields(int registrationType)
        {
            return GetPageFields(registrationType).Any();
        }

        public static FieldDefinition GetPageField(string fieldName, int registrationType)
        {
            // Names are compared without regard to case here, unlike in IsMandatoryField and
            // HaveCashPrivateCardField.
            return GetPageFields(registrationType).FirstOrDefault(f => string.Equals(f.FieldName, fieldName, StringComparison.OrdinalIgnoreCase));
        }

        private static IEnumerable<FieldDefinition> AllPageFields()
        {
            // Groups are searched in this order, so a name present in several document types
            // resolves to its Expense definition first, then Mileage, and so on.
            return expensePageFields.Concat(mileagePageFields).Concat(settlementPageFields).Concat(perDiemPageFields).Concat(perDiemDetailPageFields);
        }

        private static FieldDefinition FindField(string fieldName)
        {
            return AllPageFields().FirstOrDefault(f => string.Equals(f.FieldName, fieldName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The field's FieldType in any document type's setup; text for an unknown field.
        /// </summary>
        public static byte GetFieldType(string fieldName)
        {
            var field = FindField(fieldName);
            return (byte)(field?.FieldType ?? NavDatatype.Text);
        }

        public static int GetFieldLength(string fieldName, int registrationType)
        {
            // A field that the page lacks gives length 0 here, and IsFieldEditable returns false
            // for it.
            return GetPageField(fieldName, registrationType)?.Length ?? 0;
        }

        public static bool FieldBelongsToPage(int registrationType, string fieldName)
        {
            return GetPageField(fieldName, registrationType) != null;
        }

        public static bool IsFieldEditable(string fieldName, int registrationType)
        {
            var field = GetPageField(fieldName, registrationType);
            return field != null && field.Editable;
        }

        public static bool IsMandatoryField(string fieldName)
        {
            // The match is exact-case over every group and is true when any document type marks
            // the field mandatory.
            return AllPageFields().Any(f => f.FieldName == fieldName && f.Mandatory);
        }

        /// <summary>
        /// A field whose values depend on another field's value (it has a primary field).
        /// </summary>
        public static bool IsRelatedField(string fieldName)
        {
            var field = FindField(fieldName);
            return field != null && !string.IsNullOrEmpty(field.PrimaryField);
        }

        /// <summary>
        /// Only the expense setup is checked, using the exact field name.
        /// </summary>
        public static bool HaveCashPrivateCardField => expensePageFields.Any(f => f.FieldName == Constants.FieldNameCashPrivate);

        internal static List<LookupDefinition> GetFieldLookupValues(string fieldName)
        {
            var values = fieldLookupValues.FirstOrDefault(l => string.Equals(l.FieldName, fieldName, StringComparison.OrdinalIgnoreCase));
            // An unknown field gets a new empty list, so callers can enumerate the result without
            // a null check.
            return values?.lookupValues ?? new List<LookupDefinition>();
        }

        private static IEnumerable<LookupDefinition> MatchingLookupValues(string fieldName, string primaryCode, IList<string> referenceValues)
        {
            bool related = IsRelatedField(fieldName);
            foreach (var value in GetFieldLookupValues(fieldName))
            {
                // For a related field, a null PrimaryCode on either side counts as empty, so
                // values without a primary code match an empty primaryCode. For example, with
                // primary code "A", only values whose PrimaryCode is "A" pass.
                if (related && (value.PrimaryCode ?? string.Empty) != (primaryCode ?? string.Empty))
                    continue;
                // A null or empty reference list does not filter. A non-empty list keeps only the
                // codes it contains; for example, ["1","2"] drops a value with code "3".
                if (referenceValues != null && referenceValues.Any() && !referenceValues.Contains(value.Code))
                    continue;
                yield return value;
            }
        }

        /// <summary>
        /// Fills result with the field's lookup values that fit the primary field's value and the
        /// reference values, as { Code, Description, PrimaryCode } rows after one empty row; stays
        /// empty when no value fits.
        /// </summary>
        public static void GetLookupValues(List<string[]> result, string fieldName, string primaryCode, List<string> referenceValues)
        {
            // The list is cleared first, so a caller can pass the same list again. For example,
            // two fitting values give three rows.
            result.Clear();
            var values = MatchingLookupValues(fieldName, primaryCode, referenceValues).ToList();
            if (!values.Any())
                return;
            result.Add(new string[] { string.Empty, string.Empty, string.Empty });
            foreach (var value in values)
                result.Add(new string[] { value.Code, value.Description, value.PrimaryCode });
        }

        /// <summary>
        /// An empty value, or a field without lookup values, is valid; else the value must be one of
        /// the fitting codes.
        /// </summary>
        public static bool ValidateValueInLookupList(string value, string fieldName, string primaryCode, List<string> referenceValues)
        {
            if (string.IsNullOrEmpty(value) || !GetFieldLookupValues(fieldName).Any())
                return true;
            // A non-empty code that exists for the field but under another primary code, or
            // outside the reference values, is rejected.
            return MatchingLookupValues(fieldName, primaryCode, referenceValues).Any(v => v.Code == value);
        }

        public static string GetLookupDescription(string fieldName, string code)
        {
            if (string.IsNullOrEmpty(code))
                return string.Empty;
            var value = GetFieldLookupValues(fieldName).FirstOrDefault(v => v.Code == code);
            // The code itself is returned when no value matches or the matching description is
            // empty; for example, code "T1" without a description shows "T1".
            return value == null || string.IsNullOrEmpty(value.Description) ? code : value.Description;
        }

        /// <summary>
        /// The user's open settlements, as the start page lists them (whatever its filter), as
        /// { Code, Description, SettlementGuid } rows.
        /// </summary>
        public static IEnumerable<string[]> GetSettlementLookupValues()
        {
            // Each call reads the expenses folder again and copies the rows into a new list.
            return App.ExpensesFolder.DocumentsOfGroup(ExpenseFolder.listGroups.settlement, false).Select(x => new string[] { x.ExternalDocumentNo, x.Description, x.ExpenseId.ToString() }).ToList();
        }

        public static string GetSettlementDescription(Guid settlementGuid)
        {
            if (settlementGuid == Guid.Empty)
                return string.Empty;
            // Both sides use Guid.ToString(), so the comparison sees the same format. For example,
            // code "S-001" with description "Trip" gives "S-001 Trip", and an empty description
            // gives "S-001".
            var value = GetSettlementLookupValues().FirstOrDefault(v => v[2] == settlementGuid.ToString());
            if (value == null)
                return string.Empty;
            return string.IsNullOrEmpty(value[1]) ? value[0] : value[0] + " " + value[1];
        }

        /// <summary>
        /// The attachment expectation of an expense type (ExpenseAttachmentExpectationMessageTypeEnum).
        /// </summary>
        public static byte GetAttachmentExpectationMessageType(string expenseType)
        {
            // The code must match exactly; an unknown expense type gives NoMessage.
            var value = GetFieldLookupValues(Constants.FieldNameExpenseType).FirstOrDefault(v => v.Code == expenseType);
            return (byte)(value?.AttachmentExpectation ?? AttachmentExpectationDefinition.NoMessage);
        }

        /// <summary>
        /// The currency of the device's region, for documents before a company setup is known.
        /// </summary>
        public static string LocationCurrencyCode { get; private set; } = string.Empty;

        public static void GetCurrencyCodeFromLocation()
        {
            try
            {
                // Any failure while reading the region leaves the code empty instead of throwing.
                LocationCurrencyCode = RegionInfo.CurrentRegion.ISOCurrencySymbol;
            }
            catch (Exception)
            {
                LocationCurrencyCode = string.Empty;
            }
        }
    }
}
