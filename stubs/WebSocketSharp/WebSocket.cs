// Stand-in for websocket-sharp's WebSocket client: hands the connection to System.Net.WebSockets.ClientWebSocket.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using WebSocketSharp.Net;

namespace WebSocketSharp
{
    public enum WebSocketState
    {
        Connecting,
        Open,
        Closing,
        Closed
    }

    /// <summary>
    /// Only the raw bytes are carried in this stub, unlike websocket-sharp, whose MessageEventArgs
    /// also exposes the text Data and whether the frame was text, binary or ping.
    /// </summary>
    public class MessageEventArgs : EventArgs
    {
        internal MessageEventArgs(byte[] rawData)
        {
            RawData = rawData;
        }

        /// Binary frames as received, text frames as their UTF-8 bytes.
        public byte[] RawData { get; }
    }

    /// <summary>
    /// Only the exception is carried in this stub; websocket-sharp's ErrorEventArgs also has a
    /// Message string.
    /// </summary>
    public class ErrorEventArgs : EventArgs
    {
        internal ErrorEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    /// <summary>
    /// A new instance is Connecting until Connect succeeds (Open) or fails (Closed). Connect,
    /// Close and Send block; the events are raised on background threads. OnClose is raised once,
    /// whether the connection failed, the server closed it or Close was called.
    /// </summary>
    public class WebSocket
    {
        private const int CloseWaitMs = 5000;

        private readonly Uri _uri;
        private readonly object _lock = new object();
        private readonly object _sendLock = new object();
        private readonly CancellationTokenSource _connectCancel = new CancellationTokenSource();
        private ClientWebSocket _client;
        private Task _receiving;
        private IWebProxy _proxy;
        private volatile WebSocketState _state = WebSocketState.Connecting;

        public WebSocket(string url)
        {
            _uri = new Uri(url);
        }

        public event EventHandler OnOpen;
        public event EventHandler<MessageEventArgs> OnMessage;
        public event EventHandler<ErrorEventArgs> OnError;
        /// <summary>
        /// OnClose passes plain EventArgs in this stub, unlike websocket-sharp, whose OnClose
        /// passes CloseEventArgs with the close code and reason.
        /// </summary>
        public event EventHandler OnClose;

        public WebSocketState ReadyState
        {
            get { return _state; }
        }

        public string Origin { get; set; }

        public IEnumerable<KeyValuePair<string, string>> CustomHeaders { get; set; }

        /// .NET Framework's ClientWebSocket takes its TLS versions from
        /// ServicePointManager.SecurityProtocol, so this value is kept but not applied.
        public SslConfiguration SslConfiguration { get; } = new SslConfiguration();

        public void SetProxy(string url, string username, string password)
        {
            _proxy = new WebProxy(url)
            {
                Credentials = string.IsNullOrEmpty(username) ? null : new NetworkCredential(username, password)
            };
        }

        public void Connect()
        {
            ClientWebSocket client;
            try
            {
                lock (_lock)
                {
                    if (_state != WebSocketState.Connecting || _client != null)
                    {
                        return;
                    }
                    // Throws where the platform has no WebSocket support (before Windows 8).
                    _client = client = new ClientWebSocket();
                }
                if (Origin != null)
                {
                    client.Options.SetRequestHeader("Origin", Origin);
                }
                foreach (var header in CustomHeaders ?? new KeyValuePair<string, string>[0])
                {
                    client.Options.SetRequestHeader(header.Key, header.Value);
                }
                if (_proxy != null)
                {
                    client.Options.Proxy = _proxy;
                }
                client.ConnectAsync(_uri, _connectCancel.Token).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // A failure caused by Close is not an error.
                if (_state == WebSocketState.Connecting)
                {
                    RaiseError(ex);
                }
                Closed();
                return;
            }
            lock (_lock)
            {
                if (_state == WebSocketState.Connecting)
                {
                    _state = WebSocketState.Open;
                }
            }
            if (_state != WebSocketState.Open)
            {
                Closed();
                return;
            }
            OnOpen?.Invoke(this, EventArgs.Empty);
            _receiving = Task.Run(() => Receive(client));
        }

        private void Receive(ClientWebSocket client)
        {
            var buffer = new byte[8192];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var result = client.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).GetAwaiter().GetResult();
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // The server closes: answer unless Close already sent ours.
                        if (BeginClosing() == WebSocketState.Open)
                        {
                            client.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(CloseWaitMs);
                        }
                        break;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        var data = message.ToArray();
                        message.SetLength(0);
                        OnMessage?.Invoke(this, new MessageEventArgs(data));
                    }
                }
            }
            catch (Exception ex)
            {
                if (_state == WebSocketState.Open)
                {
                    RaiseError(ex);
                }
            }
            Closed();
        }

        public void Send(byte[] data)
        {
            if (_state != WebSocketState.Open)
            {
                RaiseError(new InvalidOperationException("The connection is not open."));
                return;
            }
            // ClientWebSocket allows one send at a time.
            lock (_sendLock)
            {
                try
                {
                    _client.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, CancellationToken.None).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    RaiseError(ex);
                }
            }
        }

        /// <summary>
        /// Stops a pending Connect, or sends the close frame and waits a while for the server's.
        /// </summary>
        public void Close()
        {
            var was = BeginClosing();
            if (was == WebSocketState.Closing || was == WebSocketState.Closed)
            {
                return;
            }
            _connectCancel.Cancel();
            if (was == WebSocketState.Open)
            {
                try
                {
                    _client.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(CloseWaitMs);
                    _receiving?.Wait(CloseWaitMs);
                }
                catch (Exception)
                {
                    // The connection is dropped below either way.
                }
            }
            Closed();
        }

        /// Moves Connecting or Open to Closing; returns the state before.
        private WebSocketState BeginClosing()
        {
            lock (_lock)
            {
                var was = _state;
                if (was == WebSocketState.Connecting || was == WebSocketState.Open)
                {
                    _state = WebSocketState.Closing;
                }
                return was;
            }
        }

        private void Closed()
        {
            ClientWebSocket client;
            lock (_lock)
            {
                if (_state == WebSocketState.Closed)
                {
                    return;
                }
                _state = WebSocketState.Closed;
                client = _client;
            }
            client?.Dispose();
            OnClose?.Invoke(this, EventArgs.Empty);
        }

        private void RaiseError(Exception exception)
        {
            OnError?.Invoke(this, new ErrorEventArgs(exception));
        }
    }
}

namespace WebSocketSharp.Net
{
    public class SslConfiguration
    {
        public System.Security.Authentication.SslProtocols EnabledSslProtocols { get; set; }
    }
}
