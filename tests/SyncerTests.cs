/*
 * Checks that a Syncer started by ServerFixture begins with an empty database, that UpdateInbox
 * fills it, and that after ShutDown the websocket is null and UpdateInbox returns false.
 */
using System.Threading;
using Xunit;

namespace Desktop.Tests
{
    public class SyncerTests
    {
        [Fact]
        public void FirstDownloadFillsTheDatabaseAndShutDownDropsLaterTasks()
        {
            using (var fixture = new ServerFixture())
            {
                var syncer = fixture.Syncer;
                Assert.True(syncer.DatabaseIsEmpty());
                Assert.True(syncer.UpdateInbox().Result);
                Assert.False(syncer.DatabaseIsEmpty());

                // ShutDown runs on a thread marked as main through Check.SetMainThread, and it is
                // joined before the asserts.
                var mainThread = new Thread(() =>
                {
                    Check.SetMainThread();
                    syncer.ShutDown();
                });
                mainThread.Start();
                mainThread.Join();

                Assert.Null(syncer.WebSocket);
                Assert.False(syncer.UpdateInbox().Result);
            }
        }
    }
}
