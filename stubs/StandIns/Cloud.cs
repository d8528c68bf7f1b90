// Stands in for the vendor's cloud: the licence server (activation, check-in, support refresh and device
// serial-verify, all refused), the broadcasts list, the login-screen ads and the release feed.
namespace StandIns;

public static class Cloud
{
    /// <summary>A blank 4x2 PNG, the placeholder login ad.</summary>
    const string Placeholder = "iVBORw0KGgoAAAANSUhEUgAAAAQAAAACCAIAAADwyuo0AAAADklEQVR4nGP4jwQYkDkANvEX6SAXxcIAAAAASUVORK5CYII=";

    public static void Map(WebApplication app)
    {
        // The licence server refuses every key; it issues none.
        foreach (var path in new[] { "/api/activate", "/api/checkin", "/api/support" })
            app.MapPost(path, () => Results.Json(new
            {
                ok = false,
                message = "Refused: this is a stand-in licence server; it accepts no licence key.",
            }, statusCode: 403));

        // Serial registration is a licence-server check, so no device serial is registered here.
        app.MapGet("/api/serial-verify", (string? sn) => Results.Json(new { compatible = false, sn }));

        app.MapGet("/api/broadcasts", () => Results.Json(new[]
        {
            new { id = 1, title = "Stand-in broadcast", message = "Served by the local stand-in cloud.", date = DateTime.Today.ToString("yyyy-MM-dd") },
        }));

        app.MapGet("/api/login-ads", () => Results.Json(new
        {
            adImages = new[] { "data:image/png;base64," + Placeholder },
            adSlideAutoplay = true,
            adSlideInterval = 5,
        }));

        // The release feed names a newer version than the server's (--latest, default 9.9.0).
        app.MapGet("/releases/latest/download/latest.json", (IConfiguration cfg) => Results.Json(new
        {
            version = cfg.GetValue("latest", "9.9.0"),
            notes = "Stand-in release feed.",
            date = DateTime.Today.ToString("yyyy-MM-dd"),
        }));
    }
}
