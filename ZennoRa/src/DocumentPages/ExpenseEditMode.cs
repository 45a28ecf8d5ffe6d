namespace ZennoRa.DocumentPages
{
    /// <summary>
    /// How a document page is opened.
    /// </summary>
    public enum ExpenseEditMode
    {
        NewExpense = 0,
    }
}
