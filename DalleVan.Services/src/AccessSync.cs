using DalleVan.Core;
using DalleVan.Data;
using StandaloneBridge;
using StandaloneBridge.Models;

namespace DalleVan.Services;

/// <summary>Access Control tab: write staff access times to a fingerprint device.</summary>
public static class AccessSync
{
    /// <summary>Number of unlock combinations read from the device.</summary>
    private const int Combinations = 10;

    /// <summary>NET_ERR_USER_GROUP_NOT_FOUND: the device has no such group.</summary>
    public const int GroupNotDefined = -4993;

    /// <summary>A fresh, empty list of report lines.</summary>
    private static List<AccessStep> Steps() => [];

    /// <summary>What the software wants, with the slots each schedule and group uses.</summary>
    public static AccessSetup Setup()
    {
        List<AccessGroup> groups = AccessRepo.Groups();
        // Only schedules that some group uses are written, checked or backed up.
        HashSet<int> used = groups.SelectMany(g => g.Slots).ToHashSet();
        Dictionary<long, int> assigned = AccessRepo.StaffGroups();
        // Staff with no group assignment are left out. Sorting by PIN keeps the report order the
        // same from run to run.
        List<AccessPerson> staff = Repo.Employees()
            .Where(e => assigned.ContainsKey(e.Id))
            .Select(e => new AccessPerson(e.DevicePin, e.Name, assigned[e.Id]))
            .OrderBy(p => p.Pin).ToList();
        return new AccessSetup(AccessRepo.Schedules().Where(s => used.Contains(s.Slot)).ToList(), groups, staff);
    }

    /// <summary>What Sync would do, without touching a device.</summary>
    public static List<AccessPlanItem> Plan()
    {
        AccessSetup setup = Setup();
        List<AccessPlanItem> plan = [];
        if (setup.Groups.Count > 0 || setup.Staff.Count > 0)
            plan.Add(new AccessPlanItem(OpenItem, "Time Schedule 1 set to 24 hours, and Access Group 1 set to use it"));
        foreach (AccessSchedule s in setup.Schedules)
            plan.Add(new AccessPlanItem($"Time Schedule {s.Slot}", s.Name + ": " + AccessRules.Describe(AccessRules.Encode(s))));
        foreach (AccessGroup g in setup.Groups)
            plan.Add(new AccessPlanItem($"Access Group {g.No}", g.Name + ": schedules " + string.Join(", ", g.Slots)
                + "; add to an unlock combination"));
        foreach (AccessPerson p in setup.Staff)
            plan.Add(new AccessPlanItem($"User {p.Pin}", $"{p.Name} → group {p.GroupNo}"));
        return plan;
    }

    public static Task<AccessReport> CheckAsync(Device d, string user) => RunAsync(d, "Check", user, CheckOnAsync);

    public static Task<AccessReport> SyncAsync(Device d, bool setClock, string user)
    {
        AccessSetup setup = Setup();
        // A sync needs at least one group. With none, nothing on the device is touched.
        if (setup.Groups.Count == 0)
            throw new FitValidationException("Create an access group first.", 400);
        foreach (AccessGroup g in setup.Groups) AccessRules.Validate(g, setup.Schedules);
        // Group 1 is the built-in "24-hour" group: assignable, like on the device.
        AccessPerson? bad = setup.Staff.FirstOrDefault(p => p.GroupNo != AccessRules.OpenGroup && setup.Groups.All(g => g.No != p.GroupNo));
        if (bad != null)
            throw new FitValidationException($"{bad.Name} is in group {bad.GroupNo}, which does not exist.", 400);
        // The time is taken before the job starts. Retry marks added while this sync runs are then
        // newer than started and survive the clear.
        long started = DateTime.UtcNow.Ticks;
        return RunAsync(d, "Sync", user, async dev =>
        {
            AccessReport report = await SyncOnAsync(dev, setup, AccessRepo.Backup(d.Id),
                b => AccessRepo.SaveBackup(d.Id, b), setClock);
            if (report.Ok)
                // Everything asked for is verified on the device now: anything
                // marked for a retry before this sync started is done.
                AccessRepo.PendingClear(d.Id, upToStamp: started);
            return report;
        });
    }

