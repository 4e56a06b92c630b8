namespace Desktop
{
    /// <summary>
    /// Called by the request handlers when a login completes with the stored account, or with null
    /// to send the user back to the login page.
    /// </summary>
    public delegate void LoginDelegate(User user);
}
