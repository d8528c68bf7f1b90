/*
 * Decides and records gym entry for members who identify by a device PIN. It gives each member a
 * PIN that no staff member or other member holds, judges on a given date whether the member may
 * enter, and records check-ins with a repeat window and per-visit session counting. Punches left
 * by devices become check-ins through Record, and both run under the shared Gate lock so that the
 * prior-visit check, the evaluation and the session counter are read and written together. Report
 * and Inactive read the stored check-ins, and SyncAccessAsync pushes the planned access to SDK
 * devices and then to ADMS devices.
 */
using Dapper;
using DalleVan.Core;
using DalleVan.Data;

namespace DalleVan.Services;

/// <summary>
/// Member check-ins — the anti-passback engine. PIN is the member's account PIN; the same PIN on
/// every device, so one punch finds the member; each device only decides allow / deny.
/// </summary>
public static class FitCheckins
{
    /// <summary>
    /// Lock shared by Record and ProcessPunches; ProcessPunches calls Record while already holding
    /// it, which works because a C# lock is re-entrant on the same thread.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Base query for Get and List; the LEFT JOINs keep check-ins that have no membership or
    /// device, leaving the package and device names null, while the inner join to fit_members drops
    /// check-ins whose member row is gone.
    /// </summary>
    private const string Select = "SELECT k.*, m.name AS member_name, m.member_no, m.phone, ms.package_name, d.name AS device_name\n" +
        "FROM fit_checkins k JOIN fit_members m ON m.id = k.member_id\n" +
        "LEFT JOIN fit_memberships ms ON ms.id = k.membership_id LEFT JOIN devices d ON d.id = k.device_id";

    /// <summary>
    /// Dates are stored as yyyy-MM-dd text, so equality and the BETWEEN range in List compare as
    /// plain strings in calendar order.
    /// </summary>
    private static string D(DateOnly d) => d.ToString("yyyy-MM-dd");

    /// <summary>The member's account PIN — a free number on every device. Assign one if missing.</summary>
    public static long AssignPin(long memberId)
    {
        using var conn = Db.Open();
        // A member who already has a PIN keeps it, so repeated calls return the same number.
        var existing = conn.ExecuteScalar<long?>("SELECT device_pin FROM fit_members WHERE id=@memberId", new { memberId });
        if (existing.HasValue) return existing.Value;

        var rules = FitCheckinRules.Load();
        // Stay off staff PINs, and off member PINs already out.
        var used = conn.Query<long>("SELECT device_pin FROM employees UNION SELECT device_pin FROM fit_members WHERE device_pin IS NOT NULL").ToHashSet();
        // Starts one past the highest member PIN but never below PinStart, then steps past any
        // used PIN: PinStart 1000 and a highest member PIN of 1041 give 1042, or 1043 if a staff
        // member holds 1042; with no member PINs the search starts at 1000.
        var pin = Math.Max(rules.PinStart,
            conn.ExecuteScalar<long?>("SELECT MAX(device_pin) FROM fit_members") is { } max ? max + 1 : rules.PinStart);
        while (used.Contains(pin)) pin++;
        conn.Execute("UPDATE fit_members SET device_pin=@pin WHERE id=@memberId", new { pin, memberId });
        AppLog.Info($"Fitness member {memberId} got device PIN {pin}");
        return pin;
    }

    /// <summary>The gym front desk changes a member's account PIN.</summary>
    public static void SetPin(long memberId, long? pin)
    {
        using var conn = Db.Open();
        // A null pin skips every check and clears the member's PIN.
        if (pin.HasValue)
        {
            // Accepts only 1 to 999,999,999; the 400 is passed along with the validation error.
            if (pin is <= 0 or > 999999999) throw new FitValidationException("Device PIN must be a positive number.", 400);
            if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM employees WHERE device_pin=@p", new { p = pin }) > 0)
                throw new FitValidationException($"PIN {pin} belongs to a staff member.", 400);
            // The member's own row is excluded, so saving the PIN they already have passes.
            if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM fit_members WHERE device_pin=@p AND id<>@memberId", new { p = pin, memberId }) > 0)
                throw new FitValidationException($"PIN {pin} is used by another member.", 400);
        }
        // An unknown memberId updates no row and raises no error.
        conn.Execute("UPDATE fit_members SET device_pin=@pin WHERE id=@memberId", new { pin, memberId });
    }

