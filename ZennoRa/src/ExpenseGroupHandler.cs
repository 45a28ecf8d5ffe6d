namespace ZennoRa
{
    /// <summary>
    /// Document list groups of ExpenseFolder.RefreshDocumentList and AddExpenseToListView.
    /// </summary>
    public static class ExpenseGroupHandler
    {
        public enum Status
        {
            // The open documents list from API version 2 on (MainPageTemplate.LoadDocuments).
            Submitted = 3,
        }
    }
}
