namespace Desktop
{
    /// <summary>
    /// Told when a WebSocketController's socket opens (true) or closes (false).
    /// </summary>
    public delegate void WebSocketConnectionDelegate(WebSocketController websocket, bool connected);
}