    /// <summary>Whether a member may come in on a date.</summary>
    public static FitGate Evaluate(long memberId, DateOnly date)
    {
        using var conn = Db.Open();
        // A missing member raises a 404 validation error instead of returning a denied gate.
        var member = conn.QueryFirstOrDefault<FitMember>("SELECT * FROM fit_members WHERE id=@memberId", new { memberId })
            ?? throw new FitValidationException("Member not found.", 404);
        var memberships = conn.Query<FitMembership>("SELECT * FROM fit_memberships WHERE member_id=@memberId", new { memberId }).ToList();
        // Freezes are grouped by membership id so StatusOf can look up the freezes of each
        // package.
        var freezes = conn.Query<FitFreeze>(
            "SELECT f.* FROM fit_freezes f JOIN fit_memberships ms ON ms.id = f.membership_id WHERE ms.member_id=@memberId", new { memberId }).ToLookup(f => f.MembershipId);
        // StatusOf gives a status word and the membership it applies to; that membership is null
        // when there is none, and the unused switch arms below never dereference it.
        var (status, current) = FitMembers.StatusOf(member, memberships, date, freezes, FitExpiry.GraceDays());
        // The amount owed is only reported in the gate; it never affects whether entry is allowed.
        var owed = FitBilling.Account(memberId).Due;

        // A visit already allowed today allows repeats without a second session.
        var recent = conn.QueryFirstOrDefault<FitCheckin>(
            "SELECT * FROM fit_checkins WHERE member_id=@memberId AND date=@d AND result='Allowed' ORDER BY time DESC LIMIT 1",
            new { memberId, d = D(date) });

        // Sessions left on the current package, for example 12 sessions with 12 used gives 0; null
        // when the package has no session limit or there is no current package.
        var left = current?.Sessions is { } s ? s - current.SessionsUsed : (int?)null;
        // Days until the package ends, for example end on the 10th and date on the 7th gives 3;
        // negative once the end has passed.
        var days = current is not null ? current.End.DayNumber - date.DayNumber : (int?)null;

        // Gives a refusal reason for each non-admitting status; Active, Grace and any unlisted
        // status get null.
        string? reason = status switch
        {
            "Inactive" => "Member is marked inactive.",
            "No Package" => "No package.",
            "Upcoming" => $"Package starts on {Fmt.Date(current!.Start)}.",
            "Expired" => $"Package expired on {Fmt.Date(current!.End)}.",
            "Frozen" => "Package is frozen (on hold).",
            _ => null
        };
        var allowed = status is "Active" or "Grace";
        // An exhausted package still admits a member who already had an allowed visit today, so
        // the visit that used the last session can be repeated that evening.
        if (allowed && left is <= 0 && recent is null) { allowed = false; reason = "All sessions of the package are used."; }

        // Recent is passed on so Record can tell that today's session has already been counted.
        return new FitGate(allowed, status, reason, current?.Id, current?.PackageName, current?.EndDate, days, left, owed, recent);
    }

    /// <summary>Record a check-in: applies anti-passback, records, returns (checkin, repeat).</summary>
    public static (FitCheckin checkin, bool repeat) Record(long memberId, DateTime time, string source,
        string? user, long? punchId = null, long? deviceId = null, string? overrideBy = null)
    {
        // Under Gate: the visit check, the evaluation and the session counter read each other.
        // Two devices of one location can punch the same beat — one counts, the other repeats.
        lock (Gate)
        {
            var rules = FitCheckinRules.Load();
            var date = DateOnly.FromDateTime(time);

            using var conn = Db.Open();
            // The day's most recent visit, whatever its outcome. A denied attempt within the gap
            // is repeated too, unless someone lets the member in.
            var prev = conn.QueryFirstOrDefault<FitCheckin>(
                "SELECT * FROM fit_checkins WHERE member_id=@memberId AND time <= @t ORDER BY time DESC LIMIT 1",
                new { memberId, t = Fmt.ToDb(time) });
            // Back to back (double scan, or one that fed two readers)? One visit.
            if (prev is not null && (time - DateTime.Parse(prev.Time)).TotalMinutes < rules.VisitGapMinutes
                && (prev.Result == "Allowed" || overrideBy is null))
                return (prev, true);

            // Evaluate opens its own connection and reads outside the transaction below; Gate
            // keeps other Record calls from changing the counter in between.
            var gate = Evaluate(memberId, date);
            var allowed = gate.Allowed || overrideBy is not null;
            // An allowed visit in grace is noted as such; an overridden denial keeps the gate's
            // reason, prefixed with who let the member in.
            var reason = gate.Allowed ? (gate.Status == "Grace" ? "In grace period" : null)
                : overrideBy is not null ? $"Let in by {overrideBy} — {gate.Reason}"
                : gate.Reason;

            // The counter update and the insert share one transaction, so a counted session never
            // exists without its check-in row.
            using var tx = conn.BeginTransaction();
            var counts = false;
            if (allowed && gate.MembershipId is { } msId)
            {
                // A visit in grace still counts one session off the package.
                if (gate.SessionsLeft is not null && gate.Recent is null)
                {
                    // Only packages with a session limit are counted, and only on the first
                    // allowed visit of the day.
                    conn.Execute("UPDATE fit_memberships SET sessions_used = sessions_used + 1 WHERE id=@msId", new { msId }, tx);
                    counts = true;
                }
            }

            // session_counted records whether this row used up a session, so Delete can give
            // exactly that session back.
            var id = conn.ExecuteScalar<long>(
                """
                INSERT INTO fit_checkins(member_id, membership_id, time, date, source, punch_id, device_id, result, reason, session_counted, by_user)
                VALUES (@memberId, @ms, @t, @d, @source, @punchId, @deviceId, @result, @reason, @counted, @user) RETURNING id
                """,
                new { memberId, ms = gate.MembershipId, t = Fmt.ToDb(time), d = D(date), source, punchId, deviceId,
                    result = allowed ? "Allowed" : "Denied", reason, counted = counts, user }, tx);
            tx.Commit();
            // The row is re-read through Get after commit to return it with the joined member,
            // package and device names.
            return (Get(id), false);
        }
    }

