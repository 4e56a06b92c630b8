namespace Desktop
{
    /// <summary>
    /// The outcome of an update check, as shown by the Check for Updates dialog.
    /// </summary>
    public enum AppUpdateResult
    {
        /// <summary>
        /// A check is still in progress.
        /// </summary>
        Running,
        UpToDate,
        Error,
        /// <summary>
        /// An update was downloaded and applies on restart.
        /// </summary>
        Success,
        /// <summary>
        /// Updates are disabled for this build.
        /// </summary>
        Debug
    }
}
