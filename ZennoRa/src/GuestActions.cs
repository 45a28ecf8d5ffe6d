namespace ZennoRa
{
    /// <summary>
    /// Kind of attendee. It stands for the AttendeeType number that ContactDescription.ContactType
    /// and AttendeeDetail.Type hold, and converts to and from it.
    /// </summary>
    public struct GuestActions
    {
        public static readonly GuestActions InternalAttendee = new GuestActions(AttendeeType.Employee);
        public static readonly GuestActions ExternalAttendee = new GuestActions(AttendeeType.Guest);

        readonly int type;

        GuestActions(int type)
        {
            this.type = type;
        }

        public static implicit operator int(GuestActions guestAction)
        {
            return guestAction.type;
        }

        public static implicit operator GuestActions(int type)
        {
            return new GuestActions(type);
        }
    }
}