    public static FitCheckin? Get(long id)
    {
        using var conn = Db.Open();
        return conn.QueryFirstOrDefault<FitCheckin>(Select + " WHERE k.id=@id", new { id });
    }

    public static void Delete(long id)
    {
        using var conn = Db.Open();
        using var tx = conn.BeginTransaction();
        // A missing check-in raises a 404 before anything is changed.
        var c = conn.QueryFirstOrDefault<FitCheckin>("SELECT * FROM fit_checkins WHERE id=@id", new { id }, tx)
            ?? throw new FitValidationException("Check-in not found.", 404);
        // The session goes back only if this check-in took one; MAX(..., 0) keeps a counter
        // already at 0 from going negative.
        if (c.SessionCounted && c.MembershipId is { } msId)
            conn.Execute("UPDATE fit_memberships SET sessions_used = MAX(sessions_used - 1, 0) WHERE id=@ms", new { ms = msId }, tx);
        conn.Execute("DELETE FROM fit_checkins WHERE id=@id", new { id }, tx);
        tx.Commit();
    }

    /// <summary>Process new punches left by devices into check-ins.</summary>
    public static int ProcessPunches()
    {
        // Under the same gate as the manual path — the timer and a desk scan must not both count
        // one arrival; unlocked, two readers on one location count two sessions.
        lock (Gate)
        {
            using var conn = Db.Open();
            // Id of the last punch already handled; a missing or unreadable setting starts from 0,
            // which means all punches.
            var after = long.TryParse(Repo.Setting("fit_last_punch_id", "0"), out var n) ? n : 0;

            // Taking the upper bound up front leaves punches that arrive during this run for the
            // next call; with no punches the bound stays at the cursor.
            var maxId = conn.ExecuteScalar<long?>("SELECT MAX(id) FROM punches") ?? after;

            // Only punches whose PIN matches a member are returned, so staff punches drop out,
            // though the cursor still moves past them; time order lets the repeat window see
            // earlier punches first.
            var punches = conn.Query<(long Id, long DevicePin, string PunchTime, long? DeviceId, long MemberId)>(
                """
                SELECT p.id, p.device_pin, p.punch_time, p.device_id, m.id
                FROM punches p JOIN fit_members m ON m.device_pin = p.device_pin
                WHERE p.id > @after AND p.id <= @maxId ORDER BY p.punch_time, p.id
                """, new { after, maxId }).ToList();
            var done = 0;
            foreach (var p in punches)
            {
                // A punch already turned into a check-in is skipped, which keeps a reset cursor
                // from recording it twice.
                if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM fit_checkins WHERE punch_id=@Id", new { p.Id }) > 0) continue;
                var (_, repeat) = Record(p.MemberId, DateTime.Parse(p.PunchTime), "Device", null, p.Id, p.DeviceId);
                // Counts new rows, whether allowed or denied; repeats inside the visit gap are not
                // counted.
                if (!repeat) done++;
            }
            // Math.Max keeps the cursor from moving backwards.
            Repo.SetSetting("fit_last_punch_id", Math.Max(after, maxId).ToString());
            if (done > 0) AppLog.Info($"Fitness: {done} check-in(s) from device punches");
            return done;
        }
    }

