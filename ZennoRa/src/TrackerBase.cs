namespace ZennoRa
{
    /// <summary>
    /// Where a template list is opened from. Each value is the list type that TemplateListPage
    /// takes (Expense.PAGE_*), so it is passed on as it is.
    /// </summary>
    public static class TrackerBase
    {
        public static class TrackingFunctionEnum
        {
            public const int SelevtTemplateCustSourceOnHeader = Expense.PAGE_PERDIEM;
            public const int SelevtTemplateCustSourceOnTo = Expense.PAGE_MILEAGE;
            public const int SelevtTemplateCustSourceOnCurrency = Expense.PAGE_EXPENSE;
            public const int SelevtTemplateCustSourceOnSettlement = (int)ExpenseRegistrationType.Settlement;
        }
    }
}