    public static Task<AccessReport> VerifyAsync(Device d, string user)
    {
        AccessSetup setup = Setup();
        return RunAsync(d, "Verify", user, dev => VerifyOnAsync(dev, setup));
    }

    public static Task<AccessReport> RestoreAsync(Device d, string user)
    {
        AccessBackup backup = AccessRepo.Backup(d.Id)
            ?? throw new FitValidationException("There is no backup for this device: nothing has been synced.", 400);
        return RunAsync(d, "Restore", user, async dev =>
        {
            // This is cleared even if the restore then fails.
            AccessRepo.PendingClear(d.Id);   // an older "waiting to sync" must not win afterwards
            AccessReport report = await RestoreOnAsync(dev, backup);
            // The backup is only dropped when every value was restored. A partial restore keeps it
            // so Restore can be pressed again.
            if (report.Ok) AccessRepo.SaveBackup(d.Id, null);   // the device is back to these values
            return report;
        });
    }

    internal static async Task<AccessReport> RunAsync(Device d, string action, string user,
        Func<IAccessDevice, Task<AccessReport>> work)
    {
        if (d.IsAdms)
            throw new FitValidationException(d.Name + " is an ADMS device — Access Control works only for devices read on port 4370.", 400);
        if (FitDeviceSync.IsEnrolling(d.Id))
            throw new FitValidationException(d.Name + " is enrolling someone — finish that on the device first (or wait 2 minutes).", 400);
        // Reachability is checked first, so an unreachable device gives a clear error instead of
        // an exception inside the job.
        if (!await DeviceService.ProbeAsync(d))
            throw new FitValidationException(d.Name + " is not reachable — check that it is on and connected.", 400);
        AccessReport report;
        try
        {
            report = await DeviceService.RunAsync(d, async s =>
            {
                // The machine stays locked for the whole job.
                await s.EnableAsync(false);
                // The finally block re-enables the device even when the work throws. Otherwise the
                // device would stay locked.
                try
                {
                    return await work(new ZkAccessDevice(s));
                }
                finally
                {
                    await s.EnableAsync(true);
                }
            });
        }
        catch (Exception ex)
        {
            AppLog.Error($"Access {action} on {d.Name} failed", ex);
            // Any failure inside the device job becomes a failed report, so it is logged like
            // other results. The checks above the try still throw to the caller.
            report = new AccessReport(false, ex.Message, [new("Error", "fail", ex.Message)]);
        }
        // Steps whose detail equals the report message are left out, so the log line does not
        // repeat it. For example, a thrown error logs its message once, not twice.
        string[] problems = report.Steps.Where(x => x.Status != "ok" && x.Detail != report.Message)
            .Select(x => x.Item + ": " + x.Detail).ToArray();
        AccessRepo.AddLog(d, action, report.Ok,
            string.Join("  |  ", new[] { report.Message }.Concat(problems)), user);
        AppLog.Info($"Access {action} on {d.Name} by {user}: {report.Message}");
        return report;
    }

