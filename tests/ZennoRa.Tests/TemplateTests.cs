using System.Linq;
using Xunit;
using ZennoRa.Resx;

namespace ZennoRa.Tests
{
	/// <summary>Job 18: a document saved as a template is shown, listed (also after a restart), and starts a new document.</summary>
	public class TemplateTests : SavedExpenseTest
	{
		[Fact]
		public void DocumentSavedAsTemplateStartsANewDocument()
		{
			if (InFreshApp()) return;
			LoginBob();
			SaveNewExpense(DalrodexResources.PaymentType_CashPrivate_Cap, "75", "MEALS | Meals");
			Device.Tap(DalrodexResources.StartPage_OpenLabel.ToUpper());
			Device.Pick(1);
			AssertPage("DocumentPage");

			// Save as template: the document's template list, Add, from this document.
			Device.Tap("QuickExpenseTemplate_white.png");
			AssertPage("TemplateListPage");
			Device.Tap(DalrodexResources.HeaderAction_Add_Title);
			Answer(DalrodexResources.TemplateList_CreateFromDocument_Text);
			AssertPage("TemplateDetailsPage");
			string details = Device.Show();
			Assert.Contains("75.00", details);
			Assert.Contains("MEALS", details);
			Device.Type(1, "Lunch");
			Device.Tap(DalrodexResources.HeaderAction_Save_Title);
			AssertPage("TemplateListPage");
			Assert.StartsWith("Lunch", Assert.Single(Rows()));

			// After a restart the start page's template list still holds it, and it starts a new expense.
			Device.Stop();
			Launch("StartPage");
			Device.Tap(DalrodexResources.StartPage_CreatLabel.ToUpper());
			Device.Tap("QuickExpenseTemplate_white.png");
			AssertPage("TemplateListPage");
			Assert.StartsWith("Lunch", Assert.Single(Rows()));
			Device.Pick(1);
			AssertPage("DocumentPage");
			string document = Device.Show();
			Assert.Contains("75.00", document);
			Assert.Contains("MEALS", document);
			Device.Tap(DalrodexResources.HeaderAction_Save_Title);
			AssertPage("StartPage");
			Device.Tap(DalrodexResources.StartPage_OpenLabel.ToUpper());
			Assert.True(Device.WaitFor(() => Rows().Count(r => r.Contains("MEALS") && r.EndsWith("75.00")) == 2), "Expected the expense and its copy in the open list:\n" + Device.Show());
		}

		/// <summary>A new template from the start page's list is edited and deleted from its row's menu, and stays deleted.</summary>
		[Fact]
		public void TemplateIsEditedAndDeletedFromItsRow()
		{
			if (InFreshApp()) return;
			LoginBob();
			Device.Tap(DalrodexResources.StartPage_CreatLabel.ToUpper());
			Device.Tap("QuickExpenseTemplate_white.png");
			AssertPage("TemplateListPage");
			Device.Tap(DalrodexResources.HeaderAction_Add_Title);
			AssertPage("DocumentPage");
			Device.Tap("Template Name");
			Device.Type(1, "Airport taxi");
			Device.Type(2, "45");
			Device.Tap(DalrodexResources.HeaderAction_Save_Title);
			AssertPage("TemplateListPage");
			Assert.StartsWith("Airport taxi", Assert.Single(Rows()));

			Device.Hold("Airport taxi");
			Device.Tap(DalrodexResources.ActionMenu_Edit);
			AssertPage("TemplateDetailsPage");
			Assert.Contains("45.00", Device.Show());
			Device.Tap(DalrodexResources.ActionMenu_Editing);
			AssertPage("DocumentPage");
			Device.Type(1, "Airport cab");
			Device.Tap(DalrodexResources.HeaderAction_Save_Title);
			AssertPage("TemplateListPage");
			Assert.StartsWith("Airport cab", Assert.Single(Rows()));

			Device.Hold("Airport cab");
			Device.Tap(DalrodexResources.ActionMenu_Delete);
			Assert.Empty(Rows());
			Device.Stop();
			Launch("StartPage");
			Device.Tap(DalrodexResources.StartPage_CreatLabel.ToUpper());
			Device.Tap("QuickExpenseTemplate_white.png");
			AssertPage("TemplateListPage");
			Assert.Empty(Rows());
		}
	}
}
