/*
 * Integer codes for the data type of a field value; there are no codes between 9 and 20, and
 * Settlement stands alone at 20.
 */
using System;

namespace ZennoRa
{
    internal class NavDatatype
    {
        public const int Integer = 0;
        public const int Text = 1;
        public const int Code = 2;
        public const int Decimal = 3;
        public const int Option = 4;
        public const int Boolean = 5;
        public const int Date = 6;
        public const int Address = 7;
        public const int Attendees = 8;
        public const int DateTime = 9;
        public const int Settlement = 20;
    }
}