    /// <summary>What the device can do and answers for right now. Writes nothing.</summary>
    public static async Task<AccessReport> CheckOnAsync(IAccessDevice dev)
    {
        DeviceInfo? info = await dev.InfoAsync();
        int? fn = await dev.AccessFunctionAsync();
        List<AccessStep> steps = Steps();
        steps.Add(info == null
            ? new("Connection", "warn", "Connected, but the device did not report its details.")
            : new("Connection", "ok", $"{info.productCode}  ·  S/N {info.serialNumber}  ·  {info.firmwareVersion}"));
        // 0 is "this device has no access control" - say so rather than hide
        // the reading behind "did not report".
        steps.Add(fn is null
            ? new("Access control", "warn", "The device did not report its access-control level.")
            : fn == 0
                ? new("Access control", "fail", "The device reports no access-control function.")
            : new("Access control", "ok", $"Supported (level {fn})."));
        // Read each kind once, to see whether the device answers these calls at all.
        steps.Add(Step(dev, "Time schedules", (await dev.ReadScheduleAsync(2)) != null));
        // These are single reads of one slot each. They only show whether the device answers, not
        // what the sync will find.
        steps.Add(Step(dev, "Access groups", (await dev.ReadGroupAsync(1)) != null));
        steps.Add(Step(dev, "Unlock combinations", (await dev.ReadCombinationAsync(1)) != null));
        // A warning does not fail the check; only a "fail" line does.
        bool ok = steps.All(x => x.Status != "fail");
        return new(ok, ok ? "This device answers the calls the sync needs." : "This device cannot be synced.", steps);
    }

