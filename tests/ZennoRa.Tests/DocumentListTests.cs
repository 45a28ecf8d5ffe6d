using System;
using System.Linq;
using System.Text.Json;
using Xunit;
using ZennoRa.Resx;

namespace ZennoRa.Tests
{
	/// <summary>What the document tests share: bob's login and a saved expense.</summary>
	public abstract class SavedExpenseTest : DeviceTest
	{
		/// <summary>Logs bob in and waits for the service's field setup.</summary>
		protected void LoginBob()
		{
			LoginWithFieldSetup("bob", "bob123");
		}

		/// <summary>Creates an expense from the start page's Expense tile and saves it.</summary>
		protected void SaveNewExpense(string payment, string amount, string expenseType, DateTime? date = null)
		{
			NewExpense(payment);
			Device.Type(1, amount);
			if (date != null)
			{
				Device.Tap("Document Date");
				Answer(date.Value.ToString("yyyy-MM-dd"));
			}
			Device.Tap("Expense Type");
			AssertPage("LookupSearchPage");
			Device.Tap(expenseType);
			AssertPage("DocumentPage");
			Device.Tap(DalrodexResources.HeaderAction_Save_Title);
			AssertPage("StartPage");
		}

		protected string[] Rows() => Device.Items().Where(i => i.Kind == "row").Select(i => i.Text).ToArray();
	}

	/// <summary>Job 9: the start screen's open and history lists, filtered, searched and refreshed from the service.</summary>
	public class DocumentListTests : SavedExpenseTest
	{
		string[] Amounts() => Rows().Select(r => r.Split(" | ").Last()).ToArray();

		/// <summary>The server stand-in's id of the user's document with that amount.</summary>
		string ServerDocumentId(double amount)
		{
			using var documents = JsonDocument.Parse(Admin("documents"));
			return documents.RootElement.EnumerateArray()
				.Where(d => double.TryParse(d.GetProperty("amountLCY").GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double a) && a == amount)
				.Select(d => d.GetProperty("id").GetString()).FirstOrDefault();
		}

		[Fact]
		public void OpenListIsFilteredSearchedAndRefreshedFromTheService()
		{
			if (InFreshApp()) return;
			LoginBob();
			SaveNewExpense(DalrodexResources.PaymentType_CashPrivate_Cap, "40", "TAXI | Taxi", DateTime.Today.AddDays(-10));
			SaveNewExpense(DalrodexResources.PaymentType_CorporateCard_Cap, "250", "HOTEL | Hotel");

			Device.Tap(DalrodexResources.StartPage_OpenLabel.ToUpper());
			Assert.True(Device.WaitFor(() => Rows().Length == 2), "Expected both drafts in the open list:\n" + Device.Show());

			// The filter hides the company-card expenses, and shows them again.
			Device.Tap("FilterIcon_White.png");
			string companyCard = DalrodexResources.FilterCaption_Expenses + " - " + DalrodexResources.PaymentType_CorporateCard_Cap;
			Device.Tap(companyCard);
			Assert.Equal(new[] { "40.00" }, Amounts());
			Device.Tap(companyCard);
			Assert.Equal(new[] { "250.00", "40.00" }, Amounts());
			// Sorted by document date, newest first, and on the user's choice oldest first.
			Device.Tap(DalrodexResources.FilterCaption_SortAscending);
			Assert.Equal(new[] { "40.00", "250.00" }, Amounts());
			Device.Tap("FilterIcon_White.png");

			// The search keeps the documents whose amount holds the typed text.
			Device.Tap("search_white.png");
			Device.Type(1, "250");
			Assert.Equal(new[] { "250.00" }, Amounts());
			Device.Tap("search_white.png");

			// Both were uploaded; the service approves one, and a pull on the list brings that change.
			string id = null;
			Assert.True(Device.WaitFor(() => ServerDocumentId(250) != null && (id = ServerDocumentId(40)) != null), "The saved documents did not reach the service");
			SetStatus(id, "approved");
			Device.Pull();
			Assert.True(Device.WaitFor(() => Rows().Length == 1 && Rows()[0].EndsWith("250.00")), "The approved document is still open:\n" + Device.Show());
			Device.Tap(DalrodexResources.StartPage_HistoryLabel.ToUpper());
			Assert.True(Device.WaitFor(() => Rows().Length == 1 && Rows()[0].EndsWith("40.00")), "The approved document is not in the history:\n" + Device.Show());
			// The history's last row asked for older history as it appeared; the open list stays the open list.
			Device.Tap(DalrodexResources.StartPage_OpenLabel.ToUpper());
			Assert.Equal(new[] { "250.00" }, Amounts());
		}

		/// <summary>The history's filter on documents read back from the service: its status section (shown once the history holds
		/// two statuses) hides the rejected ones and the completed (paid) ones, and its type section tells cash from company-card
		/// expenses.</summary>
		[Fact]
		public void HistoryFilterSortsOutStatusesAndPaymentTypes()
		{
			if (InFreshApp()) return;
			LoginBob();
			SaveNewExpense(DalrodexResources.PaymentType_CashPrivate_Cap, "40", "TAXI | Taxi");
			SaveNewExpense(DalrodexResources.PaymentType_CorporateCard_Cap, "250", "HOTEL | Hotel");
			string rejected = null, paid = null;
			Assert.True(Device.WaitFor(() => (rejected = ServerDocumentId(40)) != null && (paid = ServerDocumentId(250)) != null), "The saved documents did not reach the service");
			SetStatus(rejected, "rejected");
			SetStatus(paid, "paid");

			Device.Tap(DalrodexResources.StartPage_OpenLabel.ToUpper());
			Device.Pull();
			Assert.True(Device.WaitFor(() => Rows().Length == 0), "The completed documents are still open:\n" + Device.Show());
			Device.Tap(DalrodexResources.StartPage_HistoryLabel.ToUpper());
			Assert.True(Device.WaitFor(() => Rows().Length == 2), "Expected both documents in the history:\n" + Device.Show());
			Device.Tap("FilterIcon_White.png");
			Device.Tap(DalrodexResources.ExpenseState_Rejected);
			Assert.Equal(new[] { "250.00" }, Amounts());
			Device.Tap(DalrodexResources.ExpenseState_Rejected);
			Device.Tap(DalrodexResources.ExpenseState_Completed);
			Assert.Equal(new[] { "40.00" }, Amounts());
			Device.Tap(DalrodexResources.ExpenseState_Completed);
			Device.Tap(DalrodexResources.FilterCaption_Expenses + " - " + DalrodexResources.PaymentType_CorporateCard_Cap);
			Assert.Equal(new[] { "40.00" }, Amounts());
		}
	}
}
