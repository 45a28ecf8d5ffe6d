/*
 * Integer codes that mark an attendee as an employee or a guest, or as not yet defined.
 */
namespace ZennoRa
{
    internal class AttendeeType
    {
        public const int NotDefined = -1;
        public const int Employee = 0;
        public const int Guest = 1;
    }
}
