namespace BelraTix
{
    /// <summary>
    /// Names of the files the program keeps in its application folder.
    /// </summary>
    static class Constants
    {
        public const string AppSettingsFileName = "settings.dat";
        public const string LockFileName = "localsync.lock";
    }
}
