/*
 * Describes which kind of document a field belongs to as a sum of flags: Mileage 1, Expense 2,
 * Settlement 4 and PerDiem 8. Each combined constant is the sum of its parts, so
 * PerDiemSettlementMileage is 8 + 4 + 1 = 13. The BelongsTo methods test a code for one kind, and
 * GetBelongsToNumber builds a code from three flags.
 */
namespace ZennoRa
{
    internal class FieldBelongsTo
    {
        /// <summary>
        /// All (0) counts as both mileage and expense below, but not as settlement or per diem.
        /// </summary>
        public const int All = 0;
        public const int Mileage = 1;
        public const int Expense = 2;
        public const int ExpenseMileage = 3;
        public const int Settlement = 4;
        public const int SettlementMileage = 5;
        public const int SettlementExpense = 6;
        public const int SettlementExpenseMileage = 7;
        public const int PerDiem = 8;
        public const int PerDiemMileage = 9;
        public const int PerDiemExpense = 10;
        public const int PerDiemExpenseMileage = 11;
        public const int PerDiemSettlement = 12;
        public const int PerDiemSettlementMileage = 13;
        public const int PerDiemSettlementExpense = 14;
        public const int PerDiemSettlementExpenseMileage = 15;
        /// <summary>
        /// 16 lies outside the flag range 0 to 15, so BelongsToPerDiem returns false for it; only
        /// BelongsToPerDiemDetail matches it.
        /// </summary>
        public const int PerDiemDetail = 16; //This is only per diem

        /// <summary>
        /// Lists every odd code from 1 to 15, which is every code with the mileage flag set, plus
        /// All.
        /// </summary>
        public static bool BelongsToMileage(int no)
        {
            switch (no)
            {
                case All:
                case Mileage:
                case ExpenseMileage:
                case SettlementMileage:
                case SettlementExpenseMileage:
                case PerDiemMileage:
                case PerDiemExpenseMileage:
                case PerDiemSettlementMileage:
                case PerDiemSettlementExpenseMileage:
                    {
                        return true;
                    }
            }
            return false;
        }
        /// <summary>
        /// Lists codes 2, 3, 6, 7, 10, 11, 14 and 15, which are the codes with the expense flag
        /// set, plus All.
        /// </summary>
        public static bool BelongsToExpense(int no)
        {
            switch (no)
            {
                case All:
                case Expense:
                case ExpenseMileage:
                case SettlementExpense:
                case SettlementExpenseMileage:
                case PerDiemExpense:                    
                case PerDiemExpenseMileage:
                case PerDiemSettlementExpense:
                case PerDiemSettlementExpenseMileage:
                    {
                        return true;
                    }
            }
            return false;
        }

        public static bool BelongsToSettlement(int no)
        {
            // The ranges 4 to 7 and 12 to 15 are exactly the codes with the settlement flag set;
            // All (0) and PerDiemDetail (16) fall outside them.
            if ((no >= Settlement) && (no <= SettlementExpenseMileage) || (no >= PerDiemSettlement) && (no <= PerDiemSettlementExpenseMileage))
                return true;
            return false;
        }

        public static bool BelongsToPerDiem(int no)
        {
            if ((no >= PerDiem) && (no <= PerDiemSettlementExpenseMileage))
                return true;
            return false;
        }

        public static bool BelongsToPerDiemDetail(int no)
        {
            if (no == PerDiemDetail)
                return true;
            return false;
        }

        /// <summary>
        /// The per diem flag is never added, so the result stays between 0 and 7, and with all
        /// three flags false it returns 0, which equals All. For example, mileage plus settlement
        /// gives 1 + 4 = 5, SettlementMileage.
        /// </summary>
        public static int GetBelongsToNumber(bool mileage, bool expense, bool settlement)
        {
            int belongsToMil = mileage ? FieldBelongsTo.Mileage : 0;
            int belongsToExp = expense ? FieldBelongsTo.Expense : 0;
            int belongsToSet = settlement ? FieldBelongsTo.Settlement : 0;

            return (belongsToMil + belongsToExp + belongsToSet);
        }


    }
}
