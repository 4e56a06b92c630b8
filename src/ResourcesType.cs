namespace Desktop
{
    /// <summary>
    /// Where the editor page comes from: the files shipped with the app, or the local server.
    /// </summary>
    public enum ResourcesType
    {
        Embedded,
        Server
    }
}