    /// <summary>The whole sync: read each value, keep the first read's, then write.</summary>
    public static async Task<AccessReport> SyncOnAsync(IAccessDevice dev, AccessSetup setup,
        AccessBackup? saved, Action<AccessBackup> save, bool setClock)
    {
        List<AccessStep> steps = Steps();
        string? serial = (await dev.InfoAsync())?.serialNumber;
        // Without the serial the saved values cannot be tied to this device,
        // so nothing is written at all.
        if (string.IsNullOrEmpty(serial))
            return Fail("Nothing was changed: the device did not report its serial number.");
        if (saved != null && saved.Serial != serial)
            return Fail($"Nothing was changed: the saved backup belongs to another device (S/N {saved.Serial}). " +
                        "Use \"Forget Backup\" if that unit was replaced.");
        // A backup from an earlier run keeps its TakenAt. Each original value therefore dates from
        // the first sync.
        AccessBackup backup = saved ?? new AccessBackup { TakenAt = Fmt.ToDb(DateTime.Now), Serial = serial };

        // The original values are saved BEFORE the write begins. The first
        // value read is the one already in the backup: only untouched ones are
        // saved, so a half-done sync still restores to the true original.
        // Group and time schedule 1 are read too: this sync rewrites them.
        foreach (int slot in new[] { AccessRules.OpenSlot }.Concat(setup.Schedules.Select(t => t.Slot)).Where(n => !backup.Schedules.ContainsKey(n)).ToList())
        {
            string? line = await dev.ReadScheduleAsync(slot);
            if (line == null) return ReadFailed($"Time Schedule {slot}");
            backup.Schedules[slot] = line;
        }
        // A group already in NewGroups is skipped as well. Otherwise a later run would read the
        // group this sync created and save it as if it were an original value.
        foreach (int no in new[] { AccessRules.OpenGroup }.Concat(setup.Groups.Select(g => g.No)).Where(n => !backup.Groups.ContainsKey(n) && !backup.NewGroups.Contains(n)).ToList())
        {
            // Group 1 exists on every device; a group this software has no
            // entry for may simply not be there yet.
            GroupTimeZones? g = await dev.ReadGroupAsync(no);
            if (g != null) backup.Groups[no] = g;
            else if (no != AccessRules.OpenGroup && dev.LastError == GroupNotDefined) backup.NewGroups.Add(no);
            else return ReadFailed($"Access Group {no}");
        }
        var combos = new SortedDictionary<int, int[]>();
        // All combinations are read before any write. A free slot is only taken when it is seen to
        // be empty, and every value is in the backup for Restore.
        for (int slot = 1; slot <= Combinations; slot++)
        {
            int[]? c = await dev.ReadCombinationAsync(slot);
            if (c == null) return ReadFailed($"Unlock combination {slot}");
            combos[slot] = c;
            // combos holds what the device has now and is used to find free slots. The backup
            // keeps only the first value ever read for each slot.
            backup.Combinations.TryAdd(slot, c);
        }
        // Which staff are on the device, and whether a personal time schedule
        // takes them off their group's. Read before anything is written.
        var present = new List<(AccessPerson Person, UserAccess Before)>();
        foreach (AccessPerson p in setup.Staff)
        {
            // Only PINs from 1 to int.MaxValue can be passed to the device. Any other PIN is
            // handled as "not found" and never reaches present, so the int casts further down
            // cannot overflow.
            UserAccess? u = p.Pin is > 0 and <= int.MaxValue ? await dev.ReadUserAsync((int)p.Pin) : null;
            if (u == null) { steps.Add(new($"User {p.Pin}", "warn", p.Name + ": not found on the device, skipped.", true)); continue; }
            present.Add((p, u));
            // The ORIGINAL group of each user, kept only if the user was not
            // already on the device from an earlier sync: restoring must put
            // them back where they were, not into the group sync gave them.
            backup.UserGroups.TryAdd((int)p.Pin, u.groupNo);
        }
        // Saved before anything else is written: even a sync that dies right
        // after this still has a backup to restore from.
        save(backup);
        steps.Add(new("Backup", "ok", "Original values saved (" + backup.TakenAt + ")."));

        if (setClock)
            steps.Add(await dev.SetClockAsync()
                ? new("Device clock", "ok", "Set to this PC's time.")
                : new("Device clock", "warn", $"Could not set the clock (code {dev.LastError})."));

        // Time Schedule 1 and Group 1 are set to 24 hours first.
        steps.Add(await OpenAllDayAsync(dev));

        // Schedules first: a group refers to slots that must already exist.
        foreach (AccessSchedule t in setup.Schedules)
        {
            string want = AccessRules.Encode(t);
            bool ok = await dev.WriteScheduleAsync(t.Slot, want);
            string? got = ok ? await dev.ReadScheduleAsync(t.Slot) : null;
            // The read-back line is normalized before it is compared, so a device that formats the
            // same schedule differently still passes.
            ok = ok && AccessRules.Normalize(got) == want;
            steps.Add(new($"Time Schedule {t.Slot}", ok ? "ok" : "fail",
                ok ? t.Name + ": " + AccessRules.Describe(want)
                   : $"{t.Name}: write failed or reads back differently ({AccessRules.Describe(got)}, code {dev.LastError})."));
        }

        // The verify style is taken from the values read at the start.
        foreach (AccessGroup g in setup.Groups)
        {
            GroupTimeZones value = new()
            {
                tz1 = g.Tz1, tz2 = g.Tz2, tz3 = g.Tz3,
                validHoliday = g.Holiday != false ? 1 : 0,
                verifyStyle = backup.Groups.GetValueOrDefault(g.No)?.verifyStyle ?? 0
            };
            bool ok = await dev.WriteGroupAsync(g.No, value);
            GroupTimeZones? got = ok ? await dev.ReadGroupAsync(g.No) : null;
            // The order of the slots and any zero slots are ignored. For example, tz 3, 0, 1
            // matches slots [1, 3].
            ok = ok && got != null && SameSchedules(got, g);
            steps.Add(new($"Access Group {g.No}", ok ? "ok" : "fail",
                ok ? g.Name + ": schedules " + string.Join(", ", g.Slots)
                   : $"{g.Name}: write failed or reads back differently (code {dev.LastError})."));
        }

        // Not moving anyone onto groups that were not written: stop here.
        if (steps.Any(x => x.Status == "fail"))
        {
            await dev.RefreshAsync();
            return Fail("Stopped before moving any user: fix the failed lines, or press Restore.");
        }

        // An unlock combination that holds the group on its own. It replaces
        // nothing: only an empty combination is used.
        foreach (AccessGroup g in setup.Groups)
        {
            string label = $"Unlock (group {g.No})";
            // If nothing matches, the default pair has a null Value. That null is what the next
            // line tests.
            KeyValuePair<int, int[]> already = combos.FirstOrDefault(c =>
                c.Value.Count(x => x != 0) == 1 && c.Value.Contains(g.No));
            if (already.Value != null) { steps.Add(new(label, "ok", $"Already in combination {already.Key}.")); continue; }
            // Combination slots start at 1, so the 0 that FirstOrDefault returns on no match means
            // "no empty combination".
            int free = combos.Where(c => c.Value.All(x => x == 0)).Select(c => c.Key).FirstOrDefault();
            // The failure is recorded and the other groups are still tried. The check after this
            // loop then stops before any user is moved.
            if (free == 0) { steps.Add(new(label, "fail", "No empty unlock combination left. Free one on the device.")); continue; }
            var value = new[] { g.No, 0, 0, 0, 0 };
            bool ok = await dev.WriteCombinationAsync(free, value);
            // Marking the slot as used keeps a later group in this loop from picking the same
            // empty combination.
            if (ok) combos[free] = value;
            steps.Add(new(label, ok ? "ok" : "fail",
                ok ? $"Added as combination {free}." : $"Could not write combination {free} (code {dev.LastError})."));
        }

        if (steps.Any(x => x.Status == "fail"))
        {
            await dev.RefreshAsync();
            return Fail("Stopped before moving any user: fix the failed lines, or press Restore.");
        }

        foreach ((AccessPerson p, UserAccess before) in present)
        {
            int pin = (int)p.Pin;
            // Success is only counted when the group reads back as written. A write that the
            // device accepts but does not keep still fails.
            bool ok = await dev.WriteUserGroupAsync(pin, p.GroupNo);
            if (ok) ok = (await dev.ReadUserAsync(pin))?.groupNo == p.GroupNo;
            if (!ok)
            {
                // One user who cannot be moved does not stop the rest. The final count turns the
                // whole report into a failure.
                steps.Add(new($"User {pin}", "fail", $"{p.Name}: could not move to group {p.GroupNo} (code {dev.LastError})."));
                continue;
            }
            // A personal schedule takes the user off their group's hours.
            // Reported when it is seen, not cleared: it may be deliberate.
            if (before.usesGroupTime == false)
                steps.Add(new($"User {pin}", "warn",
                    $"{p.Name} → group {p.GroupNo}, but this user has a personal time schedule on the device. " +
                    "Set them to use the group's time."));
            else
                steps.Add(new($"User {pin}", "ok", $"{p.Name} → group {p.GroupNo}"));
        }

        await dev.RefreshAsync();
        int fails = steps.Count(x => x.Status == "fail"), warns = steps.Count(x => x.Status == "warn");
        return new(fails == 0,
            fails > 0 ? $"Finished with {fails} failure(s)."
                      : warns > 0 ? $"Synced with {warns} warning(s). Now test one punch on the device."
                                  : "Synced. Now test one punch on the device.",
            steps);

        AccessReport Fail(string why) => new(false, why, steps);

        AccessReport ReadFailed(string item)
        {
            steps.Add(new(item, "fail", $"Could not read the current value (code {dev.LastError})."));
            return Fail("Nothing was changed: the device values could not be backed up. The model may not support access control.");
        }
    }

