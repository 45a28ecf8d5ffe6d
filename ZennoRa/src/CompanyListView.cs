/*
 * Builds a tappable list of companies from the shared DataStructure.companyList and switches the
 * app's active company when a row is tapped. CompanyDescription wraps each entry as a bindable row
 * model. The constructor creates the ListView, adds it as the only child, then starts
 * UpdateCompanyList, which waits for the shared list to fill before it builds rows. A tap on a
 * different company copies that company's XML settings into DataStructure, saves them and reloads
 * the expenses pages. The list then either hides itself in its parent page or pops the page that
 * holds it.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using ZennoRa;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Xml.Linq;
using Plugin.Connectivity;
using Xamarin.Forms.Xaml;
using ZennoRa.Resx;
using ZennoRa.DalrodexClasses;

namespace ZennoRa
{
    /// <summary>
    /// One row of the company list; the same type also serves for the single header row, which has
    /// an empty-guid string, empty texts and IsDelegateForHeader set.
    /// </summary>
    public class CompanyDescription : INotifyPropertyChanged
    {
        private string companyName;
        private string delegateId;
        private Color lineColor;

        public event PropertyChangedEventHandler PropertyChanged;

        public CompanyDescription(string companyGuid, string companyName, string delegateId, bool isCurrent, bool hideAlreadySelectedCompany, string companyDataXml, bool isDelegateHeader)
        {
            this.CompanyGuid = companyGuid;
            this.companyName = companyName;
            this.delegateId = delegateId;
            // A row is highlighted only when it is current and highlighting is not suppressed;
            // IsCurrent below uses the same condition, so colour and flag always agree.
            this.lineColor = (isCurrent && !hideAlreadySelectedCompany) ? DataStructure.SubTitleColor() : Color.Default;
            this.IsCurrent = isCurrent && !hideAlreadySelectedCompany;
            this.CompanyDataXml = companyDataXml;
            this.IsDelegateForHeader = isDelegateHeader;
        }

        /// <summary>
        /// Raw company XML for the row, kept so the tap handler can parse it again into settings.
        /// </summary>
        public string CompanyDataXml { get; set; }

        public Color LineColor
        {
            get { return this.lineColor; }
            set { lineColor = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("LineColor")); }
        }


        public bool IsCurrent { get; }

        public bool IsDelegateForHeader { get; }


        public string CompanyName
        {
            get { return this.companyName; }
            set { companyName = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("CompanyName")); }
        }
        public string DelegateId
        {
            get { return this.delegateId; }
            set { delegateId = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("DelegateId")); }
        }

        /// <summary>
        /// Derived from the field with no change notification of its own, so bindings to it do not
        /// refresh when DelegateId is set later.
        /// </summary>
        public bool HaveDelegateId
        {
            get { return !string.IsNullOrEmpty(this.delegateId); }
        }

        public string CompanyGuid
        {
            get;
            set;
        }
    }

    public class CompanyListView : StackLayout
    {
        ListView companyListView;
        ObservableCollection<CompanyDescription> companyList = new ObservableCollection<CompanyDescription>();
        public bool CompanylessSelection { get; set; }
        public MainPageTemplate MainPageParent { get; set; }
        public bool IsModalPage { get; set; }

        /// <summary>
        /// Suppresses the current-row highlight, drives the incoming-file counter step on tap, and
        /// on Android keeps the page open after a tap.
        /// </summary>
        private bool isIncomingFile;

        /// <summary>
        /// Order matters: the ListView must exist before it is added and before UpdateCompanyList
        /// assigns ItemsSource; UpdateCompanyList is async void, so the constructor returns before
        /// any rows appear.
        /// </summary>
        public CompanyListView()
        {
            this.InitializeCompanyList();
            this.SetupCompanyList();
            this.UpdateCompanyList();
        }

        ~CompanyListView()
        {
            if (this.companyListView != null)
                this.companyListView.ItemTapped -= listView_ItemTapped;
        }

        void InitializeCompanyList()
        {
            // Every row is drawn by CompanyCell; uneven rows let the header and company rows take
            // different heights.
            companyListView = new ListView
            {
                ItemTemplate = new DataTemplate(() => { return new CompanyCell(); }),
                SeparatorVisibility = SeparatorVisibility.None,
                HasUnevenRows = true,
                BackgroundColor = HelperConstants.ColorBackgroundColor,
            };
            companyListView.ItemTapped += listView_ItemTapped;

            this.BackgroundColor = HelperConstants.ColorBackgroundColor;
        }

        void SetupCompanyList()
        {
            this.Children.Add(companyListView);
        }

        /// <summary>
        /// Polls once a second until the shared list has entries, giving up after 21 delays
        /// (counter 0 to 20), so an empty list yields an empty view after about 21 seconds.
        /// </summary>
        async Task WaitForCompanyListIsUpdated()
        {
            int counter = 0;
            while (true)
            {
                if (DataStructure.companyList.Any())
                    break;
                if (counter > 20)
                    break;
                counter++;
                await Task.Delay(1000);
            }
        }

        public async void UpdateCompanyList()
        {
            await WaitForCompanyListIsUpdated();
            // A fresh collection is built and assigned at the end, replacing the old ItemsSource
            // instead of mutating the bound collection row by row.
            this.companyList = new ObservableCollection<CompanyDescription>();
            bool alreadyDelegateIndicatorAdd = false;
            foreach (var company in DataStructure.companyList)
            {
                String companyName;
                String adUserId;
                String delegateId;
                String language;
                DataStructure.ParseCompanyValueXML(company.Value, out companyName, out adUserId, out delegateId, out language);
                int langLength = language.Length;
                Boolean addValue = true;
                // With CompanylessSelection on, the first three characters of language are read as
                // a number and values below 201 are dropped: "150x" is dropped, "305" is kept,
                // "abc" throws and is dropped, and a value shorter than three characters is kept.
                if (CompanylessSelection)
                {
                    if (langLength >= 3)
                    {
                        try
                        {
                            if (Convert.ToInt32(language.Substring(0, 3)) < 201)
                            {
                                addValue = false;
                            }
                            else
                            {
                                addValue = true;
                            }
                        }
                        catch
                        {
                            addValue = false;
                        }
                    }
                }
                if (addValue)
                {
                    // The AD user id takes priority; the delegate id is shown only when the AD
                    // user id is empty.
                    String delegateIdCompanyInfo = string.IsNullOrEmpty(adUserId) ? delegateId : adUserId;
                    // The header row is inserted once, just before the first kept row that has an
                    // id; rows A (no id), B, C give A, header, B, C.
                    if (!alreadyDelegateIndicatorAdd && !string.IsNullOrEmpty(delegateIdCompanyInfo))
                    {
                        alreadyDelegateIndicatorAdd = true;
                        this.companyList.Add(new CompanyDescription(System.Guid.Empty.ToString(), String.Empty, String.Empty, false, false, String.Empty, true));
                    }
                    string rowGuid = DataStructure.GetCompanyGuidFromCompanyListElement(company.Key);
                    // Current needs both the guid and the delegate id to match, so the same
                    // company under another delegate counts as a different row.
                    Boolean current = (rowGuid == DataStructure.WebCompanyGuid) && (delegateId == DataStructure.DelegateForId);
                    this.companyList.Add(new CompanyDescription(rowGuid, companyName, delegateIdCompanyInfo, current, isIncomingFile || CompanylessSelection, company.Value, false));
                }

            }

            companyListView.ItemsSource = companyList;
        }

        /// <summary>
        /// Switches company unless the tapped row is the header or already the active company, then
        /// closes or hides the list and clears the selection.
        /// </summary>
        private async void listView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item == null)
                return;
            CompanyDescription CompanyData = (CompanyDescription)e.Item;
            // Moves the incoming-file company state from 1 to 2 on any tap, header included.
            if (this.isIncomingFile && App.ExpensesFolder.expenseInfoPart.CompanySelectedForIncomingFile == 1)
            {
                App.ExpensesFolder.expenseInfoPart.CompanySelectedForIncomingFile = 2;
            }
            if (!CompanyData.IsDelegateForHeader)
            {
                String tappedCompanyName;
                String tappedAdUserId;
                String tappedDelegateId;
                String tappedLanguage;
                DataStructure.ParseCompanyValueXML(CompanyData.CompanyDataXml, out tappedCompanyName, out tappedAdUserId, out tappedDelegateId, out tappedLanguage);
                // A row matching the active name, guid and delegate id changes nothing and does
                // not reload the start page.
                if ((CompanyData.CompanyName == DataStructure.CurrentCompanyName) && (CompanyData.CompanyGuid == DataStructure.WebCompanyGuid) && (tappedDelegateId == DataStructure.DelegateForId))
                {
                    // same company no change. Do not load the startpage
                }
                else
                {
                    XElement element = null;
                    // Unparsable or empty XML leaves element null, so the else branch only
                    // switches name and guid and keeps every other setting.
                    try
                    {
                        if (!string.IsNullOrEmpty(CompanyData.CompanyDataXml))
                        {
                            element = XElement.Parse(CompanyData.CompanyDataXml);
                        }
                    }
                    catch
                    {

                    }

                    if (element != null)
                    {
                        // All the company's setups, as at login and at start; the reads below repeat some of them.
                        DataStructure.ParseAndSetCompanyValueXML(CompanyData.CompanyDataXml);
                        DataStructure.CurrentCompanyName = CompanyData.CompanyName;
                        DataStructure.WebCompanyGuid = CompanyData.CompanyGuid;
                        // Each read falls back to the given default when the attribute is missing,
                        // for example PictureSize becomes 1000 and UserType 0.
                        DataStructure.CompanyInfoUrl = DataStructure.ReadRegAttributeString(element, "CompanyInfoURL", string.Empty);
                        DataStructure.NavisionVersion = DataStructure.ReadRegAttributeString(element, "Version", "10000");
                        DataStructure.ExpenseEnabled = DataStructure.ReadRegAttributeBool(element, "ExpenseEnabled", true);
                        DataStructure.MileageEnabled = DataStructure.ReadRegAttributeBool(element, "MileageEnabled", false);
                        DataStructure.CompanyUserType = DataStructure.ReadRegAttributeInt(element, "UserType", 0);
                        DataStructure.SettlementEnabled = DataStructure.ReadRegAttributeBool(element, "SettlementEnabled", false);
                        DataStructure.PerDiemEnabled = DataStructure.ReadRegAttributeBool(element, "PerDiemEnabled", false);
                        DataStructure.OnlyUseSettlement = DataStructure.ReadRegAttributeBool(element, "OnlyUseSettlement", false);
                        DataStructure.PictureSize = DataStructure.ReadRegAttributeInt(element, "PictureSize", 1000);
                        DataStructure.DelegateForId = DataStructure.ReadRegAttributeString(element, "DelegateForID", string.Empty);
                        DataStructure.DelegateForName = DataStructure.ReadRegAttributeString(element, "DelegateForName", string.Empty);
                        DataStructure.CompanyLogoUrl = DataStructure.ReadRegAttributeString(element, "CompanyLogoUrl", string.Empty);
                        DataStructure.AddressManagementEnabled = DataStructure.ReadRegAttributeBool(element, "AddressManagementEnabled", false);
                        DataStructure.DefaultCurrency = DataStructure.ReadRegAttributeString(element, "DefaultCurrency", string.Empty);
                        // The stored integer is cast straight to the enum, so any number is
                        // accepted without a range check.
                        DataStructure.PreApprovalEnabled = (DataStructure.PreApprovalEnabledEnum)DataStructure.ReadRegAttributeInt(element, "SettlementPreApprovalEnabled", 0);
                        DataStructure.UseOnlyDefaultCurrency = DataStructure.ReadRegAttributeBool(element, "OnlyUseDefaultCurrency", false);

                        // Pinned values and the home page action index belong to the previous
                        // company, so they are reset on every switch.
                        DataStructure.DeleteAllPinnedValues();
                        DataStructure.HomePageActionIndex = -1;

                        DataStructure.SetOnlineVersionFromNavVersion(DataStructure.NavisionVersion);

                    }
                    else
                    {
                        DataStructure.CurrentCompanyName = CompanyData.CompanyName;
                        DataStructure.WebCompanyGuid = CompanyData.CompanyGuid;
                        DataStructure.DeleteAllPinnedValues();
                        DataStructure.HomePageActionIndex = -1;
                        DataStructure.SetOnlineVersionFromNavVersion(DataStructure.NavisionVersion);
                    }

                    // Cached logo and per-diem flag are reset so they are loaded again for the new
                    // company.
                    DataStructure.CompanyLogoImageSource = null;
                    DataStructure.AllowMultiDestinationForPerDiem = -1;
                    DataStructure.HaveSeenHistoryChanges = true;
                    DownloadDocumentsDetails.ClearAllCounters();
                    // Settings are saved before the expenses page definition is reloaded with the
                    // new company.
                    await DataStructure.SaveDalrodexRegSettings();
                    App.ExpensesFolder.LoadExpensePageDefinition(false, true, true, true);
                    App.ExpensesFolder.startPageMessageInfo.StartPageTabPageNo = 2;
                    App.ExpensesFolder.startPageInfoPart.CompanyNameSelected = DataStructure.CurrentCompanyName;
                    App.ExpensesFolder.startPageInfoPart.UserNameSelected = DataStructure.AppUserId;
                    App.ExpensesFolder.expenseInfoPart.UpdateHomepageGrid = true;
                }
            }

            // Inside a parent page the list is only collapsed; standalone, the hosting page is
            // popped, except on Android when an incoming file is being handled.
            if (this.MainPageParent != null)
            {
                if (!CompanyData.IsDelegateForHeader)
                    this.MainPageParent.ToggleCompanyList(false);
            }
            else
            {
                if (!isIncomingFile || Device.RuntimePlatform != Device.Android)
                {
                    if (!CompanyData.IsDelegateForHeader)
                        this.ClosePage();
                }

            }
            // Manually deselect item
            companyListView.SelectedItem = null;
        }

        /// <summary>
        /// Pops the modal stack or the regular navigation stack, matching how the page was shown.
        /// </summary>
        private async Task ClosePage()
        {
            if (this.IsModalPage)
                this.Navigation.PopModalAsync();
            else
                this.Navigation.PopAsync();
        }

    }
}
