namespace Desktop
{
    /// <summary>
    /// Receives each message that arrives on a WebSocketController's socket.
    /// </summary>
    public delegate void WebSocketMessageDelegate(WebSocketController websocket, byte[] message);
}
