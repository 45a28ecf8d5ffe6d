/*
 * Lets the user put an incoming file into a new expense or an existing one, after choosing a
 * company when more than one exists. The constructor builds the controls, stacks them in a
 * DocumentPageTemplate and sets that as the page content. The Next button acts on the selected
 * radio index. Index 0 runs CreateNewExpense, which stores the file, checks metadata and opens a
 * DocumentPage with the file attached. Index 1 opens IncomingFileSelectExistingExpense if an open
 * document exists. While the page is shown it listens to expenseInfoPart, so the progress
 * indicator and the company name follow metadata loading.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using System.Linq;

namespace ZennoRa
{
    public class IncomingFileStart : ContentPage
    {
        DocumentPageTopBar pageTopBar;
        DocumentPageTemplate documentPageContent;
        CodeFieldElement companySelectionField;
        RadioButtonFieldElement radioButtons;
        Label helperTextCompanySelection;
        Label helperTextAttachmentSelection;
        StackLayout contentStack;
        /// <summary>
        /// While this is false, the Next button does nothing, and nothing in this class changes it.
        /// </summary>
        bool createNewExpense = true;

        public IncomingFileStart()
        {
            // The page draws its own top bar through DocumentPageTopBar, so the platform
            // navigation bar is hidden.
            NavigationPage.SetHasNavigationBar(this, false);

            // The controls must exist before CreateIncomingFileStart runs, because that method
            // adds them to contentStack and wraps it in documentPageContent.
            InitiallizeIncomingFileStart();
            CreateIncomingFileStart();
            // The handler is added in OnAppearing and removed in OnDisappearing. While subscribed,
            // expenseInfoPart holds a reference to this page through the delegate.
            Content = documentPageContent;
        }

        ~IncomingFileStart()
        {
            // Removing a handler that is not subscribed has no effect, so this is harmless after
            // OnDisappearing has already removed it.
            App.ExpensesFolder.expenseInfoPart.PropertyChanged -= ExpenseInfoPart_PropertyChanged;
        }

        void ExpenseInfoPart_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The work is posted to the main thread because it changes controls, whichever thread
            // raised the event.
            Device.BeginInvokeOnMainThread(() =>
            {
                // All other property changes are ignored.
                if (e.PropertyName == "MetadataIsLoading")
                {
                    LoadingData(App.ExpensesFolder.expenseInfoPart.MetadataIsLoading);
                }
            });
        }

        void LoadingData(bool metadataIsLoading)
        {
            documentPageContent.IsProgressing = metadataIsLoading;
            // When loading ends, the company field is refreshed from
            // DataStructure.CurrentCompanyName, so a company set during loading or on the
            // selection page is shown.
            if (!metadataIsLoading)
            {
                companySelectionField.Value = DataStructure.CurrentCompanyName;
            }
        }

        void InitiallizeIncomingFileStart()
        {
            BackgroundColor = HelperConstants.ColorBackgroundColor;

            pageTopBar = new DocumentPageTopBar(Resx.DalrodexResources.Attachment_PageTitle)
            {
                LeftButtonActionText = Resx.DalrodexResources.HeaderAction_Cancel_Title,
                RightButtonActionText = Resx.DalrodexResources.HeaderAction_Next_Title
            };
            // Cancel drops every pushed page and returns to the navigation root.
            pageTopBar.LeftButtonAction = async () =>
            {
                await Navigation.PopToRootAsync();
            };
            pageTopBar.RightButtonAction = async () =>
            {
                if (createNewExpense)
                {
                    // Index 0 is the new-expense caption and 1 the existing-expense caption,
                    // matching the order of the labels array. Any other index, such as the -1 the
                    // radio group is built with, falls through to the alert asking where to add
                    // the attachment.
                    if (radioButtons.RadioButtonIndex == 0)
                    {
                        // CreateNewExpense is async void and is not awaited, so this lambda
                        // returns before the expense page opens.
                        CreateNewExpense();
                    }
                    else if (radioButtons.RadioButtonIndex == 1)
                    {
                        // An existing expense can be picked only when AnyExistingOpenDocument
                        // finds one; otherwise an error alert is shown and the page stays.
                        if (AnyExistingOpenDocument())
                        {
                            await Navigation.PushAsync(new IncomingFileSelectExistingExpense());
                        }
                        else
                        {
                            await DisplayAlert(Resx.DalrodexResources.Attachment_PageTitle, Resx.DalrodexResources.IncomingFile_NoExistingFileDocument_Err, Resx.DalrodexResources.Message_OK);
                        }
                    }
                    else
                    {
                        await DisplayAlert(Resx.DalrodexResources.Attachment_PageTitle, Resx.DalrodexResources.IncomingFile_ChooseWhereToAddAttachment_Err, Resx.DalrodexResources.Message_OK);
                    }
                }
            };

            string[] labels = new string[] { Resx.DalrodexResources.IncomingFile_AddToNewExpense_Caption, Resx.DalrodexResources.IncomingFile_AddToExistingExpense_Caption };
            radioButtons = new RadioButtonFieldElement(labels, false, -1)
            {
                Margin = new Thickness(18, 0, 0, 0)
            };

            companySelectionField = new CodeFieldElement(Resx.DalrodexResources.Attendee_CompanyLabel, DataStructure.CurrentCompanyName);

            helperTextCompanySelection = new Label
            {
                TextColor = HelperConstants.ColorForegroundBlue,
                Margin = new Thickness(18, 0, 0, 0),
            };
            helperTextAttachmentSelection = new Label
            {
                Text = Resx.DalrodexResources.IncomingFile_AddAttachmentChooseText + " ..",
                TextColor = HelperConstants.ColorForegroundBlue,
                Margin = new Thickness(18, 50, 0, 0)
            };

            // The company field gets a tap action that opens a modal CompanyListSelectionPage only
            // when more than one company exists. With one company or none, the field just shows
            // the current name, and the helper text is empty and later hidden in
            // CreateIncomingFileStart.
            if (DataStructure.companyList.Count > 1)
            {
                companySelectionField.CodeAction = () =>
                {
                    Navigation.PushModalAsync(new CompanyListSelectionPage { IsModalPage = true });
                };
                helperTextCompanySelection.Text = Resx.DalrodexResources.IncomingFile_AddToCompanyText;
            }
            else
            {
                helperTextCompanySelection.Text = "";
            }

            contentStack = new StackLayout
            {
                Margin = new Thickness(0, 50, 0, 0),
                WidthRequest = App.PageWidth,
                Spacing = 15,
            };
        }

        /// <summary>
        /// With API version 1, any draft counts. Otherwise a reminder counts if it is an expense,
        /// or a mileage entry while DataStructure.AllowMileageAttachment is set. Any exception from
        /// these lists gives false.
        /// </summary>
        bool AnyExistingOpenDocument()
        {
            bool retVal = false;
            try
            {
                if (DataStructure.IsApiVersion1)
                {
                    retVal = App.ExpensesFolder.draftList.Any();
                }
                else
                {
                    retVal = App.ExpensesFolder.reminderList.Any(x => x.IsExpense || (x.IsMileage && DataStructure.AllowMileageAttachment));
                }
            }
            catch { }
            return retVal;
        }

        async void CreateNewExpense()
        {
            // If IsLoginToService(true) returns false, this method does nothing more.
            if (DataStructure.IsLoginToService(true))
            {
                // An empty or null name means the file could not be stored; the else branch then
                // alerts and returns to the root.
                string incomingFilename = await App.ExpensesFolder.SetIncomingFile();
                if (!string.IsNullOrEmpty(incomingFilename))
                {
                    // ReadXmlMetadataFromService runs first. The cache is checked for
                    // WebCompanyGuid only when that read fails, and the error is shown only when
                    // both fail.
                    if (!DataStructure.ReadXmlMetadataFromService() && !DataStructure.expenseCachedMetadataExist.Contains(DataStructure.WebCompanyGuid))
                    {
                        await DisplayAlert(Resx.DalrodexResources.ExpenseListPageTitle, Resx.DalrodexResources.NoMetadataForExpense_Err, Resx.DalrodexResources.Message_OK);
                    }
                    else if (!string.IsNullOrEmpty(DataStructure.DublicatedFieldName))
                    {
                        // A non-empty DublicatedFieldName blocks creation and is placed into the
                        // error text.
                        string zz = string.Format(Resx.DalrodexResources.DublicatedPageFields_Err, DataStructure.DublicatedFieldName);
                        await DisplayAlert(Resx.DalrodexResources.ExpenseListPageTitle, zz, Resx.DalrodexResources.Message_OK);
                    }
                    else
                    {
                        DateTime dt = DateTime.UtcNow;
                        string fileExtention = ".expense";
                        // The id is "Exp_" followed by 17 UTC digits (year 4, month 2, day 2, hour
                        // 2, minute 2, second 2, millisecond 3), then ".expense". E, x, p and _
                        // are not format specifiers, so they are copied as they are.
                        string expenseId = dt.ToString("Exp_yyyyMMddHHmmssfff") + fileExtention;
                        Expense exp = new Expense(expenseId, 2);
                        // Defaults are awaited first, so InsertLookupValuesIfOnlyOne runs with
                        // those defaults already in place.
                        await exp.LoadDefaultValuesAsync();
                        exp.InsertLookupValuesIfOnlyOne();

                        List<string> parameters = new List<string>();
                        exp.ClearPendingField("EXPENSE TYPE", parameters);
                        parameters.Clear();

                        // Image files are attached through SetImage under "OtherAttachment"; every
                        // other file type goes through SetDocument.
                        if (DataStructure.IsImageFile(incomingFilename))
                        {
                            exp.SetImage(incomingFilename, "OtherAttachment", true, -1);
                        }
                        else
                        {
                            exp.SetDocument(incomingFilename);
                        }
                        // The DocumentPage is pushed on top of this page with IsFromIncomingFile
                        // set.
                        await Navigation.PushAsync(new DocumentPage(exp, true, false, false, false) { IsModalPage = false, IsFromIncomingFile = true }, true);
                    }
                }
                else
                {
                    await DisplayAlert(Resx.DalrodexResources.ExpenseListPageTitle, "Not possible to save file. Please try again.", Resx.DalrodexResources.Message_OK);
                    await Navigation.PopToRootAsync();
                }
            }
        }

        void CreateIncomingFileStart()
        {
            // Children are added top to bottom: company hint, company field, attachment hint, then
            // the radio buttons.
            contentStack.Children.Add(helperTextCompanySelection);
            contentStack.Children.Add(companySelectionField);
            contentStack.Children.Add(helperTextAttachmentSelection);
            contentStack.Children.Add(radioButtons);
            helperTextCompanySelection.IsVisible = DataStructure.companyList.Count > 1;

            documentPageContent = new DocumentPageTemplate(pageTopBar, contentStack, false);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Removing the handler before adding it keeps a single subscription even when the page
            // appears many times.
            App.ExpensesFolder.expenseInfoPart.PropertyChanged -= ExpenseInfoPart_PropertyChanged;
            App.ExpensesFolder.expenseInfoPart.PropertyChanged += ExpenseInfoPart_PropertyChanged;
            // Loading changes made while the page was hidden were never seen, so the current state
            // is applied at once.
            LoadingData(App.ExpensesFolder.expenseInfoPart.MetadataIsLoading);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Stops updates while the page is hidden; OnAppearing subscribes again.
            App.ExpensesFolder.expenseInfoPart.PropertyChanged -= ExpenseInfoPart_PropertyChanged;
        }
    }
}
