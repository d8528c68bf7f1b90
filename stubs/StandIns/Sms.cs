// Stands in for an SMS gateway reached through the project's "Custom" SMS provider, e.g. the URL template
// http://127.0.0.1:5080/sms?to={to}&from={from}&token={token}&text={text} (GET, or POST as a form).
namespace StandIns;

public static class Sms
{
    static int _count;

    public static void Map(WebApplication app)
    {
        app.MapGet("/sms", (HttpRequest r) => Accept(r.Query["to"], r.Query["text"]));
        app.MapPost("/sms", async (HttpRequest r) =>
        {
            var f = r.HasFormContentType ? await r.ReadFormAsync() : null;
            return Accept(f?["to"] ?? r.Query["to"], f?["text"] ?? r.Query["text"]);
        });
    }

    /// <summary>Answers 2xx with a message id; a request without a recipient is refused with 400.</summary>
    static IResult Accept(string? to, string? text)
    {
        if (string.IsNullOrWhiteSpace(to)) return Results.Json(new { ok = false, error = "to is required" }, statusCode: 400);
        var id = Interlocked.Increment(ref _count);
        Console.WriteLine($"[sms] #{id} to {to}: {text}");
        return Results.Json(new { ok = true, id });
    }
}
