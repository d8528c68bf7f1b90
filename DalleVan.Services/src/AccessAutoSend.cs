using DalleVan.Core;
using DalleVan.Data;

namespace DalleVan.Services;

/// <summary>
/// Sends person changes to the readers when Auto Send is on.
///
/// Changes are stored per reader and sent after a short settle time. A failed send is
/// retried after 15s, 1m, 2m and then every 5m, until it works or has failed MaxTries
/// times; after that it waits for Send again. A reader that is busy enrolling or not
/// reachable is simply tried again later without counting a failure.
/// </summary>
public static class AccessAutoSend
{
    /// <summary>Seconds to wait before the next try, by number of failures so far.</summary>
    private static readonly int[] RetrySeconds = { 15, 60, 120, 300 };
    /// <summary>
    /// The fifth failure sets Stopped; RetrySeconds has four entries, so the fourth and fifth
    /// failures both wait 300s.
    /// </summary>
    public const int MaxTries = 5;

    /// <summary>
    /// New changes wait this long before they send, so another change to the same person
    /// shortly after joins the same send.
    /// </summary>
    private static readonly TimeSpan Settle = TimeSpan.FromSeconds(4);

    // One pass at a time.
    private static readonly SemaphoreSlim Busy = new(1, 1);

    private static List<Device> Targets()
        => Repo.Devices().Where(d => d.Active && !d.IsAdms).ToList();

    /// <summary>
    /// Records the saved people for every active device, and returns those devices.
    /// * removed from the list (no group): clear their pending rows
    /// * Auto Send off: record nothing
    /// </summary>
    public static List<Device> Queue(IReadOnlyCollection<long> employeeIds, int? groupNo, string? by)
    {
        // Runs before the Auto Send check, so rows for removed people are cleared even when Auto
        // Send is off.
        if (groupNo == null)
        {
            // Removed from the list — nothing should be here any longer.
            foreach (var id in employeeIds) AccessRepo.PendingClear(null, id);
            return new();
        }
        if (!AccessRepo.AutoSend) return new();

        var targets = Targets();
        // Rows become due Settle (4s) after the save.
        AccessRepo.Queue(employeeIds, targets.Select(d => d.Id), by, Fmt.ToDb(DateTime.Now + Settle));
        return targets;
    }

    /// <summary>The Send again button: every failed row may be tried on its next pass.</summary>
    public static void SendAgain()
        => AccessRepo.PendingRetry(Fmt.ToDb(DateTime.Now));

    /// <summary>
    /// Ordinal comparison only orders times correctly if Fmt.ToDb writes fixed-width text, largest
    /// unit first. Stopped rows are never due.
    /// </summary>
    private static bool Due(AccessRepo.PendingRow r, string now)
        => !r.Stopped && string.CompareOrdinal(r.NextAt, now) <= 0;

    /// <summary>One pass: send what is due, per reader, in one connection each.</summary>
    public static async Task RunAsync()
    {
        // A zero timeout returns at once; an overlapping call is dropped, not queued.
        if (!await Busy.WaitAsync(0)) return;   // a pass is already underway
        try
        {
            var now = Fmt.ToDb(DateTime.Now);
            var ids = AccessRepo.Pending().Where(r => Due(r, now)).Select(r => r.DeviceId).Distinct().ToList();
            // With Auto Send off, due rows are left as they are rather than cleared.
            if (ids.Count == 0 || !AccessRepo.AutoSend) return;

            foreach (var id in ids)
            {
                // Targets are re-read per device, so a reader turned off during the pass is
                // cleared instead of sent to.
                var d = Targets().FirstOrDefault(x => x.Id == id);
                if (d == null) { AccessRepo.PendingClear(id); continue; }   // no longer a target
                await SendToAsync(d);
            }
        }
        finally { Busy.Release(); }
    }

    private static async Task SendToAsync(Device d)
    {
        // The rows for this reader that are due now.
        List<AccessRepo.PendingRow> DueRows()
        {
            var now = Fmt.ToDb(DateTime.Now);
            return AccessRepo.Pending().Where(r => r.DeviceId == d.Id && Due(r, now)).ToList();
        }

        if (FitDeviceSync.IsEnrolling(d.Id))
        {
            Wait(DueRows(), "Someone is enrolling on the device — it will be sent after that.");
            return;
        }
        if (!await DeviceService.ProbeAsync(d))
        {
            Wait(DueRows(), "Device not reachable — it will be sent when the device is back.");
            return;
        }

        // Stays empty if the failure comes before the callback runs, hence the DueRows fallbacks
        // below.
        List<AccessRepo.PendingRow> rows = new();
        try
        {
            // The first due row's user is used for the whole send.
            var by = DueRows().FirstOrDefault()?.ByUser;
            // The rows are re-read while the connection is held, so a save made
            // while waiting for the reader is sent too.
            var report = await AccessSync.RunAsync(d, "Auto Send", by,
                async dev => await ApplyAsync(dev, d.Id, rows = DueRows()));
            Finish(rows.Count > 0 ? rows : DueRows(), report);
        }
        catch (FitValidationException ex)
        {
            // Reported on every row, without counting a try.
            Wait(rows.Count > 0 ? rows : DueRows(), ex.Message);
        }
    }

