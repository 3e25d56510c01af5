/*
 * Each test starts its own service inside a using block, so the host is killed and its folder
 * removed even when an assertion fails. One test checks the version greeting on connect and the
 * start entry in the log. The other ends the host with SIGTERM and checks the stop entries and
 * that the port no longer accepts connections.
 */
using System.Net.Sockets;
using Xunit;

namespace MelroRex.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void StartPublishesThePortAndGreetsWithTheVersion()
        {
            using (var service = new RunningService())
            {
                service.Start();
                service.Connect();
                Assert.Equal("9; Helper version: 1.4.0", service.Receive());
                Assert.Contains("OnStart called - service starting. Version: 1.4.0", service.EventLog());
            }
        }

        [Fact]
        public void SigtermStopsTheServiceAndClosesThePort()
        {
            using (var service = new RunningService())
            {
                service.Start();
                Assert.True(service.Stop(), "mono-service did not end on SIGTERM");
                string log = service.EventLog();
                Assert.Contains("In OnStop.", log);
                Assert.Contains("Server stopped", log);
                // After the host has ended, a connection to the published port is refused and
                // throws.
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", service.Port));
            }
        }
    }
}
