namespace BelraTix.Outl
{
    /// <summary>
    /// Marks on CalEvent.action for a contact's linked calendar events: the birthday and the
    /// anniversary series. Kept apart from the sync states 0..2.
    /// </summary>
    static class ContactSpecialEventAction
    {
        public const int BIRTHDAY = 10;
        public const int ANNIVERSARY = 11;
    }
}
