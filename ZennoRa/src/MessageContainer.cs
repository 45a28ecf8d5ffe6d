/*
 * Holds a message text with an allow flag, and defines comparers that order contact and attendee
 * details by name. Both comparers put null entries first.
 */
using System.Collections.Generic;

namespace ZennoRa
{
    public class MessageContainer
    {
        public string messageStr;
        /// <summary>
        /// isAllowed defaults to false, so the one-argument constructor gives a disallowed message
        /// that carries msg.
        /// </summary>
        public bool isAllowed = false;

        public MessageContainer(string msg)
        {
            messageStr = msg;
        }

        public MessageContainer(bool isAllowed, string msg)
        {
            this.isAllowed = isAllowed;
            // The text is kept only for a disallowed result. An allowed one stores string.Empty,
            // so (true, "x") gives messageStr "".
            this.messageStr = !isAllowed ? msg : string.Empty;
        }
    }

    public class ContactCompare : IComparer<ContactDetail>
    {
        private int sortOrderType;
        private bool latestFirst;

        public ContactCompare(int sortOrder)
        {
            this.sortOrderType = sortOrder;
        }

        public int Compare(ContactDetail contact1, ContactDetail contact2)
        {
            // A sortOrderType of 0 or above 2 reports every pair as equal, so a sort using it
            // imposes no order. Negative values still fall through to the name comparison.
            if (this.sortOrderType == 0 || this.sortOrderType > 2)
                return 0;

            // A null entry sorts before any non-null entry, and two nulls compare equal.
            if (contact1 == null)
            {
                if (contact2 == null)
                {
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                if (contact2 == null)
                {
                    return 1;
                }
                else
                {
                    int outcome = 0;

                    var value1 = this.sortOrderType == 1 ? contact1.DisplayName : contact1.DisplayName;
                    var value2 = this.sortOrderType == 1 ? contact2.DisplayName : contact2.DisplayName;

                    // When latestFirst is set, the operands are swapped, which reverses the
                    // ascending order.
                    if (this.latestFirst)
                        outcome = value2.CompareTo(value1);
                    else
                        outcome = value1.CompareTo(value2);

                    return outcome;
                }
            }
        }
    }
    public class AttendeeCompare : IComparer<AttendeeDetail>
    {
        private bool latestFirst;
        public int Compare(AttendeeDetail contact1, AttendeeDetail contact2)
        {
            if (contact1 == null)
            {
                if (contact2 == null)
                {
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                if (contact2 == null)
                {
                    return 1;
                }
                else
                {
                    int outcome = 0;
                    // This uses the same null-first and swapped-operand rules as ContactCompare,
                    // comparing by Name with no sort-order switch.
                    if (this.latestFirst)
                        outcome = contact2.Name.CompareTo(contact1.Name);
                    else
                        outcome = contact1.Name.CompareTo(contact2.Name);
                    return outcome;
                }
            }
        }
    }
}
