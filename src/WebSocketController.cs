/*
 * Keeps one authenticated WebSocket connection to a fixed URL open and reconnects after it closes
 * unless asked to stay disconnected. State such as the current socket, the timers and the paused
 * flag is touched on the application dispatcher thread, while connecting, sending and closing run
 * on the thread pool. Library callbacks hop back to the dispatcher and are ignored when they come
 * from a socket other than the current one. While the socket is open, a heartbeat sends an empty
 * message every 30 seconds; after a close, a reconnect is scheduled 20 seconds later.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Authentication;
using System.Threading.Tasks;
using System.Timers;
using WebSocketSharp;
using ErrorEventArgs = WebSocketSharp.ErrorEventArgs;
using Timer = System.Timers.Timer;

namespace Desktop
{
    public class WebSocketController
    {
        private const int ReconnectPeriodMs = 20000;
        private const int HeartbeatPeriodMs = 30000;

        public WebSocketMessageDelegate MessageDelegate;
        public WebSocketConnectionDelegate ConnectionDelegate;
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a pool thread, which is why Reconnect and
        /// Heartbeat marshal to the dispatcher before touching fields.
        /// </summary>
        private Timer _reconnectTimer;
        private Timer _heartbeatTimer;
        private WebSocket _socket;
        private readonly string _url;
        private readonly List<KeyValuePair<string, string>> _headers;

        /// Paused indicates that we intend to disconnect.
        private bool _paused;

        public WebSocketController(string url, string authToken, string deviceVersion)
        {
            _url = url;
            // Sent with every connection attempt: a bearer token and the device version.
            _headers = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Authorization", String.Format("Bearer {0}", authToken)),
                new KeyValuePair<string, string>("X-Quip-Device-Version", deviceVersion)
            };
        }

        private void OpenSocket()
        {
            Check.MainThread();
            Check.True(_socket == null);
            // Don't call this method if you don't want a socket.
            Check.True(!_paused);
            
            // The field is set before the background task starts so callbacks can be matched
            // against it, and the task captures a local copy so a later reassignment of _socket
            // does not affect this attempt.
            _socket = new WebSocket(_url);
            var socket = _socket;
            Task.Run(() =>
            {
                var uri = new System.Uri(_url);
                var origin = uri.Scheme + "://" + uri.Host + ":" + uri.Port;
                socket.Origin = origin;
                socket.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls11 | SslProtocols.Tls12;
                ConfigureProxy(socket, _url);
                socket.CustomHeaders = _headers;
                socket.OnOpen += OnOpened;
                socket.OnMessage += OnDataReceived;
                socket.OnError += OnError;
                socket.OnClose += OnClosed;
                // Connect blocks until the handshake finishes or fails, so it runs off the
                // dispatcher thread.
                socket.Connect();
            });
        }

        private static void
        ConfigureProxy(WebSocket socket, string url)
        {
            if (WebRequest.DefaultWebProxy == null)
            {
                return;
            }
            Check.True(url.StartsWith("ws:") || url.StartsWith("wss:"));
            var httpUrl = new System.Uri("http" + url.Substring(2));
            var proxy = WebRequest.DefaultWebProxy.GetProxy(httpUrl);
            // Is this correct? This may not ever happen.
            if (httpUrl.Equals(proxy))
            {
                return;
            }

            // Credentials come from the proxy Uri's user info. Anything other than exactly one
            // colon-separated name and password, including no user info, sets the proxy without
            // credentials.
            var address = proxy.Scheme + "://" + proxy.Host + ":" + proxy.Port;
            var userInfo = proxy.UserInfo.Split(':');
            if (userInfo.Length != 2)
            {
                socket.SetProxy(address, "", "");
                return;
            }

            var userName = userInfo[0];
            var password = userInfo[1];
            socket.SetProxy(address, userName, password);
        }

        // Not thread safe, you must call on the main thread 
        // or lock first.
        private static bool IsOpenOrOpening(WebSocket socket)
        {
            return socket != null && (socket.ReadyState == WebSocketState.Open ||
                                      socket.ReadyState == WebSocketState.Connecting);
        }

        public void Send(byte[] message)
        {
            // Reading _socket on the dispatcher keeps it in step with the other state changes, and
            // the send itself runs on the pool. A message sent while the socket is not open is
            // dropped and logged, never queued.
            ApplicationController.Instance.Dispatcher.InvokeAsync(() =>
            {
                WebSocket socket = _socket;
                Task.Run(() =>
                {
                    if (socket != null && socket.ReadyState == WebSocketState.Open)
                    {
                        socket.Send(message);
                    }
                    else
                    {
                        Logging.Info("WEBSOCKET Not connected, dropping " + message.Length + " bytes.");
                    }
                });
            });
        }

        void OnOpened(object sender, EventArgs args)
        {
            Logging.Info("WEBSOCKET Connected to " + _url);
            ApplicationController.Instance.Dispatcher.InvokeAsync(() =>
            {
                // A callback from a socket that has since been replaced or disconnected is
                // ignored.
                if (sender != _socket)
                {
                    return;
                }

                StartHeartbeat();
                var connectionDelegate = ConnectionDelegate;
                if (connectionDelegate != null)
                {
                    connectionDelegate(this, true);
                }
            });
        }

        void OnDataReceived(object sender, MessageEventArgs args)
        {
            ApplicationController.Instance.Dispatcher.InvokeAsync(() =>
            {
                if (sender != _socket)
                {
                    return;
                }

                // Messages that arrive after the current socket has started closing are discarded.
                if (!IsOpenOrOpening(_socket))
                {
                    return;
                }

                var messageDelegate = MessageDelegate;
                if (messageDelegate != null)
                {
                    messageDelegate(this, args.RawData);
                }
            });
        }

        void OnError(object sender, ErrorEventArgs e)
        {
            Logging.Info("WEBSOCKET Failed " + _url + ": " + e.Exception.Message);
        }

        void OnClosed(object sender, EventArgs args)
        {
            Logging.Info("WEBSOCKET Closed " + _url);
            ApplicationController.Instance.Dispatcher.InvokeAsync(() =>
            {
                // If we aren't the open socket let's ignore it
                if ((sender != _socket) && (_socket != null))
                {
                    return;
                }

                // This runs for the current socket and also when no socket is current, as after
                // DoDisconnect clears the field, so listeners still hear about the close of a
                // socket that was dropped on purpose.
                StopHeartbeat();
                var connectionDelegate = ConnectionDelegate;
                if (connectionDelegate != null)
                {
                    connectionDelegate(this, false);
                }

                // Try to reconnect if we didn't want to be closed
                if (_reconnectTimer != null)
                {
                    _reconnectTimer.Stop();
                }

                // Each close schedules a new reconnect timer in place of any stopped earlier one;
                // Disconnect sets _paused first, so a deliberate close does not reconnect.
                if (!_paused)
                {
                    Logging.Info("WEBSOCKET Attempting reconnect in " + ReconnectPeriodMs + "ms.");
                    _reconnectTimer = new Timer(ReconnectPeriodMs);
                    _reconnectTimer.Elapsed += Reconnect;
                    _reconnectTimer.Enabled = true;
                }
            });
        }

        private void Heartbeat(object sender, ElapsedEventArgs e)
        {
            ApplicationController.Instance.Dispatcher.InvokeAsync(() =>
            {
                if (!IsOpenOrOpening(_socket))
                {
                    // Don't restart it.
                    return;
                }

                Logging.Info("WEBSOCKET Heartbeat " + _url);
                // Restarting builds a fresh timer before sending an empty message, so heartbeats
                // repeat every HeartbeatPeriodMs only while the socket stays open or opening.
                StartHeartbeat();
                Send(new byte[0]);
            });
        }

        private void StartHeartbeat()
        {
            Check.MainThread();
            // Stopping any earlier timer first means repeated starts do not leave an old timer
            // still firing.
            StopHeartbeat();
            _heartbeatTimer = new Timer(HeartbeatPeriodMs);
            _heartbeatTimer.Elapsed += Heartbeat;
            _heartbeatTimer.Enabled = true;
        }

        private void StopHeartbeat()
        {
            Check.MainThread();
            if (_heartbeatTimer != null)
            {
                _heartbeatTimer.Stop();
                _heartbeatTimer = null;
            }
        }

        private void Reconnect(object sender, ElapsedEventArgs e)
        {
            ApplicationController.Instance.Dispatcher.InvokeAsync(() =>
            {
                // Timers auto-reset by default, so the reconnect timer is stopped and dropped on
                // its first tick to make it fire once.
                if (_reconnectTimer != null)
                {
                    _reconnectTimer.Stop();
                    _reconnectTimer = null;
                }

                if (_paused)
                {
                    // We don't want to reconnect, we have a pending
                    // request to disconnect.
                    return;
                }

                // Do a last check.
                if (!IsOpenOrOpening(_socket))
                {
                    DoConnect();
                }
            });
        }

        /* Start the WebSocket from a fresh state. */
        public void Connect()
        {
            // Clearing the pause flag turns automatic reconnects back on after an earlier
            // Disconnect.
            _paused = false;
            DoConnect();
        }

        private void DoConnect()
        {
            Check.MainThread();
            if (_reconnectTimer != null)
            {
                _reconnectTimer.Stop();
                _reconnectTimer = null;
            }

            // An open or connecting socket is left alone. Otherwise any stale socket is cleared
            // before a new one is opened, because OpenSocket requires the field to be null.
            if (!IsOpenOrOpening(_socket))
            {
                DoDisconnect();
                Logging.Info("WEBSOCKET Connecting to " + _url);
                OpenSocket();
            }
        }


        /* Reset the WebSocket to disconnected state. */
        public void Disconnect()
        {
            // Pause is set before closing, so the resulting OnClosed sees it and skips the
            // reconnect.
            _paused = true;
            DoDisconnect();
        }

        private void DoDisconnect()
        {
            Check.MainThread();

            if (IsOpenOrOpening(_socket))
            {
                var socket = _socket;
                Task.Run(() =>
                {
                    Logging.Info("WEBSOCKET Disconnecting from " + _url);
                    socket.Close();
                });
            }

            // Cleared whether or not the socket was open, so the next DoConnect always starts from
            // no socket.
            _socket = null;
        }
    }
}
