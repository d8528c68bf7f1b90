// Stands in for an SMTP server (netDumbster): accepts every message on 127.0.0.1 and prints it.
using System.Net;
using netDumbster.smtp;

namespace StandIns;

public static class Mail
{
    public static void Start(WebApplication app, int port)
    {
        var smtp = Configuration.Configure().WithAddress(IPAddress.Loopback).WithPort(port).Build();
        smtp.MessageReceived += (_, e) =>
        {
            var m = e.Message;
            Console.WriteLine($"[smtp] from {m.FromAddress} to {string.Join(", ", (m.ToAddresses ?? []).Select(a => a.ToString()))}: " +
                $"{m.Subject}\n{m.MessageParts?.FirstOrDefault()?.BodyData}");
        };
        Console.WriteLine($"[smtp] listening on 127.0.0.1:{port}");
        app.Lifetime.ApplicationStopping.Register(smtp.Dispose);
    }
}
