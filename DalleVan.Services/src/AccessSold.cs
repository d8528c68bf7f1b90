using StandaloneBridge.ComBridge;
using StandaloneBridge.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DalleVan.Services;

/// <summary>What the clock is set to allow, read plain to the eye.</summary>
public sealed record AccessStep(string Item, string Status, string Detail, bool Missing = false);
public sealed record AccessReport(bool Ok, string Message, List<AccessStep> Steps);
public sealed record AccessPlanItem(string Item, string Detail);
public sealed record AccessPerson(long Pin, string Name, int GroupNo);

/// <summary>Everything Access can set up, decoded and laid out to the eye.</summary>
public sealed record AccessSetup(List<AccessSchedule> Schedules, List<AccessGroup> Groups,
                                 List<AccessPerson> Staff);

/// <summary>
/// What Clock Doctor is carrying for Access — the clock face it was loaded from, the six
/// groups' reach, and who sits in which. Reading or importing one fills this on the side;
/// restoring that saved setting onto a clock puts it back, as it read.
/// </summary>
public sealed class AccessBackup
{
    public string TakenAt { get; set; } = "";
    public string Serial { get; set; } = "";
    public Dictionary<int, string> Schedules { get; set; } = new();
    public Dictionary<int, GroupTimeZones> Groups { get; set; } = new();
    // groups that did not exist yet on the day this was taken — a freshly set-up clock may
    // number its groups differently, so a setting saved there has to make them first
    public List<int> NewGroups { get; set; } = new();
    // the unlock-combinations, as read from the clock — who can let whom through the door
    // together. For after the reader has been replaced: those have to be written back too,
    // and on the factory clock there are none.
    public Dictionary<int, int[]> Combinations { get; set; } = new();
    public Dictionary<int, int> UserGroups { get; set; } = new();
}

/// <summary>Access Control's clock over IZKEM: one ID carries its reach and its group by pin.</summary>
public sealed class ZkAccessDevice : IAccessDevice
{
    private DeviceSession session;

    public ZkAccessDevice(DeviceSession session) { this.session = session; }

    /// <summary>errorCode of the last call that failed, or 0 — the SDK keeps it to itself.</summary>
    public int LastError { get; private set; }

    /// <summary>
    /// Unwraps a result and records why it failed. A refused call comes back as null, so callers
    /// must check for null rather than catch.
    /// </summary>
    private T Take<T>(ZkResult<T> r) where T : class
    {
        // A failure the SDK gave no code for still leaves LastError at 0, so 0 alone does not
        // prove the last call worked.
        LastError = r.ok ? 0 : (r.errorCode ?? 0);
        return r.ok ? r.data : null;
    }

    /// <summary>
    /// Same bookkeeping as Take, but with no class constraint, so it also serves value results such
    /// as the access-function number.
    /// </summary>
    private bool Done<T>(ZkResult<T> r)
    {
        LastError = r.ok ? 0 : (r.errorCode ?? 0);
        return r.ok;
    }

    public async Task<DeviceInfo> InfoAsync() => Take(await session.GetInfoAsync());

    public async Task<int?> AccessFunctionAsync()
    {
        // A thrown exception returns null just like a refused call. It skips Done, though, so
        // LastError still holds the code from the call before.
        try { var r = await session.GetAccessFunctionAsync(); return Done(r) ? r.data : null; }
        catch { return null; }
    }

    public async Task<bool> SetClockAsync() =>
        Done(await session.SetTimeAsync(new TimeRequest()));

    public async Task<string> ReadScheduleAsync(int slot) => Take(await session.GetTimeZoneAsync(slot));

    public async Task<bool> WriteScheduleAsync(int slot, string tz) =>
        Done(await session.SetTimeZoneAsync(slot, tz));

    public async Task<GroupTimeZones> ReadGroupAsync(int group) => Take(await session.GetGroupTimeZonesAsync(group));

    public async Task<bool> WriteGroupAsync(int group, GroupTimeZones value) =>
        Done(await session.SetGroupTimeZonesAsync(group, value));

    public async Task<int[]> ReadCombinationAsync(int combination) =>
        Take(await session.GetUnlockCombinationAsync(combination));

    public async Task<bool> WriteCombinationAsync(int combination, int[] groups) =>
        Done(await session.SetUnlockCombinationAsync(combination, groups));

    public async Task<UserAccess> ReadUserAsync(int pin) => Take(await session.GetUserAccessAsync(pin));

    public async Task<bool> WriteUserGroupAsync(int pin, int group) =>
        Done(await session.SetUserGroupAsync(pin, group));

    public async Task RefreshAsync() => await session.RefreshAsync();
}
