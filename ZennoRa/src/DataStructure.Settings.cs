/*
 * Keeps the app's device-side state in XML text files through FileHelper: one settings file, plus
 * per-company and per-session files for addresses and attendees. SaveDalrodexRegSettings writes
 * the static settings properties as attributes, and LoadDalrodexRegSettings reads them back. The
 * ReadRegAttribute helpers return the given default for any missing or unparsable value. The
 * address and attendee lists are shared static lists: their Load methods refill them from file,
 * and each change writes the whole list back. Pinned lookup values sit in an in-memory dictionary
 * keyed by field name and filter, and attachment deletion also removes a file's image and
 * thumbnail siblings.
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
    /// Settings kept on the device, the user's address and attendee lists and the pinned values.
    /// </summary>
    public partial class DataStructure
    {
        /// <summary>
        /// The settings file: one DalrodexSettings element whose attributes are the settings; the
        /// password, PIN code and work-account token are encrypted. Companies of the login setups are
        /// its Company children (Key attribute, the company's XML as value).
        /// </summary>
        private const string SettingsFileName = "DalrodexSettings.xml";
        /// <summary>
        /// Key handed to FileHelper for the password, PIN code and token attributes. Decrypt turns
        /// a failed or null decryption into an empty string, so stored secrets that cannot be read
        /// back act as if nothing was stored.
        /// </summary>
        private const string SettingsEncryptionKey = "ZennoRa.DalrodexSettings";

        /// <summary>
        /// The name is built on every access, so it follows the WebCompanyGuid in effect when the
        /// file is read or written.
        /// </summary>
        public static string FileNameDefaultValues => "DefaultValues" + WebCompanyGuid + ".xml";
        public static string FileNamePinnedValues => "PinnedValues" + WebCompanyGuid + ".xml";
        /// <summary>
        /// Built from SessionAppId at call time, so each session value has its own address file,
        /// and likewise the attendee file below.
        /// </summary>
        private static string FileNameAddresses => "MileageAddresses" + SessionAppId + ".xml";
        private static string FileNameAttendees => "Attendees" + SessionAppId + ".xml";

        public static bool SaveImageInCameraRoll { get; set; }
        public static bool AskToSaveImageInPhotos { get; set; } = true;
        public static bool ShowQuickImageDescriptionDialog { get; set; } = true;
        public static int MaxNumberOfPinnedValues { get; set; } = 5;

        /// <summary>
        /// Index in DeleteHistoryValues: how long sent documents stay on the device.
        /// </summary>
        public static int DeleteSentItemsIndex { get; set; } = 2;

        /// <summary>
        /// The keys are the values DeleteSentItemsIndex may hold; the default index 2 maps to "1
        /// month".
        /// </summary>
        public static readonly IDictionary<int, string> DeleteHistoryValues = new Dictionary<int, string>
        {
            { 0, "1 week" }, { 1, "2 weeks" }, { 2, "1 month" }, { 3, "3 months" }, { 4, "6 months" }, { 5, "1 year" },
        };

        public static string GetDeleteHistoryString()
        {
            // An index with no entry, such as 9 from an edited settings file, gives an empty
            // string instead of throwing.
            return DeleteHistoryValues.TryGetValue(DeleteSentItemsIndex, out string text) ? text : string.Empty;
        }

        /// <summary>
        /// QuickExpenseType of the quick expense tile.
        /// </summary>
        public static int QuickExpenseIsType { get; set; } = QuickExpenseType.Camera;

        /// <summary>
        /// Builds the whole file anew from the current static values, so an attribute not set here
        /// is absent from the next file.
        /// </summary>
        public static async Task SaveDalrodexRegSettings()
        {
            var root = new XElement("DalrodexSettings");
            root.SetAttributeValue("AppUserId", AppUserId);
            // When RememberPassword is false an empty string is stored, which Encrypt leaves
            // unencrypted and a later load reads back as an empty password.
            root.SetAttributeValue("AppUserPassword", Encrypt(RememberPassword ? AppUserPassword : string.Empty));
            root.SetAttributeValue("AppUserPinCode", Encrypt(AppUserPinCode));
            root.SetAttributeValue("WindowsAccessToken", Encrypt(windowsAccessToken));
            root.SetAttributeValue("UseWindowsLogin", UseWindowsLogin);
            root.SetAttributeValue("IsLoggedIn", isLoggedIn);
            root.SetAttributeValue("PinCodeAttemptCount", PinCodeAttemptCount);
            root.SetAttributeValue("TouchIdEnabled", TouchIdEnabled);
            root.SetAttributeValue("RememberPassword", RememberPassword);
            // Written in the invariant "s" form so ReadRegAttributeDateTime parses it with the
            // invariant culture; the DateTime kind is not stored.
            root.SetAttributeValue("LastLogoutTime", LastLogoutTime.ToString("s", CultureInfo.InvariantCulture));
            root.SetAttributeValue("DemoMode", DemoMode);
            root.SetAttributeValue("UserName", UserName);
            root.SetAttributeValue("WebCompanyGuid", WebCompanyGuid);
            root.SetAttributeValue("CurrentCompanyName", CurrentCompanyName);
            root.SetAttributeValue("DelegateForID", DelegateForId);
            root.SetAttributeValue("WiFiOnlyConnection", WiFiOnlyConnection);
            root.SetAttributeValue("ForceConnectionOffline", ForceConnectionOffline);
            root.SetAttributeValue("SaveImageInCameraRoll", SaveImageInCameraRoll);
            root.SetAttributeValue("AskToSaveImageInPhotos", AskToSaveImageInPhotos);
            root.SetAttributeValue("ShowQuickImageDescriptionDialog", ShowQuickImageDescriptionDialog);
            root.SetAttributeValue("MaxNumberOfPinnedValues", MaxNumberOfPinnedValues);
            root.SetAttributeValue("DeleteSentItemsIndex", DeleteSentItemsIndex);
            root.SetAttributeValue("HaveSeenHistoryChanges", HaveSeenHistoryChanges);
            root.SetAttributeValue("HomePageActionIndex", HomePageActionIndex);
            root.SetAttributeValue("QuickExpenseIsType", QuickExpenseIsType);
            // A string passed as element content becomes escaped text, so each company's XML is
            // stored as the text of its Company element and comes back whole through
            // company.Value.
            foreach (var company in companyList)
                root.Add(new XElement("Company", new XAttribute("Key", company.Key), company.Value));
            // The file is written only after the whole tree is built, in one call.
            await FileHelper.WriteTextAsync(SettingsFileName, root.ToString());
        }

        /// <summary>
        /// Reads the settings file back; the selected company gets its setups from its entry in the
        /// kept company list. Also finds the companies whose form definitions are cached.
        /// </summary>
        public static async Task LoadDalrodexRegSettings()
        {
            // Runs before the existence check, so cached companies are found even when no settings
            // file exists yet.
            await FindCachedMetadataAsync();
            // With no file, or with text that does not parse, every property keeps its current
            // value, which on first start means its initializer.
            if (!await FileHelper.ExistsAsync(SettingsFileName))
                return;
            XElement root;
            try
            {
                root = XElement.Parse(await FileHelper.ReadTextAsync(SettingsFileName));
            }
            catch (Exception)
            {
                return;
            }
            // Each default matches the property's initializer where one is shown, e.g. 5 pinned
            // values and delete index 2, so a missing attribute behaves like a fresh install.
            AppUserId = ReadRegAttributeString(root, "AppUserId", string.Empty);
            // An empty attribute skips decryption and yields an empty string.
            AppUserPassword = Decrypt(ReadRegAttributeString(root, "AppUserPassword", string.Empty));
            AppUserPinCode = Decrypt(ReadRegAttributeString(root, "AppUserPinCode", string.Empty));
            windowsAccessToken = Decrypt(ReadRegAttributeString(root, "WindowsAccessToken", string.Empty));
            UseWindowsLogin = ReadRegAttributeBool(root, "UseWindowsLogin", false);
            isLoggedIn = ReadRegAttributeBool(root, "IsLoggedIn", false);
            PinCodeAttemptCount = ReadRegAttributeInt(root, "PinCodeAttemptCount", 0);
            TouchIdEnabled = ReadRegAttributeBool(root, "TouchIdEnabled", false);
            RememberPassword = ReadRegAttributeBool(root, "RememberPassword", true);
            LastLogoutTime = ReadRegAttributeDateTime(root, "LastLogoutTime", DateTime.MinValue);
            DemoMode = ReadRegAttributeBool(root, "DemoMode", false);
            UserName = ReadRegAttributeString(root, "UserName", string.Empty);
            WiFiOnlyConnection = ReadRegAttributeBool(root, "WiFiOnlyConnection", false);
            ForceConnectionOffline = ReadRegAttributeBool(root, "ForceConnectionOffline", false);
            SaveImageInCameraRoll = ReadRegAttributeBool(root, "SaveImageInCameraRoll", false);
            AskToSaveImageInPhotos = ReadRegAttributeBool(root, "AskToSaveImageInPhotos", true);
            ShowQuickImageDescriptionDialog = ReadRegAttributeBool(root, "ShowQuickImageDescriptionDialog", true);
            MaxNumberOfPinnedValues = ReadRegAttributeInt(root, "MaxNumberOfPinnedValues", 5);
            DeleteSentItemsIndex = ReadRegAttributeInt(root, "DeleteSentItemsIndex", 2);
            HaveSeenHistoryChanges = ReadRegAttributeBool(root, "HaveSeenHistoryChanges", true);
            HomePageActionIndex = ReadRegAttributeInt(root, "HomePageActionIndex", -1);
            QuickExpenseIsType = ReadRegAttributeInt(root, "QuickExpenseIsType", QuickExpenseType.Camera);

            // The list is rebuilt from the file; a Company element with no Key is dropped, and a
            // repeated key keeps the later value.
            companyList.Clear();
            foreach (XElement company in root.Elements("Company"))
            {
                string key = ReadRegAttributeString(company, "Key", string.Empty);
                if (!string.IsNullOrEmpty(key))
                    companyList[key] = company.Value;
            }

            // The lookup key is the company guid, or the guid plus ";" plus the delegate id when
            // one is set, e.g. guid A and delegate 7 give "A;7".
            string guid = ReadRegAttributeString(root, "WebCompanyGuid", string.Empty);
            string delegateId = ReadRegAttributeString(root, "DelegateForID", string.Empty);
            string currentKey = string.IsNullOrEmpty(delegateId) ? guid : guid + ";" + delegateId;
            // Setups are applied only when a guid was stored and the list has an entry for that
            // key; otherwise the earlier setups stay in place.
            if (!string.IsNullOrEmpty(guid) && companyList.TryGetValue(currentKey, out string companyXml))
                ParseAndSetCompanyValueXML(companyXml);
            // Assigned after the setups are parsed and whether or not an entry was found. From
            // here on the default and pinned value file names use this guid.
            WebCompanyGuid = guid;
            // The fallback is the current name, so a missing attribute keeps whatever name was
            // already set, including one set while the setups were parsed.
            CurrentCompanyName = ReadRegAttributeString(root, "CurrentCompanyName", CurrentCompanyName);
            DelegateForId = delegateId;
        }

        private static string Encrypt(string value)
        {
            // Null and empty stay empty and are never encrypted, matching Decrypt's shortcut for
            // empty input.
            return string.IsNullOrEmpty(value) ? string.Empty : FileHelper.EncryptString(value, SettingsEncryptionKey);
        }

        private static string Decrypt(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            // Any decryption exception or null result becomes an empty string, so a damaged value
            // reads like an absent one.
            try
            {
                return FileHelper.DecryptString(value, SettingsEncryptionKey) ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        // ---------------------------------------------------------------- reading XML attributes

        public static string ReadRegAttributeString(XElement element, string attributeName, string defaultValue)
        {
            // A null element or missing attribute gives the default; an attribute that exists but
            // is empty returns "" instead.
            XAttribute attribute = element?.Attribute(attributeName);
            return attribute == null ? defaultValue : attribute.Value;
        }

        /// <summary>
        /// Accepts "1"/"0" and "true"/"false" in any case.
        /// </summary>
        public static bool ReadRegAttributeBool(XElement element, string attributeName, bool defaultValue)
        {
            // Passing null as the default lets a missing attribute and a blank one both fall
            // through to defaultValue. Example: " TRUE " trims to "TRUE", which bool.TryParse
            // accepts as true, while "yes" gives the default.
            string value = ReadRegAttributeString(element, attributeName, null);
            if (string.IsNullOrWhiteSpace(value))
                return defaultValue;
            value = value.Trim();
            if (value == "1")
                return true;
            if (value == "0")
                return false;
            return bool.TryParse(value, out bool result) ? result : defaultValue;
        }

        public static int ReadRegAttributeInt(XElement element, string attributeName, int defaultValue)
        {
            string value = ReadRegAttributeString(element, attributeName, null);
            // A null value makes TryParse fail, giving the default. NumberStyles.Integer allows
            // surrounding whitespace and a sign but not group separators, so "1,000" also gives
            // the default.
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result) ? result : defaultValue;
        }

        public static Guid ReadRegAttributeGuid(XElement element, string attributeName, Guid defaultValue)
        {
            string value = ReadRegAttributeString(element, attributeName, null);
            // Callers that pass Guid.NewGuid() as the default get a fresh id for each entry
            // lacking a valid Id, and that id changes on every load until the list is saved.
            return Guid.TryParse(value, out Guid result) ? result : defaultValue;
        }

        /// <summary>
        /// Dates are written in the invariant "s" form; other forms are read in the invariant culture.
        /// </summary>
        public static DateTime ReadRegAttributeDateTime(XElement element, string attributeName, DateTime defaultValue)
        {
            string value = ReadRegAttributeString(element, attributeName, null);
            if (string.IsNullOrWhiteSpace(value))
                return defaultValue;
            // DateTimeStyles.None leaves the parsed value's kind unspecified for the "s" form.
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime result) ? result : defaultValue;
        }

        // ---------------------------------------------------------------- addresses

        public static List<MileageAddress> mileageAddressList = new List<MileageAddress>();

        public static async Task LoadAddressFileAsync()
        {
            // Cleared before the try, so a missing or unreadable file leaves an empty list. An
            // error inside the loop keeps the entries already added, because the catch swallows
            // it.
            mileageAddressList.Clear();
            try
            {
                if (!await FileHelper.ExistsAsync(FileNameAddresses))
                    return;
                XElement root = XElement.Parse(await FileHelper.ReadTextAsync(FileNameAddresses));
                foreach (XElement element in root.Elements("Address"))
                {
                    // Arguments go in the constructor's order: name, details, home flag, id,
                    // pinned flag.
                    var address = new MileageAddress(ReadRegAttributeString(element, "Name", string.Empty), ReadRegAttributeString(element, "Details", string.Empty),
                        ReadRegAttributeBool(element, "Home", false), ReadRegAttributeGuid(element, "Id", Guid.NewGuid()), ReadRegAttributeBool(element, "Pinned", false));
                    address.AddressLocation = ReadRegAttributeString(element, "Location", string.Empty);
                    address.AddressReferenceId = ReadRegAttributeString(element, "ReferenceId", string.Empty);
                    address.AddressUrl = ReadRegAttributeString(element, "Url", string.Empty);
                    mileageAddressList.Add(address);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns FileHelper's task directly and always writes the full list. Bool attributes come
        /// out as "true"/"false" and ids in standard guid form, both of which the Read helpers
        /// accept.
        /// </summary>
        public static Task SaveAddressFileAsync()
        {
            var root = new XElement("Addresses");
            foreach (var address in mileageAddressList)
            {
                root.Add(new XElement("Address",
                    new XAttribute("Id", address.Id),
                    new XAttribute("Name", address.AddressName ?? string.Empty),
                    new XAttribute("Details", address.AddressDetails ?? string.Empty),
                    new XAttribute("Location", address.AddressLocation ?? string.Empty),
                    new XAttribute("ReferenceId", address.AddressReferenceId ?? string.Empty),
                    new XAttribute("Url", address.AddressUrl ?? string.Empty),
                    new XAttribute("Home", address.HomeAddress),
                    new XAttribute("Pinned", address.Pinned)));
            }
            return FileHelper.WriteTextAsync(FileNameAddresses, root.ToString());
        }

        /// <summary>
        /// Keeps a used address in the user's list, once.
        /// </summary>
        public static async Task AddAddressToList(MileageAddress address)
        {
            // Null and empty addresses are never stored.
            if (address == null || MileageAddress.IsEmpty(address))
                return;
            // A match by Id or by AreEqual counts as already kept; the existing entry is left as
            // it is, not updated from the argument.
            if (mileageAddressList.Any(a => a.Id == address.Id || MileageAddress.AreEqual(a, address)))
                return;
            // The list gets its own new object, filled by CopyFrom. The Id is checked again
            // afterwards so the stored entry cannot keep Guid.Empty.
            var copy = new MileageAddress(address.AddressName, address.AddressDetails, address.HomeAddress, address.Id == Guid.Empty ? Guid.NewGuid() : address.Id, address.Pinned);
            copy.CopyFrom(address);
            if (copy.Id == Guid.Empty)
                copy.Id = Guid.NewGuid();
            mileageAddressList.Add(copy);
            // Every addition is written to the file at once.
            await SaveAddressFileAsync();
        }

        /// <summary>
        /// Makes this address the one home address of the list.
        /// </summary>
        public static async Task AddHomeAddress(MileageAddress address)
        {
            if (address == null)
                return;
            // Clearing every flag first and setting exactly one below leaves a single home address
            // in the list.
            foreach (var a in mileageAddressList)
                a.HomeAddress = false;
            // When a listed entry matches, only its flag changes; its name and details are not
            // taken from the argument.
            var existing = mileageAddressList.FirstOrDefault(a => a.Id == address.Id || MileageAddress.AreEqual(a, address));
            if (existing == null)
            {
                existing = new MileageAddress(address.AddressName, address.AddressDetails, true, address.Id == Guid.Empty ? Guid.NewGuid() : address.Id, address.Pinned);
                existing.AddressLocation = address.AddressLocation;
                existing.AddressReferenceId = address.AddressReferenceId;
                existing.AddressUrl = address.AddressUrl;
                // A new home address goes to the head of the list.
                mileageAddressList.Insert(0, existing);
            }
            existing.HomeAddress = true;
            await SaveAddressFileAsync();
        }

        public static bool HaveHomeAddress => mileageAddressList.Any(a => a.HomeAddress);

        public static string GetHomeAddress()
        {
            var home = mileageAddressList.FirstOrDefault(a => a.HomeAddress);
            // Without a home address the result is an empty string.
            return home == null ? string.Empty : home.GetName();
        }

        public static bool IsAddressHomeAddress(MileageAddress address)
        {
            // Compares with AreEqual only, not by Id, so a copy with another Id but equal fields
            // still counts.
            return address != null && mileageAddressList.Any(a => a.HomeAddress && MileageAddress.AreEqual(a, address));
        }

        /// <summary>
        /// A copy of the listed address with these details, or a new address holding them.
        /// </summary>
        public static MileageAddress FindAddressInfoFromAddressDetails(string addressDetails)
        {
            // Details are normalized with FormatDetails before the comparison, and null becomes
            // "", so a match needs the listed details to be stored in that same form.
            string details = MileageAddress.FormatDetails(addressDetails ?? string.Empty);
            var listed = mileageAddressList.FirstOrDefault(a => a.AddressDetails == details);
            // A new object is returned in both cases. It is filled from the listed entry when one
            // matches, and otherwise parsed from the details with SetAddressFromPageField.
            var address = new MileageAddress(string.Empty, details, false, Guid.NewGuid());
            if (listed != null)
                address.CopyFrom(listed);
            else
                address.SetAddressFromPageField(details);
            return address;
        }

        // ---------------------------------------------------------------- attendees

        /// <summary>
        /// The user's saved attendees, offered again when attendees are added.
        /// </summary>
        public static List<AttendeeDetail> attendeeList = new List<AttendeeDetail>();

        public static async Task LoadAttendeesFileAsync()
        {
            // Same pattern as the address file: cleared first, errors swallowed, entries read
            // before an error kept.
            attendeeList.Clear();
            try
            {
                if (!await FileHelper.ExistsAsync(FileNameAttendees))
                    return;
                XElement root = XElement.Parse(await FileHelper.ReadTextAsync(FileNameAttendees));
                foreach (XElement element in root.Elements("Attendee"))
                {
                    // A missing or unparsable Type falls back to AttendeeType.Employee.
                    var attendee = new AttendeeDetail(ReadRegAttributeGuid(element, "Id", Guid.NewGuid()), ReadRegAttributeString(element, "Name", string.Empty),
                        ReadRegAttributeString(element, "Company", string.Empty), ReadRegAttributeInt(element, "Type", AttendeeType.Employee));
                    attendee.Email = ReadRegAttributeString(element, "Email", string.Empty);
                    attendee.Address = ReadRegAttributeString(element, "Address", string.Empty);
                    attendeeList.Add(attendee);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Always writes the full list, replacing the file.
        /// </summary>
        private static Task SaveAttendeesFileAsync()
        {
            var root = new XElement("Attendees");
            foreach (var attendee in attendeeList)
            {
                root.Add(new XElement("Attendee",
                    new XAttribute("Id", attendee.Id),
                    new XAttribute("Name", attendee.Name ?? string.Empty),
                    new XAttribute("Company", attendee.Company ?? string.Empty),
                    new XAttribute("Email", attendee.Email ?? string.Empty),
                    new XAttribute("Address", attendee.Address ?? string.Empty),
                    new XAttribute("Type", attendee.Type)));
            }
            return FileHelper.WriteTextAsync(FileNameAttendees, root.ToString());
        }

        /// <summary>
        /// Adds a document's attendees to the saved ones and keeps the list on the device.
        /// </summary>
        public static async void SaveAttendeeSelectionList(IList<AttendeeDetail> selection)
        {
            // An attendee counts as known by equal Id, or by equal Name and Company together. New
            // ones are added as the caller's own objects.
            foreach (var attendee in selection)
            {
                bool known = attendeeList.Any(a => a.Id == attendee.Id || (a.Name == attendee.Name && a.Company == attendee.Company));
                if (!known)
                    attendeeList.Add(attendee);
            }
            // A failed write is swallowed, so the in-memory list can hold attendees the file lacks
            // until the next successful save.
            try
            {
                await SaveAttendeesFileAsync();
            }
            catch (Exception)
            {
            }
        }

        public static async Task DeleteAttendeeFromList(ContactDescription contact)
        {
            // Removes every entry with the contact's Id, then rewrites the file.
            attendeeList.RemoveAll(a => a.Id == contact.Id);
            await SaveAttendeesFileAsync();
        }

        // ---------------------------------------------------------------- pinned lookup values

        internal static Dictionary<PinPair, PinnedValueDefinition> pinnedValues = new Dictionary<PinPair, PinnedValueDefinition>();

        public static void AddPinnedValue(string fieldName, string fieldFilter, SearchDescription pinnedValue)
        {
            // Finds the key by comparing FieldName and FieldFilter, so a new pair with the same
            // field and filter reuses the existing entry.
            var key = pinnedValues.Keys.FirstOrDefault(k => k.FieldName == fieldName && k.FieldFilter == fieldFilter);
            if (key == null)
            {
                key = new PinPair(fieldName, fieldFilter);
                // The first value for a field and filter pair creates an empty definition, which
                // then receives the value like any later one.
                pinnedValues[key] = new PinnedValueDefinition();
            }
            pinnedValues[key].AddValue(pinnedValue);
        }

        public static void DeleteAllPinnedValues()
        {
            // Clears memory only; nothing is written to a file here.
            pinnedValues.Clear();
        }

        // ---------------------------------------------------------------- files of documents

        public static async Task DeleteAttachmentFileAsync(string filename)
        {
            // Null or empty names are ignored.
            if (string.IsNullOrEmpty(filename))
                return;
            try
            {
                if (await FileHelper.ExistsAsync(filename))
                    await FileHelper.DeleteFileAsync(filename);
                // ChangeExtension replaces the last extension, so for "a.pdf" the siblings "a"
                // plus each constant's extension are checked. The != test skips the file deleted
                // just above.
                foreach (string extension in new[] { Constants.NameImageFileExt, Constants.NameThumbnailFileExt })
                {
                    string file = System.IO.Path.ChangeExtension(filename, extension);
                    if (file != filename && await FileHelper.ExistsAsync(file))
                        await FileHelper.DeleteFileAsync(file);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Lower-case extensions with their dot, compared against a lower-cased name.
        /// </summary>
        public static readonly List<string> AllowedImageExtensionList = new List<string> { ".jpg", ".jpeg", ".png", ".gif", ".bmp" };

        public static bool IsImageFile(string filename)
        {
            if (string.IsNullOrEmpty(filename))
                return false;
            // Lower-casing lets "IMG.JPG" match ".jpg". Only the ending counts, so "x.tar.png" is
            // an image while a bare "jpg" without a dot is not.
            string lower = filename.ToLowerInvariant();
            return AllowedImageExtensionList.Any(ext => lower.EndsWith(ext));
        }
    }
}
