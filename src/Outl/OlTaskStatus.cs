namespace BelraTix.Outl
{
    /// <summary>
    /// Task states with Outlook's values, for code that does not use the interop.
    /// </summary>
    enum OlTaskStatus
    {
        olTaskNotStarted = 0,
        olTaskInProgress = 1,
        olTaskComplete = 2,
        olTaskWaiting = 3,
        olTaskDeferred = 4
    }
}