    private static bool SameSchedules(GroupTimeZones got, AccessGroup g) =>
        new[] { got.tz1, got.tz2, got.tz3 }.Where(t => t > 0).OrderBy(t => t)
            .SequenceEqual(g.Slots.OrderBy(t => t));

    private static AccessStep Step(IAccessDevice dev, string item, bool ok) =>
        ok ? new(item, "ok", "Readable.") : new(item, "fail", $"The device refused to read this (code {dev.LastError}).");

    /// <summary>Report line for the 24-hour group and schedule.</summary>
    private const string OpenItem = "Open all day";

    /// <summary>Group uses time schedule 1 alone, with validHoliday 0.</summary>
    private static bool IsOpen(GroupTimeZones? g) =>
        g != null && g.validHoliday == 0 && new[] { g.tz1, g.tz2, g.tz3 }.Where(t => t > 0).SequenceEqual([AccessRules.OpenSlot]);

    /// <summary>Whether time schedule 1 is set to all day. One device read.</summary>
    private static async Task<bool> IsOpenSlotAsync(IAccessDevice dev) =>
        AccessRules.Normalize(await dev.ReadScheduleAsync(AccessRules.OpenSlot)) == AccessRules.AllDay;

    /// <summary>
    /// Sets the device's 24-hour group and time schedule 1 so nobody is
    /// refused for being outside their hours.
    /// </summary>
    private static async Task<AccessStep> OpenAllDayAsync(IAccessDevice dev)
    {
        bool changed = false;
        if (!await IsOpenSlotAsync(dev))
        {
            // The read-back check only runs when the write succeeded.
            if (!await dev.WriteScheduleAsync(AccessRules.OpenSlot, AccessRules.AllDay) || !await IsOpenSlotAsync(dev))
                return Fails("Time Schedule 1");
            changed = true;
        }
        // tz2/tz3 left 0, so only schedule 1 applies.
        GroupTimeZones? g = await dev.ReadGroupAsync(AccessRules.OpenGroup);
        if (!IsOpen(g))
        {
            // tz2, tz3 and validHoliday stay 0. The group's existing verifyStyle is kept, or 0
            // when the group could not be read.
            var value = new GroupTimeZones { tz1 = AccessRules.OpenSlot, verifyStyle = g?.verifyStyle ?? 0 };
            if (!await dev.WriteGroupAsync(AccessRules.OpenGroup, value) || !IsOpen(await dev.ReadGroupAsync(AccessRules.OpenGroup)))
                return Fails("Access Group 1");
            changed = true;
        }
        return new(OpenItem, "ok", changed ? "Set Time Schedule 1 and Group 1 to 24 hours." : "Group 1 is already open 24 hours.");
        AccessStep Fails(string what) => new(OpenItem, "fail", $"{what}: write failed or reads back differently (code {dev.LastError}).");
    }

