/*
 * Builds a page of switches from the per-diem detail page definition and hands them to the
 * PerDiemDetailsPage that opened it. The constructor filters the page fields and keeps the
 * switches in one list; Save passes that same list to the owning page before popping, and Cancel
 * pops without touching the owning page.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using ZennoRa.Resx;

namespace ZennoRa
{
    /// <summary>
    /// Resets the daily lines of a per diem: one switch for each deduction field (meals,
    /// accommodation, drinks, transport, entertainment) that the per-diem detail setup holds,
    /// starting from the company's default. Save rebuilds every line with the chosen deductions
    /// and clears the amount; with no such fields only the amount is cleared.
    /// </summary>
    public class ResetDetailLinesPage : ContentPage
    {
        /// <summary>
        /// Matched against the upper-cased field name, so the definition's casing does not matter;
        /// e.g. "pd-Lunch" becomes "PD-LUNCH" and gets a switch.
        /// </summary>
        static readonly string[] deductionFieldNames =
        {
            "PD-ACCOMMODATION", "PD-BREAKFAST", "PD-LUNCH", "PD-DINNER", "PD-DRINKS", "PD-TRANSPORT", "PD-ENTERTAINMENT"
        };

        DocumentPageTemplate documentPageContent;
        DocumentPageTopBar pageTopBar;
        /// <summary>
        /// Filled only in the constructor; Save uses its count to choose between rebuilding the
        /// lines and clearing the amount.
        /// </summary>
        List<BooleanFieldElement> deductionFields = new List<BooleanFieldElement>();
        PerDiemDetailsPage perDiemDetailsPage;

        public ResetDetailLinesPage(PerDiemDetailsPage perDiemDetailsPage)
        {
            NavigationPage.SetHasNavigationBar(this, false);
            this.perDiemDetailsPage = perDiemDetailsPage;
            BackgroundColor = HelperConstants.ColorBackgroundColor;

            pageTopBar = new DocumentPageTopBar(DalrodexResources.PerDiemDetails_PageTitel)
            {
                LeftButtonActionText = DalrodexResources.HeaderAction_Cancel_Title,
                RightButtonActionText = DalrodexResources.HeaderAction_Save_Title
            };
            pageTopBar.LeftButtonAction = async () =>
            {
                await Navigation.PopAsync(true);
            };
            pageTopBar.RightButtonAction = async () =>
            {
                if (deductionFields.Count > 0)
                    this.perDiemDetailsPage.ClearAllDetailLines(deductionFields);
                else
                    this.perDiemDetailsPage.ClearAmountField();

                await Navigation.PopAsync(true);
            };

            var fieldStack = new StackLayout { Spacing = 1 };
            // With a null definition no switch is made, so Save only clears the amount.
            var pageFields = DataStructure.GetPageFields((int)ExpenseRegistrationType.PerDiemDetail);
            if (pageFields != null)
            {
                // Switches appear in the definition's order, not in the order of
                // deductionFieldNames.
                foreach (FieldDefinition field in pageFields)
                {
                    if (System.Array.IndexOf(deductionFieldNames, field.FieldName.ToUpper()) >= 0)
                    {
                        // Every switch starts from the same company setting. FieldName is stored
                        // upper-cased, the form the array uses.
                        var deductionField = new BooleanFieldElement(field.FieldCaption, DataStructure.PerDiemUserChoosesDeductions) { FieldName = field.FieldName.ToUpper() };
                        deductionFields.Add(deductionField);
                        fieldStack.Children.Add(deductionField);
                    }
                }
            }

            documentPageContent = new DocumentPageTemplate(pageTopBar, new ScrollView { Content = fieldStack }, false);
            Content = documentPageContent;
        }
    }
}
