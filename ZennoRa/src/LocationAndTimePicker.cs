/*
 * Shows a page for choosing a per-diem destination location and arrival time, then writes the
 * choice back to the parent document page. The constructor stores the expense, the parent page and
 * the starting values, then builds the top bar and fields before assigning Content. Cancel closes
 * the modal; in modify mode it first restores the starting location and time and clears the
 * expense's destination text. Save requires a location, asks the parent page whether the time is
 * already used or lies outside departure and return, and only then applies the values, clears the
 * amount, marks the document changed and closes.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace ZennoRa
{
    public class LocationAndTimePicker : ContentPage
    {
        private TimeFieldElement                timeField;
        private CodeFieldElement                locationSelectionField;
        private DocumentPageTopBar              pageTopBar;
        private DocumentPageTemplate            documentPageContent;
        private DocumentPage                    documentPage;
        private Expense                         DocumentExpense { get; set; }
        /// <summary>
        /// Joins the expense's per-diem date with the picked time of day, e.g. a date of 2 March
        /// plus 14:30 gives 2 March 14:30. It reads timeField, so it only works after
        /// InitializeLocationAndTimePicker has run.
        /// </summary>
        private DateTime PerDiemDetailDestinationDateTime
        {
            get
            {
                return DocumentExpense.PerDiemDetailDate.Date + timeField.Time;
            }
        }
        /// <summary>
        /// Together with initLocationCode, keeps the values the page opened with so Cancel in
        /// modify mode can hand them back to the parent page.
        /// </summary>
        private TimeSpan                        initTime = new TimeSpan();
        private string                          initLocationCode = string.Empty;
        private bool                            modifyMode = false;

        public LocationAndTimePicker(Expense perDiemDetailExpense, DocumentPage mainDocumentPage, TimeSpan initTime, string locationCodeValue, bool modifyMode = false)
        {
            NavigationPage.SetHasNavigationBar(this, false);
            DocumentExpense = perDiemDetailExpense;
            documentPage = mainDocumentPage;
            initLocationCode = locationCodeValue;
            this.initTime = initTime;
            this.modifyMode = modifyMode;

            // Must run before Content is set, because it creates documentPageContent along with
            // every field the button actions use.
            InitializeLocationAndTimePicker();

            Content = documentPageContent;


        }
        private void InitializeLocationAndTimePicker()
        {
            BackgroundColor = HelperConstants.ColorBackgroundColor;
            pageTopBar = new DocumentPageTopBar(Resx.DalrodexResources.PerDiemDetail_DestinationLookupPageTitle)
                                                    {   LeftButtonActionText    = Resx.DalrodexResources.HeaderAction_Cancel_Title,
                                                        RightButtonActionText   = Resx.DalrodexResources.HeaderAction_Save_Title };


            pageTopBar.LeftButtonAction = new Action(async () =>
            {
                if(modifyMode)
                {
                    // Sends the original code and time back so an edit that is cancelled leaves
                    // the parent page as it was.
                    documentPage.UpdatePerDiemDetailLocation(initLocationCode, initTime);
                    DocumentExpense.PerDiemDetailDestinations  = string.Empty;
                    await Navigation.PopModalAsync(true);
                }
                else
                {
                   await Navigation.PopModalAsync(true);
                }
            });
            pageTopBar.RightButtonAction = new Action(async () => {

                // Both null and empty values stop the save with an alert, and the page stays open.
                if(string.IsNullOrEmpty(locationSelectionField.Value))
                {
                    await DisplayAlert(Resx.DalrodexResources.PerDiemDetail_DestinationLookupPageTitle, Resx.DalrodexResources.PerDiemDetail_LocationNeeded_Err, Resx.DalrodexResources.Message_OK);
                    return;
                }

                // Without a parent page, Save shows nothing and does not close the page.
                if(documentPage != null)
                {
                     TimeSpan destinationTime = timeField.Time;
                     // Per the messages chosen below, 1 means before departure and 2 means after
                     // return. Any other value lets the save go ahead.
                     int lessGreaterThanDeparture = documentPage.PerDiemDetailsDestinationTimeOk(PerDiemDetailDestinationDateTime);
                     // This check runs first and gets only the time of day, while the range check
                     // above gets the full date and time.
                     if(documentPage.PerDiemDetailLocationTimeIsUsed(destinationTime))
                     {
                        await DisplayAlert(Resx.DalrodexResources.PerDiemDetail_DestinationLookupPageTitle, Resx.DalrodexResources.PerDiemDetail_TimeAlreadySelected_Err, Resx.DalrodexResources.Message_OK);
                        return;
                     }
                     else if(lessGreaterThanDeparture == 1 || lessGreaterThanDeparture == 2)
                     {
                        string departureOrReturnDateTime = string.Empty;
                        switch(lessGreaterThanDeparture)
                        {
                            case 1:
                                string departureDate = DataStructure.FormatTime(documentPage.PerDiemDepartureDateTime.TimeOfDay, false);
                                departureOrReturnDateTime = string.Format(Resx.DalrodexResources.PerDiemDetail_DestinationTimeLessThanDeparture_Err, departureDate);
                                break;
                            case 2:
                                string returnDate = DataStructure.FormatTime(documentPage.PerDiemReturnDateTime.TimeOfDay, false);
                                departureOrReturnDateTime = string.Format(Resx.DalrodexResources.PerDiemDetail_DestinationTimeGreaterThanReturn_Err, returnDate);
                                break;
                        }
                        await DisplayAlert(Resx.DalrodexResources.PerDiemDetail_DestinationLookupPageTitle, departureOrReturnDateTime, Resx.DalrodexResources.Message_OK);
                        return;
                     }
                     else
                     {
                        // The parent page receives the new code and time. Its amount is then
                        // cleared, and the document is flagged as changed.
                        documentPage.UpdatePerDiemDetailLocation(locationSelectionField.Value, timeField.Time);

                        documentPage.ClearPerDiemDetailAmount();
                        documentPage.DocumentDataIsChanged = true;

                        // The pop is not awaited, so the action returns before the page has
                        // closed.
                        Navigation.PopModalAsync(true);
                     }
                }
            });

            locationSelectionField = new CodeFieldElement(Resx.DalrodexResources.PerDiemDetail_DestinationLookupPageTitle,
                                                          initLocationCode) {
                CodeAction = new Action(() => {
                    List<string[]> lookupItemsList = new List<string[]>();
                    // Fills lookupItemsList in place, using the expense's reference values for the
                    // same lookup key. If nothing comes back, tapping the field does nothing.
                    DataStructure.GetLookupValues(lookupItemsList, "PD-DEST. COUNTRY/REG",
                                                  string.Empty, DocumentExpense.GetReferenceValues("PD-DEST. COUNTRY/REG"));
                    if(lookupItemsList.Count > 0)
                    {
                        // The search page is handed the field itself, which lets the chosen entry
                        // land in locationSelectionField.
                        LookupSearchPage lookupSearchPage = new LookupSearchPage(locationSelectionField, lookupItemsList, DocumentExpense, "PD-DEST. COUNTRY/REG", string.Empty, "Location");
                        Navigation.PushAsync(lookupSearchPage, true);
                    }
                })
            };
            // Starts at the time passed to the constructor. The value read at save time is
            // combined with the expense date through PerDiemDetailDestinationDateTime.
            timeField = new TimeFieldElement(initTime, Resx.DalrodexResources.PerDiemDetail_DestinationArrivalTimeFieldCaption);
            StackLayout documentLocationContent = new StackLayout
            {
                Spacing = 0
            };
            // Location goes first and the time field below it, in a stack with no spacing between
            // them.
            documentLocationContent.Children.Add(locationSelectionField);
            documentLocationContent.Children.Add(timeField);
            documentPageContent = new DocumentPageTemplate(pageTopBar, documentLocationContent, false);
            
        }

    }
}
