using DalleVan.Data;
using DalleVan.Services;
using Xunit;

namespace DalleVan.Tests;

/// <summary>Access control written onto an SDK device (the zkemkeeper stand-in) and put back from the backup.</summary>
public class AccessTests
{
    [Fact]
    public async Task Sync_writes_the_schedule_group_and_user_group_and_restore_puts_the_device_back()
    {
        var d = DeviceTests.Seed(14376, """{ "serial": "ACC1", "users": [ { "pin": "1001", "name": "Ram" } ] }""");
        using var port = DeviceTests.Reachable(d);
        var e = new Employee { DevicePin = 1001, Name = "Ram" };
        Repo.Save(e);
        var office = AccessRules.Validate(new AccessSchedule(2, "Office",
            Enumerable.Range(0, 7).Select(day => new AccessDay(day != 6, "09:00", "17:00")).ToList()));
        AccessRepo.Save(office);
        AccessRepo.Save(new AccessGroup(2, "Office", 2, 0, 0, true));
        AccessRepo.Assign([e.Id], 2, "admin");

        Assert.True((await AccessSync.SyncAsync(d, false, "admin")).Ok);
        var (tz, group) = await DeviceService.RunAsync(d, async s =>
            ((await s.GetTimeZoneAsync(2)).data, (await s.GetUserAccessAsync(1001)).data!.groupNo));
        Assert.Equal(AccessRules.Encode(office), tz);
        Assert.Equal(2, group);
        Assert.True((await AccessSync.VerifyAsync(d, "admin")).Ok);

        Assert.True((await AccessSync.RestoreAsync(d, "admin")).Ok);
        Assert.Equal(1, await DeviceService.RunAsync(d, async s => (await s.GetUserAccessAsync(1001)).data!.groupNo));
        Assert.Null(AccessRepo.Backup(d.Id));
    }
}
