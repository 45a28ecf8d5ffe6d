/*
 * A platform hook for locale: current and UI cultures, the LCID, and the active decimal and
 * thousand separators.
 */
using System.Globalization;

namespace ZennoRa
{
    public interface ILocalize
    {
        CultureInfo GetCurrentCultureInfo();
        void SetLocale();
        int GetLCID();
        CultureInfo GetUILanguageName();
        string GetLocalFormatLCIDName();

        string GetDecimalSeperator();
        string GetThousandSeparator();
    }
}
