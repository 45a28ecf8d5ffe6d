/*
 * History category codes in which SentApproved (3) is Sent (1) plus Approved (2), so each test
 * accepts its single code and the combined one.
 */
namespace ZennoRa
{
    internal class HistoryCategories
    {
        public const int None = 0;
        public const int Sent = 1;
        public const int Approved = 2;
        public const int SentApproved = 3;

        public static bool HistoryHaveSent(int no)
        {
            if ((no == Sent) || (no == SentApproved))
                return true;
            return false;
        }

        public static bool HistoryHaveApproved(int no)
        {
            if ((no == Approved) || (no == SentApproved))
                return true;
            return false;
        }
    }
}
