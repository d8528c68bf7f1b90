using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using DalleVan.Data;
using DalleVan.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Xunit;

// The services keep process-wide state (Db's connection string, AppPaths, settings), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalleVan.Tests;

/// <summary>A fresh data folder and database for the tests, made before any test touches AppPaths.</summary>
static class TestData
{
    static readonly string Root = Path.Combine(Path.GetTempPath(), "dallevan-tests", Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void PointDataFolder()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("DALLEVAN_DATA", Root);
    }

    /// <summary>Opens a new, fully migrated database file in the data folder.</summary>
    public static string FreshDb()
    {
        var file = Path.Combine(Root, $"test-{Guid.NewGuid():N}.db");
        Db.Init(file);
        return file;
    }

    /// <summary>
    /// The program's own services and routes on a fresh database, composed without the licence gate (the jobs
    /// behind it are tried from behind it), started on a free 127.0.0.1 port.
    /// </summary>
    public static async Task<WebApplication> UngatedHost()
    {
        FreshDb();
        return await Serve();
    }

    /// <summary>The same host over the database already open, seeded as the program's start seeds it.</summary>
    public static async Task<WebApplication> Serve()
    {
        Program.Seed();
        var b = WebApplication.CreateBuilder();
        Program.AddServices(b);
        b.WebHost.UseUrls("http://127.0.0.1:0");
        var app = b.Build();
        Program.UseFront(app);
        Program.MapRoutes(app);
        await app.StartAsync();
        return app;
    }

    /// <summary>A cookie-keeping client of <paramref name="app"/>, signed in as the given user.</summary>
    public static async Task<HttpClient> SignedIn(WebApplication app, string user = "admin", string password = "admin")
    {
        var c = new HttpClient(new HttpClientHandler { CookieContainer = new() }) { BaseAddress = new Uri(app.Urls.First()) };
        (await c.PostAsJsonAsync("/api/auth/login", new { username = user, password, remember = false })).EnsureSuccessStatusCode();
        return c;
    }
}
