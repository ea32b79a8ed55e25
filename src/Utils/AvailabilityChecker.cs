/*
 * Reports whether a TCP port is reachable as Online, Offline or Unknown. Local checks read this
 * machine's active TCP listeners and open no connection. Remote checks fall back to that same
 * local check when the target is loopback or any; otherwise they attempt a real TCP connect
 * bounded by a timeout. Missing hosts or addresses, null or non-positive ports and unsupported
 * endpoint types give Unknown rather than an exception.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
namespace Eltador.Integration.Utils
{
  public static class AvailabilityChecker
  {
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(1);

    public static AvailabilityStatus GetLocalStatus(string host, int? port)
    {
      // A valid but non-local host also gives Unknown, because only loopback or any targets can be
      // answered from the listener table.
      if (!EndPointUtils.ValidateEndpoint(host, port) || !EndPointUtils.IsLoopbackOrAny(host))
      {
        return AvailabilityStatus.Unknown;
      }
      // The port was already checked as non-null and positive, so Value cannot throw here.
      return GetLocalPortStatus(port!.Value);
    }

    public static AvailabilityStatus GetLocalStatus(IPAddress? address, int? port)
    {
      if (!EndPointUtils.ValidateEndpoint(address, port) || !EndPointUtils.IsLoopbackOrAny(address))
      {
        return AvailabilityStatus.Unknown;
      }
      return GetLocalPortStatus(port!.Value);
    }

    public static AvailabilityStatus GetLocalStatus(EndPoint? endPoint)
    {
      if (!EndPointUtils.ValidateEndpoint(endPoint, out var port) || !EndPointUtils.IsLoopbackOrAny(endPoint))
      {
        return AvailabilityStatus.Unknown;
      }
      return GetLocalPortStatus(port);
    }

    public static async Task<AvailabilityStatus> GetRemoteStatusAsync(string host, int? port, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
      if (!EndPointUtils.ValidateEndpoint(host, port))
      {
        return AvailabilityStatus.Unknown;
      }
      if (EndPointUtils.IsLoopbackOrAny(host))
      {
        return GetLocalPortStatus(port!.Value);
      }
      EndPoint endPoint = IPAddress.TryParse(host, out var ipAddress) ? new IPEndPoint(ipAddress, port!.Value) : new DnsEndPoint(host, port!.Value);
      return await GetRemotePortAsync(endPoint, timeout, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    }

    public static async Task<AvailabilityStatus> GetRemoteStatusAsync(IPAddress? address, int? port, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
      if (!EndPointUtils.ValidateEndpoint(address, port))
      {
        return AvailabilityStatus.Unknown;
      }
      if (EndPointUtils.IsLoopbackOrAny(address))
      {
        return GetLocalPortStatus(port!.Value);
      }
      return await GetRemotePortAsync(new IPEndPoint(address!, port!.Value), timeout, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    }

    public static async Task<AvailabilityStatus> GetRemoteStatusAsync(EndPoint endPoint, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
      if (!EndPointUtils.ValidateEndpoint(endPoint, out var port))
      {
        return AvailabilityStatus.Unknown;
      }
      if (EndPointUtils.IsLoopbackOrAny(endPoint))
      {
        return GetLocalPortStatus(port);
      }
      return await GetRemotePortAsync(endPoint, timeout, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    }

    private static AvailabilityStatus GetLocalPortStatus(int port)
    {
      return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(l => l.Port == port && EndPointUtils.IsLoopbackOrAny(l.Address)) ? AvailabilityStatus.Online : AvailabilityStatus.Offline;
    }

    private static async Task<AvailabilityStatus> GetRemotePortAsync(EndPoint endPoint, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
      using Socket socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
      using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
      try
      {
        // The linked source ends the connect on either the caller's cancellation or the timeout,
        // which defaults to one second.
        cts.CancelAfter(timeout ?? DefaultTimeout);
        await socket.ConnectAsync(endPoint, cts.Token).ConfigureAwait(continueOnCapturedContext: false);
        // The disconnect is still inside the try, so if it fails, the result is Offline rather
        // than an exception, unless the caller cancelled.
        await socket.DisconnectAsync(reuseSocket: false, cts.Token).ConfigureAwait(continueOnCapturedContext: false);
        return AvailabilityStatus.Online;
      }
      // The caller's own cancellation is rethrown; a timeout or failed connect reads Offline.
      catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
      {
        return AvailabilityStatus.Offline;
      }
    }
  }
}