    /// <summary>
    /// The date range is inclusive at both ends and compared as yyyy-MM-dd text; a null memberId
    /// lists every member.
    /// </summary>
    public static List<FitCheckin> List(string from, string to, long? memberId = null)
    {
        using var conn = Db.Open();
        return conn.Query<FitCheckin>(Select + " WHERE k.date BETWEEN @from AND @to AND (@memberId IS NULL OR k.member_id=@memberId) ORDER BY k.time DESC",
            new { from, to, memberId }).ToList();
    }

    // ---------------------------------------------------------------- reports

    public sealed record DayCount(string Date, int Visits, int Members, int Denied);
    /// <summary>
    /// PerDay is the hour's visit count averaged over every day in the report range.
    /// </summary>
    public sealed record HourCount(int Hour, int Visits, double PerDay);
    /// <summary>
    /// Visits is 0 and LastVisit and DaysSince are null for a member with no allowed visit.
    /// </summary>
    public sealed record MemberVisits(long MemberId, string MemberNo, string Name, string Phone, string Status, string PackageName, int Visits, string? LastVisit, int? DaysSince);

    /// <summary>Peak-hours report: when members come in.</summary>
    public static object Report(string from, string to)
    {
        var all = List(from, to);
        var allowed = all.Where(k => k.Result == "Allowed").ToList();
        // Counts the days inclusively, so from equal to to gives 1 and a week gives 7; a reversed
        // range is held at 1 to avoid dividing by zero.
        var days = Math.Max(1, DateOnly.Parse(to).DayNumber - DateOnly.Parse(from).DayNumber + 1);

        // Denied counts every non-allowed row; perDay lists only dates that have check-ins, and
        // topMembers ranks every visiting member by allowed visits.
        return new
        {
            visits = allowed.Count,
            members = allowed.Select(k => k.MemberId).Distinct().Count(),
            denied = all.Count - allowed.Count,
            perDay = allowed.Concat(all.Where(k => k.Result == "Denied")).GroupBy(k => k.Date).OrderBy(g => g.Key).Select(g => new DayCount(
                g.Key, g.Count(k => k.Result == "Allowed"), g.Where(k => k.Result == "Allowed").Select(k => k.MemberId).Distinct().Count(),
                g.Count(k => k.Result == "Denied"))),
            perHour = Enumerable.Range(0, 24).Select(h =>
            {
                // Hour of day parsed from the stored time; 15 visits at hour 18 over 7 days gives
                // PerDay 2.1.
                var n = allowed.Count(k => DateTime.Parse(k.Time).Hour == h);
                return new HourCount(h, n, Math.Round((double)n / days, 1));
            }),
            topMembers = allowed.GroupBy(k => k.MemberId).Select(g => new { g.Key, g.First().MemberName, g.First().MemberNo, Visits = g.Count(), Last = g.Max(k => k.Time) })
                .OrderByDescending(x => x.Visits)
        };
    }

    /// <summary>Members who have not visited for at least <paramref name="days"/> days (or never).</summary>
    public static List<MemberVisits> Inactive(int days, IEnumerable<(long Id, string MemberNo, string Name, string? Phone, string Status, string? PackageName, string? EndDate)> members, DateOnly today)
    {
        using var conn = Db.Open();
        // Last allowed visit and count per member over all time, not limited to any report range.
        var last = conn.Query<(long MemberId, string LastTime, int Visits)>(
                "SELECT member_id, MAX(time), COUNT(*) FROM fit_checkins WHERE result='Allowed' GROUP BY member_id")
            .ToDictionary(x => x.MemberId);
        // Only members whose status is Active or Grace are considered.
        return members.Where(m => m.Status is "Active" or "Grace")
            .Select(m =>
            {
                // A member with no allowed visits gets the default tuple: null LastTime and 0
                // visits.
                last.TryGetValue(m.Id, out var v);
                // Whole calendar days since the last visit: a visit three days ago with days set
                // to 3 is included.
                var daysSince = v.LastTime is null ? (int?)null : today.DayNumber - DateOnly.FromDateTime(DateTime.Parse(v.LastTime)).DayNumber;
                return new MemberVisits(m.Id, m.MemberNo, m.Name, m.Phone, m.Status, m.PackageName, v.Visits, v.LastTime, daysSince);
            })
            .Where(x => x.DaysSince is null || x.DaysSince >= days)
            .OrderByDescending(x => x.DaysSince ?? int.MaxValue).ToList();
    }

    // ---------------------------------------------------------------- device access

    public sealed record AccessResult(string Device, bool Ok, int Changed, string Message, int BackedUp = 0);

