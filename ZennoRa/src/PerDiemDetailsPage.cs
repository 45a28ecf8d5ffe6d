/*
 * Lists the per-diem detail expenses of the expense shown on a parent DocumentPage, under a
 * read-only per-diem amount field. Each row's location code is carried forward from earlier rows,
 * and each row gets a currency code only while the amount field has a value. Tapping a row pushes
 * a DocumentPage for that detail together with a rollback copy. The reset icon on the amount field
 * opens a ResetDetailLinesPage that is given this page. ClearAllDetailLines rebuilds the lines
 * through the parent, clears the amount and refreshes the list, and the date properties forward to
 * the parent.
 */
using ZennoRa.Resx;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Xamarin.Forms;

namespace ZennoRa
{
    public class PerDiemDetailsPage : ContentPage
    {
        DocumentPageTemplate documentPageContent;
        DocumentPageTopBar pageTopBar;

        /// <summary>
        /// Taken from the parent DocumentPage, whose detailList feeds the rows.
        /// </summary>
        public Expense DocumentExpense { get; private set; }

        /// <summary>
        /// Replaced with a new collection on every UpdateDetailList call, so a reference held from
        /// an earlier call no longer matches the list shown.
        /// </summary>
        public ObservableCollection<Expense> SearchResult = new ObservableCollection<Expense>();

        ListView listView;
        DetailsAmountFieldElement amountField;

        DocumentPage documentPage;

        public PerDiemDetailsPage(DocumentPage documentPage)
        {
            NavigationPage.SetHasNavigationBar(this, false);

            this.documentPage = documentPage;

            // Must be set before InitializePerDiemDetailsPage, which reads the caption, amount and
            // currency from it.
            this.DocumentExpense = documentPage.DocumentExpense;

            InitializePerDiemDetailsPage();
            CreatePerDiemDetailsPage();
            // Runs last because it writes to amountField and listView, which the two calls above
            // create.
            UpdateDetailList();
        }


        /// <summary>
        /// Detaches the tap handler that was attached in InitializePerDiemDetailsPage.
        /// </summary>
        ~PerDiemDetailsPage()
        {
            this.listView.ItemTapped -= ListView_ItemTapped;
        }


        void InitializePerDiemDetailsPage()
        {
            pageTopBar = new DocumentPageTopBar(DalrodexResources.PerDiemDetails_PageTitel);

            pageTopBar.LeftButtonAction = async () =>
            {
                await Navigation.PopAsync(true);
            };

            pageTopBar.LeftButtonActionText = DalrodexResources.HeaderAction_Back_Title;

            var amountCaption = DocumentExpense.GetFieldCaption("P-AMOUNT");
            amountField = new DetailsAmountFieldElement(this, DocumentExpense, amountCaption, DocumentExpense.PerDiemAmount)
            {
                ElementIsEnabled = false,
                CurrencyCode = DocumentExpense.PerDiemCurrencyCode,
                PlaceHolderText = DalrodexResources.PendingLabel_Caption
            };

            // The reset icon's action is the Action returned by ResetDetailLines_Clicked, and it
            // pushes the reset page.
            amountField.AddAmountAction(ImageSource.FromFile("Reset_white.png"), ResetDetailLines_Clicked());

            listView = new ListView
            {
                ItemTemplate = new DataTemplate(() => { return new DetailElement(); }),
                HasUnevenRows = true,
                SeparatorVisibility = SeparatorVisibility.None,
                BackgroundColor = HelperConstants.ColorBackgroundColor,
                Footer = new BoxView { WidthRequest = App.PageWidth, HeightRequest = 30, Color = Color.Transparent }
            };

            listView.ItemTapped += ListView_ItemTapped;

            // Add the collection to the ItemsSource property of the list view:

            listView.ItemsSource = SearchResult;

            var mainDataStack = new StackLayout
            {
                Spacing = 0,
                Children = {
                    amountField,
                    listView
                }
            };

            documentPageContent = new DocumentPageTemplate(pageTopBar, mainDataStack, false);
        }

        void CreatePerDiemDetailsPage()
        {
            Content = documentPageContent;
        }

        async void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item != null)
            {
                var detailExpense = (Expense)e.Item;

                // The copy is taken before the detail page opens, so it holds the values from
                // before any edit made there.
                var rollbackExpense = new Expense(detailExpense, string.Empty, false, true);

                // The detail page gets the inverse of the parent's AllowEdit flag. Focus on the
                // amount field is allowed only for details whose AllocationId is positive.
                await Navigation.PushAsync(new DocumentPage(detailExpense, false, false, !documentPage.AllowEdit, false)
                {
                    IsModalPage = false,
                    AllowFocusToAmountField = (detailExpense.AllocationId > 0),
                    _DetailListPage = this,
                    RollbackExpense = rollbackExpense
                }, true);
            }

