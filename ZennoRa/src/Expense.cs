/*
 * Holds one registration record (expense, mileage, per diem, per diem detail or settlement, chosen
 * by RegistrationType through FieldBelongsTo) and exposes it to Xamarin.Forms bindings through
 * INotifyPropertyChanged. The two constructors create a new record from session defaults or clone
 * an existing one. CopyExpenseData, CopyRouteImageFiles and CopyAllocationLines then merge further
 * data from another record. Many display properties compute their image or style in the getter.
 * Their setters ignore the value and only raise PropertyChanged, so assigning anything to them,
 * even null, makes bound views read the getter again.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using Xamarin.Forms;
using System.Threading.Tasks;
using System.Linq;
using Plugin.Media.Abstractions;

namespace ZennoRa
{
	public partial class Expense : INotifyPropertyChanged
	{
		private bool isFavoriteImageVisible;
		/// <summary>
		/// Fixed GUID compared with ExpenseId in FavoriteImage and ElementTypeImage; the
		/// saved-route icon is shown only when the two match and a template flag is set.
		/// </summary>
		private Guid currentLocationId = Guid.Parse("64D05DBE-3019-461A-8C8D-BA6DE74C814F");

		/// <summary>
		/// Raised by the setters below, often for a computed property, so that bindings re-read its
		/// getter.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;
		public bool mileageAddressIsChanged = false;

		/// <summary>
		/// Creates a fresh record. belongsToType defaults to 2 and decides which Is* properties are
		/// true. Employee, company and units come from DataStructure session values. SettlementGuid
		/// starts empty, so DocumentBelongsToSettlement is false, and AttachmentsIsChanged starts
		/// true.
		/// </summary>
		public Expense(string filename, int belongsToType = 2)
		{
			// Set first because every Is* property derives from it; the private setter keeps it
			// fixed outside this class.
			RegistrationType = belongsToType;

			Filename = filename;
			// ToUpper is called on the session id, so a null SessionAppId throws here.
			EmployeeNo = DataStructure.SessionAppId.ToUpper();
			CompanyGuid = DataStructure.WebCompanyGuid;
			attachmentImage = ImageSource.FromFile("empty.png");
			documentWarningImage = ImageSource.FromFile("empty.png");
			SelectedForReminder = false;
			MileageTravelTimeUnit = DataStructure.TravelTimeUnit;
			MileageDistanceUnit = DataStructure.DistanceUnit;
            AlternativeRoutesNeedValidate = 1;
			SettlementGuid = Guid.Empty;
			AttachmentsIsChanged = true;
		}

		/// <summary>
		/// Route images are told apart from user attachments only by this marker in the file name
		/// part of the path (case-sensitive). For example, "dir/abc#DalrodexRouteImage.jpg" gives
		/// true. AttachmentImage, ShowAttachmentIcon, HaveAttachments and CopyRouteImageFiles all
		/// depend on this test.
		/// </summary>
		internal bool IsMileageRouteImage(string imagePath)
		{
			var imageName = Path.GetFileName(imagePath);
			return imageName.Contains("#DalrodexRouteImage");
		}

		/// <summary>
		/// Clones copyFrom under a new filename, taking type, owner, units, date and the fields of
		/// its type. With returnMileage the from and to addresses are swapped to give the return
		/// trip. With copyDescription false both descriptions keep their empty defaults. Images and
		/// allocations are not copied here; CopyRouteImageFiles and CopyAllocationLines do that.
		/// </summary>
		public Expense(Expense copyFrom, string filename, bool returnMileage = false, bool copyDescription = true)
		{
			Filename = filename;
			RegistrationType = copyFrom.RegistrationType;
			EmployeeNo = copyFrom.EmployeeNo;
			CompanyGuid = copyFrom.CompanyGuid;
			// Device.OnPlatform picks the Assets-prefixed path on WinPhone and the bare name
			// elsewhere.
			attachmentImage = ImageSource.FromFile(Device.OnPlatform<string>(iOS: "empty.png", Android: "empty.png", WinPhone: "Assets/empty.png"));
			documentWarningImage = ImageSource.FromFile(Device.OnPlatform<string>(iOS: "empty.png", Android: "empty.png", WinPhone: "Assets/empty.png"));
			SelectedForReminder = false;
			MileageTravelTimeUnit = copyFrom.MileageTravelTimeUnit;
			MileageDistanceUnit = copyFrom.MileageDistanceUnit;

			DocumentDate = copyFrom.DocumentDate;
			if (copyDescription == true)
			{
				Description = copyFrom.Description;
				Description2 = copyFrom.Description2;
			}

			// IsExpense, IsPerDiemDetail and IsPerDiem read RegistrationType, so these branches
			// rely on it being assigned above.
			if (IsExpense)
			{
				Amount = copyFrom.Amount;
				CountryRegion = copyFrom.CountryRegion;
				CurrencyCode = copyFrom.CurrencyCode;
				ExpenseType = copyFrom.ExpenseType;
			}
			if (IsPerDiemDetail)
			{
				PerDiemDetailAccommodation = copyFrom.PerDiemDetailAccommodation;
				PerDiemDetailBreakfast = copyFrom.PerDiemDetailBreakfast;
				PerDiemDetailDescription = copyFrom.PerDiemDetailDescription;
				PerDiemDetailDinner = copyFrom.PerDiemDetailDinner;
				PerDiemDetailDrinks = copyFrom.PerDiemDetailDrinks;
				PerDiemDetailEntertainment = copyFrom.PerDiemDetailEntertainment;
				PerDiemDetailLunch = copyFrom.PerDiemDetailLunch;
				PerDiemDetailTransport = copyFrom.PerDiemDetailTransport;
				PerDiemDetailAmount = copyFrom.PerDiemDetailAmount;
				PerDiemDetailCurrencyCode = copyFrom.PerDiemDetailCurrencyCode;
			}
			if (IsPerDiem)
			{
				PerDiemGroup = copyFrom.PerDiemGroup;
				PerDiemDescription = copyFrom.PerDiemDescription;
				PerDiemCountryRegion = copyFrom.PerDiemCountryRegion;
				PerDiemDepartureCountryRegion = copyFrom.PerDiemDepartureCountryRegion;
			}

			// Starts at 1 as for a new record; only the return-trip branch below replaces it with
			// the source's value.
			AlternativeRoutesNeedValidate = 1;
			SettlementGuid = copyFrom.SettlementGuid;
			AttachmentsIsChanged = true;
			if (returnMileage)
			{
				// AddressFrom and AddressTo already hold this object's own MileageAddress
				// instances from the field initializers, so CopyFrom fills them instead of sharing
				// the source's. Example: a source trip A to B becomes B to A.
				AddressFrom.CopyFrom(copyFrom.AddressTo);
				AddressTo.CopyFrom(copyFrom.AddressFrom);

                AlternativeRoutesNeedValidate = copyFrom.AlternativeRoutesNeedValidate;

				// The home flags follow the copied addresses, so in a return trip they swap along
				// with them.
				FromHome = AddressFrom.HomeAddress;
				ToHome = AddressTo.HomeAddress;
			}
			else
			{
				AddressFrom.CopyFrom(copyFrom.AddressFrom);
				AddressTo.CopyFrom(copyFrom.AddressTo);

				FromHome = AddressFrom.HomeAddress;
				ToHome = AddressTo.HomeAddress;
			}
			// The distance is copied unchanged in both directions.
			Distance.CopyFrom(copyFrom.Distance);
			// The new object's dictionary is empty, so Add cannot hit a duplicate key here.
			foreach (KeyValuePair<string, string> fieldValue in copyFrom.dynFieldValues)
			{
				dynFieldValues.Add(fieldValue.Key, fieldValue.Value);
			}

			// Route details and attendees are added as they are, with no copy method called on the
			// items.
			foreach (var item in copyFrom.routeDetailList)
			{
				routeDetailList.Add(item);
			}

			foreach (var att in copyFrom.attendeeList)
			{
				attendeeList.Add(att);
			}
		}

		/// <summary>
		/// Equality means the same Filename only. A null on either side, including both null, gives
		/// false.
		/// </summary>
		public static bool AreEqual(Expense expense1, Expense expense2)
		{
			if (expense1 == null || expense2 == null)
				return false;
			else
				return expense1.Filename == expense2.Filename;
		}

		/// <summary>
		/// Fills gaps in this record from another one. For an expense source, each field is taken
		/// only while it is still at its default: DateTime.MaxValue for the date, null or empty for
		/// strings. Values the user already entered therefore win. The first branch tests the
		/// source's type. The per-diem-detail branch tests this object's type and overwrites all
		/// detail fields unconditionally.
		/// </summary>
		public void CopyExpenseData(Expense copyFrom)
		{
			if (copyFrom.IsExpense)
			{
				// DateTime.MaxValue is the initial value of documentDate and serves as "no date
				// yet".
				if (DocumentDate == DateTime.MaxValue)
				{
					DocumentDate = copyFrom.DocumentDate;
				}
				if (string.IsNullOrEmpty(Description))
				{
					Description = copyFrom.Description;
				}
				if (string.IsNullOrEmpty(Description2))
				{
					Description2 = copyFrom.Description2;
				}
				if (string.IsNullOrEmpty(Amount))
				{
					Amount = copyFrom.Amount;
				}
				if (string.IsNullOrEmpty(CountryRegion))
				{
					CountryRegion = copyFrom.CountryRegion;
				}
				if (string.IsNullOrEmpty(CurrencyCode))
				{
					CurrencyCode = copyFrom.CurrencyCode;
				}
				if (string.IsNullOrEmpty(ExpenseType))
				{
					ExpenseType = copyFrom.ExpenseType;
				}
			}
			else if (IsPerDiemDetail)
			{
				PerDiemDetailAccommodation = copyFrom.PerDiemDetailAccommodation;
				PerDiemDetailBreakfast = copyFrom.PerDiemDetailBreakfast;
				PerDiemDetailDescription = copyFrom.PerDiemDetailDescription;
				PerDiemDetailDinner = copyFrom.PerDiemDetailDinner;
				PerDiemDetailDrinks = copyFrom.PerDiemDetailDrinks;
				PerDiemDetailEntertainment = copyFrom.PerDiemDetailEntertainment;
				PerDiemDetailLunch = copyFrom.PerDiemDetailLunch;
				PerDiemDetailTransport = copyFrom.PerDiemDetailTransport;
				PerDiemDetailAmount = copyFrom.PerDiemDetailAmount;
				PerDiemDetailCurrencyCode = copyFrom.PerDiemDetailCurrencyCode;
			}
			// Dynamic fields merge key by key. Missing keys are added, empty values are filled,
			// and non-empty values are kept. Example: this {"A":"", "B":"x"} with source
			// {"A":"1","B":"2","C":"3"} becomes {"A":"1","B":"x","C":"3"}.
			foreach (KeyValuePair<string, string> fieldValue in copyFrom.dynFieldValues)
			{
				// For a bank transaction the "CASH/PRIVATE CARD" entry is skipped, so the source's
				// value for it is never merged in. Every other key, and every key when this is not
				// a bank transaction, passes.
				if ((BankTransaction && fieldValue.Key == "CASH/PRIVATE CARD") == false)
				{
					if (!dynFieldValues.ContainsKey(fieldValue.Key))
					{
						dynFieldValues.Add(fieldValue.Key, fieldValue.Value);
					}
					else if (dynFieldValues.ContainsKey(fieldValue.Key) && string.IsNullOrEmpty(dynFieldValues[fieldValue.Key]))
					{
						dynFieldValues[fieldValue.Key] = fieldValue.Value;
					}
				}
			}
		}

		/// <summary>
		/// Removes every occurrence of the route marker, leaving other paths unchanged. Example:
		/// "abc#DalrodexRouteImage" becomes "abc".
		/// </summary>
		public string GetOrgRouteImageFilename(string imagePath)
		{
			if (imagePath.Contains("#DalrodexRouteImage"))
				return imagePath.Replace("#DalrodexRouteImage", "");
			else
				return imagePath;
		}

		/// <summary>
		/// Only a mileage source is processed. For each of its route images, a new filename is
		/// generated, the thumbnail and the image are copied under it, and the image is registered
		/// through SetImage as "MapAttachment". onlyPrimaryImage stops after the first route image
		/// found. User attachments are skipped.
		/// </summary>
		public async Task CopyRouteImageFiles(Expense copyFrom, bool onlyPrimaryImage = false)
		{
			if (copyFrom.IsMileage)
			{
				foreach (string image in copyFrom.imageList)
				{
					if (IsMileageRouteImage(image))
					{
						string fileExtension = ".jpg";
						string routeFilename = GenerateMileageRouteFilename();

						// The thumbnail name is the generated name with every ".jpg" replaced by
						// ".thm", so both files share one base name.
						string itemThumbnailFilename = routeFilename.Replace(".jpg", ".thm");

						// Source names are the file name part with the marker removed plus an
						// extension. A stored entry "dir/abc#DalrodexRouteImage" reads "abc.thm"
						// and then "abc.jpg". The two copies are awaited one after the other.
						await FileHelper.CopyFileAsync(Path.GetFileName(GetOrgRouteImageFilename(image)) + ".thm", itemThumbnailFilename);
						// SetImage receives whatever name CopyFileAsync returns for the copied
						// image.
						SetImage(await FileHelper.CopyFileAsync(Path.GetFileName(GetOrgRouteImageFilename(image)) + fileExtension, routeFilename), "MapAttachment", true);
						if (onlyPrimaryImage)
							break;
					}
				}
			}
		}

		/// <summary>
		/// Appends the source's allocation entries to this list without removing existing ones or
		/// checking for duplicates. The method has no await, so it finishes before its task is
		/// returned.
		/// </summary>
		public async Task CopyAllocationLines(Expense copyFrom)
		{
			foreach (Expense allo in copyFrom.allocationList)
			{
				allocationList.Add(allo);
			}
		}

		public bool PerDiemDetailIsModified { get; set; }

		public bool IsSeparator { get; set; }

		public bool Companyless { get; set; }

		public bool AllowReOpen { get; set; }

		public string ExpenseAttentionLog => attentionLog;

		public string PerDiemDetailCurrentLocationCode { get; set; }

		/// <summary>
		/// Thin wrapper over numberOfSendAttempt, which starts at 0.
		/// </summary>
		public int NumberOfSendAttempt { get => numberOfSendAttempt; set => numberOfSendAttempt = value; }

		public bool AttachmentsIsChanged { get; set; }

		public int HaveSubmitError { get; set; }

		public bool IsReconciled { get; set; }

		public DateTime LastModified { get; set; }

		public DateTime PeriodStartDate { get; set; }

		public DateTime PeriodEndDate { get; set; }

		/// <summary>
		/// Public list that the copy constructor fills directly; its items are shared, not cloned.
		/// </summary>
		public List<RouteDetail> routeDetailList = new List<RouteDetail>();

		public List<AttendeeDetail> attendeeList = new List<AttendeeDetail>();

		/// <summary>
		/// Keyed by field name; CopyExpenseData merges into it under the fill-empty rules above.
		/// </summary>
		public Dictionary<string, string> dynFieldValues = new Dictionary<string, string>();
		public Dictionary<Guid, string> fieldControlIdentifier = new Dictionary<Guid, string>();
		public Dictionary<TimeSpan, string> perDiemDetailLocationList = new Dictionary<TimeSpan, string>();

		public List<string> imageList = new List<string>();

		public bool ReminderIsValid { get; set; }

		public Guid WaitingForId { get; set; }
		public string CodeFieldHaveChanged { get; set; }

		public int RegistrationType { get; private set; }

		public List<Expense> allocationList = new List<Expense>();

		public List<Expense> detailList = new List<Expense>();

		public bool ExpenseJustAdded { get; set; }

		public bool ImageListIsModified { get; set; }
		public int IsListSectionBox { get; set; }

		private bool listSectionBoxExpanded = false;
		/// <summary>
		/// The getter of GroupExpandCollapseImage picks the up or down arrow from this flag.
		/// </summary>
		public bool ListSectionBoxExpanded
		{
			get
			{
				return listSectionBoxExpanded;
			}
			set
			{
				listSectionBoxExpanded = value;
				GroupExpandCollapseImage = null; // force update of property
			}
		}
		public int NoOfElementsInSection { get; set; }


		public int AlternativeRoutesNeedValidate { get; set; }

		public bool SelectedForReminder { get; set; }

		private int noOfExpensesBelongingToSettlement = 0;
		/// <summary>
		/// Each of the three settlement counters also rebuilds one cell text line from a localized
		/// format. Setting 3 here gives SettlementList_Expenses formatted with 3 in
		/// ExpenseCellDataline1.
		/// </summary>
		public int NoOfExpensesBelongingToSettlement
		{
			get
			{
				return noOfExpensesBelongingToSettlement;
			}
			set
			{
				noOfExpensesBelongingToSettlement = value;
				ExpenseCellDataline1 = string.Format(ZennoRa.Resx.DalrodexResources.SettlementList_Expenses, value);
			}
		}
		private int noOfMileagesBelongingToSettlement = 0;
		public int NoOfMileagesBelongingToSettlement
		{
			get
			{
				return noOfMileagesBelongingToSettlement;
			}
			set
			{
				noOfMileagesBelongingToSettlement = value;
				ExpenseCellDataline2 = string.Format(ZennoRa.Resx.DalrodexResources.SettlementList_Mileage, value);
			}
		}
		private int noOfPerDiemsBelongingToSettlement = 0;
		public int NoOfPerDiemsBelongingToSettlement
		{
			get
			{
				return noOfPerDiemsBelongingToSettlement;
			}
			set
			{
				noOfPerDiemsBelongingToSettlement = value;
				ExpenseCellDataline3 = string.Format(ZennoRa.Resx.DalrodexResources.SettlementList_PerDiems, value);
			}
		}
		/// <summary>
		/// Arrow up when expanded, down when collapsed; the setter discards its value and only
		/// notifies.
		/// </summary>
		public ImageSource GroupExpandCollapseImage
		{
			get
			{
				if (ListSectionBoxExpanded)
				{
					return ImageSource.FromFile("arrowup_white.png");
				}
				else
				{
					return ImageSource.FromFile("arrowdown_white.png");
				}
			}
			set
			{
				if (PropertyChanged != null)
					PropertyChanged(this, new PropertyChangedEventArgs("GroupExpandCollapseImage"));
			}
		}

		private ImageSource selectedImage = ImageSource.FromFile("checkbox_unchecked.png");
		/// <summary>
		/// Checkbox image shown in lists; ExpenseSelected sets it and this setter raises the
		/// change.
		/// </summary>
		public ImageSource SelectedImage
		{
			get
			{
				return selectedImage;
			}
			set
			{
				selectedImage = value;
				if (PropertyChanged != null)
					PropertyChanged(this, new PropertyChangedEventArgs("SelectedImage"));
			}
		}

		private bool expenseSelected = false;
		/// <summary>
		/// Switching selection swaps the checkbox image. Only SelectedImage raises PropertyChanged;
		/// no change event is raised for ExpenseSelected itself.
		/// </summary>
		public bool ExpenseSelected
		{
			get
			{
				return expenseSelected;
			}
			set
			{
				expenseSelected = value;
				if (expenseSelected)
				{
					SelectedImage = ImageSource.FromFile(Device.OnPlatform<string>(iOS: "checkbox_checked.png", Android: "checkbox_checked.png", WinPhone: "Assets/checkbox_checked.png"));
				}
				else
				{
					SelectedImage = ImageSource.FromFile(Device.OnPlatform<string>(iOS: "checkbox_unchecked.png", Android: "checkbox_unchecked.png", WinPhone: "Assets/checkbox_unchecked.png"));
				}
			}
		}
		private string routeName = string.Empty;
		public string RouteName
		{
			get
			{
				return routeName;
			}
			set
			{
				routeName = value;
				if (PropertyChanged != null)
					PropertyChanged(this, new PropertyChangedEventArgs("RouteName"));
			}
		}

		private ImageSource attachmentImage;
		/// <summary>
		/// A mileage record whose images are all route images, or that has none, shows the empty
		/// image. An expense shows the attachment icon when it has any image. Every other case,
		/// including a mileage record with user attachments, returns the stored image.
		/// </summary>
		public ImageSource AttachmentImage
		{
			get
			{
                if (IsMileage)
                {
                    // True when no image lacks the route marker, which includes an empty list.
                    if (!imageList.Any(x => !IsMileageRouteImage(x)))
                    {
                        return ImageSource.FromFile(Device.OnPlatform<string>(iOS: "empty.png", Android: "empty.png", WinPhone: "Assets/empty.png"));
                    }
                }

                if (IsExpense)
                {
                    if (!imageList.Any())
                    {
                        return ImageSource.FromFile("empty.png");
                    }
                    else
                    {
                        return ImageSource.FromFile("AttachmentIcon.png");
                    }
                }
                else
                {
                    return attachmentImage;
                }
			}
			// For a mileage record with no user attachments, the assigned value is replaced by the
			// empty placeholder. Then this property and ShowAttachmentIcon are both announced.
			set
			{
                if (IsMileage)
                {
                    if (!imageList.Any(x => !IsMileageRouteImage(x)))
                    {
                        attachmentImage = ImageSource.FromFile(Device.OnPlatform<string>(iOS: "empty.png", Android: "empty.png", WinPhone: "Assets/empty.png"));
                    }
                    else
                    {
                        attachmentImage = value;
                    }
                }
                else
                {
                    attachmentImage = value;
                }
				if (PropertyChanged != null)
					PropertyChanged(this, new PropertyChangedEventArgs("AttachmentImage"));

				// The assigned value is ignored; this only triggers ShowAttachmentIcon's change
				// event.
				ShowAttachmentIcon = true;
			}
		}

		/// <summary>
		/// Follows the same rules as AttachmentImage. It is false for mileage without user
		/// attachments, follows the image list for expenses, and is true for every other type.
		/// </summary>
		public bool ShowAttachmentIcon
		{
			get
			{
                if (IsMileage)
                {
                    if (!imageList.Any(x => !IsMileageRouteImage(x)))
                    {
                        return false;
                    }
                }

                if (IsExpense)
                {
                    return imageList.Any();
                }
                else
                {
                    return true;
                }
			}
			set
			{
				if (PropertyChanged != null)
					PropertyChanged(this, new PropertyChangedEventArgs("ShowAttachmentIcon"));
			}
		}

		/// <summary>
		/// Same template test as ElementTypeImage, but anything else gives the empty image.
		/// </summary>
		public ImageSource FavoriteImage
		{
			get
			{
				if (ExpenseId == currentLocationId)
				{
					if ((IsRouteTemplate || IsExpenseTemplate || IsPerDiemTemplate) == true)
					{
						return ImageSource.FromFile("saveroute_lightblue.png");
					}
				}
				return ImageSource.FromFile("empty.png");
			}
			set
			{
				if (PropertyChanged != null)
					PropertyChanged(this, new PropertyChangedEventArgs("FavoriteImage"));
			}
		}

		public bool IsErrorDocument => !string.IsNullOrEmpty(ExpenseAttentionLog);

		public bool IsFavoriteImageVisible
		{
			get
			{
				return isFavoriteImageVisible;
			}
			set
			{
				isFavoriteImageVisible = value;
				if (PropertyChanged != null)
					PropertyChanged(this, new PropertyChangedEventArgs("IsFavoriteImageVisible"));
			}
		}

		public bool IsRouteTemplate { get; set; }
		public bool IsExpenseTemplate { get; set; }
		public bool IsPerDiemTemplate { get; set; }


		public bool IsExpense => FieldBelongsTo.BelongsToExpense(RegistrationType);
		/// <summary>
		/// For expenses the two flags are complementary. Cash/private needs no bank transaction and
		/// CashPrivateCardValue true. Example: a bank transaction is always company card, whatever
		/// CashPrivateCardValue says.
		/// </summary>
		public bool IsExpenseCashPrivate => FieldBelongsTo.BelongsToExpense(RegistrationType) && !BankTransaction && CashPrivateCardValue;
		public bool IsExpenseCompanyCard => FieldBelongsTo.BelongsToExpense(RegistrationType) && (BankTransaction || !CashPrivateCardValue);

		public bool IsMileage => FieldBelongsTo.BelongsToMileage(RegistrationType);
		public bool IsPerDiem => FieldBelongsTo.BelongsToPerDiem(RegistrationType);

		public bool IsPerDiemDetail => FieldBelongsTo.BelongsToPerDiemDetail(RegistrationType);

		public bool IsAllocation { get; set; }

		public bool IsHistoryDocument => (ExpenseStatus == 7 || ExpenseStatus == 8 || ExpenseStatus == 4 || ExpenseStatus == 19);

		public bool HaveDetailLines => detailList.Any();

		private bool haveAllocation = false;
		/// <summary>
		/// The getter derives from allocationList, not from the stored flag.
		/// </summary>
		public bool HaveAllocations
		{
			get
			{
				return allocationList.Any();
			}
			set
			{
				haveAllocation = value;
			}
		}

		/// <summary>
		/// Unlike ShowAttachmentIcon, types other than expense and mileage report false, and
		/// mileage counts only images without the route marker.
		/// </summary>
		public bool HaveAttachments
		{
			get
			{
				if (IsExpense)
				{
					return imageList.Any();
				}
				else if (IsMileage)
				{
                    return imageList.Any(x => !IsMileageRouteImage(x));
				}
				else
				{
					return false;
				}
			}
		}

		public bool CompanyLessAskCashPrivate { get; set; }

		public int AllocationId { get; set; }

		public bool IsSettlement => FieldBelongsTo.BelongsToSettlement(RegistrationType);

		/// <summary>
		/// Reconciled takes precedence over just-added. The setter also assigns LineFontAttribute
		/// so the bold style refreshes together with the dot.
		/// </summary>
		public ImageSource DocumentJustAddedDot
		{
			get
			{
				if (IsReconciled)
				{
					return ImageSource.FromFile("Checkmark.png");
				}
				else if (ExpenseJustAdded)
				{
					return ImageSource.FromFile("CircleFill_DarkBlue.png");
				}
				else
				{
					return ImageSource.FromFile("empty.png");
				}
			}
			set
			{
				if (PropertyChanged != null)
					PropertyChanged.Invoke(this, new PropertyChangedEventArgs("DocumentJustAddedDot"));

				LineFontAttribute = FontAttributes.None;
			}
		}

		/// <summary>
		/// Mirrors IsReconciled; the setter exists only to announce a change.
		/// </summary>
		public bool DocumentIsReconciled
		{
			get
			{
				return IsReconciled;
			}

			set
			{
				if (PropertyChanged != null)
					PropertyChanged.Invoke(this, new PropertyChangedEventArgs("DocumentIsReconciled"));
			}
		}

		/// <summary>
		/// The image is constant; the setter first triggers DocumentIsReconciled's notification and
		/// then its own.
		/// </summary>
		public ImageSource DocumentIsReconciledImageSource
		{
			get
			{
				return ImageSource.FromFile("checkmark_white.png");
			}
			set
			{
				DocumentIsReconciled = IsReconciled;
				if (PropertyChanged != null)
					PropertyChanged.Invoke(this, new PropertyChangedEventArgs("DocumentIsReconciledImageSource"));
			}
		}

		/// <summary>
		/// Bold only while ExpenseJustAdded is true; the setter only notifies.
		/// </summary>
		public FontAttributes LineFontAttribute
		{
			get
			{
				if (ExpenseJustAdded)
				{
					return FontAttributes.Bold;
				}
				else
				{
					return FontAttributes.None;
				}
			}
			set
			{
				if (PropertyChanged != null)
					PropertyChanged(this, new PropertyChangedEventArgs("LineFontAttribute"));
			}
		}

		private Color lineTextColor;
		/// <summary>
		/// The getter depends only on ExpenseJustAdded, so setting this property serves to notify
		/// bindings.
		/// </summary>
		public Color LineTextColor
		{
			get
			{
				if (ExpenseJustAdded)
				{
					return Color.Black;
				}
				else
				{
					return HelperConstants.ColorMainTextList;
				}
			}
			set
			{
				lineTextColor = value;
				if (PropertyChanged != null)
					PropertyChanged(this, new PropertyChangedEventArgs("LineTextColor"));
			}
		}

		private ImageSource limitExceededWarningImage;
		/// <summary>
		/// The getter recomputes and stores the image on every read, so a value assigned through
		/// the setter is replaced at the next read.
		/// </summary>
		public ImageSource LimitExceededWarningImage
		{
			get
			{
				if (IsLimitValueExceeded)
				{
					limitExceededWarningImage = ImageSource.FromFile("warning.png");
				}
				else
				{
					limitExceededWarningImage = ImageSource.FromFile("empty.png");
				}
				return limitExceededWarningImage;
			}
			set
			{
				limitExceededWarningImage = value;
				if (PropertyChanged != null)
					PropertyChanged(this, new PropertyChangedEventArgs("LimitExceededWarningImage"));
			}
		}

		private ImageSource documentWarningImage;
		/// <summary>
		/// Shows a warning when status 4 comes with a non-empty attention log, or when sync with
		/// online failed. Like the limit image, it recomputes on every read.
		/// </summary>
		public ImageSource DocumentWarningImage
		{
			get
			{
				if ((ExpenseStatus == 4 && string.IsNullOrEmpty(ExpenseAttentionLog) == false) || DocumentNeedToFinishSyncWithOnline == (int)DocumentSyncState.Failed)
				{
					documentWarningImage = ImageSource.FromFile(Device.OnPlatform<string>(iOS: "warning.png", Android: "warning.png", WinPhone: "Assets/warning.png"));
				}
				else
				{
					documentWarningImage = ImageSource.FromFile(Device.OnPlatform<string>(iOS: "empty.png", Android: "empty.png", WinPhone: "Assets/empty.png"));
				}
				return documentWarningImage;
			}
			set
			{
				documentWarningImage = value;
				if (PropertyChanged != null)
					PropertyChanged(this, new PropertyChangedEventArgs("DocumentWarningImage"));
			}
		}

		/// <summary>
		/// The template icon for the matching ExpenseId comes first, then mileage, expense (card or
		/// cash icon, as in IsExpenseCompanyCard), settlement, per diem, and the empty image.
		/// </summary>
		public ImageSource ElementTypeImage
		{
			get
			{
				if (ExpenseId == currentLocationId)
				{
					if ((IsRouteTemplate || IsExpenseTemplate || IsPerDiemTemplate) == true)
					{
						return ImageSource.FromFile("saveroute_lightblue.png");
					}
				}

				if (IsMileage)
				{
					return ImageSource.FromFile("car_darkblue.png");
				}
				else if (IsExpense)
				{
					if (BankTransaction || !CashPrivateCardValue)
					{
						return ImageSource.FromFile("credit_card_darkblue.png");
					}
					else
					{
						return ImageSource.FromFile("ExpenseCashPrivateIcon.png");
					}
				}
				else if (IsSettlement)
				{
					return ImageSource.FromFile("SettlementIcon_darkblue.png");
				}
				else if (IsPerDiem)
				{
					return ImageSource.FromFile("PerDiemIcon_darkblue.png");
				}
				else
				{
					return ImageSource.FromFile(Device.OnPlatform<string>(iOS: "empty.png", Android: "empty.png", WinPhone: "Assets/empty.png"));
				}
			}
			set
			{
				if (PropertyChanged != null)
					PropertyChanged(this, new PropertyChangedEventArgs("ElementTypeImage"));
			}
		}

		/// <summary>
		/// Checked in order. Approved and rejected icons appear only when EMVersionFrom650 is
		/// false. A submit error shows for open or draft. Otherwise the split icon shows when
		/// allocations exist, and the empty image in every other case.
		/// </summary>
		public ImageSource CompletedTypeImage
		{
			get
			{
				if (ExpenseStatus == (int)DocumentStatus.Approved && !DataStructure.EMVersionFrom650)
				{
					return ImageSource.FromFile(Device.OnPlatform<string>(iOS: "approved_item.png", Android: "approved_item.png", WinPhone: "Assets/approved_item.png"));
				}
				else if (ExpenseStatus == (int)DocumentStatus.Rejected && !DataStructure.EMVersionFrom650)
				{
					return ImageSource.FromFile(Device.OnPlatform<string>(iOS: "rejected_item.png", Android: "rejected_item.png", WinPhone: "Assets/rejected_item.png"));
				}
				else if ((ExpenseStatus == (int)DocumentStatus.Open || ExpenseStatus == (int)DocumentStatus.Draft) && HaveSubmitError != 0)
				{
					return ImageSource.FromFile(Device.OnPlatform<string>(iOS: "havesubmiterror.png", Android: "havesubmiterror.png", WinPhone: "Assets/havesubmiterror.png"));
				}
				else if (allocationList.Any())
				{
					return ImageSource.FromFile("SplitIcon.png");
				}
				else
				{
					return ImageSource.FromFile("empty.png");
				}
			}
			set
			{
				if (PropertyChanged != null)
					PropertyChanged(this, new PropertyChangedEventArgs("CompletedTypeImage"));
			}
		}

		/// <summary>
		/// Only draft and sent statuses get an icon; all others show the empty image.
		/// </summary>
		public ImageSource ElementStatusImage
		{
			get
			{
				if (ExpenseStatus == (int)DocumentStatus.Draft)
				{
					return ImageSource.FromFile(Device.OnPlatform<string>(iOS: "DraftIcon.png", Android: "DraftIcon.png", WinPhone: "Assets/DraftIcon.png"));
				}
				else if (ExpenseStatus == (int)DocumentStatus.Sent)
				{
					return ImageSource.FromFile(Device.OnPlatform<string>(iOS: "DraftIcon.png", Android: "DraftIcon.png", WinPhone: "Assets/SentIcon.png"));
				}
				else
				{
					return ImageSource.FromFile(Device.OnPlatform<string>(iOS: "empty.png", Android: "empty.png", WinPhone: "Assets/empty.png"));
				}
			}
			set
			{
				documentWarningImage = value;
				if (PropertyChanged != null)
					PropertyChanged(this, new PropertyChangedEventArgs("ElementStatusImage"));
			}
		}

		/// <summary>
		/// Identity used by AreEqual; settable only inside this class.
		/// </summary>
		public string Filename { get; private set; }
		public string EmployeeNo { get; set; }
		public string CompanyGuid { get; set; }
		public Guid ExpenseId { get => expenseId; set => expenseId = value; }
		public int MileageDistanceUnit { get; set; }
		public int MileageTravelTimeUnit { get; set; }
		public Guid SettlementGuid { get; set; }
		public Guid DocumentVersionNo { get; set; }

		private string mileageType = string.Empty;

		private string odoFrom = string.Empty;
		private string odoTo = string.Empty;

		private string gpsFrom = string.Empty;
		private string gpsTo = string.Empty;

		private string mileagePolylineData = string.Empty;

		private string currencyCode = string.Empty;
		private string amount = string.Empty;
		private string expenseType = string.Empty;
		private string countryRegion = string.Empty;
		public bool BankTransaction { get; set; }

		public bool DocumentCompleted { get; set; }

		public PreApprovalStatusEnum PreApprovalStatus { get; set; }
		/// <summary>
		/// Amount is a string parsed by DataStructure.GetDoubleFromString. Any exception from
		/// parsing counts as not negative.
		/// </summary>
		public bool IsNegativeAmount
		{
			get
			{
				try
				{

					return DataStructure.GetDoubleFromString(this.Amount) < 0;
				}
				catch
				{
					return false;
				}
			}
		}
		/// <summary>
		/// Guid.Empty means the record is not in a settlement; the first constructor starts it that
		/// way.
		/// </summary>
		public bool DocumentBelongsToSettlement => (SettlementGuid != Guid.Empty);
		public bool EmptyExpense { get; set; }
		/// <summary>
		/// After storing the state, assigning DocumentWarningImage raises its change. Its getter
		/// then recomputes from the new state, so a Failed value shows the warning.
		/// </summary>
		public int DocumentNeedToFinishSyncWithOnline {
			get => documentNeedToFinishSyncWithOnline;
			set
			{
				documentNeedToFinishSyncWithOnline = value;
				DocumentWarningImage = ImageSource.FromFile(Device.OnPlatform<string>(iOS: "empty.png", Android: "empty.png", WinPhone: "Assets/empty.png"));
			}
		}


		string attentionLog = string.Empty;
		/// <summary>
		/// Each instance gets its own address and distance objects, which the copy constructor
		/// fills through CopyFrom.
		/// </summary>
		MileageAddress addressFrom = new MileageAddress(string.Empty, string.Empty, false, Guid.Empty, false);
		MileageAddress addressTo = new MileageAddress(string.Empty, string.Empty, false, Guid.Empty, false);
		MileageDistance distance = new MileageDistance(string.Empty, string.Empty);

		string description = string.Empty;
		string description2 = string.Empty;
		/// <summary>
		/// MaxValue marks an unset date; CopyExpenseData relies on it.
		/// </summary>
		DateTime documentDate = DateTime.MaxValue;
		DateTime perDiemDepartureDateTime = DateTime.MaxValue;
		DateTime perDiemReturnDateTime = DateTime.MaxValue;
		Guid expenseId = Guid.Empty;
		string expenseLineDescription = string.Empty;
		string expenseCellDataline2 = string.Empty;
		string expenseCellDataline1 = string.Empty;
		string expenseCellDataline3 = string.Empty;
		string expenseCellDataline4 = string.Empty;
		string expenseLineType = string.Empty;
		string expenseLineGroupTitle = string.Empty;
		string numberOfGroupElements = string.Empty;
		/// <summary>
		/// Compared with DocumentSyncState.Failed by DocumentWarningImage.
		/// </summary>
		int documentNeedToFinishSyncWithOnline = 0;
		int numberOfSendAttempt = 0;

		int expenseStatus = 0;
	}
}
