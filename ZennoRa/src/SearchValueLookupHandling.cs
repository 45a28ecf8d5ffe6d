/*
 * Keeps a list of pinned search values, newest first, capped at
 * DataStructure.MaxNumberOfPinnedValues and matched mostly by SearchHeader. Adding ignores a
 * header that is already present and drops the oldest entry past the cap. ValidateValues trims the
 * list to the cap and removes entries whose "header *-* details" text is missing from the given
 * lookup values. PinPair only holds a field name and a filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZennoRa
{
    internal class PinnedValueDefinition
    {
        List<SearchDescription> pinnedValues;

        /// <summary>
        /// Builds the same "header *-* details" text that the string overload of IsValuePinned
        /// splits apart.
        /// </summary>
        string CombinePair(SearchDescription pair)
        {
            return pair.SearchHeader + " *-* " + pair.SearchDetails;
        }

        public PinnedValueDefinition()
        {
            pinnedValues = new List<SearchDescription>();
        }

        public int NoOfPinnedValues()
        {
            return pinnedValues.Count();
        }

        public void ValidateValues(IList<string> lookupValues)
        {
            int c = pinnedValues.Count();
            if (c > DataStructure.MaxNumberOfPinnedValues)
            {
                // Removal always happens at the index equal to the cap, so with a cap of 5 and 7
                // entries, two removals at index 5 leave the first five.
                for (int i = 0; i < c - DataStructure.MaxNumberOfPinnedValues; i++)
                {
                    pinnedValues.RemoveAt(DataStructure.MaxNumberOfPinnedValues);
                }
                c = pinnedValues.Count();
            }
            if (c > 0)
            {
                var pinnedValuesString = lookupValues.ToList();
                int p = 0;
                // p advances only when the entry stays, because a removal shifts the next entry
                // into slot p. The loop ends when p reaches the shrinking count.
                do
                {
                    if (!pinnedValuesString.Contains(CombinePair(pinnedValues[p])))
                    {
                        pinnedValues.RemoveAt(p);
                        --c;
                    }
                    else
                        p++;

                } while (p != c);
            }
        }

        public void AddValue(SearchDescription value)
        {
            foreach (var val in pinnedValues)
            {
                if (val.SearchHeader == value.SearchHeader)
                {
                    return; // allready exist
                }
            }
            // The newest entry goes first, so when the cap is exceeded the entry removed from the
            // end is the oldest.
            pinnedValues.Insert(0, value);
            int c = pinnedValues.Count();
            if (c > DataStructure.MaxNumberOfPinnedValues)
            {
                pinnedValues.RemoveAt(c - 1);
            }
        }
        public IList<SearchDescription> GetValues()
        {
            // Returns the internal list itself, so any change a caller makes changes the pinned
            // values.
            return pinnedValues;
        }

        public void DeleteValueIndex(int index)
        {
            var c = pinnedValues.Count();
            if (index < c)
            {
                pinnedValues.RemoveAt(index);
            }
        }

        public void DeleteValue(SearchDescription value)
        {
            int c = pinnedValues.Count();
            for (int i = 0; i < c; i++)
            {
                if (pinnedValues[i].SearchHeader == value.SearchHeader)
                {
                    pinnedValues.RemoveAt(i);
                    return;
                }
            }
        }

        public void DeleteValues()
        {
            pinnedValues.Clear();
        }

        /// <summary>
        /// Matches on the header alone and ignores IsPinned, unlike the string overload.
        /// </summary>
        public bool IsValuePinned(SearchDescription value)
        {            
            return pinnedValues.Any(x => x.SearchHeader == value.SearchHeader);
        }

        public bool IsValuePinned(string item)
        {
            // The separator " *-* " is 5 characters long, so the details start at index + 5, and
            // "Hotel *-* Berlin" gives "Hotel" and "Berlin". Without the separator, or with it at
            // position 0, the whole text becomes the header and the details are three spaces.
            int index = item.IndexOf(" *-* ");
            var header = index > 0 ? item.Remove(index) : item;
            var detail = index > 0 ? item.Remove(0, index + 5) : "   ";
            foreach (var i in pinnedValues)
            {
                if (i.SearchHeader == header && i.SearchDetails == detail && i.IsPinned)
                    return true;
            }
            return false;
        }
   }

    internal class PinPair
    {
        public string FieldName { get; set; }
        public string FieldFilter { get; set; }

        public PinPair(string fieldName, string fieldFilter)
        {
            this.FieldName = fieldName;
            this.FieldFilter = fieldFilter;
        }
    }

}
