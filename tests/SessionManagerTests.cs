/*
 * Creates its own HttpSessionManager to check that Shutdown ends running asynchronous download and
 * service calls with their shutdown messages and makes later calls fail. It also checks that the
 * shared manager's NetworkSpeed and NetworkSpeedChanged change during a download.
 */
using System;
using System.Threading;
using SymeLio.Internal;
using Xunit;

namespace SymeLio.Tests
{
    public class SessionManagerTests
    {
        [Fact]
        public void ShutdownStopsRunningAndNewCalls()
        {
            // Loads the "shutdown" strategy that the new manager's sessions are created from.
            Server.Configure(Server.Strategy("shutdown", "Get", 10000, 0, false, "octet-stream"));
            IHttpSessionManager manager = new HttpSessionManager();
            var download = manager.CreateDownload("shutdown");
            var service = manager.CreateWebService("shutdown");
            var downloading = download.BeginInvoke(Server.Url + "slow?ms=3000", null, CancellationToken.None, null, null);
            var calling = service.BeginInvoke(Server.Url + "slow?ms=3000", null, null, null);
            // Waiting 200 ms gives both requests time to reach the server's 3000 ms wait before
            // Shutdown.
            Thread.Sleep(200);

            manager.Shutdown();
            Assert.False(download.EndInvoke(downloading));
            // The download and the service report different messages, and both are asserted
            // exactly as the library sets them.
            Assert.Equal("Manager Shutingdown", download.GetLastErrorMessage());
            Assert.Null(service.EndInvoke(calling));
            Assert.Equal("Shutingdown", service.GetLastErrorMessage());

            Assert.False(manager.CreateDownload("shutdown").Invoke(Server.Url + "file", null, CancellationToken.None));
            Assert.Null(manager.CreateWebService("shutdown").Invoke(Server.Url + "file", null));
        }

        [Fact]
        public void NetworkSpeedFollowsReads()
        {
            var manager = Server.Configure(Server.Strategy("speed", "Get", 5000, 0, false, "octet-stream"));
            int changes = 0;
            // The handler is removed in finally so it does not stay attached to the shared manager
            // for later tests.
            EventHandler changed = (sender, e) => changes++;
            manager.NetworkSpeedChanged += changed;
            try {
                // The 50 ms server delay makes the download take measurable time.
                Assert.True(manager.CreateDownload("speed").Invoke(Server.Url + "slow?ms=50", null, CancellationToken.None));
            } finally {
                manager.NetworkSpeedChanged -= changed;
            }
            Assert.True(manager.NetworkSpeed > 0);
            Assert.True(changes > 0);
        }
    }
}
