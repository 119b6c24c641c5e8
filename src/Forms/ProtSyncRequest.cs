namespace BelraTix.Forms
{
    /// <summary>
    /// Values of SyncReqest.conflwin, the side whose change wins when both changed an item.
    /// </summary>
    static class ProtSyncRequest
    {
        /// <summary>
        /// The device ("pocket") wins.
        /// </summary>
        public const int CONFLICT_P = 0;
    }
}
