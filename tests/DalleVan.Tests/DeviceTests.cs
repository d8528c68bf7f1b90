using System.Net;
using System.Net.Sockets;
using Dapper;
using DalleVan.Data;
using DalleVan.Services;
using Xunit;

namespace DalleVan.Tests;

/// <summary>SDK device pulls through DeviceSession and the in-memory zkemkeeper stand-in, seeded from its JSON folder.
/// The device row goes straight into the database: adding one through the API meets the licence server's serial check.</summary>
public class DeviceTests
{
    /// <summary>Seeds the stand-in device 127.0.0.1:port with three punches and saves its row.</summary>
    static Device SeededDevice(int port) => Seed(port, """
        { "serial": "TEST1", "users": [ { "pin": "1001", "name": "Ram" }, { "pin": "1002", "name": "Sita" } ],
          "logs": [ { "pin": "1001", "time": "2025-01-05 09:01:22", "verify": 1, "inOut": 0 },
                    { "pin": "1002", "time": "2025-01-05 09:03:10", "verify": 1, "inOut": 0 },
                    { "pin": "1001", "time": "2025-01-05 17:30:00", "verify": 1, "inOut": 1 } ] }
        """);

    /// <summary>A fresh database with one SDK device row, whose stand-in device 127.0.0.1:port loads this JSON on first connect.</summary>
    internal static Device Seed(int port, string json)
    {
        TestData.FreshDb();
        var dir = Path.Combine(Path.GetTempPath(), "dallevan-tests", "zk-devices");
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("ZK_DEVICES_DIR", dir);
        File.WriteAllText(Path.Combine(dir, $"127.0.0.1_{port}.json"), json);
        var d = new Device { Name = "Gate", Ip = "127.0.0.1", Port = port, SerialNumber = "TEST1" };
        Repo.Save(d);
        return d;
    }

    /// <summary>Opens the device's port, so the reachability check before device work passes without ping.</summary>
    internal static TcpListener Reachable(Device d)
    {
        var l = new TcpListener(IPAddress.Loopback, d.Port);
        l.Start();
        return l;
    }

    static Employee Staff(long pin, string name, bool active = true)
    {
        var e = new Employee { DevicePin = pin, Name = name, Active = active };
        Repo.Save(e);
        return e;
    }

    static List<string> Punches(long deviceId)
    {
        using var cn = Db.Open();
        return cn.Query<string>("SELECT device_pin || ' ' || punch_time FROM punches WHERE device_id=@deviceId AND source='device' ORDER BY punch_time",
            new { deviceId }).ToList();
    }

    static Device Reload(long id) => Repo.Devices().Single(x => x.Id == id);

    [Fact]
    public async Task Sync_downloads_the_device_logs_into_punches()
    {
        var d = SeededDevice(14371);
        var r = await DeviceService.SyncLogsAsync(d);
        Assert.True(r.Ok, r.Message);
        Assert.Equal(3, r.Added);
        Assert.Equal(["1001 2025-01-05 09:01:22", "1002 2025-01-05 09:03:10", "1001 2025-01-05 17:30:00"], Punches(d.Id));
        Assert.Equal(3, Reload(d.Id).LogCount);
    }

    [Fact]
    public async Task Watermark_skips_an_unchanged_log_until_a_full_download()
    {
        var d = SeededDevice(14372);
        await DeviceService.SyncLogsAsync(d);
        using (var cn = Db.Open()) cn.Execute("DELETE FROM punches");
        var skipped = await DeviceService.SyncLogsAsync(Reload(d.Id));
        Assert.Contains("no new logs", skipped.Message);
        Assert.Empty(Punches(d.Id));
        var full = await DeviceService.SyncLogsAsync(Reload(d.Id), all: true);
        Assert.Equal(3, full.Added);
    }

    [Fact]
    public async Task Clear_logs_downloads_every_log_first_then_empties_the_device()
    {
        var d = SeededDevice(14373);
        await DeviceAdmin.ClearLogsOnlyAsync(d, "admin", "127.0.0.1");
        Assert.Equal(3, Punches(d.Id).Count);
        Assert.Contains(" 0 attendance record(s)", await DeviceService.CapacityAsync(d));
        Assert.Equal(0, Reload(d.Id).LogCount);
        Assert.Equal("Clear Log", DeviceAdmin.AuditLog(1).Single().Action);
    }

    [Fact]
    public async Task Sample_upload_writes_the_saved_fingerprints_of_working_staff_only()
    {
        var d = SeededDevice(14374);
        using var port = Reachable(d);
        Staff(1001, "Ram");
        Staff(1002, "Sita", active: false);
        using (var cn = Db.Open())
            cn.Execute("INSERT INTO device_templates(pin, fid, size, valid, tmp) VALUES ('1001', 6, 4, 1, 'QUJD'), ('1002', 6, 4, 1, 'REVG')");
        Assert.Contains("Wrote 1 fingerprint(s)", await DeviceAdmin.UploadSampleAsync(d, "admin", "127.0.0.1"));
        var held = await DeviceService.RunAsync(d, async s => (await s.GetFingerprintsAsync([1001, 1002])).data!);
        Assert.Equal([1001], held.Select(f => f.enrollNumber));
    }

    [Fact]
    public async Task Fingerprint_enrolment_is_done_once_the_device_holds_a_new_template()
    {
        var d = Seed(14375, "{}");
        using var port = Reachable(d);
        var e = Staff(1001, "Ram");
        Assert.True((await StaffEnrol.StartAsync(e.Id, new StaffEnrol.EnrolRequest(d.Id, "Finger", 6, null, null), "admin")).Live);
        Assert.Equal("done", (await StaffEnrol.StatusAsync(e.Id, d.Id, "Finger", 6)).State);
        Assert.Equal("Ram", (await DeviceService.GetUsersAsync(d)).Single().name);
    }
}
