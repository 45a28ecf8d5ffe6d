/*
 * Holds a file's incoming path and name and flags its arrival by setting IncomingFileRecieved on
 * App.ExpensesFolder.expenseInfoPart.
 */
namespace ZennoRa
{
    public static class IncomingFileHandler
    {
        public static string IncomingFilepath { get; set; }
        public static string IncomingFilename { get; set; }
        static public void SetIncomingFileEvent()
        {
            App.ExpensesFolder.expenseInfoPart.IncomingFileRecieved = true;
        }
    }
}
