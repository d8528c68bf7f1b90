using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Dapper;
using DalleVan.Core;
using DalleVan.Data;
using DalleVan.Services;
using Xunit;

namespace DalleVan.Tests;

/// <summary>The SDK device routes over HTTP on the test host without the licence gate, against the in-memory
/// zkemkeeper stand-in seeded by each test. Device rows go straight into the database: adding one through the API
/// meets the licence server's serial check, which refuses.</summary>
public class DeviceTests(StandInCloud cloud) : IClassFixture<StandInCloud>
{
    /// <summary>
    /// Two users and three logs, two of them for PIN 1001 (in and out), so the sync tests expect 3
    /// added rows and the capacity text reports 3 attendance records.
    /// </summary>
    const string Logs3 = """
        { "serial": "TEST1", "commKey": 1234, "users": [ { "pin": "1001", "name": "Ram" }, { "pin": "1002", "name": "Sita" } ],
          "logs": [ { "pin": "1001", "time": "2025-01-05 09:01:22", "verify": 1, "inOut": 0 },
                    { "pin": "1002", "time": "2025-01-05 09:03:10", "verify": 1, "inOut": 0 },
                    { "pin": "1001", "time": "2025-01-05 17:30:00", "verify": 1, "inOut": 1 } ] }
        """;

    /// <summary>An SDK device row (password 1234) for the stand-in device 127.0.0.1:port, which loads this JSON on first connect.</summary>
    internal static Device Seed(int port, string json, long? areaId = null)
    {
        var dir = Path.Combine(Path.GetTempPath(), "dallevan-tests", "zk-devices");
        Directory.CreateDirectory(dir);
        // ZK_DEVICES_DIR tells the device layer where to find these files, so it is set before the
        // device is first contacted.
        Environment.SetEnvironmentVariable("ZK_DEVICES_DIR", dir);
        File.WriteAllText(Path.Combine(dir, $"127.0.0.1_{port}.json"), json);
        // SerialNumber and CommPassword match the serial TEST1 and commKey 1234 in the seeded
        // JSON, and the routes below address the device by the Id this row gets.
        var d = new Device { Name = $"Gate{port}", Ip = "127.0.0.1", Port = port, SerialNumber = "TEST1", CommPassword = "1234", AreaId = areaId };
        Repo.Save(d);
        return d;
    }

    /// <summary>Opens the device's port, so the reachability check before device work passes without ping.</summary>
    internal static TcpListener Reachable(Device d)
    {
        // The listener binds the device's own port on loopback, and disposing the returned
        // listener closes it again.
        var l = new TcpListener(IPAddress.Loopback, d.Port);
        l.Start();
        return l;
    }

    /// <summary>The answer's JSON, after checking it succeeded.</summary>
    internal static async Task<JsonElement> Ok(Task<HttpResponseMessage> call)
    {
        using var r = await call;
        // The failure message carries the status code and the body, so a refused route shows its
        // reason.
        Assert.True(r.IsSuccessStatusCode, $"{(int)r.StatusCode} {await r.Content.ReadAsStringAsync()}");
        // An empty body gives a default JsonElement instead of a parse error, for routes that
        // answer with no content.
        return r.Content.Headers.ContentLength == 0 ? default : await r.Content.ReadFromJsonAsync<JsonElement>();
    }

    static int Punches(long deviceId)
    {
        using var cn = Db.Open();
        // Only rows with source='device' are counted, so punches entered any other way do not
        // affect the sync checks.
        return cn.ExecuteScalar<int>("SELECT COUNT(*) FROM punches WHERE device_id=@deviceId AND source='device'", new { deviceId });
    }

