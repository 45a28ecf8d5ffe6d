using System.Collections.Generic;

namespace ZennoRa
{
    /// <summary>
    /// A row of LookupPage: the key of a setting's value and its text; IsSelected marks the current
    /// value.
    /// </summary>
    public class LookupDescription
    {
        public LookupDescription(KeyValuePair<int, string> entry, bool isSelected)
        {
            LookupIndex = entry.Key;
            LookupText = entry.Value;
            IsSelected = isSelected;
        }

        public int LookupIndex { get; }

        public string LookupText { get; }

        public bool IsSelected { get; }
    }
}
