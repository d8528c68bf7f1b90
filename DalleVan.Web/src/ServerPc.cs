using System.Net;
using System.Linq;
using Microsoft.AspNetCore.Http;

namespace DalleVan.Web;

/// <summary>
/// Tells the supermaster login's computer from every other asking. The office reaches it from
/// its own browser too, so the two cannot be told apart by how the page came.
/// </summary>
public static class ServerPc
{
    public const string OnlyHere = "The super login works only on the computer running dalleVan.";

    private static readonly string[] Forwarded =
    {
        "Forwarded", "X-Forwarded-For", "X-Forwarded-Host", "X-Original-For", "X-Real-IP", "CF-Connecting-IP", "Via"
    };

    public static bool Is(HttpContext ctx)
    {
        // The broker forwards every remote page from loopback, so the socket says nothing about who asked.
        if (Forwarded.Any(ctx.Request.Headers.ContainsKey)) return false;

        var remote = Plain(ctx.Connection.RemoteIpAddress);
        var local = Plain(ctx.Connection.LocalIpAddress);
        // The caller must be loopback or the server's own address on this connection.
        if (remote == null || !(IPAddress.IsLoopback(remote) || remote.Equals(local))) return false;

        // The Host header must also name this computer; brackets around an IPv6 literal are
        // stripped first.
        var host = ctx.Request.Host.Host.Trim('[', ']');
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return true;
        if (host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)) return true;
        return IPAddress.TryParse(host, out var h) && Plain(h) is { } hh && (IPAddress.IsLoopback(hh) || hh.Equals(local));
    }

    private static IPAddress? Plain(IPAddress? a) => a is { IsIPv4MappedToIPv6: true } m ? m.MapToIPv4() : a;
}