    /// <summary>Reads everything back and compares with the software.</summary>
    public static async Task<AccessReport> VerifyOnAsync(IAccessDevice dev, AccessSetup setup)
    {
        List<AccessStep> steps = Steps();
        // Group 1 is only read when Time Schedule 1 is open.
        bool open = await IsOpenSlotAsync(dev) && IsOpen(await dev.ReadGroupAsync(AccessRules.OpenGroup));
        steps.Add(open
            ? new(OpenItem, "ok", "Group 1 is open 24 hours.")
            : new(OpenItem, "fail", "Group 1 or Time Schedule 1 on the device is not open 24 hours."));
        foreach (AccessSchedule t in setup.Schedules)
        {
            string? line = await dev.ReadScheduleAsync(t.Slot);
            bool ok = AccessRules.Normalize(line) == AccessRules.Encode(t);
            steps.Add(new($"Time Schedule {t.Slot}", ok ? "ok" : "fail",
                ok ? "Matches: " + t.Name
                   : line == null ? $"Could not read (code {dev.LastError})." : "Device has: " + AccessRules.Describe(line)));
        }
        foreach (AccessGroup g in setup.Groups)
        {
            GroupTimeZones? got = await dev.ReadGroupAsync(g.No);
            bool ok = got != null && SameSchedules(got, g);
            steps.Add(new($"Access Group {g.No}", ok ? "ok" : "fail",
                ok ? "Matches: " + g.Name
                   // Sync creates a group the device does not have yet.
                   : got != null ? $"Device has schedules {got.tz1}, {got.tz2}, {got.tz3}"
                   : dev.LastError == GroupNotDefined ? "Not on the device yet."
                   : $"Could not read (code {dev.LastError})."));
        }
        foreach (AccessPerson p in setup.Staff)
        {
            // PINs outside the int range are reported as "not found", as they are in the sync.
            UserAccess? u = p.Pin is > 0 and <= int.MaxValue ? await dev.ReadUserAsync((int)p.Pin) : null;
            steps.Add(u == null
                ? new($"User {p.Pin}", "warn", p.Name + ": not found on the device.")
                : u.groupNo == p.GroupNo
                    // A personal time schedule takes a user off their
                    // group's hours.
                    ? u.usesGroupTime == false
                        ? new($"User {p.Pin}", "warn", p.Name + ": group matches, but a personal time schedule is set on the device.")
                        : new($"User {p.Pin}", "ok", $"{p.Name}: group {u.groupNo}")
                    : new($"User {p.Pin}", "fail", $"{p.Name}: device has group {u.groupNo}, software has {p.GroupNo}."));
        }
        int fails = steps.Count(x => x.Status == "fail");
        // Staff missing from the device are only warnings, so they do not count as differences.
        return new(fails == 0, fails == 0 ? "The device matches the software." : $"{fails} difference(s). Press Sync to update the device.", steps);
    }

