/*
 * Helpers that classify and validate host and port pairs and endpoints for the availability
 * checks. "Loopback or any" is tested three ways: a host string against fixed spellings, an IP
 * address by the framework loopback test or equality with IPAddress.Any, and an endpoint by
 * dispatching on its concrete type.
 */
using System.Net;
namespace Eltador.Integration.Utils
{
  public static class EndPointUtils
  {
    public static bool IsLoopbackOrAny(EndPoint endPoint)
    {
      return endPoint switch
      {
        DnsEndPoint dnsEndPoint => IsLoopbackOrAny(dnsEndPoint.Host),
        IPEndPoint ipEndPoint => IsLoopbackOrAny(ipEndPoint.Address),
        _ => false
      };
    }

    public static bool IsLoopbackOrAny(string host)
    {
      // This is an exact, case-sensitive match, so "LOCALHOST" or the text "::1" return false.
      return host == "localhost" || host == "127.0.0.1" || host == "0.0.0.0";
    }

    public static bool IsLoopbackOrAny(IPAddress? ipAddress)
    {
      // IPv6 loopback passes through IsLoopback, but only the IPv4 any address matches the second
      // test.
      return ipAddress is not null && (IPAddress.IsLoopback(ipAddress) || ipAddress.Equals(IPAddress.Any));
    }

    public static EndPoint? GetEndpoint(string host, int? port)
    {
      if (!ValidateEndpoint(host, port))
      {
        return null;
      }
      return IPAddress.TryParse(host, out var ipAddress) ? new IPEndPoint(ipAddress, port!.Value) : new DnsEndPoint(host, port!.Value);
    }

    public static Uri? GetUrl(string host, int? port)
    {
      if (!ValidateEndpoint(host, port))
      {
        return null;
      }
      try
      {
        return new UriBuilder(Uri.UriSchemeHttp, host, port!.Value).Uri;
      }
      catch (UriFormatException)
      {
        return null;
      }
    }

    public static bool ValidateEndpoint(string? host, int? port)
    {
      return !string.IsNullOrEmpty(host) && port != null && port > 0;
    }

    public static bool ValidateEndpoint(IPAddress? address, int? port)
    {
      return address is not null && port != null && port > 0;
    }

    public static bool ValidateEndpoint(EndPoint? endPoint, out int port)
    {
      switch (endPoint)
      {
        // Only the endpoint type is checked here; the port is passed out as stored, with no
        // positivity check.
        case DnsEndPoint dnsEndPoint:
          port = dnsEndPoint.Port;
          return true;
        case IPEndPoint ipEndPoint:
          port = ipEndPoint.Port;
          return true;
        default:
          port = 0;
          return false;
      }
    }
  }
}
