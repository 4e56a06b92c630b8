namespace Desktop
{
    /// <summary>
    /// Which servers the client talks to: production, staging, a server on this machine, or the
    /// hosts stored by Host.SaveProto.
    /// </summary>
    public enum HostType
    {
        HostProduction,
        HostStaging,
        HostLocal,
        HostProto
    }
}