    /// <summary>Writes the saved original values back to the device.</summary>
    public static async Task<AccessReport> RestoreOnAsync(IAccessDevice dev, AccessBackup backup)
    {
        List<AccessStep> steps = Steps();
        string? serial = (await dev.InfoAsync())?.serialNumber;
        // Nothing is written to another unit. A device that reports no serial is refused too,
        // because a backup made by SyncOnAsync always holds a non-empty serial.
        if (serial != backup.Serial)
            return new(false, $"This is a different device (S/N {serial}); the backup is for {backup.Serial}.", steps);
        // Users first.
        foreach (var (pin, group) in backup.UserGroups)
        {
            if (await dev.ReadUserAsync(pin) == null) { steps.Add(new($"User {pin}", "warn", "No longer on the device.")); continue; }
            // Nobody is restored into group 0. Such a value becomes group 1.
            int back = group <= 0 ? AccessRules.OpenGroup : group;      // older backups held 0
            steps.Add(Step($"User {pin}", await dev.WriteUserGroupAsync(pin, back), $"Back to group {back}."));
        }
        foreach (var (n, value) in backup.Combinations.OrderBy(c => c.Key))
        {
            int[]? now = await dev.ReadCombinationAsync(n);
            // A combination that already matches is not rewritten. If the read fails, now is null
            // and the value is written anyway.
            if (now != null && now.SequenceEqual(value)) continue;
            steps.Add(Step($"Unlock combination {n}", await dev.WriteCombinationAsync(n, value), "Restored."));
        }
        // This also writes back Group 1 and Time Schedule 1 as they were before the 24-hour
        // change.
        foreach (var (no, value) in backup.Groups.OrderBy(g => g.Key))
            steps.Add(Step($"Access Group {no}", await dev.WriteGroupAsync(no, value), "Restored."));
        foreach (var (slot, line) in backup.Schedules.OrderBy(s => s.Key))
            steps.Add(Step($"Time Schedule {slot}", await dev.WriteScheduleAsync(slot, line), AccessRules.Describe(line)));
        // Groups this sync created and the device did not have: they stay
        // (restoring needs nothing in them), noted rather than hidden.
        foreach (int no in backup.NewGroups.OrderBy(n => n))
            steps.Add(new($"Access Group {no}", "ok", "Was not on the device before: it stays there, with nobody moved into it."));
        await dev.RefreshAsync();
        bool ok = steps.All(x => x.Status != "fail");
        return new(ok, ok ? "The device is back to its earlier settings." : "Some values could not be restored. The backup is kept: try again.", steps);

        AccessStep Step(string item, bool done, string text) =>
            new(item, done ? "ok" : "fail", done ? text : $"Could not restore (code {dev.LastError}).");
    }
}
