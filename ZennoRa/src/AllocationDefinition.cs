/*
 * Keeps a single shared, static list of expense allocations and keeps their amounts and
 * percentages consistent with a header total. The first entry acts as the master: it is never
 * summed as a detail, and UpdateMasterAmount and UpdateMasterPctAmount give it whatever the other
 * entries leave of HeaderAmount and of 100 percent. UpdateAllocationList loads the list and sets
 * HeaderAmount. After that, Delete and the UpdateAmountFromId and UpdatePctAmountFromId checks
 * call back into those master updates. IsRefundAllocations reverses the limit checks so that
 * negative refund totals work the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZennoRa
{
    public static class AllocationDefinition
    {
        /// <summary>
        /// Shared by every caller of the class; entry 0 is the master that takes the remainder, and
        /// entries 1 and up are the details that get summed.
        /// </summary>
        static List<Expense> allocationList = new List<Expense>();
        public static double HeaderAmount { get; set; }

        /// <summary>
        /// When true, the amount checks treat HeaderAmount as a negative total, so the detail sum
        /// must stay above it rather than below it.
        /// </summary>
        public static bool IsRefundAllocations { get; set; }

        public static void Clear()
        {
            HeaderAmount = 0;
            allocationList.Clear();
        }

        public static void UpdateAllocationList(IList<Expense> fromAllocationList, string expenseDocumentAmount)
        {
            var headerAmount = DataStructure.GetDoubleValueFromString(expenseDocumentAmount);
            // The list is rebuilt only for a positive header; otherwise the old entries stay, but
            // HeaderAmount is still overwritten below.
            if (headerAmount > 0.0)
            {
                Clear();
                var i = 0;
                // Ids count up from 0 in source order, so the first source item becomes the
                // master.
                foreach (var item in fromAllocationList)
                {
                    var tmpExpense = new Expense(item, null, false, true);
                    tmpExpense.AllocationId = i;
                    tmpExpense.IsAllocation = true;
                    i++;
                    Add(tmpExpense);
                }
            }
            HeaderAmount = headerAmount;
        }

        public static void Add(Expense expense)
        {
            allocationList.Add(expense);
        }

        public static bool Any()
        {
            return allocationList.Any();
        }

        /// <summary>
        /// An unknown id makes First throw, which the empty catch swallows, so the master amounts
        /// are recalculated even when nothing was removed.
        /// </summary>
        public static void Delete(int id)
        {
            try
            {
                Expense tmp = (allocationList.Where(x => x.AllocationId == id).ToList()).First<Expense>();
                if (tmp != null)
                {
                    allocationList.Remove(tmp);
                }
            }
            catch { }
            UpdateMasterAmount();
            UpdateMasterPctAmount();
        }

        /// <summary>
        /// HeaderAmount 100 with details "30" and "25.5" gives the master "44.5", rounded to 4
        /// decimals. If any detail's Amount fails to convert, the loop stops and the master keeps
        /// its old value.
        /// </summary>
        public static void UpdateMasterAmount()
        {
            Expense master = allocationList.First<Expense>();
            int noOfDetails = allocationList.Count();
            double sum = 0;
            bool canUpdateAmount = true;
            if (noOfDetails > 1)
            {
                for (int i = 1; i < noOfDetails; i++)
                {
                    try
                    {
                        double valueFromDetail = Convert.ToDouble(allocationList[i].Amount, App.AppNumberCultureInfo);
                        sum = sum + valueFromDetail;
                    }
                    catch
                    {
                        canUpdateAmount = false;
                        break;
                    }

                }
            }


            if (canUpdateAmount)
            {
                var masterNewAmount = (HeaderAmount - sum);
                masterNewAmount = Math.Round(masterNewAmount, 4); // oft are many decimals - allow 4 decimals in allocations ;
                master.Amount = masterNewAmount.ToString(App.AppNumberCultureInfo);
            }
        }

        /// <summary>
        /// Same scheme applied to AmountPct against 100, without rounding: details "30" and "25"
        /// leave the master "45".
        /// </summary>
        public static void UpdateMasterPctAmount()
        {
            Expense master = allocationList.First<Expense>();
            int noOfDetails = allocationList.Count();
            double sum = 0;
            bool canUpdateAmount = true;
            if (noOfDetails > 1)
            {
                for (int i = 1; i < noOfDetails; i++)
                {
                    try
                    {
                        double valueFromDetail = Convert.ToDouble(allocationList[i].AmountPct, App.AppNumberCultureInfo);
                        sum = sum + valueFromDetail;
                    }
                    catch
                    {
                        canUpdateAmount = false;
                        break;
                    }

                }
            }
            if (canUpdateAmount)
            {
                var masterNewAmount = (100 - sum);
                master.AmountPct = masterNewAmount.ToString(App.AppNumberCultureInfo);
            }
        }

        /// <summary>
        /// Only entries from index 1 on are counted, so an empty or single-entry list gives 0.
        /// </summary>
        public static double SumAllocations()
        {
            double retVal = 0;
            int noOfDetails = allocationList.Count();
            if (noOfDetails > 1)
            {
                for (int i = 1; i < noOfDetails; i++)
                {
                    double valueFromDetail = DataStructure.GetDoubleValueFromString(allocationList[i].Amount);
                    retVal += valueFromDetail;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Starts from currentAmount so that a value not yet stored can be checked against the
        /// header.
        /// </summary>
        public static double SumAllocations(double currentAmount)
        {
            double retVal = currentAmount;
            int noOfDetails = allocationList.Count();
            if (noOfDetails > 1)
            {
                for (int i = 1; i < noOfDetails; i++)
                {
                    double valueFromDetail = DataStructure.GetDoubleValueFromString(allocationList[i].Amount);
                    retVal += valueFromDetail;
                }
            }
            return retVal;
        }

        public static double SumAllocationsPct()
        {
            double retVal = 0;
            int noOfDetails = allocationList.Count();
            if (noOfDetails > 1)
            {
                for (int i = 1; i < noOfDetails; i++)
                {
                    double valueFromDetail = DataStructure.GetDoubleValueFromString(allocationList[i].AmountPct);
                    retVal += valueFromDetail;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Gives what this entry could hold if it took everything the details leave: header 100
        /// with details 30 (id 1) and 25 (id 2) gives 100 - 55 + 30 = 75 for id 1. The lookup sits
        /// outside the try, so an unknown id throws to the caller.
        /// </summary>
        public static double MasterAmount(int currentAllocationId)
        {
            Expense tmp = (allocationList.Where(x => x.AllocationId == currentAllocationId).ToList()).First<Expense>();
            double thisSum = 0;
            try
            {
                thisSum = Convert.ToDouble(tmp.Amount, App.AppNumberCultureInfo);
            }
            catch{ }

            double sum = SumAllocations();
            return HeaderAmount - sum + thisSum;
        }

        /// <summary>
        /// Header 200 at "15" percent gives 30; an unknown id gives 0.
        /// </summary>
        public static double GetAmountFromPct(int id)
        {
            double retVal = 0;
            try
            {
                Expense tmp = (allocationList.Where(x => x.AllocationId == id).ToList()).First<Expense>();
                double tmpPct = DataStructure.GetDoubleValueFromString(tmp.AmountPct);
                retVal = (HeaderAmount * tmpPct / 100);
            }
            catch { }
            return retVal;
        }

        public static double MasterPctAmount()
        {
            Expense master = allocationList.First<Expense>();
            double sum = 0;
            try
            {
                sum = Convert.ToDouble(master.AmountPct, App.AppNumberCultureInfo);
            }
            catch { }
            return sum;
        }

        /// <summary>
        /// Returns the shared list itself, so changes made through it affect every method here.
        /// </summary>
        public static List<Expense> Allocations { get { return allocationList; } }

        /// <summary>
        /// These update methods copy a document-level value onto every entry, master included.
        /// </summary>
        public static void UpdateDocumentDateOnAllocations(DateTime newDate)
        {
            var i = allocationList.Count;
            for (int idx = 0; idx < i; idx++)
            {
                allocationList[idx].DocumentDate = newDate;
            }
        }
        public static void UpdateCurrencyOnAllocations(string newCurrency)
        {
            var i = allocationList.Count;
            for (int idx = 0; idx < i; idx++)
            {
                allocationList[idx].CurrencyCode = newCurrency;
            }
        }
        public static void UpdateCountryOnAllocations(string newCountry)
        {
            var i = allocationList.Count;
            for (int idx = 0; idx < i; idx++)
            {
                allocationList[idx].CountryRegion = newCountry;
            }
        }
        /// <summary>
        /// Stores the flag as "True" or "False" under the fixed key, replacing an existing value or
        /// adding the key.
        /// </summary>
        public static void UpdateCashPrivateOnAllocation(bool newCashPrivate)
        {
            var i = allocationList.Count;
            string CashPrivate = "CASH/PRIVATE CARD";
            for (int idx = 0; idx < i; idx++)
            {
                if (allocationList[idx].dynFieldValues.ContainsKey("CASH/PRIVATE CARD"))
                {
                    allocationList[idx].dynFieldValues[CashPrivate] = newCashPrivate.ToString();
                }
                else
                {
                    allocationList[idx].dynFieldValues.Add(CashPrivate, newCashPrivate.ToString());
                }
            }
        }

        /// <summary>
        /// Ids 0, 1 and 2 give 3; an empty list gives 1.
        /// </summary>
        public static int NextId()
        {
            var id = 0;
            foreach (var item in allocationList)
            {
                if (item.AllocationId > id)
                {
                    id = item.AllocationId;
                }
            }
            return ++id;
        }

        /// <summary>
        /// Amount 25 of a header of 200 writes and returns "12.50"; an unknown id returns an empty
        /// string and changes nothing.
        /// </summary>
        public static string SetPctAmountForAllocation(int id)
        {
            string retVal = string.Empty;
            try
            {
                Expense tmp = (allocationList.Where(x => x.AllocationId == id).ToList()).First<Expense>();
                tmp.AmountPct = (DataStructure.GetDoubleValueFromString(tmp.Amount) / HeaderAmount * 100).ToString("0.00", App.AppNumberCultureInfo);
                retVal = tmp.AmountPct;
            }
            catch { }
            return retVal;
        }

        /// <summary>
        /// The master percentage is recalculated only while the details sum to under 100.
        /// </summary>
        public static bool UpdatePctAmountFromId()
        {
            var sumAllocationsPct = SumAllocationsPct();
            if (sumAllocationsPct < 100)
            {
                UpdateMasterPctAmount();
                return true;
            }
            return false;
        }
        public static void UpdateAllPctAmounts()
        {
            // Percentages are computed only when the header's sign matches the mode, positive for
            // normal and negative for refunds. Amount 50 of 200 gives "25.00", and an entry whose
            // conversion fails gets an empty percentage.
            if ((HeaderAmount > 0 && IsRefundAllocations == false) || (HeaderAmount < 0 && IsRefundAllocations == true))
            {
                var i = allocationList.Count;
                double processAmount = 0;
                for (int idx = 0; idx < i; idx++)
                {
                    try
                    {
                        processAmount = (DataStructure.GetDoubleValueFromString(allocationList[idx].Amount)) / HeaderAmount * 100;
                        allocationList[idx].AmountPct = processAmount.ToString("0.00", App.AppNumberCultureInfo);
                    }
                    catch
                    {
                        allocationList[idx].AmountPct = string.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// True when the details leave room under the header, or above it in refund mode: a header
        /// of -100 with details summing to -30 passes. The master then takes the rest unless
        /// updateMasterAmount is false.
        /// </summary>
        public static bool UpdateAmountFromId(bool updateMasterAmount = true)
        {
            double sumAllocations = SumAllocations();
            if ((sumAllocations < HeaderAmount && IsRefundAllocations == false) || (sumAllocations > HeaderAmount && IsRefundAllocations == true))
            {
                if (updateMasterAmount)
                {
                    UpdateMasterAmount();
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Both sides are rounded to 4 decimals so that floating-point leftovers do not decide the
        /// check. Header 100, details 30 and an amount of 70 sum exactly to the header and fail.
        /// The amount itself is not stored.
        /// </summary>
        public static bool UpdateAmountFromId(double amount)
        {
            double sumAllocations = SumAllocations(amount);
            sumAllocations = Math.Round(sumAllocations, 4);
            var headerAmount = Math.Round(HeaderAmount, 4);
            if ((sumAllocations < headerAmount && IsRefundAllocations == false) || (sumAllocations > headerAmount && IsRefundAllocations == true))
            {
                UpdateMasterAmount();
                return true;
            }
            return false;
        }
    }
}