    /// <summary>
    /// Put the current member access on every active device, SDK and ADMS.
    /// </summary>
    public static async Task<List<AccessResult>> SyncAccessAsync(long? onlyMemberId = null)
    {
        var rules = FitCheckinRules.Load();
        var today = DateOnly.FromDateTime(DateTime.Today);
        var wanted = FitDeviceSync.Plan(rules, onlyMemberId, today);
        var results = new List<AccessResult>();
        // An empty plan returns an empty list without contacting any device.
        if (wanted.Count == 0) return results;

        var sdk = Repo.Devices().Where(x => x.Active && !x.IsAdms).ToList();
        foreach (var d in sdk)
        {
            // A device in enrolment is skipped but reported as successful with no changes.
            if (FitDeviceSync.IsEnrolling(d.Id))
            {
                results.Add(new AccessResult(d.Name, true, 0, "Enrolment in progress on the device — synced later"));
                continue;
            }
            // Offline → skipped quickly; tried again on the next sync.
            if (!await DeviceService.ProbeAsync(d)) { results.Add(new AccessResult(d.Name, false, 0, "Offline — not reached; tried again every hour")); continue; }
            // A failure on one device is logged and reported, and the loop goes on to the rest.
            try
            {
                results.Add(await FitDeviceSync.SdkAsync(d, wanted, rules, today));
            }
            catch (Exception x) { results.Add(new AccessResult(d.Name, false, 0, x.Message)); AppLog.Error("Member access sync to " + d.Name + " failed", x); }
        }

        // Fingerprints backed up from a later device are copied back to the earlier reachable
        // devices by syncing those once more.
        var firstOk = results.Where(r => r.Ok).Select(r => r.Device).ToHashSet();
        // Each SDK device adds exactly one result above, so result positions match positions in
        // sdk; the copy-back runs only when a device after the first backed up fingerprints.
        if (rules.FingerSync && sdk.Count > 1 && results.Skip(1).Any(r => r.BackedUp > 0))
        {
            // This is the last device that backed up fingerprints. Take(lastBackupIdx) then re-syncs
            // every device listed before it.
            var lastBackupIdx = results.FindLastIndex(r => r.BackedUp > 0);
            // With three devices where the third backed up, lastBackupIdx is 2 and the first two
            // are synced again, each only if it succeeded the first time and is not enrolling now.
            foreach (var d in sdk.Take(lastBackupIdx).Where(x => firstOk.Contains(x.Name) && !FitDeviceSync.IsEnrolling(x.Id)))
                try
                {
                    var r = await FitDeviceSync.SdkAsync(d, wanted, rules, today);
                    var i = results.FindIndex(x => x.Device == d.Name);
                    // A second pass that changed something adds its changes to the first result
                    // and appends its message; otherwise the first result stands.
                    if (r.Changed > 0) results[i] = results[i] with { Changed = results[i].Changed + r.Changed, Message = results[i].Message + "; then " + r.Message };
                }
                catch (Exception x) { AppLog.Error("Member fingerprint copy to " + d.Name + " failed", x); }
        }

        // ADMS devices are handled after all SDK devices and their copy-back, each with its own
        // error handling.
        foreach (var d in Repo.Devices().Where(x => x.Active && x.IsAdms))
        {
            try { results.Add(FitDeviceSync.Adms(d, wanted, rules, today)); }
            catch (Exception x) { results.Add(new AccessResult(d.Name, false, 0, x.Message)); AppLog.Error("Member access to ADMS " + d.Name + " failed", x); }
        }

        return results;
    }

    /// <summary>Which devices a member has and last synced.</summary>
    public static List<DeviceAccess> AccessOf(long memberId)
    {
        using var conn = Db.Open();
        // Lists access rows only for active devices, ordered by device name.
        return conn.Query<DeviceAccess>(
            """
            SELECT a.device_id, d.name AS device_name, a.enabled, a.synced_at, a.fingers_removed, a.fingers, a.valid_until, a.note, a.faces, a.card, a.has_pin
            FROM fit_device_access a JOIN devices d ON d.id = a.device_id WHERE a.member_id=@memberId AND d.active=1 ORDER BY d.name
            """, new { memberId }).ToList();
    }

    /// <summary>
    /// One row of the AccessOf query: a member's access state on one device.
    /// </summary>
    public sealed class DeviceAccess
    {
        public long DeviceId { get; set; }
        public string DeviceName { get; set; } = "";
        public bool Enabled { get; set; }
        public string SyncedAt { get; set; } = "";
        public bool FingersRemoved { get; set; }
        public int? Fingers { get; set; }
        public string? ValidUntil { get; set; }
        public string? Note { get; set; }
        public int? Faces { get; set; }
        public string? Card { get; set; }
        public bool HasPin { get; set; }
    }
}
