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
    static Device SeededDevice(int port)
    {
        TestData.FreshDb();
        var dir = Path.Combine(Path.GetTempPath(), "dallevan-tests", "zk-devices");
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("ZK_DEVICES_DIR", dir);
        File.WriteAllText(Path.Combine(dir, $"127.0.0.1_{port}.json"), """
            { "serial": "TEST1", "users": [ { "pin": "1001", "name": "Ram" }, { "pin": "1002", "name": "Sita" } ],
              "logs": [ { "pin": "1001", "time": "2025-01-05 09:01:22", "verify": 1, "inOut": 0 },
                        { "pin": "1002", "time": "2025-01-05 09:03:10", "verify": 1, "inOut": 0 },
                        { "pin": "1001", "time": "2025-01-05 17:30:00", "verify": 1, "inOut": 1 } ] }
            """);
        var d = new Device { Name = "Gate", Ip = "127.0.0.1", Port = port, SerialNumber = "TEST1" };
        Repo.Save(d);
        return d;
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
}
