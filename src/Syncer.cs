/*
 * Wraps one user's ApplicationBridge and drives its sync modes from window activity, network
 * availability and two WebSocketControllers. Initialize must return Okay before any other member
 * is used, since only then are the bridge and both sockets assigned. Bridge callbacks come back
 * through private methods that forward to the public delegate fields. All bridge work started from
 * here goes through RunTask, which counts running tasks in a CountdownEvent. ShutDown and
 * ApplicationExiting drain that count first, and once it reaches zero any later RunTask call is
 * dropped without running.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;


namespace Desktop {
    public class Syncer {
        /// <summary>
        /// Callers assign these; each bridge callback forwards with a null-conditional invoke, so
        /// an unassigned field silently drops that event.
        /// </summary>
        public ApplicationBridge.Notification NotificationDelegate;
        public ApplicationBridge.ToJsMessage ToJsMessageDelegate;
        public ApplicationBridge.SignOut SignOutDelegate;
        public ApplicationBridge.UpdateLinkedAccount UpdateLinkedAccountDelegate;
        public ApplicationBridge.UpdateUnsavedChanges UpdateUnsavedChangesDelegate;
        public ApplicationBridge.WarnDatabaseWriteError WarnDatabaseWriteErrorDelegate;
        public readonly User User;
        public bool Active { get; protected set; }
        /// <summary>
        /// Last base64 payload seen by UpdateUnsavedChanges; stays null until the bridge first
        /// reports unsaved changes.
        /// </summary>
        public string LastUnsavedChangesData { get; private set; }
        public WebSocketController WebSocket { get; private set; }
        
        private ApplicationBridge _bridge;
        /// <summary>
        /// Second socket, kept connected in background and inactive foreground modes;
        /// UpdateFromWebsocket tells its messages apart by reference comparison with this field.
        /// </summary>
        private WebSocketController _notifyWebsocket;
        /// <summary>
        /// Together with _connected, this lets EnterForeground and EnterBackground skip a
        /// transition that is already in effect.
        /// </summary>
        private bool _background;
        private bool _connected;
        /// <summary>
        /// Starts at 1 as a reservation held until WaitForBackgroundThreads; each RunTask adds 1
        /// while it runs, so the count reaches zero only after that reservation is released and
        /// every running task has signalled.
        /// </summary>
        private CountdownEvent _taskCount;


        public Syncer(User user) {
            User = user;
            Active = false;
            LastUnsavedChangesData = null;
            _taskCount = new CountdownEvent(1);
        }


        /// <summary>
        /// On any status but Okay it returns before _bridge, the sockets or the network
        /// subscription are set up.
        /// </summary>
        public ApplicationBridge.InitStatus Initialize() {
            ApplicationBridge bridge = new ApplicationBridge {
                ToJsMessageDelegate = ToJsMessage,
                SignOutDelegate = ClientShouldSignOut,
                NotificationDelegate = ShowNotificationBase64,
                UpdateLinkedAccountDelegate = UpdateLinkedAccount,
                UpdateUnsavedChangesDelegate = UpdateUnsavedChanges,
                WarnDatabaseWriteErrorDelegate = WarnDatabaseWriteError
            };

            var initStatus = bridge.Initialize(Build.GetBaseDataPath(),
                User.UserId, User.AuthToken, Build.GetApiUserAgent(),
                Environment.OSVersion.Version.ToString(),
                Build.GetBuildNumber(), Host.HostData, Host.ApiBaseUrl,
                Host.WebBaseUrl, Host.CdnBaseUrl, Host.ElementsBaseHost);

            // All the init statuses other than success are fatal to the app, so return early
            // with the error instead of attempting to create a syncer.
            if (initStatus != ApplicationBridge.InitStatus.Okay)
            {
                // A database migration failure should clear the Host Override proto file.
                if (initStatus == ApplicationBridge.InitStatus.MigrationFailed) 
                {
                    Host.Instance.ClearProto();
                }
                return initStatus;
            }

            // Host data is copied from the bridge before the sockets are built.
            Host.Instance.ProtoHost = bridge.GetHostDictionary();
            _bridge = bridge;

            // Only this socket gets ConnectionDelegate, so only its disconnections reach
            // WebsocketDisconnected on the bridge.
            WebSocket = new WebSocketController(
                User.WebSocketUrl, User.AuthToken, DeviceVersion.Instance().GetDeviceVersion()) {
                MessageDelegate = UpdateFromWebsocket,
                ConnectionDelegate = WebSocketConnected
            };
            _notifyWebsocket = new WebSocketController(
                User.NotifyWebSocketUrl, User.AuthToken, DeviceVersion.Instance().GetDeviceVersion()) {
                MessageDelegate = UpdateFromWebsocket
            };

            NetworkChange.NetworkAvailabilityChanged += NetworkAvailabilityChanged;
            // InitializeIndexes is async void, so Initialize returns Okay while index building may
            // still be running on a pool thread.
            InitializeIndexes();
            return ApplicationBridge.InitStatus.Okay;
        }


        /// <summary>
        /// Wraps the Action as a Func so both overloads share one counting path; the result is
        /// true, or false when the syncer has shut down.
        /// </summary>
        private Task RunTask(Action task) {
            return RunTask(() => {
                task();
                return true;
            });
        }


        /// <summary>
        /// The count is taken on the pool thread just before the work runs. If it is already zero,
        /// the work is skipped and default(T) is returned, for example false from UpdateInbox. The
        /// finally block signals even when the work throws, so a failing task cannot leave
        /// WaitForBackgroundThreads blocked; the exception ends up in the returned Task.
        /// </summary>
        private Task<T> RunTask<T>(Func<T> task) {
            return Task.Run(() => {
                if (!_taskCount.TryAddCount()) {
                    Logging.Warn("The syncer has shut down. Cancelling background task.");
                    return default(T);
                }
                try {
                    return task();
                } finally {
                    _taskCount.Signal();
                }
            });
        }


        private async void InitializeIndexes() {
            await RunTask(() => _bridge.InitializeIndexes());
        }


        /// <summary>
        /// Signal releases the initial reservation and Wait blocks until running tasks finish.
        /// Example: two tasks running gives a count of 3, Signal makes it 2, and Wait returns when
        /// both tasks have signalled. Called from inside a RunTask body, it would wait on that
        /// task's own count and never return. A second call signals a count that is already zero,
        /// which CountdownEvent rejects with an exception.
        /// </summary>
        private void WaitForBackgroundThreads() {
            _taskCount.Signal();
            _taskCount.Wait();
        }


        public NativeBridge CreateNativeBridge(IntPtr hWnd) {
            return _bridge.CreateNativeBridge(hWnd);
        }


        public bool DatabaseIsEmpty() {
            return _bridge.DatabaseIsEmpty();
        }


        public string GetElementResourcesDirectory() {
            return _bridge.GetElementResourcesDirectory();
        }


        public string GetElementResourceFilePath(string elementConfigId, string version, string path) {
            return _bridge.GetElementResourceFilePath(elementConfigId, version, path);
        }


        public Tuple<string, string> GetElementFrame(Dictionary<string, string> args) {
            return _bridge.GetElementFrame(args);
        }


        /// <summary>
        /// Passing activeChanged as true skips the early-return guard, so the mode is reapplied
        /// even if the syncer is already in the foreground and connected.
        /// </summary>
        public void BecomeActive() {
            Active = true;
            EnterForeground(true, true);
        }


        public void BecomeInactive() {
            Active = false;
            EnterBackground(true);
        }


        /// <summary>
        /// Returns early only when already in the foreground, connected, and activeChanged is
        /// false. When the network is unavailable, only _background changes. The sockets connect
        /// after the bridge call has been awaited. The null checks cover sockets that ShutDown has
        /// already cleared.
        /// </summary>
        public async void EnterForeground(bool updateInbox, bool activeChanged = false) {
            Check.MainThread();
            if (!_background && _connected && !activeChanged) {
                return;
            }

            _background = false;
            _connected = NetworkInterface.GetIsNetworkAvailable();

            if (_connected) {
                // Active mode runs full updating and both sockets. Inactive mode runs background
                // updating with only the notify socket.
                if (Active) {
                    Logging.Info($"SYNCER ({User.UserId}) Entering active foreground mode");
                    await RunTask(() => {
                        _bridge.StartUpdating(updateInbox);
                    });
                    if (WebSocket != null && _notifyWebsocket != null) {
                        WebSocket.Connect();
                        _notifyWebsocket.Connect();
                    }
                } else {
                    Logging.Info($"SYNCER ({User.UserId}) Entering inactive foreground mode");
                    await RunTask(() => {
                        _bridge.StartBackgroundUpdating();
                    });
                    if (_notifyWebsocket != null) {
                        _notifyWebsocket.Connect();
                    }
                }
            }
        }


        /// <summary>
        /// Mirrors EnterForeground's guard. Background mode keeps only the notify socket and stops
        /// bridge updating.
        /// </summary>
        public async void EnterBackground(bool activeChanged = false) {
            Check.MainThread();
            if (_background && _connected && !activeChanged) {
                return;
            }

            _background = true;
            _connected = NetworkInterface.GetIsNetworkAvailable();

            if (_connected) {
                Logging.Info($"SYNCER ({User.UserId}) Entering background mode");
                _notifyWebsocket.Connect();
                WebSocket.Disconnect();
                await RunTask(() => {
                    _bridge.StopUpdating(true, true);
                });
            }
        }


        public void ShutDown() {
            // Shutting down the syncer interrupts a lot of background tasks, which can be pretty disruptive.
            // While refactoring the syncer to avoid assumption about what's running when is tricky, we at least
            // should avoid shutting it down from a RunTask call.
            Check.MainThread();

            // Sadly, for this approach to work we must immediately wait for any running background tasks to complete.
            WaitForBackgroundThreads();

            Logging.Info("Beginning syncer shutdown");

            // Unsubscribed before the sockets are nulled, because the network handler dereferences
            // both sockets.
            NetworkChange.NetworkAvailabilityChanged -= NetworkAvailabilityChanged;

            // The callbacks are cleared before Disconnect, so no message or connection callback
            // raised from here on reaches this syncer.
            WebSocket.MessageDelegate = null;
            WebSocket.ConnectionDelegate = null;
            _notifyWebsocket.MessageDelegate = null;
            _notifyWebsocket.ConnectionDelegate = null;

            NotificationDelegate = null;
            ToJsMessageDelegate = null;
            SignOutDelegate = null;

            WebSocket.Disconnect();
            _notifyWebsocket.Disconnect();
            WebSocket = null;
            _notifyWebsocket = null;

            // Do this inline so that we don't start things back up.
            // If this turns out to be very slow, we can move it to a background task,
            // but we need to relocate our RunTask calls in EnterForeground and EnterBackground,
            // as with the current arrangement those calls will sometimes occur fully on the main
            // thread which is risky.
            _bridge.StopUpdating(false, false);

            _bridge.Destroy();
            _bridge = null;
        }


        /// <summary>
        /// Drains background tasks and destroys the bridge, leaving sockets and the network
        /// subscription as they are. Later RunTask calls are dropped because the count is already
        /// zero.
        /// </summary>
        public void ApplicationExiting() {
            Logging.Info("Shutting down syncer on application exit");

            WaitForBackgroundThreads();
            _bridge.Destroy();
        }


        /// <summary>
        /// The event arrives off the main thread, and the overload below and both Enter methods
        /// require the main thread, so the work is queued to the dispatcher.
        /// </summary>
        private void NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e) {
            Check.NotMainThread();
            ApplicationController.Instance.Dispatcher.InvokeAsync(() => NetworkAvailabilityChanged(e));
        }

        /// <summary>
        /// A disconnect sets _connected to false, so the mode call made when the network returns
        /// passes its guard. Example: background mode, network drops, then returns;
        /// EnterBackground(false) sees _background true and _connected false, and reconnects.
        /// </summary>
        private async void NetworkAvailabilityChanged(NetworkAvailabilityEventArgs e)
        {
            Check.MainThread();
            if (e.IsAvailable) {
                Logging.Info("NETWORK available");

                if (_background) {
                    EnterBackground(false);
                } else {
                    EnterForeground(true, false);
                }
            } else {
                Logging.Info("NETWORK disconnected");
                // This keeps the next EnterForeground or EnterBackground from being skipped by its
                // guard.
                _connected = false;
                _notifyWebsocket.Disconnect();
                WebSocket.Disconnect();

                await RunTask(() => {
                    //The stop updating call will break up hydration, but that's better than forcing several hundred megabytes
                    //to transfer across a dropped network connection.
                    _bridge.StopUpdating(false, false);
                });
            }
        }


        /// <summary>
        /// Returns false without updating if the syncer has shut down.
        /// </summary>
        public async Task<bool> UpdateInbox() {
            return await RunTask(() => _bridge.UpdateInbox());
        }

        private async void UpdateFromWebsocket(WebSocketController websocket, byte[] message) {
            // The second argument is true only for messages from the notify socket.
            await RunTask(() => _bridge.UpdateFromWebsocket(message, websocket == _notifyWebsocket));
        }

        private async void WebSocketConnected(WebSocketController websocket, bool connected) {
            // Only disconnections are forwarded; a true value is ignored.
            if (!connected) {
                await RunTask(() => _bridge.WebsocketDisconnected());
            }
        }

        

        private void ToJsMessage(string messageBase64, string userId) {
            ToJsMessageDelegate?.Invoke(messageBase64, userId);
        }


        private void ClientShouldSignOut(bool deleteDatabase) {
            SignOutDelegate?.Invoke(deleteDatabase);
        }

        /// <summary>
        /// Each field is decoded from base64 as UTF-8. Only an empty message id is turned into
        /// null; other empty fields are passed on as empty strings.
        /// </summary>
        private void ShowNotificationBase64(string objectId64, string messageId64, string titleBase64, string textBase64, string pictureHashBase64, string recipientIdBase64, int timeoutMs) {
            string objectId = Strings.FromBase64Utf8(objectId64);
            string messageId = Strings.FromBase64Utf8(messageId64);
            string title = Strings.FromBase64Utf8(titleBase64);
            string text = Strings.FromBase64Utf8(textBase64);
            string pictureHash = Strings.FromBase64Utf8(pictureHashBase64);
            string recipientId = Strings.FromBase64Utf8(recipientIdBase64);
            NotificationDelegate?.Invoke(objectId, messageId.Length > 0 ? messageId : null, title, text, pictureHash, recipientId, timeoutMs);
        }

        private void UpdateLinkedAccount(string messageBase64, string userId) {
            UpdateLinkedAccountDelegate?.Invoke(messageBase64, userId);
        }

        private void UpdateUnsavedChanges(string messageBase64, string userId) {
            // The payload is stored before forwarding, so it is kept even when no delegate is
            // assigned.
            LastUnsavedChangesData = messageBase64;
            UpdateUnsavedChangesDelegate?.Invoke(messageBase64, userId);
        }

        private void WarnDatabaseWriteError() {
            WarnDatabaseWriteErrorDelegate?.Invoke();
        }
        
        public string GetLinkedAccountInitializationData(bool clear) {
            return _bridge.GetLinkedAccountInitializationData(clear);
        }


        public string GetCompanyName() {
            return _bridge.GetCompanyName();
        }

        public string GetCompanyId() {
            return _bridge.GetCompanyId();
        }


        public bool HasUnseenSignals() {
            return _bridge.HasUnseenSignals();
        }

        public bool ShouldOpenObjectInMole(string objectId) {
            return _bridge.ShouldOpenObjectInMole(objectId);
        }

        public bool ImportIsRestricted(string companyId) {
            return _bridge.ImportIsRestricted(companyId);
        }

        public bool ExportIsRestricted(string companyId) {
            return _bridge.ExportIsRestricted(companyId);
        }
    }
}
