using System.Linq;
using Xunit;
using ZennoRa.Resx;

namespace ZennoRa.Tests
{
	/// <summary>Job 18: a document saved as a template is shown, listed (also after a restart), and starts a new document.</summary>
	public class TemplateTests : DocumentTest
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
			Assert.Equal(new[] { "Lunch" }, Rows());

			// After a restart the start page's template list still holds it, and it starts a new expense.
			Device.Stop();
			Launch("StartPage");
			Device.Tap(DalrodexResources.StartPage_CreatLabel.ToUpper());
			Device.Tap("QuickExpenseTemplate_white.png");
			AssertPage("TemplateListPage");
			Assert.Equal(new[] { "Lunch" }, Rows());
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
	}
}
