/*
 * Follows fitness members onto an SDK device and an ADMS device. A paid member is written enabled
 * until the package end and a lapsed one disabled, with each member's per-device state kept in
 * fit_device_access and ADMS changes queued as pending device_commands. Renewing and calling
 * FitDeviceQueue.Request brings the lapsed member back together with the stored template. A
 * fingerprint enrolled through FitDeviceSync is backed up on that member's next sync.
 */
using System.Text.Json;
using Dapper;
using DalleVan.Data;
using DalleVan.Services;
using Xunit;
using static DalleVan.Tests.DeviceTests;

namespace DalleVan.Tests;

/// <summary>Fitness members' access on an SDK device (the zkemkeeper stand-in) and an ADMS one, through the services the
/// /api/fit routes call (the Fitness licence filter stays in front of those routes).</summary>
public class FitDeviceTests
{
    static readonly DateOnly T = DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// Dates are built relative to today, so the expected end dates move with the clock.
    /// </summary>
    static string D(int days) => T.AddDays(days).ToString("yyyy-MM-dd");

    [Fact]
    public async Task A_paid_member_goes_on_the_devices_until_the_package_end_and_a_lapsed_one_comes_off_until_renewed()
    {
        TestData.FreshDb();
        var sdk = Seed(14380, "{}");
        using var port = Reachable(sdk);
        using (var cn = Db.Open()) cn.Execute("INSERT INTO devices(name, ip, port, active, mode, serial_number) VALUES ('Door', '', 0, 1, 'ADMS', 'TSN9')");
        var adms = Repo.Devices().Single(d => d.IsAdms);
        // A 30-day package that starts today ends on D(29), because the start day counts as day
        // one.
        var pkg = (long)FitMasters.Save("packages", 0, JsonDocument.Parse("""{"name":"Month","durationValue":30,"durationUnit":"Day","category":"Individual","members":1,"timing":"Any time","price":3000,"typeIds":[1]}""").RootElement)["id"]!;
        FitMember Join(string name, int startIn)
        {
            var m = new FitMember { Name = name, Phone = $"98{name.Length}1234567", JoinDate = D(0) };
            FitMembers.Save(m);
            FitMembers.Assign(new FitAssignRequest(m.Id, pkg, D(startIn), null, null, null, null!, 0, null!), true, T, "desk");
            return m;
        }
        // Bikash's 30 days began 60 days ago and have run out.
        FitMember paid = Join("Asha", 0), lapsed = Join("Bikash", -60);
        long pa = FitCheckins.AssignPin(paid.Id), pl = FitCheckins.AssignPin(lapsed.Id);
        // Only the lapsed member has a stored template, and it must reach the device once that
        // member is renewed.
        using (var cn = Db.Open()) cn.Execute("INSERT INTO device_templates(pin, fid, size, valid, tmp) VALUES (@p, 6, 4, 1, 'QUJD')", new { p = pl.ToString() });
        (string, bool?, string?) Access(FitMember m, Device d)
        {
            using var cn = Db.Open();
            return cn.QuerySingle<(string, bool?, string?)>("SELECT (SELECT name FROM devices WHERE id=@d), enabled, valid_until FROM fit_device_access WHERE member_id=@m AND device_id=@d", new { m = m.Id, d = d.Id });
        }
        List<string> Queued()
        {
            using var cn = Db.Open();
            return cn.Query<string>("SELECT command FROM device_commands WHERE device_id=@Id AND status='Pending' ORDER BY id", adms).ToList();
        }

        Assert.All(await FitCheckins.SyncAccessAsync(), r => Assert.True(r.Ok, r.Message));
        // The SDK device keeps both users, with the lapsed one disabled rather than removed.
        Assert.Equal([$"{pa} True", $"{pl} False"], (await DeviceService.GetUsersAsync(sdk)).Select(u => $"{u.enrollNumber} {u.enabled}"));
        // A lapsed member's access rows record yesterday, D(-1), as valid_until rather than the
        // old package end.
        Assert.Equal([(sdk.Name, true, D(29)), (adms.Name, true, D(29)), (sdk.Name, false, D(-1)), (adms.Name, false, D(-1))],
            [Access(paid, sdk), Access(paid, adms), Access(lapsed, sdk), Access(lapsed, adms)]);
        // On ADMS the paid member is queued as a USERINFO update ending at 23:59 on the package
        // end, and the lapsed member as a USERINFO delete.
        var q = Queued();
        Assert.StartsWith($"DATA UPDATE USERINFO PIN={pa}\tName=Asha", q[0]);
        Assert.EndsWith($"EndDatetime={D(29)} 23:59:00", q[0]);
        Assert.Equal($"DATA DELETE USERINFO PIN={pl}", q[^1]);
        // A second run with nothing changed sends no user changes.
        Assert.Equal("0 user change(s)", (await FitCheckins.SyncAccessAsync()).First().Message);

        // The renewal starts today; the queue applies it in the background, so the loop polls the
        // ADMS access row for up to about 5 seconds.
        FitMembers.Assign(new FitAssignRequest(lapsed.Id, pkg, D(0), null, null, null, null!, 0, null!), true, T, "desk");
        FitDeviceQueue.Request(lapsed.Id);
        for (int i = 0; i < 50 && Access(lapsed, adms).Item2 != true; i++) await Task.Delay(100);
        Assert.True((await DeviceService.GetUsersAsync(sdk)).Single(u => u.enrollNumber == pl).enabled);
        // The lapsed member's stored template goes back onto the SDK device and is queued for ADMS
        // as a FINGERTMP update.
        Assert.Equal(["QUJD"], await DeviceService.RunAsync(sdk, async s => (await s.GetFingerprintsAsync([(int)pl])).data!.Select(f => f.templateData).ToList()));
        Assert.Equal($"DATA UPDATE FINGERTMP PIN={pl}\tFID=6\tSize=4\tValid=1\tTMP=QUJD", Queued()[^1]);

        // Enrolling on the SDK device uses the member's assigned PIN; once enrolling is marked
        // off, a sync for that member backs up one template, stored under finger 3.
        var enrol = await FitDeviceSync.EnrolAsync(paid.Id, new FitDeviceSync.EnrolRequest(sdk.Id, "Finger", 3, null, null), "desk");
        Assert.Equal(pa, enrol.Pin);
        FitDeviceSync.MarkEnrolling(sdk.Id, false);
        Assert.Equal(1, (await FitCheckins.SyncAccessAsync(paid.Id)).First().BackedUp);
        Assert.Equal([3L], FitDeviceSync.Fingers(pa).Select(f => f.Fid));
    }
}
