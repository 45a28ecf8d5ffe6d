/*
 * Shows a read-only detail view of one template Expense, or, in create mode, lets the user name it
 * and save it. The constructor calls InitializeTemplateDetailsPage first, which builds the top
 * bar, the fixed fields and the lists of code, boolean and text elements.
 * CreateTemplateDetailsPage then stacks these in a set order inside a scroll view, so it depends
 * on everything the first step created. The right top-bar button either saves through
 * TemplateListPage.SaveTemplate or replaces this page with a DocumentPage for the same Expense.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using System.Linq;
using ZennoRa.Dalrodex_BC;
using ZennoRa.Resx;
using ZennoRa.Custom_Controls;
using System.ComponentModel;

namespace ZennoRa
{
	public class TemplateDetailsPage : ContentPage
	{
		#region PageProperties

		DocumentPageTopBar pageTopBar;
		DocumentPageTemplate documentPageContent;
		AllocationSelectControl allocationSelectControl;

		StackLayout templateDetailStack;
		EntryNameFieldElement nameField;
		TextFieldElement fromAddressField;
		TextFieldElement toAddressField;
		EntryFieldElement distanceField;
		TextFieldElement descriptionField;
		Image mapImage;

		/// <summary>
		/// Filled during InitializeTemplateDetailsPage in the order fields are found;
		/// CreateTemplateDetailsPage adds all code elements, then all booleans, then all text
		/// elements.
		/// </summary>
		List<EntryFieldElement> ListOfCodeElements = new List<EntryFieldElement>();
		List<BooleanFieldElement> ListOfBoolElements = new List<BooleanFieldElement>();
		List<TextFieldElement> ListOfTextElements = new List<TextFieldElement>();

		TemplateListPage templateList;
		Expense templateDetails;

		string nameValue;
		string fromAddressValue;
		string toAddressValue;
		string pageTitle;

		/// <summary>
		/// Set once from the constructor; it decides whether the name field can be edited and what
		/// the right button does.
		/// </summary>
		bool createNewMode;

		#endregion
		#region constructor
		public TemplateDetailsPage(TemplateListPage templateList, Expense template, bool createNew)
		{
			NavigationPage.SetHasNavigationBar(this, false);
			this.templateList = templateList;
			templateDetails = template;
			createNewMode = createNew;

			InitializeTemplateDetailsPage();
			// Must run after InitializeTemplateDetailsPage, since it stacks the controls built
			// there and sets documentPageContent, which the next line uses.
			CreateTemplateDetailsPage();

			Content = documentPageContent;
		}

		#endregion

		#region create

		void InitializeTemplateDetailsPage()
		{
			BackgroundColor = HelperConstants.ColorBackgroundColor;
			// The first matching flag picks the title; a template that is none of route, expense
			// or per-diem keeps an empty title.
			pageTitle = string.Empty;
			if (templateDetails.IsRouteTemplate)
			{
				pageTitle = DalrodexResources.TemplateDetail_MileageDetail_Title;
			}
			else if (templateDetails.IsExpenseTemplate)
			{
				pageTitle = DalrodexResources.TemplateDetail_ExpenseDetail_Title;
			}
			else if (templateDetails.IsPerDiemTemplate)
            {
				pageTitle = DalrodexResources.PerDiemDetail_PageTitle;
            }

			pageTopBar = new DocumentPageTopBar(pageTitle)
			{
				LeftButtonActionText = DalrodexResources.HeaderAction_Cancel_Title,
				RightButtonActionText = createNewMode ? DalrodexResources.HeaderAction_Save_Title : DalrodexResources.ActionMenu_Editing
			};

			pageTopBar.LeftButtonAction = async () =>
			{
				await Navigation.PopAsync();
			};

			pageTopBar.RightButtonAction = async () =>
			{
				// Create mode requires a non-empty name. The name is copied onto the Expense
				// before saving, and the page pops only after SaveTemplate has finished.
				if (createNewMode)
				{
					if (!string.IsNullOrEmpty(nameField.FieldValue))
					{
						templateDetails.RouteName = nameField.FieldValue;
						await templateList.SaveTemplate(templateDetails);
						await Navigation.PopAsync();
					}
					else
					{
						await DisplayAlert(DalrodexResources.RouteDetail_PageTitle, DalrodexResources.Template_NameNotDefined_Err, DalrodexResources.Message_OK);
					}
				}
				else
				{
					// Inserting the DocumentPage below this page and then popping leaves the
					// DocumentPage on top, with this page gone from the stack.
					Navigation.InsertPageBefore(new DocumentPage(templateDetails, false, false, false, true), this);
					await Navigation.PopAsync();
				}
			};

			nameValue = templateDetails.RouteName;

			// The address is shown as its details with line breaks, with the address name on its
			// own first line unless the details already start with it; for example, name "Office"
			// and details "Main St\nTown" give "Office\nMain St\nTown".
			string formattedValue = templateDetails.AddressFrom.GetDetailsWithNewline();
			string newFrom = formattedValue.StartsWith(templateDetails.AddressFrom.AddressName) ? formattedValue : (templateDetails.AddressFrom.AddressName + "\n" + formattedValue);
			fromAddressValue = newFrom;

			formattedValue = templateDetails.AddressTo.GetDetailsWithNewline();
			string newTo = formattedValue.StartsWith(templateDetails.AddressTo.AddressName) ? formattedValue : (templateDetails.AddressTo.AddressName + "\n" + formattedValue);
			toAddressValue = newTo;

			// These calls only read NameValue, FromAddressValue and ToAddressValue, which return
			// the fields set just above. Their setters also write to these controls, so the
			// setters work only once this line and the next two have run.
			nameField = new EntryNameFieldElement(DalrodexResources.Attendee_NameLabel, NameValue) { IsEnabled = createNewMode };
			fromAddressField = new TextFieldElement(DalrodexResources.FromAddress_FieldCaption, FromAddressValue) { FieldIsEnabled = false };
			toAddressField = new TextFieldElement(DalrodexResources.ToAddress_FieldCaption, ToAddressValue) { FieldIsEnabled = false };
			distanceField = new EntryFieldElement(templateDetails.GetFieldCaption("DISTANCE"), templateDetails.Distance.DistanceEntered, false, true) { IsEnabled = false };
			descriptionField = new TextFieldElement(templateDetails.GetFieldCaption("DESCRIPTION"), templateDetails.Description) { FieldIsEnabled = false };
			mapImage = new Image
			{
				WidthRequest = App.PageWidth,
				HeightRequest = App.PageWidth,
				Aspect = Aspect.AspectFill,
				VerticalOptions = LayoutOptions.Start,
				HorizontalOptions = LayoutOptions.Start,
				Margin = new Thickness(0, 1, 0, 0)
			};

			if (templateDetails.IsRouteTemplate)
			{
				// Only the first image file name is used; if there is none, the platform's empty
				// placeholder image is shown.
				var fileName = templateDetails.imageList.Any() ? templateDetails.imageList[0] : string.Empty;
				if (!string.IsNullOrEmpty(fileName))
				{
					string orgFile = templateDetails.GetOrgRouteImageFilename(fileName);
					mapImage.Source = ImageSource.FromFile(orgFile + ".jpg");
				}
				else
				{
					mapImage.Source = ImageSource.FromFile(Device.OnPlatform("empty.png", "empty.png", "Assets/empty.png"));
				}
			}

			if (templateDetails.IsExpenseTemplate)
			{
				if (templateDetails.HaveAllocations)
				{
					// The allocation control is created only for expense templates that have
					// allocations, so CreateTemplateDetailsPage checks it for null before adding
					// it.
					allocationSelectControl = new AllocationSelectControl(templateDetails, false) { IsEnabled = false };
					allocationSelectControl.UpdateField();
				}
			}

			// The fixed fields come first, in this order, followed by the per-diem fields; each
			// one appears only if it has a value and is configured.
			AddCodeElement("AMOUNT");
			AddCodeElement("CURRENCY");
			AddCodeElement("EXPENSE TYPE");
			AddCodeElement("COUNTRY/REGION");

			AddCodeElement("P-PER DIEM GROUP");
			AddCodeElement("P-DESCRIPTION");
			AddCodeElement("P-DEP. COUNTRY/REG");
			AddCodeElement("P-DEST. COUNTRY/REG");

			// Dynamic fields are sorted by field type: type 2 becomes a code element, type 5 a
			// boolean and type 1 a text element. Empty values, unconfigured fields and any other
			// type are skipped.
			foreach (KeyValuePair<string, string> kvp in templateDetails.dynFieldValues)
			{
				var caption = templateDetails.GetFieldCaption(kvp.Key);
				var value = kvp.Value;
				var fieldType = DataStructure.GetFieldType(kvp.Key);
				
				if(templateDetails.IsFieldConfigured(kvp.Key))
				{ 
					if (!string.IsNullOrEmpty(value) && fieldType == 2)
					{
						ListOfCodeElements.Add(new EntryFieldElement(caption, value, false, true, null) { IsEnabled = false });
					}
					else if (!string.IsNullOrEmpty(value) && fieldType == 5)
					{
						// CASH/PRIVATE CARD is shown only when DataStructure.CorporateCreditCard
						// is true; other boolean fields have no such condition.
						if ((kvp.Key == "CASH/PRIVATE CARD" && DataStructure.CorporateCreditCard) || (kvp.Key != "CASH/PRIVATE CARD"))
						{
							// "1", or "true" in any letter case, shows as checked; any other value
							// shows as unchecked.
							ListOfBoolElements.Add(new BooleanFieldElement(caption, (value == "1" || value.ToLower() == "true")) { IsEnabled = false});
						}
					}
					else if (!string.IsNullOrEmpty(value) && fieldType == 1)
					{
						ListOfTextElements.Add(new TextFieldElement(caption, value) { IsEnabled = false });
					}
				}
			}
		
			this.templateDetailStack = new StackLayout { Spacing = 0, Padding = new Thickness(0, 0, 0, 0) };
		}

		private void AddCodeElement(string fieldName)
		{
			string value = templateDetails.GetFieldValue(fieldName);
			string caption = templateDetails.GetFieldCaption(fieldName);

			// For expenses, the amount shown comes from FormatAmountValue applied to
			// templateDetails.Amount, replacing the stored field value read above.
			if (templateDetails.IsExpense && fieldName == "AMOUNT")
			{
				value = templateDetails.FormatAmountValue("AMOUNT", templateDetails.Amount, true, true);
			}

			if (!string.IsNullOrEmpty(value) && templateDetails.IsFieldConfigured(fieldName))
			{
				ListOfCodeElements.Add(new EntryFieldElement(caption, value, false, true, null) { IsEnabled = false });
			}
		}

		void CreateTemplateDetailsPage()
		{
			// Order on screen: name, route fields, description, code elements, booleans, text
			// elements, map, then allocations.
			templateDetailStack.Children.Add(nameField);
			if (templateDetails.IsRouteTemplate)
			{
				templateDetailStack.Children.Add(fromAddressField);
				templateDetailStack.Children.Add(toAddressField);
				templateDetailStack.Children.Add(distanceField);
			}

			// The description field holds templateDetails.Description and is shown only if it is
			// non-empty and DESCRIPTION is configured.
			if (!string.IsNullOrEmpty(descriptionField.FieldValue) && templateDetails.IsFieldConfigured("DESCRIPTION"))
			{
				templateDetailStack.Children.Add(descriptionField);
			}

			foreach (var codeElement in ListOfCodeElements)
			{
				templateDetailStack.Children.Add(codeElement);
			}
			foreach (var boolElement in ListOfBoolElements)
			{
				templateDetailStack.Children.Add(boolElement);
			}

			foreach (var txtElement in ListOfTextElements)
			{
				templateDetailStack.Children.Add(txtElement);
			}

			if (templateDetails.IsRouteTemplate)
			{
				templateDetailStack.Children.Add(mapImage);
			}

			if (templateDetails.HaveAllocations && allocationSelectControl != null)
			{
				templateDetailStack.Children.Add(allocationSelectControl);
			}

			ScrollView auxScrollView = new ScrollView
			{
				Content = this.templateDetailStack
			};
			// The third argument passed is false; documentPageContent becomes the page Content in
			// the constructor.
			documentPageContent = new DocumentPageTemplate(pageTopBar, auxScrollView, false);
		}

		#endregion

		public string NameValue
		{
			get { return nameValue; }
			// Each of these setters updates both the backing field and its control, which keeps
			// the shown value and the stored one in step.
			set { nameValue = value; nameField.FieldValue = value;  }
		}

		public string ToAddressValue
		{
			get { return toAddressValue; }
			set { toAddressValue = value; toAddressField.FieldValue = value; }
		}

		public string FromAddressValue
		{
			get { return fromAddressValue; }
			set { fromAddressValue = value; fromAddressField.FieldValue = value; }
		}

	}
}
