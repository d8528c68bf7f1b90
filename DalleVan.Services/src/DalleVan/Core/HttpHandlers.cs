using System.Net;

namespace DalleVan.Core;

/// <summary>The handler behind the program's HttpClients (licence server, vendor cloud, SMS gateway).</summary>
public static class HttpHandlers
{
    public static HttpMessageHandler Create() => new SocketsHttpHandler
    {
        ConnectTimeout = TimeSpan.FromSeconds(10),
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        AutomaticDecompression = DecompressionMethods.All,
    };
}
