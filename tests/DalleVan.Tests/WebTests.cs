/*
 * Drives the web app end to end over real HTTP on a loopback port the OS picks (port 0), reading
 * the bound address from app.Urls once the host has started. One test boots the program as it
 * ships, licence gate included, on a data folder of its own. The other uses TestData's ungated
 * host on a fresh database. Each HttpClient has its own cookie container, so each one holds a
 * separate session.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using DalleVan.Services;
using DalleVan.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Xunit;

namespace DalleVan.Tests;

public class WebTests
{
    static HttpClient Client(WebApplication app) =>
        new(new HttpClientHandler { CookieContainer = new() }) { BaseAddress = new Uri(app.Urls.First()) };

    static Task<HttpResponseMessage> Login(HttpClient c, string user, string password) =>
        c.PostAsJsonAsync("/api/auth/login", new { username = user, password, remember = false });

    [Fact]
    public async Task Program_start_signs_in_the_default_admin_and_gated_routes_answer_402()
    {
        var old = Environment.GetEnvironmentVariable("DALLEVAN_DATA");
        // Program.Start reads DALLEVAN_DATA, so pointing it at a new folder keeps this run away
        // from TestData's database. The finally block puts the old value back for later tests.
        Environment.SetEnvironmentVariable("DALLEVAN_DATA", Path.Combine(Path.GetTempPath(), "dallevan-tests", Guid.NewGuid().ToString("N")));
        try
        {
            await using var app = Program.Start(["--urls", "http://127.0.0.1:0"])!;
            await app.StartAsync();
            using var c = Client(app);
            Assert.Equal(HttpStatusCode.Unauthorized, (await Login(c, "admin", "wrong")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await Login(c, "admin", "admin")).StatusCode);
            var me = await c.GetFromJsonAsync<JsonElement>("/api/auth/me");
            // The seeded admin signs in with the default password and must be flagged to change
            // it.
            Assert.Equal(("admin", true), (me.GetProperty("username").GetString(), me.GetProperty("mustChange").GetBoolean()));
            var gated = await c.GetAsync("/api/employees");
            // The 402 body carries the licence state, which is why valid is read as false.
            Assert.Equal(HttpStatusCode.PaymentRequired, gated.StatusCode);
            Assert.False((await gated.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("license").GetProperty("valid").GetBoolean());
            await app.StopAsync();
        }
        finally { Environment.SetEnvironmentVariable("DALLEVAN_DATA", old); }
    }

    [Fact]
    public async Task Without_the_gate_admin_reaches_attendance_and_admin_routes_and_a_viewer_is_refused_admin_ones()
    {
        await using var app = await TestData.UngatedHost();
        using var admin = await TestData.SignedIn(app);
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/daily?date=2026-01-05")).StatusCode);
        var added = await admin.PostAsJsonAsync("/api/users",
            new { username = "clerk", fullName = "Clerk", role = "viewer", active = true, password = "pass1234" });
        Assert.Equal(HttpStatusCode.OK, added.StatusCode);
        // This is a second client, so the viewer's session cookie never mixes with the admin's.
        using var viewer = Client(app);
        Assert.Equal(HttpStatusCode.OK, (await Login(viewer, "clerk", "pass1234")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await viewer.GetAsync("/api/users")).StatusCode);
        // A reset hands out a temporary password of its own, not a shared one.
        var id = (await added.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt64();
        var temp = (await (await admin.PostAsync($"/api/users/{id}/reset-password", null)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("temp").GetString()!;
        // Each login uses a brand-new client, so no cookie left over from an earlier sign-in sways
        // the result.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Login(Client(app), "clerk", "123456")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Login(Client(app), "clerk", temp)).StatusCode);
        await app.StopAsync();
    }
}
