/*
 * Builds XML packages for expense, mileage, settlement and per-diem documents, sends them to the
 * online service, and updates the document's local status from the reply. SendDocumentEntirely
 * picks a package builder by document kind and writes the package to a temporary file.
 * CreateMultiContentList bundles that file with image attachments, and the bundle is posted. The
 * temporary file is then deleted, and the parsed reply or error index is mapped onto
 * ExpenseStatus, NumberOfSendAttempt, DocumentNeedToFinishSyncWithOnline and flags on
 * App.ExpensesFolder.expenseInfoPart. SendDeleteExpense and SendRecocileExpense follow the same
 * send-then-set-status pattern for deprecation and reconcile requests. Allocations and per-diem
 * details are built by calling the same builders on child Expense objects and parsing their string
 * output back into elements.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Xml.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

using ExifLib;
using System.ComponentModel;
using System.IO;
using System.Linq;



namespace ZennoRa
{
    public partial class Expense : INotifyPropertyChanged
    {
        /// <summary>
        /// Posts the deprecation package from CreateDeletePackage and advances the status only for
        /// a reply the code accepts. Status 10 becomes 11 and status 12 becomes 0. Any other
        /// status, or a reply with none of the three markers, leaves ExpenseStatus unchanged.
        /// </summary>
        private async Task SendDeleteExpense(string token)
        {
            string body = CreateDeletePackage(); // DeleteExpence
            string uriState = DataStructure.WebDalrodexOnlineUrl + "/api/" + DataStructure.WebApiOnlineUrlVersion + "/company/" + DataStructure.WebCompanyGuid + "/App/deprecated";
            String responseString = await WebServiceHelper.WebSendDeprecatedDocumentAsync(body, uriState, token);
            // These are substring checks, so a reply with "OK" anywhere in its text counts. A
            // not-found or unable-to-deprecate reply is handled exactly like success, so the local
            // status still moves on.
            if (responseString.Contains("OK") || responseString.Contains("-NOT-FOUND") || responseString.Contains("-UNABLE-DEPR"))
            {
                switch (this.ExpenseStatus)
                {
                    case 10:
                        this.ExpenseStatus = 11;
                        break;
                    case 12:
                        this.ExpenseStatus = 0;
                        break;
                }
            }

        }
        /// <summary>
        /// Sends this document's reconciled flag as query-string values and expects an XML reply
        /// whose text value is the new document version GUID. Whether or not a version comes back,
        /// the status ends at 18.
        /// </summary>
        private async Task SendRecocileExpense(string token)
        {
            var expenseId = this.ExpenseId.ToString();
            // bool.ToString yields "True" or "False", and that text is what the query string
            // carries.
            var reconciled = this.IsReconciled.ToString();
            var documentTypeEnum = String.Empty;
            // A RegistrationType outside the four handled kinds leaves documentTypeEnum empty, so
            // the request is sent with an empty documentTypeEnum value.
            switch (this.RegistrationType)
            {
                case DataStructure.EM_REGISTRATIONTYPE_EXPENSE:
                    documentTypeEnum = "Expense";
                    break;
                case DataStructure.EM_REGISTRATIONTYPE_MILEAGE:
                    documentTypeEnum = "Mileage";
                    break;
                case DataStructure.EM_REGISTRATIONTYPE_SETTLEMENT:
                    documentTypeEnum = "Settlement";
                    break;
                case DataStructure.EM_REGISTRATIONTYPE_PERDIEM:
                    documentTypeEnum = "PerDiem";
                    break;
            }
            string textReturn = await WebServiceHelper.WebSendReconcileAsync(DataStructure.WebDalrodexOnlineUrl + "/api/" + DataStructure.WebApiOnlineUrlVersion + "/company/" + DataStructure.WebCompanyGuid + "/App/ReconcileHistoryDocument?documentId=" + expenseId + "&Reconciled=" + reconciled + "&documentTypeEnum=" + documentTypeEnum, token);

            string newDocumentVersionNo = String.Empty;
            // A reply that is not valid XML, or is null, makes XElement.Parse throw. The empty
            // catch absorbs this and leaves newDocumentVersionNo empty, so the else branch runs.
            try
            {
                newDocumentVersionNo = XElement.Parse(textReturn).Value;
            }
            catch
            {
            }
            // Both branches set status 18; only the version number depends on a parsed reply.
            // Guid.Parse throws on text that is not a GUID, and nothing here catches that.
            if (!String.IsNullOrEmpty(newDocumentVersionNo))
            {
                this.DocumentVersionNo = Guid.Parse(newDocumentVersionNo);
                this.ExpenseStatus = 18;
            }
            else
            {
                this.ExpenseStatus = 18;
            }

        }

        /// <summary>
        /// Returns a list of [content type, path] pairs for the multipart upload. The document file
        /// always comes first, followed by one entry for each attachment found on disk. Returns
        /// null when package text is given without a file name, or when the document file does not
        /// exist after the write step. With empty fileStr nothing is written, but an already
        /// existing file with that name is still used.
        /// </summary>
        private async Task<IList<string[]>> CreateMultiContentList(string fileStr, string documentFileName, string documentDataType)
        {
            try
            {
                if (!String.IsNullOrEmpty(fileStr))
                {
                    if (!String.IsNullOrEmpty(documentFileName))
                    {
                        await FileHelper.WriteTextAsync(documentFileName, fileStr);
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            catch
            {
            }

            if (!await FileHelper.ExistsAsync(documentFileName)) return null;

            var multiContentList = new List<string[]>();
            var documentFileContent = new string[] { documentDataType, documentFileName };
            multiContentList.Add(documentFileContent);

            // Tracks whether a map image was already added, so a mileage document carries at most
            // one MapAttachment.
            bool haveMapAttachment = false;
            foreach (string imgfile in this.imageList)
            {
                var attachmentType = (IsMileageRouteImage(imgfile)) ? "MapAttachment" : "OtherAttachment";
                var attachmentPath = GetOrgRouteImageFilename(imgfile);
                // For a path without an extension, each allowed image extension is tried in list
                // order, and the first one whose file exists is used. Existence is checked by file
                // name only, while the full path with its extension is what goes into the list.
                bool noExtension = string.IsNullOrEmpty(System.IO.Path.GetExtension(attachmentPath));
                string attachmentFilePath = string.Empty;
                if (noExtension)
                {
                    foreach (var extension in DataStructure.AllowedImageExtensionList)
                    {
                        var filepath = attachmentPath + extension;
                        if (await FileHelper.ExistsAsync(System.IO.Path.GetFileName(filepath)))
                        {
                            attachmentFilePath = filepath;
                            break;
                        }
                    }
                }
                else
                {
                    attachmentFilePath = attachmentPath;
                }
                // Attachments whose file cannot be found are skipped rather than failing the whole
                // send.
                if (await FileHelper.ExistsAsync(System.IO.Path.GetFileName(attachmentFilePath)))
                {
                    // Mileage adds its first map image, and adds other images only when
                    // AllowMileageAttachment is set. Non-mileage documents add every found image
                    // with its type.
                    if (this.IsMileage)
                    {
                        if ((attachmentType == "MapAttachment" && !haveMapAttachment)
                        || (attachmentType == "OtherAttachment" && DataStructure.AllowMileageAttachment))
                        {
                            var attachment = new string[] { attachmentType, attachmentFilePath };
                            multiContentList.Add(attachment);
                            if (!haveMapAttachment && attachmentType == "MapAttachment")
                            {
                                haveMapAttachment = true;
                            }
                        }
                    }
                    else
                    {
                        var attachment = new string[] { attachmentType, attachmentFilePath };
                        multiContentList.Add(attachment);
                    }
                }
                // With AllowMileageAttachment off, a mileage document stops after the first image
                // whether or not it was added. For example, if the first image is an
                // OtherAttachment, a map image later in imageList is never considered.
                if (IsMileage && !DataStructure.AllowMileageAttachment) break;
            }
            return multiContentList;
        }
        /// <summary>
        /// Sends the whole document with its attachments and turns the reply into local state. When
        /// settlementCompleted is true and the reply parses, only DocumentCompleted is set and the
        /// normal success handling is skipped.
        /// </summary>
        private async Task SendDocumentEntirely(string token, bool settlementCompleted = false)
        {
            string bodyPackageString = string.Empty;
            string uriString = string.Empty;
            string fileNameTemp = string.Empty;

            string documentDataType = string.Empty;
            // The branches are tested in order: mileage, expense, settlement, per diem. If none
            // matches, bodyPackageString stays empty and the final else marks the document for
            // resync. Settlement posts to a V2 endpoint with updatetype=ItemOnly; the other kinds
            // use updatetype=all.
            if (this.IsMileage)
            {
                documentDataType = "MileageData";
                bodyPackageString = this.CreateMileagePackage();
                // Each send gets a fresh GUID-based temporary file name, so two packages never
                // share a file.
                fileNameTemp = "SendDoc" + Guid.NewGuid().ToString() + ".mileage";
                uriString = DataStructure.WebDalrodexOnlineUrl + "/api/" + DataStructure.WebApiOnlineUrlVersion + "/company/" + DataStructure.WebCompanyGuid + "/App/Mileage/AppReceiveMileageEntirely?userId=" + DataStructure.SessionAppId + "&updatetype=all&source=App";
            }
            else if (IsExpense)
            {
                documentDataType = "ExpenseData";
                bodyPackageString = CreateExpensePackage();
                fileNameTemp = "SendDoc" + Guid.NewGuid().ToString() + ".expense";
                uriString = DataStructure.WebDalrodexOnlineUrl + "/api/" + DataStructure.WebApiOnlineUrlVersion + "/company/" + DataStructure.WebCompanyGuid + "/App/AppReceiveExpenseEntirely?userId=" + DataStructure.SessionAppId + "&updatetype=all&source=App";
            }
            else if (IsSettlement)
            {

                documentDataType = "SettlementData";
                bodyPackageString = this.CreateSettlementPackage();
                fileNameTemp = "SendDoc" + Guid.NewGuid().ToString() + ".settlement";
                uriString = DataStructure.WebDalrodexOnlineUrl + "/api/" + DataStructure.WebApiOnlineUrlVersion + "/company/" + DataStructure.WebCompanyGuid + "/App/Settlement/AppReceiveSettlementEntirelyV2?userId=" + DataStructure.SessionAppId + "&updatetype=ItemOnly&source=App";
            }
            else if (IsPerDiem)
            {
                documentDataType = "PerDiemData";
                bodyPackageString = this.CreatePerDiemPackage();
                fileNameTemp = "SendDoc" + Guid.NewGuid().ToString() + ".perdiem";
                uriString = DataStructure.WebDalrodexOnlineUrl + "/api/" + DataStructure.WebApiOnlineUrlVersion + "/company/" + DataStructure.WebCompanyGuid + "/App/PerDiem/AppReceivePerDiemEntirely?userId=" + DataStructure.SessionAppId + "&updatetype=all&source=App";
            }
            if (!String.IsNullOrEmpty(bodyPackageString))
            {
                var multiContentList = await this.CreateMultiContentList(bodyPackageString, fileNameTemp, documentDataType);
                // A null list means no document file was available. The method then returns
                // without sending and without touching any status.
                if (multiContentList == null) return;

                var responseString = String.Empty;
                responseString = await WebServiceHelper.WebSendDocumentEntirelyAsync(multiContentList, uriString, documentDataType, token);
                // The temporary package file is removed once the request returns, whatever the
                // reply says.
                await FileHelper.DeleteFileAsync(fileNameTemp);

                string xmlReceiptDocument = GetDocumentFromResponse(responseString);
                // A false result from ParseExpenseId routes to the error handling below, where
                // errorIndex selects the reaction.
                bool parseResult = this.ParseExpenseId(xmlReceiptDocument);
                int errorIndex = 0;
                if (parseResult == false)
                {
                    bool haveErrorMessage = false;
                    // An empty extracted document is treated as error index 3, the unknown-error
                    // case.
                    if (String.IsNullOrEmpty(xmlReceiptDocument))
                    {
                        haveErrorMessage = true;
                        errorIndex = 3;
                    }
                    else
                    {
                        // When ExpenseIsProcessed reports no error message, none of the branches
                        // below match, and status and counters stay as they were.
                        haveErrorMessage = ExpenseIsProcessed(xmlReceiptDocument, out errorIndex);

                    }

                    // Index 0 only sets status 4. Index 1 also sets status 4, but first clears the
                    // attention log and resets the attempt counter.
                    if (haveErrorMessage && errorIndex == 0)
                    {
                        this.ExpenseStatus = 4;
                    }
                    else if (haveErrorMessage && errorIndex == 1)
                    {
                        // There is no receipt in the cloud - Receipt have to be send new 
                        // --------------------------------------------------------------
                        ClearExpenseAttentionLog();

                        this.NumberOfSendAttempt = 0;
                        this.ExpenseStatus = 4;
                    }
                    else if (haveErrorMessage && errorIndex == 2)
                    {
                        // Status on Receipt in Cloud have wrong status  - ask user if he want to make the changes in cloud or cancel his change
                        // or 
                        // The Settlement is locked
                        ClearExpenseAttentionLog();
                        this.NumberOfSendAttempt = 0;
                        // Index 2 puts the document back to the BACK_FROM_WTD status and asks the
                        // expenses folder to synchronize.
                        this.ExpenseStatus = DataStructure.DOCUMENT_STATUS_BACK_FROM_WTD;
                        App.ExpensesFolder.expenseInfoPart.SynchronizeIsNeeded = true;
                    }
                    else if (haveErrorMessage && errorIndex == 3)
                    {
                        // Unknow error cased - ask user if he want to make the changes in cloud or cancel his change
                        this.NumberOfSendAttempt = 0;

                        // Under API version 1, a document that never received an id (ExpenseId
                        // empty) falls back to status 0, and one with an id goes to BACK_FROM_WTD.
                        // Later API versions always use BACK_FROM_WTD.
                        if (DataStructure.IsApiVersion1)
                        {
                            this.ExpenseStatus = ((this.ExpenseId == Guid.Empty) ? 0 : DataStructure.DOCUMENT_STATUS_BACK_FROM_WTD);

                        }
                        else
                        {
                            this.ExpenseStatus = DataStructure.DOCUMENT_STATUS_BACK_FROM_WTD;
                        }
                        if (DataStructure.IsApiVersion1)
                        {
                            this.DocumentNeedToFinishSyncWithOnline = DataStructure.EM_TO_SYNCHRONIZE_SUPPORTIVE;
                        }
                        else
                        {
                            // A completed document only needs the supportive sync level; an
                            // uncompleted one is queued for full synchronization.
                            this.DocumentNeedToFinishSyncWithOnline = this.DocumentCompleted ? DataStructure.EM_TO_SYNCHRONIZE_SUPPORTIVE : DataStructure.EM_TO_SYNCHRONIZE;
                        }
                        // The description is recorded for the unknown-error notice before
                        // DocumentCompleted is cleared, so the stored text belongs to this
                        // document.
                        if (this.DocumentCompleted)
                        {
                            App.ExpensesFolder.expenseInfoPart.UnknownErrorSendingDocument = this.Description;
                            this.DocumentCompleted = false;
                        }
                    }
                    else if (haveErrorMessage && errorIndex == 4)
                    {
                        // Index 4 mirrors index 3. On non-v1 APIs it also clears SettlementGuid
                        // for non-settlement documents, detaching them from their settlement. It
                        // always stores the description as the already-sent notice and clears
                        // DocumentCompleted.
                        if (DataStructure.IsApiVersion1)
                        {
                            this.ExpenseStatus = ((this.ExpenseId == Guid.Empty) ? 0 : DataStructure.DOCUMENT_STATUS_BACK_FROM_WTD);

                        }
                        else
                        {
                            this.ExpenseStatus = DataStructure.DOCUMENT_STATUS_BACK_FROM_WTD;
                            if (!IsSettlement)
                            {
                                SettlementGuid = Guid.Empty;
                            }

                        }
                        this.NumberOfSendAttempt = 0;
                        if (DataStructure.IsApiVersion1)
                        {
                            this.DocumentNeedToFinishSyncWithOnline = DataStructure.EM_TO_SYNCHRONIZE_SUPPORTIVE;
                        }
                        else
                        {
                            this.DocumentNeedToFinishSyncWithOnline = this.DocumentCompleted ? DataStructure.EM_TO_SYNCHRONIZE_SUPPORTIVE : DataStructure.EM_TO_SYNCHRONIZE;
                        }
                        App.ExpensesFolder.expenseInfoPart.SettlementAlreadySentDescriptionString = this.Description;
                        this.DocumentCompleted = false;
                    }
                }
                else
                {
                    // The success handling runs only when the reply left this document with an id
                    // and the call is not a settlement completion.
                    if (this.ExpenseId != Guid.Empty && !settlementCompleted)
                    {
                        ClearExpenseAttentionLog();
                        this.NumberOfSendAttempt = 0;

                        // Check if document migth be sendt multiple time to Cloud
                        // V2 => Expense, Mileage or PerDiem with Settlement Guid then we nedd to send the docummet one more time to cloud 
                        // --------------------------------------------------
                        bool sendToCloudAgain = false;
                        // Worked cases: a v2 expense with no settlement that is not completed gets
                        // BACK_FROM_WTD, while the same expense when completed gets 4. An expense
                        // with a settlement always gets BACK_FROM_WTD. A v1 document with no
                        // settlement gets 4.
                        if (this.IsExpense || this.IsMileage || IsPerDiem)
                        {
                            if (this.GetSettlementGuid() != Guid.Empty)
                            {
                                sendToCloudAgain = true;
                            }

                        }

                        // This test compares DalrodexApiVersion directly, whereas the error
                        // branches use DataStructure.IsApiVersion1.
                        if (DataStructure.DalrodexApiVersion != DataStructure.DALRODEX_API_VERSION_1 && GetSettlementGuid() == Guid.Empty)
                        {
                            sendToCloudAgain = DocumentCompleted ? false : true;
                        }
                        this.ExpenseStatus = sendToCloudAgain ? DataStructure.DOCUMENT_STATUS_BACK_FROM_WTD : 4;
                        this.AttachmentsIsChanged = false;

                        // DateTime.Today carries the date with a midnight time, so LastModified
                        // records only the day.
                        this.LastModified = DateTime.Today;
                        // A settlement that needs no further send has its items completed through
                        // the expenses folder.
                        if (IsSettlement && !sendToCloudAgain)
                        {
                            await App.ExpensesFolder.CompleteSettlementItemsAsync(this.ExpenseId);
                        }
                    }
                    else if (settlementCompleted)
                    {
                        this.DocumentCompleted = true;
                    }
                }

            }
            else
            {
                // Reached when no kind matched or the builder produced nothing. The document is
                // queued for full synchronization and set to BACK_FROM_WTD.
                this.DocumentNeedToFinishSyncWithOnline = DataStructure.EM_TO_SYNCHRONIZE;
                this.ExpenseStatus = DataStructure.DOCUMENT_STATUS_BACK_FROM_WTD;
            }

        }

        /// <summary>
        /// Compares the attachment OriginalFilename values under the reply's Receipt element with
        /// the local imageList. Returns true on a count mismatch, on any local name missing online,
        /// or on any exception. Matching uses Contains, so local [a, a] against online [a, b]
        /// returns false.
        /// </summary>
        private async Task<bool> IsAttachementListChanged(string returnDocument)
        {
            try
            {
                // If the reply has no Receipt child, xAttachmentList is null, the loop throws, and
                // the catch returns true.
                var xAttachmentList = XElement.Parse(returnDocument).Element("Receipt");
                List<String> onlineFilenames = new List<string>();
                foreach (XElement xAttachment in xAttachmentList.Descendants("Attachment"))
                {
                    var onlineFilename = (String)xAttachment.Attribute("OriginalFilename");
                    onlineFilenames.Add(onlineFilename);
                }
                if (onlineFilenames.Count != this.imageList.Count) return true;
                foreach (string filepath in this.imageList)
                {
                    // This uses the same extension probing as CreateMultiContentList, but keeps
                    // only the file name. If no extension matches, attachmentFile stays empty.
                    bool noExtension = string.IsNullOrEmpty(System.IO.Path.GetExtension(filepath));
                    string attachmentFile = string.Empty;
                    if (noExtension)
                    {
                        foreach (var extension in DataStructure.AllowedImageExtensionList)
                        {
                            var filepathTemp = filepath + extension;
                            var filename = System.IO.Path.GetFileName(filepathTemp);
                            if (await FileHelper.ExistsAsync(filename))
                            {
                                attachmentFile = filename;
                                break;
                            }
                        }
                    }
                    else
                    {
                        attachmentFile = System.IO.Path.GetFileName(filepath);
                    }

                    // The local name is reduced with GetOriginalFilenameWithoutExpenseId before it
                    // is compared with the OriginalFilename values from the reply.
                    string filenameWithoutExpenseId = this.GetOriginalFilenameWithoutExpenseId(System.IO.Path.GetFileName(attachmentFile));
                    if (!onlineFilenames.Contains(filenameWithoutExpenseId)) return true;
                }
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Produces Root &gt; {Kind}List &gt; {Kind} with an Id attribute holding ExpenseId, for
        /// example Root &gt; DeprecatedMileageList &gt; DeprecatedMileage for mileage. An unmatched
        /// RegistrationType leaves both names empty, and constructing an XElement with an empty
        /// name throws.
        /// </summary>
        private String CreateDeletePackage()
        {
            XElement root = new XElement("Root");

            String documentListElementName = String.Empty;
            String documentElementName = String.Empty;
            switch (this.RegistrationType)
            {
                case DataStructure.EM_REGISTRATIONTYPE_EXPENSE:
                    documentListElementName = "DeprecatedReceiptList";
                    documentElementName = "DeprecatedReceipt";
                    break;
                case DataStructure.EM_REGISTRATIONTYPE_MILEAGE:
                    documentListElementName = "DeprecatedMileageList";
                    documentElementName = "DeprecatedMileage";
                    break;
                case DataStructure.EM_REGISTRATIONTYPE_SETTLEMENT:
                    documentListElementName = "DeprecatedSettlementList";
                    documentElementName = "DeprecatedSettlement";
                    break;
                case DataStructure.EM_REGISTRATIONTYPE_PERDIEM:
                    documentListElementName = "DeprecatedPerDiemList";
                    documentElementName = "DeprecatedPerDiem";
                    break;
            }
            XElement elementList = new XElement(documentListElementName);
            XElement element = new XElement(documentElementName);
            element.SetAttributeValue("Id", this.ExpenseId);
            elementList.Add(element);
            root.Add(elementList);
            return root.ToString();
        }

        /// <summary>
        /// Serializes this expense as a ReceiptAllocation with the given order, then parses the
        /// text back into an element. Returns null if parsing fails, and XContainer.Add ignores
        /// null, so the parent Allocations element simply omits that entry.
        /// </summary>
        public XElement CreateAllocationExpense(int order)
        {
            string allocXMLSTring = CreateExpensePackage(true, order);    
            try
            {
                return XElement.Parse(allocXMLSTring);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The allocation form leaves out Id, DocumentDate, CountryRegion, CurrencyCode and nested
        /// Allocations, and adds Order. The full Receipt form includes them.
        /// </summary>
        private string CreateExpensePackage(bool isAllocationExpense = false, int order = 0)
        {
            XElement expense = (isAllocationExpense) ? new XElement("ReceiptAllocation") : new XElement("Receipt");
            var cultureInfo = System.Globalization.CultureInfo.InvariantCulture;

            // Set attributes
            expense.SetAttributeValue("EmployeeNo", this.EmployeeNo);

            if (!isAllocationExpense && this.ExpenseId != Guid.Empty) expense.SetAttributeValue("Id", this.ExpenseId);
            expense.SetAttributeValue("Description", Description);
            expense.SetAttributeValue("Description2", Description2);
            if (!isAllocationExpense)
            {
                // DateTime.ToString with the invariant culture gives a month/day/year text
                // followed by a 00:00:00 time, because only the Date part is formatted.
                var documentDateString = this.DocumentDate.Date.ToString(cultureInfo);

                expense.SetAttributeValue("DocumentDate", documentDateString);
                expense.SetAttributeValue("CountryRegion", CountryRegion);
                expense.SetAttributeValue("CurrencyCode", CurrencyCode);
            }
            if (isAllocationExpense)
            {
                expense.SetAttributeValue("Order", order);
            }

            // Amounts go through GetDoubleValueFromString and are written with "G" in the
            // invariant culture, so the separator is always '.'. A parsed 12.5 is written as
            // "12.5", and an empty Amount is written as "0".
            var amount = "0";
            if (!string.IsNullOrEmpty(this.Amount))
            {
                var decimalValue = DataStructure.GetDoubleValueFromString(this.Amount);
                amount = decimalValue.ToString("G", cultureInfo); // Administrate the decimal message
            }
            expense.SetAttributeValue("Amount", amount);
            amount = "0";
            if (!string.IsNullOrEmpty(this.AmountLCY))
            {
                amount = DataStructure.GetDoubleValueFromString(this.AmountLCY).ToString("G", cultureInfo);
            }
            expense.SetAttributeValue("AmountLCY", amount);

            expense.SetAttributeValue("ReceiptType", ExpenseType);
            // SettlementId and DocumentVersionNo are written only for non-empty GUIDs.
            // DocumentCompleted appears only as "1", so a missing attribute means not completed.
            if (this.SettlementGuid != Guid.Empty) expense.SetAttributeValue("SettlementId", this.SettlementGuid);

            if (this.DocumentVersionNo != Guid.Empty) expense.SetAttributeValue("DocumentVersionNo", this.DocumentVersionNo);

            if (this.DocumentCompleted) expense.SetAttributeValue("DocumentCompleted", "1");

            var dynamicFieldsXml = CreateDynamicFieldsXml();
            expense.Add(dynamicFieldsXml);

            // The Attendees element is added only when the list exists and has at least one entry.
            if (this.attendeeList != null && this.attendeeList.Any())
            {
                XElement attendeesXml = new XElement("Attendees");

                foreach (AttendeeDetail attendee in attendeeList)
                {
                    XElement attendeeXml = new XElement("Attendee");
                    attendeeXml.SetAttributeValue("Type", attendee.Type.ToString());
                    attendeeXml.SetAttributeValue("Name", attendee.Name);
                    attendeeXml.SetAttributeValue("Company", attendee.Company);
                    attendeesXml.Add(attendeeXml);
                }
                expense.Add(attendeesXml);
            }
            // Each allocation child receives an increasing order starting at 0, so three
            // allocations get Order 0, 1 and 2. Children are built with isAllocationExpense true,
            // so they never add their own Allocations and nesting stops at one level.
            if (!isAllocationExpense && HaveAllocations && this.allocationList != null && this.allocationList.Any())
            {
                XElement allocationsXml = new XElement("Allocations");
                int allocationOrder = 0;
                foreach (Expense allocation in allocationList)
                {
                    var allocationXml = allocation.CreateAllocationExpense(allocationOrder++);
                    allocationsXml.Add(allocationXml);
                }
                expense.Add(allocationsXml);
            }
            return expense.ToString();
        }
        /// <summary>
        /// Builds the Mileage element with the endpoint addresses, home flags as 0/1, coordinates
        /// from each address location, and both the entered and the measured distance. Only
        /// AmountLCY is sent, with no Amount attribute.
        /// </summary>
        private string CreateMileagePackage()
        {
            XElement expense = new XElement("Mileage");
            var cultureInfo = System.Globalization.CultureInfo.InvariantCulture;

            expense.SetAttributeValue("EmployeeNo", this.EmployeeNo);

            if (this.ExpenseId != Guid.Empty) expense.SetAttributeValue("Id", this.ExpenseId);
            expense.SetAttributeValue("Description", Description);
            expense.SetAttributeValue("Description2", Description2);
            var documentDateString = this.DocumentDate.Date.ToString(cultureInfo);
            expense.SetAttributeValue("DocumentDate", documentDateString);

            expense.SetAttributeValue("From", AddressFrom.AddressDetails);
            // Convert.ToInt32 on a bool gives 1 for true and 0 for false.
            expense.SetAttributeValue("FromHome", Convert.ToInt32(FromHome));
            expense.SetAttributeValue("To", AddressTo.AddressDetails);
            expense.SetAttributeValue("ToHome", Convert.ToInt32(ToHome));

            expense.SetAttributeValue("FromAddressLatitude", DataStructure.GetLatitudeFromGeoLocation(AddressFrom.AddressLocation));
            expense.SetAttributeValue("FromAddressLongitude", DataStructure.GetLongitudeFromGeoLocation(AddressFrom.AddressLocation));
            expense.SetAttributeValue("ToAddressLatitude", DataStructure.GetLatitudeFromGeoLocation(AddressTo.AddressLocation));
            expense.SetAttributeValue("ToAddressLongitude", DataStructure.GetLongitudeFromGeoLocation(AddressTo.AddressLocation));

            var distanceString = "0";
            if (!string.IsNullOrEmpty(this.Distance.DistanceEntered))
            {
                var distance = DataStructure.GetDoubleValueFromString(this.Distance.DistanceEntered);
                distanceString = distance.ToString("G", cultureInfo); // Administrate the decimal message
            }
            expense.SetAttributeValue("Distance", distanceString);
            distanceString = "0";
            if (!string.IsNullOrEmpty(this.Distance.DistanceMeasured))
            {
                var distance = DataStructure.GetDoubleValueFromString(this.Distance.DistanceMeasured);
                distanceString = distance.ToString("G", cultureInfo); // Administrate the decimal message
            }
            // The measured distance goes out as CalculatedDistance, separate from the entered
            // Distance; either one is "0" when its text is empty.
            expense.SetAttributeValue("CalculatedDistance", distanceString);
            expense.SetAttributeValue("DistanceUnit", this.MileageDistanceUnit);
            string travelTimeString = "0";
            if (!string.IsNullOrEmpty(this.TravelTime))
            {
                // TravelTime is converted with Convert.ToDecimal under the current culture, not
                // through GetDoubleValueFromString. Text that does not parse throws
                // FormatException.
                travelTimeString = Convert.ToDecimal(this.TravelTime).ToString("G", cultureInfo); // Administrate the decimal message
            }
            expense.SetAttributeValue("TravelTime", travelTimeString);
            expense.SetAttributeValue("TravelTimeUnit", this.MileageTravelTimeUnit);

            var amount = "0";
            if (!string.IsNullOrEmpty(this.AmountLCY))
            {
                amount = DataStructure.GetDoubleValueFromString(this.AmountLCY).ToString("G", cultureInfo);
            }
            expense.SetAttributeValue("AmountLCY", amount);
            if (this.SettlementGuid != Guid.Empty) expense.SetAttributeValue("SettlementId", this.SettlementGuid);
            if (this.DocumentVersionNo != Guid.Empty) expense.SetAttributeValue("DocumentVersionNo", this.DocumentVersionNo);
            if (this.DocumentCompleted) expense.SetAttributeValue("DocumentCompleted", "1");

            var dynamicFieldsXml = this.CreateDynamicFieldsXml();
            expense.Add(dynamicFieldsXml);
            dynamicFieldsXml = null;

            if (this.attendeeList != null && this.attendeeList.Any())
            {
                XElement attendeesXml = new XElement("Attendees");

                foreach (AttendeeDetail attendee in attendeeList)
                {
                    XElement attendeeXml = new XElement("Attendee");
                    attendeeXml.SetAttributeValue("Type", attendee.Type.ToString());
                    attendeeXml.SetAttributeValue("Name", attendee.Name);
                    attendeeXml.SetAttributeValue("Company", attendee.Company);
                    attendeesXml.Add(attendeeXml);
                }
                expense.Add(attendeesXml);
            }

            return (expense.ToString());
        }

        /// <summary>
        /// Builds the Settlement element. Unlike the other packages, DocumentVersionNo is written
        /// even when it is an empty GUID. PreApprovalStatus is added as its integer value only when
        /// EMVersionFrom800 is set, and a null ExternalDocumentNo is sent as an empty SettlementNo.
        /// </summary>
        private string CreateSettlementPackage()
        {
            XElement expense = new XElement("Settlement");
            var cultureInfo = System.Globalization.CultureInfo.InvariantCulture;

            expense.SetAttributeValue("EmployeeNo", this.EmployeeNo);

            if (this.ExpenseId != Guid.Empty) expense.SetAttributeValue("Id", this.ExpenseId);
            expense.SetAttributeValue("Description", Description);
            var preApprovalAmount = "0";
            if (!string.IsNullOrEmpty(this.SettlementPreApprovalAmount))
            {
                preApprovalAmount = DataStructure.GetDoubleValueFromString(this.SettlementPreApprovalAmount).ToString("G", cultureInfo);
            }
            expense.SetAttributeValue("PreApprovalAmount", preApprovalAmount);
            string externalDocumentNo = string.IsNullOrEmpty(this.ExternalDocumentNo) ? string.Empty : this.ExternalDocumentNo;
            expense.SetAttributeValue("SettlementNo", externalDocumentNo);
            expense.SetAttributeValue("DocumentVersionNo", this.DocumentVersionNo);
            if (this.DocumentCompleted) expense.SetAttributeValue("DocumentCompleted", "1");
            if (DataStructure.EMVersionFrom800) expense.SetAttributeValue("PreApprovalStatus", ((int)this.PreApprovalStatus).ToString());

            var dynamicFieldsXml = this.CreateDynamicFieldsXml();
            expense.Add(dynamicFieldsXml);
            dynamicFieldsXml = null;

            return (expense.ToString());
        }

        /// <summary>
        /// PerDiemAmount is parsed with App.AppLocalCultureInfo, while AmountLCY goes through
        /// GetDoubleValueFromString. Departure and return times use the "s" sortable format,
        /// yyyy-MM-ddTHH:mm:ss, so the time of day is kept. Each detail in detailList becomes a
        /// PerDiemDetails child via CreatePerDiemDetailPackageElement.
        /// </summary>
        private string CreatePerDiemPackage()
        {
            XElement expense = new XElement("PerDiem");
            var cultureInfo = System.Globalization.CultureInfo.InvariantCulture;

            expense.SetAttributeValue("EmployeeNo", this.EmployeeNo);

            if (this.ExpenseId != Guid.Empty) expense.SetAttributeValue("Id", this.ExpenseId);
            var amount = "0";
            if (!string.IsNullOrEmpty(PerDiemAmount))
            {
                amount = Convert.ToDecimal(PerDiemAmount, App.AppLocalCultureInfo).ToString("G", cultureInfo);
            }
            expense.SetAttributeValue("Amount", amount);
            amount = "0";
            if (!string.IsNullOrEmpty(this.AmountLCY))
            {
                amount = DataStructure.GetDoubleValueFromString(this.AmountLCY).ToString("G", cultureInfo);
            }
            expense.SetAttributeValue("AmountLCY", amount);

            expense.SetAttributeValue("CurrencyCode", PerDiemCurrencyCode);
            expense.SetAttributeValue("Description", PerDiemDescription);
            expense.SetAttributeValue("DepartureCountryRegion", PerDiemDepartureCountryRegion);
            var departureDateTimeString = PerDiemDepartureDateTime.ToString("s", cultureInfo);
            var returnDateTimeString = PerDiemReturnDateTime.ToString("s", cultureInfo);
            expense.SetAttributeValue("DepartureDateTime", departureDateTimeString);
            expense.SetAttributeValue("ReturnDateTime", returnDateTimeString);
            expense.SetAttributeValue("PerDiemGroupCode", PerDiemGroup);
            expense.SetAttributeValue("DestinationCountryRegion", PerDiemCountryRegion);
            if (this.SettlementGuid != Guid.Empty) expense.SetAttributeValue("SettlementId", this.SettlementGuid);
            if (this.DocumentVersionNo != Guid.Empty) expense.SetAttributeValue("DocumentVersionNo", this.DocumentVersionNo);
            if (this.DocumentCompleted) expense.SetAttributeValue("DocumentCompleted", "1");

            var dynamicFieldsXml = this.CreateDynamicFieldsXml();
            expense.Add(dynamicFieldsXml);

            if (this.attendeeList != null && this.attendeeList.Any())
            {
                XElement attendeesXml = new XElement("Attendees");

                foreach (AttendeeDetail attendee in attendeeList)
                {
                    XElement attendeeXml = new XElement("Attendee");
                    attendeeXml.SetAttributeValue("Type", attendee.Type.ToString());
                    attendeeXml.SetAttributeValue("Name", attendee.Name);
                    attendeeXml.SetAttributeValue("Company", attendee.Company);
                    attendeesXml.Add(attendeeXml);
                }
                expense.Add(attendeesXml);
            }
            if (this.detailList.Any())
            {
                XElement detailsXml = new XElement("PerDiemDetails");
                foreach (Expense detail in detailList)
                {
                    XElement detailXml = detail.CreatePerDiemDetailPackageElement();
                    detailsXml.Add(detailXml);
                }
                expense.Add(detailsXml);
            }
            return (expense.ToString());
        }

        /// <summary>
        /// Parses this detail's package text back into an element, returning null on failure; the
        /// parent's Add then skips it.
        /// </summary>
        public XElement CreatePerDiemDetailPackageElement()
        {
            string perDiemDetailBodyPackageString = CreatePerDiemDetailPackage();
            try
            {
                return XElement.Parse(perDiemDetailBodyPackageString);
            }
            catch
            {
                return null;
            }


        }



    }
}