    /// <summary>
    /// Sends the people in the given rows, with the groups and timetables they use, to an
    /// open device. Set-up errors come back as a failed report instead of being sent.
    /// </summary>
    public static async Task<AccessReport> ApplyAsync(IAccessDevice dev, long deviceId, List<AccessRepo.PendingRow> rows)
    {
        if (rows.Count == 0)
            return new AccessReport(true, "Nothing left to send.", new List<AccessStep>());

        var setup = AccessSync.Setup();
        var ids = rows.Select(r => r.Pin).ToHashSet();
        var staff = setup.Staff.Where(p => ids.Contains(p.Pin)).ToList();
        var groups = setup.Groups.Where(g => staff.Any(p => p.GroupNo == g.No)).ToList();
        var schedules = setup.Schedules.Where(s => groups.Any(g => g.Slots.Contains(s.Slot))).ToList();

        try
        {
            foreach (var g in groups)
                AccessRules.Validate(g, schedules);
            // groups was filtered from staff, so a person whose group is not here has a group
            // number that setup.Groups lacks entirely. Group 1 is exempt.
            if (staff.FirstOrDefault(p => p.GroupNo != AccessRules.OpenGroup && groups.All(g => g.No != p.GroupNo)) is { } gone)
                throw new FitValidationException($"{gone.Name} is in group {gone.GroupNo}, which does not exist.", 400);
        }
        catch (FitValidationException ex)
        {
            // Finish finds no user step in this report, so each row fails with this message and
            // counts a try.
            return new AccessReport(false, ex.Message,
                new List<AccessStep> { new("Set-up", "fail", ex.Message, false) });
        }

        var r = await AccessSync.SyncOnAsync(dev,
            new AccessSetup(schedules, groups, staff),
            AccessRepo.Backup(deviceId), b => AccessRepo.SaveBackup(deviceId, b), false);

        // With 7 people: the first five are named, then "and 2 more".
        var names = string.Join(", ", staff.Take(5).Select(p => $"{p.Name} → group {p.GroupNo}"))
                  + (staff.Count > 5 ? $" and {staff.Count - 5} more" : "");
        return r.Ok ? r with { Message = $"Sent: {names}." } : r;
    }

    /// <summary>
    /// Decides each row from the report: written, missing on the device, or failed —
    /// and in that case why.
    /// </summary>
    public static void Finish(List<AccessRepo.PendingRow> rows, AccessReport report)
    {
        var held = AccessRepo.StaffGroups();
        foreach (var r in rows)
        {
            // If a user has several steps, the last one decides.
            var step = report.Steps.LastOrDefault(s => s.Item == $"User {r.Pin}");
            // No longer in a group — nothing left to send.
            if (!held.ContainsKey(r.EmployeeId)) { AccessRepo.PendingDone(r); continue; }
            if (step?.Missing == true)
            {
                Fail(r, "Not on this device yet (save the staff member, or use Sync Name in Device).");
                continue;
            }
            if (step?.Status is "ok" or "warn") { AccessRepo.PendingDone(r); continue; }
            Fail(r, step?.Detail ?? report.Message);
        }
    }

    private static void Fail(AccessRepo.PendingRow r, string why)
    {
        r.Tries++;
        r.Error = why;
        r.Stopped = r.Tries >= MaxTries;
        // Tries is at least 1 here: 1→15s, 2→60s, 3→120s, 4 and above→300s.
        r.NextAt = Fmt.ToDb(DateTime.Now.AddSeconds(RetrySeconds[Math.Min((int)r.Tries, RetrySeconds.Length) - 1]));
        AccessRepo.PendingUpdate(r);
    }

    /// <summary>Device busy or away: try again soon, without counting it as a failure.</summary>
    private static void Wait(List<AccessRepo.PendingRow> rows, string why)
    {
        foreach (var r in rows)
        {
            r.Error = why;
            // A fixed 30s wait, and Tries is left unchanged.
            r.NextAt = Fmt.ToDb(DateTime.Now.AddSeconds(30));
            AccessRepo.PendingUpdate(r);
        }
    }
}
