/*
 * Tests for the network helpers: AvailabilityChecker reports Online, Offline or Unknown for a host
 * and port, and EndPointUtils builds endpoints and URLs. The checks run against TcpListeners on an
 * OS-chosen loopback port, first while listening and then after Stop. Remote connects use a
 * five-second timeout.
 */
using System.Net;
using System.Net.Sockets;
using Eltador.Integration.Utils;
using static Eltador.Integration.Utils.AvailabilityStatus;

namespace Eltador.Integration.Tests;

public class UtilsTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The listeners bind port 0, so the OS picks a free port, which is read back from
    /// LocalEndpoint after Start.
    /// </summary>
    private static int Port(TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port;

    [Fact]
    public async Task LoopbackListenerReadsOnlineAndAClosedPortOffline()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = Port(listener);
        // The local check accepts a host string, an IPAddress or a DnsEndPoint, and each reads
        // Online while the listener is up.
        Assert.Equal(Online, AvailabilityChecker.GetLocalStatus("127.0.0.1", port));
        Assert.Equal(Online, AvailabilityChecker.GetLocalStatus(IPAddress.Loopback, port));
        Assert.Equal(Online, AvailabilityChecker.GetLocalStatus(new DnsEndPoint("localhost", port)));
        Assert.Equal(Online, await AvailabilityChecker.GetRemoteStatusAsync(IPAddress.Loopback, port));

        listener.Stop();
        Assert.Equal(Offline, AvailabilityChecker.GetLocalStatus("localhost", port));
        Assert.Equal(Offline, await AvailabilityChecker.GetRemoteStatusAsync(new IPEndPoint(IPAddress.Loopback, port)));
    }

    [Fact]
    public async Task RemoteConnectReadsOnlineAndOffline()
    {
        var address = IPAddress.Parse("127.0.0.2");
        var listener = new TcpListener(address, 0);
        listener.Start();
        int port = Port(listener);
        Assert.Equal(Online, await AvailabilityChecker.GetRemoteStatusAsync("127.0.0.2", port, Wait));
        Assert.Equal(Online, await AvailabilityChecker.GetRemoteStatusAsync(new DnsEndPoint("127.0.0.2", port), Wait));

        listener.Stop();
        Assert.Equal(Offline, await AvailabilityChecker.GetRemoteStatusAsync("127.0.0.2", port, Wait));
    }

    [Fact]
    public async Task MissingHostPortOrUnknownEndpointReadsUnknown()
    {
        // An empty host, a null port or address, a name that cannot resolve (.invalid is a
        // reserved top-level domain) and a non-IP endpoint all read Unknown rather than Offline.
        Assert.Equal(Unknown, AvailabilityChecker.GetLocalStatus("", 80));
        Assert.Equal(Unknown, AvailabilityChecker.GetLocalStatus("localhost", null));
        Assert.Equal(Unknown, AvailabilityChecker.GetLocalStatus("example.invalid", 80));
        Assert.Equal(Unknown, AvailabilityChecker.GetLocalStatus((IPAddress?)null, 80));
        Assert.Equal(Unknown, await AvailabilityChecker.GetRemoteStatusAsync("", 80));
        Assert.Equal(Unknown, await AvailabilityChecker.GetRemoteStatusAsync(new UnixDomainSocketEndPoint("/tmp/none")));
    }

    [Fact]
    public void EndpointsAndUrlsAreBuiltFromHostAndPort()
    {
        // A host that parses as an IP gives an IPEndPoint, and any other name gives a DnsEndPoint.
        // An empty host or port 0 gives null. IsLoopbackOrAny is true for IPAddress.Any but false
        // for a DnsEndPoint.
        Assert.Equal(new IPEndPoint(IPAddress.Loopback, 80), EndPointUtils.GetEndpoint("127.0.0.1", 80));
        Assert.Equal(new DnsEndPoint("example.test", 80), EndPointUtils.GetEndpoint("example.test", 80));
        Assert.Equal(new Uri("http://example.test:8080/"), EndPointUtils.GetUrl("example.test", 8080));
        Assert.Null(EndPointUtils.GetEndpoint("", 80));
        Assert.Null(EndPointUtils.GetUrl("example.test", 0));
        Assert.True(EndPointUtils.IsLoopbackOrAny(new IPEndPoint(IPAddress.Any, 1)));
        Assert.False(EndPointUtils.IsLoopbackOrAny(new DnsEndPoint("example.test", 1)));
    }
}