            // Clearing the selection removes the row highlight after every tap, including a null
            // item.
            listView.SelectedItem = null;

        }

        Action ResetDetailLines_Clicked()
        {
            return new Action(async () =>
            {
                await Navigation.PushAsync(new ResetDetailLinesPage(this));
            });
        }

        /// <summary>
        /// Each deduction flag starts at DataStructure.PerDiemUserChoosesDeductions and is replaced
        /// by the value of a checkbox with a matching field name. Names that are not listed are
        /// ignored, and for a repeated name the last one wins. For example, with a default of false
        /// and only PD-LUNCH set to true, only lunch is passed as true.
        /// </summary>
        public async void ClearAllDetailLines(IList<BooleanFieldElement> listOfBoolElements)
        {
            var PDaccommodation = DataStructure.PerDiemUserChoosesDeductions;
            var PDbreakfast = DataStructure.PerDiemUserChoosesDeductions;
            var PDlunch = DataStructure.PerDiemUserChoosesDeductions;
            var PDdinner = DataStructure.PerDiemUserChoosesDeductions;
            var PDdrinks = DataStructure.PerDiemUserChoosesDeductions;
            var PDtransport = DataStructure.PerDiemUserChoosesDeductions;
            var PDentertainment = DataStructure.PerDiemUserChoosesDeductions;

            foreach (BooleanFieldElement field in listOfBoolElements)
            {
                switch (field.FieldName)
                {
                    case "PD-ACCOMMODATION":
                        PDaccommodation = field.FieldValue;
                        break;
                    case "PD-BREAKFAST":
                        PDbreakfast = field.FieldValue;
                        break;
                    case "PD-LUNCH":
                        PDlunch = field.FieldValue;
                        break;
                    case "PD-DINNER":
                        PDdinner = field.FieldValue;
                        break;
                    case "PD-DRINKS":
                        PDdrinks = field.FieldValue;
                        break;
                    case "PD-TRANSPORT":
                        PDtransport = field.FieldValue;
                        break;
                    case "PD-ENTERTAINMENT":
                        PDentertainment = field.FieldValue;
                        break;
                }

            }

            // The parent rebuilds the detail lines from these flags before the amount is cleared.
            await documentPage.UpdateDetailLines(null, true, PDaccommodation, PDbreakfast, PDlunch, PDdinner, PDentertainment, PDdrinks, PDtransport);

            // ClearAmountField refreshes the list itself, so the call below refreshes it a second
            // time.
            ClearAmountField();

            UpdateDetailList();
        }

        public void ClearAmountField()
        {
            // With FieldValue empty, UpdateDetailList gives every row an empty currency code.
            amountField.FieldValue = string.Empty;
            amountField.CurrencyCode = string.Empty;

            documentPage.ClearPerDiemAmount();

            UpdateDetailList();
        }

        public async void UpdateDetailList()
        {
            SearchResult = new ObservableCollection<Expense>();

            // The departure location seeds the carry-forward: for departure A and detail locations
            // "", B and "", the rows get A, B and B.
            var CurrentLocation = documentPage.GetPerDiemDepartureLocationCode();

            foreach (Expense exp in DocumentExpense.detailList)
            {

                var DetailsCurrentLocation = documentPage.GetCurrentPerDiemDetailLocation(exp);
                CurrentLocation = String.IsNullOrEmpty(DetailsCurrentLocation) ? CurrentLocation : DetailsCurrentLocation;

                exp.PerDiemDetailCurrentLocationCode = CurrentLocation;
                exp.PerDiemDetailCurrencyCode = String.IsNullOrEmpty(amountField.FieldValue) ? String.Empty : amountField.CurrencyCode;

                SearchResult.Add(exp);
            };

            // The rebuilt collection must be reassigned here, because the list view still points
            // at the previous instance.
            listView.ItemsSource = SearchResult;

        }

        public DateTime PerDiemDepartureDateTime
        {
            get
            {
                return documentPage.PerDiemDepartureDateTime;
            }
        }

        public DateTime PerDiemReturnDateTime
        {
            get
            {
                return documentPage.PerDiemReturnDateTime;
            }
        }


    }
}
