using System;
using System.Collections.Generic;
using FacebookChat;

namespace ChatFlow
{
    /// <summary>
    /// Sorts contacts by name.
    /// </summary>
    internal class ContactSorter : IComparer<Contact>
    {
        public int Compare(Contact x, Contact y)
        {
            return string.Compare(x.Name, y.Name, StringComparison.CurrentCultureIgnoreCase);
        }
    }

    /// <summary>
    /// Sorts contacts with the most unread messages first.
    /// </summary>
    internal class UnreadMessageContactSorter : IComparer<Contact>
    {
        public int Compare(Contact x, Contact y)
        {
            return y.NUnreadMessages.CompareTo(x.NUnreadMessages);
        }
    }
}
