using Dapper;
using DalleVan.Data;
using DalleVan.Services;
using Xunit;

namespace DalleVan.Tests;

/// <summary>ADMS push devices: what they post to /iclock lands in the database, and the command queue.
/// The device row is put straight into the database: a serial the server has never seen goes to the licence server.</summary>
public class AdmsTests
{
    static Device AdmsDevice()
    {
        TestData.FreshDb();
        using (var cn = Db.Open())
            cn.Execute("INSERT INTO devices(name, ip, port, active, mode, serial_number) VALUES ('Gate', '', 0, 1, 'ADMS', 'TSN1')");
        return Repo.Devices().Single();
    }

    [Fact]
    public async Task Pushed_punches_are_stored_once_and_users_and_fingerprints_kept()
    {
        var d = AdmsDevice();
        Assert.Null(await AdmsService.TouchAsync("UNKNOWN1", "127.0.0.1"));
        Assert.Single(Repo.Devices());

        const string logs = "1001\t2025-01-05 09:01:22\t0\t1\t0\n1002\t2025-01-05 09:02:10\t0\t1\t0\n";
        Assert.Equal("OK: 2", AdmsService.Data(d, "ATTLOG", "100", logs));
        Assert.Equal("OK: 1", AdmsService.Data(d, "ATTLOG", "101", "1001\t2025-01-05 09:01:22\t0\t1\t0\n"));
        AdmsService.Data(d, "OPERLOG", null, "USER PIN=1001\tName=Ram\tPri=0\tPasswd=\tCard=\nFP PIN=1001\tFID=6\tSize=4\tValid=1\tTMP=QUJDRA==\n");

        using var cn = Db.Open();
        Assert.Equal(2, cn.ExecuteScalar<long>("SELECT COUNT(*) FROM punches WHERE device_id=@Id AND source='device'", d));
        Assert.Contains("ATTLOGStamp=101", AdmsService.Handshake(Repo.Devices().Single()));
        Assert.Equal("Ram", cn.ExecuteScalar<string>("SELECT name FROM device_users WHERE device_id=@Id AND pin='1001'", d));
        Assert.Equal("QUJDRA==", cn.ExecuteScalar<string>("SELECT tmp FROM device_templates WHERE pin='1001' AND fid=6"));
    }

    [Fact]
    public void A_queued_command_goes_out_once_and_the_device_result_closes_it()
    {
        var d = AdmsDevice();
        AdmsService.Action(d, "reboot", "admin");
        var sent = AdmsService.NextCommand(d);
        Assert.Matches(@"^C:\d+:REBOOT$", sent);
        Assert.Equal("OK", AdmsService.NextCommand(d));
        AdmsService.CommandResults(d, $"ID={sent.Split(':')[1]}&Return=0&CMD=REBOOT");
        Assert.Equal("Done", AdmsService.Commands(d.Id).Single().Status);
    }
}