    [Fact]
    public async Task Devices_are_listed_without_the_password_edited_tested_checked_and_deleted_and_a_new_one_is_refused()
    {
        await using var app = await TestData.UngatedHost();
        using var c = await TestData.SignedIn(app);
        var d = Seed(14371, Logs3);
        using var port = Reachable(d);
        // The list must carry hasPassword but never the stored commPassword itself.
        var listed = (await Ok(c.GetAsync("/api/devices")))[0];
        Assert.False(listed.TryGetProperty("commPassword", out _));
        Assert.True(listed.GetProperty("hasPassword").GetBoolean());

        await Ok(c.PutAsJsonAsync($"/api/devices/{d.Id}", new { name = "Front", ip = d.Ip, port = d.Port, mode = "SDK", active = true }));
        // The test route reports the device's serial, a capacity text counting the 3 seeded logs,
        // and the device clock, which must show today's date.
        var test = await Ok(c.PostAsync($"/api/devices/{d.Id}/test", null));
        Assert.Equal("TEST1", test.GetProperty("test").GetProperty("serialNumber").GetString());
        Assert.Contains(" 3 attendance record(s)", test.GetProperty("capacity").GetString());
        Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), test.GetProperty("clock").GetString());
        // After the edit, the check route reports the device under its new name Front and as
        // Online, because its port is open.
        var checkedList = (await Ok(c.PostAsync("/api/devices/check", null)))[0];
        Assert.Equal(("Front", "Online"), (checkedList.GetProperty("name").GetString(), checkedList.GetProperty("linkStatus").GetString()));

        // Pointing the cloud variable at the class fixture sends the add route's serial check
        // there, where it is refused, so the new device is rejected as not compatible.
        Environment.SetEnvironmentVariable(AppInfo.CloudVariable, cloud.Url);
        using var add = await c.PostAsJsonAsync("/api/devices", new { name = "New", ip = "127.0.0.1", port = 14370, mode = "SDK" });
        Assert.Equal(HttpStatusCode.BadRequest, add.StatusCode);
        Assert.Contains("not compatible", await add.Content.ReadAsStringAsync());
        await Ok(c.DeleteAsync($"/api/devices/{d.Id}"));
        // The seeded device was the only row, so after the delete the list is empty.
        Assert.Equal(0, (await Ok(c.GetAsync("/api/devices"))).GetArrayLength());

        // This device's JSON sets online to false: its port is open but the SDK connect fails, so
        // the test route answers 400 with the failure code.
        var off = Seed(14379, """{ "online": false }""");
        using var offPort = Reachable(off);
        using var refused = await c.PostAsync($"/api/devices/{off.Id}/test", null);
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("failed (code", await refused.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Sync_pulls_the_logs_the_watermark_skips_an_unchanged_log_and_a_full_download_takes_all()
    {
        await using var app = await TestData.UngatedHost();
        using var c = await TestData.SignedIn(app);
        var d = Seed(14372, Logs3);
        // sync-all answers one entry per device; the only one here reports all 3 logs added.
        Assert.Equal(3, (await Ok(c.PostAsync("/api/devices/sync-all", null)))[0].GetProperty("added").GetInt32());
        Assert.Equal(3, Punches(d.Id));
        // Deleting the punches leaves the device's watermark in place, so the next plain sync
        // finds nothing newer and adds no rows.
        using (var cn = Db.Open()) cn.Execute("DELETE FROM punches");
        Assert.Contains("no new logs", (await Ok(c.PostAsync($"/api/devices/{d.Id}/sync", null))).GetProperty("message").GetString());
        Assert.Equal(0, Punches(d.Id));
        // forceFull ignores the watermark and downloads every log again, which restores the 3
        // rows.
        Assert.Equal(3, (await Ok(c.PostAsync($"/api/devices/{d.Id}/sync?forceFull=true", null))).GetProperty("added").GetInt32());
    }

    [Fact]
    public async Task Admin_tools_ask_the_re_login_which_refuses_then_throttles_and_clear_logs_downloads_everything_first()
    {
        await using var app = await TestData.UngatedHost();
        using var c = await TestData.SignedIn(app);
        var d = Seed(14373, Logs3);
        using var port = Reachable(d);
        var wrong = new { username = "super", password = "wrong" };
        // Each of five wrong re-logins is refused with 400, and the sixth try gets 429.
        for (int i = 0; i < 5; i++)
            Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync($"/api/devices/{d.Id}/clear-logs", wrong)).StatusCode);
        Assert.Equal(HttpStatusCode.TooManyRequests, (await c.PostAsJsonAsync($"/api/devices/{d.Id}/clear-logs", wrong)).StatusCode);
        // The refused attempts left the device untouched: it still holds 3 records.
        Assert.Contains(" 3 attendance record(s)", await DeviceService.CapacityAsync(d));

        // The super password is built in, so clearing the logs runs from behind the route.
        await DeviceAdmin.ClearLogsOnlyAsync(d, "admin", "127.0.0.1");
        // Clearing downloads the logs before it erases them, so the 3 punches are stored and the
        // device count drops to 0.
        Assert.Equal(3, Punches(d.Id));
        Assert.Contains(" 0 attendance record(s)", await DeviceService.CapacityAsync(d));

        // admin/admin passes the re-login here, unlike super/wrong above, and only PIN 1002 is
        // deleted.
        var del = await Ok(c.PostAsJsonAsync($"/api/devices/{d.Id}/delete-users-secure", new { username = "admin", password = "admin", pins = new[] { 1002 } }));
        Assert.Equal($"Deleted 1 of 1 user(s) from {d.Name}.", del.GetProperty("message").GetString());
        var cmd = await Ok(c.PostAsJsonAsync($"/api/devices/{d.Id}/custom-command",
            new { username = "admin", password = "admin", command = "custom", text = "SET OPTION FaceFunOn=1", restart = false, readOnly = false }));
        Assert.True(cmd.GetProperty("ok").GetBoolean());
        // Reading the option back from the device shows that the SET OPTION text was applied, not
        // just accepted.
        Assert.Equal("1", await DeviceService.RunAsync(d, async s => (await s.GetSysOptionAsync("FaceFunOn")).data));
        var audit = await Ok(c.GetAsync("/api/devices/audit"));
        Assert.Equal(Environment.MachineName, audit.GetProperty("machine").GetProperty("name").GetString());
        // Audit rows come newest first, the reverse of the calls above, and the refused re-logins
        // add no rows.
        Assert.Equal(["Custom Command", "Delete Users", "Clear Log"], audit.GetProperty("rows").EnumerateArray().Select(r => r.GetProperty("action").GetString()));
    }

    [Fact]
    public async Task Device_users_become_staff_and_only_working_staff_samples_go_back_with_each_pin_status()
    {
        await using var app = await TestData.UngatedHost();
        using var c = await TestData.SignedIn(app);
        var d = Seed(14374, Logs3);
        using var port = Reachable(d);
        // Import creates one employee per device user: 2 added, Ram on PIN 1001 and Sita on PIN
        // 1002.
        Assert.Equal(2, (await Ok(c.PostAsync($"/api/devices/{d.Id}/import-users", null))).GetProperty("added").GetInt32());
        var sita = Repo.Employees().Single(e => e.DevicePin == 1002);
        // Making Sita inactive leaves Ram as the only working staff member for the sample upload.
        sita.Active = false;
        Repo.Save(sita);
        using (var cn = Db.Open())
            cn.Execute("INSERT INTO device_templates(pin, fid, size, valid, tmp) VALUES ('1001', 6, 4, 1, 'QUJD'), ('1002', 6, 4, 1, 'REVG')");
        Assert.Contains("Wrote 1 fingerprint(s)", (await Ok(c.PostAsync($"/api/devices/{d.Id}/sample-upload", null))).GetProperty("message").GetString());
        var held = await DeviceService.RunAsync(d, async s => (await s.GetFingerprintsAsync([1001, 1002])).data!);
        // The device holds a fingerprint only for 1001, so Sita's template stayed on the PC.
        Assert.Equal([1001], held.Select(f => f.enrollNumber));
        var users = await Ok(c.GetAsync($"/api/devices/{d.Id}/users"));
        // The users route pairs each device user with the PC-side staff state: Ram is working and
        // Sita inactive.
        Assert.Equal(["working Ram", "inactive Sita"], users.EnumerateArray().Select(u => u.GetProperty("state").GetString() + " " + u.GetProperty("on_pc").GetString()));
        await Ok(c.PostAsync($"/api/devices/{d.Id}/set-time", null));
    }

    [Fact]
    public async Task Fingerprint_enrolment_is_done_once_the_device_holds_a_new_template_and_spreads_to_the_area()
    {
        await using var app = await TestData.UngatedHost();
        using var c = await TestData.SignedIn(app);
        // Both devices share one area, which is the link that carries an enrolment on a over to b.
        var area = AdmsService.SaveArea(0, new Area { Name = "Main" });
        Device a = Seed(14375, "{}", area.Id), b = Seed(14376, "{}", area.Id);
        using var pa = Reachable(a);
        using var pb = Reachable(b);
        var e = new Employee { DevicePin = 1001, Name = "Ram" };
        Repo.Save(e);
        // Both devices in the area are offered for enrolment.
        Assert.Equal(2, (await Ok(c.GetAsync("/api/employees/enrol-devices"))).GetArrayLength());
        var start = await Ok(c.PostAsJsonAsync($"/api/employees/{e.Id}/device-enrol", new { deviceId = a.Id, kind = "Finger", finger = 6 }));
        Assert.True(start.GetProperty("live").GetBoolean());
        // The status reads done once the device holds a new template for finger 6; with this
        // seeded device that holds on the first poll.
        Assert.Equal("done", (await Ok(c.GetAsync($"/api/employees/{e.Id}/enrol-status?deviceId={a.Id}&kind=Finger&finger=6"))).GetProperty("state").GetString());
        // Enrolment also wrote the employee onto the device as a user named Ram.
        Assert.Equal("Ram", (await DeviceService.GetUsersAsync(a)).Single().name);
        // Copying to b runs in the background, so the test polls up to 50 times at 100 ms (about 5
        // seconds) until b has a user.
        for (int i = 0; i < 50 && (await DeviceService.GetUsersAsync(b)).Count == 0; i++) await Task.Delay(100);
        // b ends up holding the finger 6 template for PIN 1001.
        Assert.Equal([6], await DeviceService.RunAsync(b, async s => (await s.GetFingerprintsAsync([1001])).data!.Select(f => f.fingerIndex).ToList()));
    }
}
