using System.Net.Http.Json;
using DalleVan.Data;
using DalleVan.Services;
using Xunit;
using static DalleVan.Tests.DeviceTests;

namespace DalleVan.Tests;

/// <summary>Access control written onto an SDK device (the zkemkeeper stand-in) over the /api/access routes, and its rules.</summary>
public class AccessTests
{
    /// <summary>
    /// Schedule 2 is open 09:00–17:00 on days 0–5 and closed on day 6, which the messages below
    /// call Saturday. It goes through AccessRules.Validate first, so the tests use whatever shape
    /// Validate returns.
    /// </summary>
    static AccessSchedule Office() => AccessRules.Validate(new AccessSchedule(2, "Office",
        Enumerable.Range(0, 7).Select(day => new AccessDay(day != 6, "09:00", "17:00")).ToList()));

    [Fact]
    public void A_schedule_encodes_a_closed_day_as_23590000_and_lets_a_punch_in_up_to_the_closing_minute()
    {
        var office = Office();
        Assert.Equal(string.Concat(Enumerable.Repeat("09001700", 6)) + "23590000", AccessRules.Encode(office));
        var group = new AccessGroup(2, "Office", 2, 0, 0, true);
        // The end minute is inclusive: 17:00 on day 1 is allowed, while 17:01 is refused.
        Assert.True(AccessRules.Evaluate(2, group, [office], 1, "17:00").Allowed);
        Assert.False(AccessRules.Evaluate(2, group, [office], 1, "17:01").Allowed);
        Assert.Equal("No punching on Saturday for this group.", AccessRules.Evaluate(2, group, [office], 6, "10:00").Reason);
    }

    [Fact]
    public async Task Sync_writes_schedule_group_and_user_group_auto_send_sends_the_queue_and_restore_puts_the_device_back()
    {
        await using var app = await TestData.UngatedHost();
        using var c = await TestData.SignedIn(app);
        var d = Seed(14377, """{ "serial": "ACC1", "users": [ { "pin": "1001", "name": "Ram" }, { "pin": "1002", "name": "Sita" } ] }""");
        using var port = Reachable(d);
        Employee ram = new() { DevicePin = 1001, Name = "Ram" }, sita = new() { DevicePin = 1002, Name = "Sita" };
        Repo.Save(ram);
        Repo.Save(sita);
        await Ok(c.PostAsJsonAsync("/api/access/schedules", Office()));
        await Ok(c.PostAsJsonAsync("/api/access/groups", new AccessGroup(2, "Office", 2, 0, 0, true)));
        await Ok(c.PostAsJsonAsync("/api/access/assign", new { employeeIds = new[] { ram.Id }, groupNo = 2 }));
        // The punch test is answered from the saved rules alone: Saturday is closed for group 2,
        // so it is refused before anything is written to the device.
        Assert.False((await Ok(c.PostAsJsonAsync("/api/access/punch-test", new { employeeId = ram.Id, day = 6, time = "10:00" }))).GetProperty("allowed").GetBoolean());

        // setClock is false, so the sync leaves the device clock alone and writes only the
        // schedule, the group and the user group.
        Assert.True((await Ok(c.PostAsJsonAsync($"/api/access/devices/{d.Id}/sync", new { setClock = false }))).GetProperty("ok").GetBoolean());
        Assert.True((await Ok(c.PostAsync($"/api/access/devices/{d.Id}/verify", null))).GetProperty("ok").GetBoolean());
        // Reads back time-zone slot 2 and user 1001's group straight from the device. This proves
        // that sync wrote the encoded schedule and group 2.
        var (tz, group) = await DeviceService.RunAsync(d, async s => ((await s.GetTimeZoneAsync(2)).data, (await s.GetUserAccessAsync(1001)).data!.groupNo));
        Assert.Equal((AccessRules.Encode(Office()), 2), (tz, group));

        await Ok(c.PostAsJsonAsync("/api/access/auto-send", new { on = true }));
        // With auto-send on, the assign response already names the device in sentTo. Yet the next
        // call shows the write for pin 1002 still waiting in the pending queue until
        // AccessAutoSend.RunAsync runs.
        Assert.Equal([d.Name], (await Ok(c.PostAsJsonAsync("/api/access/assign", new { employeeIds = new[] { sita.Id }, groupNo = 2 })))
            .GetProperty("sentTo").EnumerateArray().Select(x => x.GetString()));
        Assert.Equal(1002, (await Ok(c.GetAsync("/api/access/pending")))[0].GetProperty("pin").GetInt64());
        await Ok(c.PostAsync("/api/access/pending/retry", null));
        await AccessAutoSend.RunAsync();
        Assert.Equal(2, await DeviceService.RunAsync(d, async s => (await s.GetUserAccessAsync(1002)).data!.groupNo));
        Assert.Equal(0, (await Ok(c.GetAsync("/api/access/pending"))).GetArrayLength());

        Assert.True((await Ok(c.PostAsync($"/api/access/devices/{d.Id}/restore", null))).GetProperty("ok").GetBoolean());
        Assert.Equal(1, await DeviceService.RunAsync(d, async s => (await s.GetUserAccessAsync(1001)).data!.groupNo));
        Assert.Null(AccessRepo.Backup(d.Id));

        // A reader that answers on its port but refuses the SDK connection fails its row and counts a try.
        var off = Seed(14378, """{ "online": false }""");
        using var offPort = Reachable(off);
        await Ok(c.PostAsJsonAsync("/api/access/assign", new { employeeIds = new[] { ram.Id }, groupNo = 2 }));
        await Ok(c.PostAsync("/api/access/pending/retry", null));
        await AccessAutoSend.RunAsync();
        // The reachable device takes the write. The single pending row left is therefore the
        // offline reader's, with one try counted and an error message.
        var failed = AccessRepo.Pending().Single();
        Assert.Equal((off.Id, 1L), (failed.DeviceId, failed.Tries));
        Assert.Contains("failed", failed.Error);
    }
}
