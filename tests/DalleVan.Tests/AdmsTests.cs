/*
 * Acts as an ADMS device over plain HTTP on /iclock while a signed-in admin client drives the
 * staff API, then checks the outcome in the database through Dapper and Repo. Every test first
 * calls Host, which starts the host, switches ADMS on and writes one device row whose serial,
 * TSN1, is the SN used by each device request. The tests share process-wide state, so they depend
 * on running one at a time.
 */
using System.Net;
using System.Net.Http.Json;
using Dapper;
using DalleVan.Data;
using DalleVan.Services;
using Microsoft.AspNetCore.Builder;
using Xunit;
using static DalleVan.Tests.DeviceTests;

namespace DalleVan.Tests;

/// <summary>ADMS push devices played with plain HTTP on /iclock, and the admin routes on the test host without the gate.
/// The device row is put straight into the database: a serial the server has never seen goes to the licence server.</summary>
public class AdmsTests
{
    /// <summary>A host with ADMS switched on over its route, one ADMS device row, an admin client and a plain device client.</summary>
    static async Task<(WebApplication App, HttpClient Admin, HttpClient Dev, Device D)> Host()
    {
        var app = await TestData.UngatedHost();
        var admin = await TestData.SignedIn(app);
        var dev = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };
        // While ADMS is still off, a known serial is refused with 403, so the settings call below
        // is what opens /iclock.
        Assert.Equal(HttpStatusCode.Forbidden, (await dev.GetAsync("/iclock/cdata?SN=TSN1&options=all")).StatusCode);
        // extraPort stays null, so the host listens only on its test port.
        await Ok(admin.PutAsJsonAsync("/api/adms/settings", new { enabled = true, autoRegister = true, extraPort = (int?)null, timeZone = 345 }));
        using (var cn = Db.Open())
            cn.Execute("INSERT INTO devices(name, ip, port, active, mode, serial_number) VALUES ('Door', '', 0, 1, 'ADMS', 'TSN1')");
        // Single holds because UngatedHost starts from a fresh database with no other device.
        return (app, admin, dev, Repo.Devices().Single());
    }

    /// <summary>
    /// Replies end with a line break, so trimming lets tests compare strings such as "OK: 2"
    /// exactly.
    /// </summary>
    static async Task<string> Post(HttpClient dev, string url, string body) =>
        (await (await dev.PostAsync(url, new StringContent(body))).Content.ReadAsStringAsync()).Trim();

    [Fact]
    public async Task Pushed_punches_are_stored_once_users_and_fingerprints_kept_and_an_unknown_serial_ignored()
    {
        var (app, admin, dev, d) = await Host();
        // Disposing the host at the end stops it, so the next test can start its own.
        await using var _ = app;
        // An unknown serial still gets "OK", but the single-row check shows no device is
        // registered, even with autoRegister on.
        Assert.Equal("OK", (await dev.GetStringAsync("/iclock/cdata?SN=UNKNOWN1&options=all")).Trim());
        Assert.Single(Repo.Devices());
        // No ATTLOG has been posted yet, so the handshake reports no stamp.
        Assert.Contains("ATTLOGStamp=None\r\n", await dev.GetStringAsync("/iclock/cdata?SN=TSN1&options=all&pushver=2.4.1"));

        Assert.Equal("OK: 2", await Post(dev, "/iclock/cdata?SN=TSN1&table=ATTLOG&Stamp=100", "1001\t2025-01-05 09:01:22\t0\t1\t0\n1002\t2025-01-05 09:02:10\t0\t1\t0\n"));
        // The reply counts the one line it read, yet the count below stays 2, so the repeated
        // punch is not stored again; the .aspx path is accepted too.
        Assert.Equal("OK: 1", await Post(dev, "/iclock/cdata.aspx?SN=TSN1&table=ATTLOG&Stamp=101", "1001\t2025-01-05 09:01:22\t0\t1\t0\n"));
        // The body holds a USER line and templates in both the FP and FPTMP forms; each template
        // is kept under its pin and fid.
        await Post(dev, "/iclock/cdata?SN=TSN1&table=OPERLOG", "USER PIN=1001\tName=Ram\tPri=0\tPasswd=\tCard=\nFP PIN=1001\tFID=6\tSize=4\tValid=1\tTMP=QUJDRA==\nFPTMP PIN=1002\tFID=1\tSize=4\tValid=1\tTMP=RUZHSA==\n");
        using (var cn = Db.Open())
        {
            Assert.Equal(2, cn.ExecuteScalar<long>("SELECT COUNT(*) FROM punches WHERE device_id=@Id AND source='device'", d));
            Assert.Equal("QUJDRA==", cn.ExecuteScalar<string>("SELECT tmp FROM device_templates WHERE pin='1001' AND fid=6"));
            Assert.Equal("RUZHSA==", cn.ExecuteScalar<string>("SELECT tmp FROM device_templates WHERE pin='1002' AND fid=1"));
        }
        // The handshake now reports the last Stamp posted, 101, not the first, 100.
        Assert.Contains("ATTLOGStamp=101\r\n", await dev.GetStringAsync("/iclock/cdata?SN=TSN1&options=all"));
        Assert.Equal("Ram", (await Ok(admin.GetAsync($"/api/adms/users?deviceId={d.Id}")))[0].GetProperty("name").GetString());
        Assert.Equal(1, (await Ok(admin.PostAsJsonAsync("/api/adms/users/import", new { deviceId = d.Id }))).GetProperty("imported").GetInt32());
        // Importing creates the employee from the pushed USER line, keyed by its PIN.
        Assert.Equal("Ram", Repo.Employees().Single(e => e.DevicePin == 1001).Name);
    }

    [Fact]
    public async Task A_face_enrolment_on_an_adms_device_is_done_when_a_new_face_is_posted_even_over_a_stored_one()
    {
        var (app, admin, dev, d) = await Host();
        await using var _ = app;
        var e = new Employee { DevicePin = 1001, Name = "Ram" };
        Repo.Save(e);
        // This face arrives before the enrolment request, so it is the stored face.
        await Post(dev, "/iclock/cdata?SN=TSN1&table=BIODATA", "BIODATA Pin=1001\tNo=0\tIndex=0\tType=9\tTmp=QUJDRA==\n");
        Assert.True((await Ok(admin.PostAsJsonAsync($"/api/employees/{e.Id}/device-enrol", new { deviceId = d.Id, kind = "Face" }))).GetProperty("live").GetBoolean());
        var status = $"/api/employees/{e.Id}/enrol-status?deviceId={d.Id}&kind=Face&finger=0";
        // The stored face predates the request, so it does not count as the result.
        Assert.Equal("waiting", (await Ok(admin.GetAsync(status))).GetProperty("state").GetString());
        await Post(dev, "/iclock/cdata?SN=TSN1&table=BIODATA", "BIODATA Pin=1001\tNo=0\tIndex=0\tType=9\tTmp=RUZHSA==\n");
        // A different template posted after the request completes it.
        Assert.Equal("done", (await Ok(admin.GetAsync(status))).GetProperty("state").GetString());
    }

    [Fact]
    public async Task A_queued_command_goes_out_once_the_device_result_closes_it_the_rest_cancel_and_silence_marks_offline()
    {
        var (app, admin, dev, d) = await Host();
        await using var _ = app;
        // The "info" action queues two commands.
        Assert.Equal(2, (await Ok(admin.PostAsJsonAsync("/api/adms/commands", new { deviceId = d.Id, action = "info" }))).GetProperty("queued").GetInt32());
        var sent = (await dev.GetStringAsync("/iclock/getrequest?SN=TSN1")).Trim();
        Assert.Matches(@"^C:\d+:CHECK$", sent);
        // Echoing the handed-out ID with Return=0 closes that command as Done.
        Assert.Equal("OK", await Post(dev, "/iclock/devicecmd?SN=TSN1", $"ID={sent.Split(':')[1]}&Return=0&CMD=CHECK"));
        // Only the second command is still open, so one is cancelled.
        Assert.Equal(1, (await Ok(admin.PostAsJsonAsync("/api/adms/commands/cancel", new { deviceId = d.Id }))).GetProperty("cancelled").GetInt32());
        // With nothing left to send, getrequest answers a plain "OK".
        Assert.Equal("OK", (await dev.GetStringAsync("/iclock/getrequest.aspx?SN=TSN1")).Trim());
        var statuses = (await Ok(admin.GetAsync($"/api/adms/commands?deviceId={d.Id}"))).EnumerateArray().Select(k => k.GetProperty("status").GetString()).Order();
        Assert.Equal(["Cancelled", "Done"], statuses);
        Assert.Equal("OK", (await dev.GetStringAsync("/iclock/ping")).Trim());

        // Setting an old last-seen time is what lets MarkStale mark the device Offline.
        using (var cn = Db.Open()) cn.Execute("UPDATE devices SET last_seen_at='2025-01-05 09:00:00'");
        AdmsService.MarkStale();
        Assert.Equal("Offline", Repo.Devices().Single().LinkStatus);
    }
}
