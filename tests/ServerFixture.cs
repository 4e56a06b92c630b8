using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Xunit;

namespace Desktop.Tests
{
    /// <summary>
    /// The Server stand-in on a free loopback port, reached as the program reaches the service
    /// after sign-in: its host message saved with Host.SaveProto, then a Syncer for a test user
    /// initialized over the core stand-in, which sets the proto hosts.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public Server Server { get; }
        public User User { get; }
        public Syncer Syncer { get; }

        /// <summary>
        /// Mono closes its network-change listener when the last handler leaves (Syncer.ShutDown)
        /// and can crash the process on the next subscription; one handler for the whole run
        /// keeps the listener open.
        /// </summary>
        static ServerFixture()
        {
            NetworkChange.NetworkAvailabilityChanged += (sender, e) => { };
        }

        public ServerFixture()
        {
            if (DeviceVersion.Instance() == null)
            {
                DeviceVersion.Init("1.0.0.0", 1000000, Environment.OSVersion.Version.ToString(), "Manufacturer: 'Test' Model: 'Test'");
            }
            Server = new Server(FreePort());
            var id = Guid.NewGuid().ToString("N");
            var websocketBase = Server.BaseUrl.Replace("http://", "ws://");
            User = new User("user" + id, "token" + id, "foldO" + id, websocketBase + "/websocket",
                websocketBase + "/notify-websocket", false, false);
            Host.Instance.SaveProto(Server.HostMessage);
            Syncer = new Syncer(User);
            var status = Syncer.Initialize();
            if (status != ApplicationBridge.InitStatus.Okay)
            {
                Dispose();
                throw new InvalidOperationException("Syncer.Initialize: " + status);
            }
        }

        /// <summary>
        /// Runs action with a callback and returns what the callback got, or throws after 20 s.
        /// </summary>
        public static T Await<T>(Action<Action<T>> action)
        {
            var result = default(T);
            using (var done = new System.Threading.ManualResetEventSlim())
            {
                action(value =>
                {
                    result = value;
                    done.Set();
                });
                if (!done.Wait(TimeSpan.FromSeconds(20)))
                {
                    throw new TimeoutException("The callback was not called");
                }
            }
            return result;
        }

        public void Dispose()
        {
            if (Syncer.WebSocket != null)
            {
                Syncer.ApplicationExiting();
            }
            Host.Instance.ClearProto();
            ApplicationBridge.WipeDatabase(User.UserId, Build.GetBaseDataPath());
            foreach (var folder in new[] { "blobs", "blobsTmp" })
            {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder, User.UserId);
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            Server.Dispose();
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
