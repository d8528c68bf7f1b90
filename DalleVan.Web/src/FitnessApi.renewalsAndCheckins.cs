using System.Data;
using System.Net.NetworkInformation;
using System.Security.Claims;
using System.Security.Cryptography;
using Dapper;
using DalleVan.Data;
using DalleVan.Services;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Diagnostics;

namespace DalleVan.Web;

public static partial class FitnessApi
{
    // Queue a device sync for these members and pass the result through.
    static T Devices<T>(T result, params long[] memberIds) { FitDeviceQueue.Request(memberIds); return result; }

    // Every renewal lever in one place. Looking at the list runs the
    // expiry pass first.
    static void MapRenewals(RouteGroupBuilder read, RouteGroupBuilder desk,
        RouteGroupBuilder setup)
    {
        read.MapGet("/renewals/reminders", (string? status) =>
        {
            // The expiry pass runs before the list is read, so reminders for memberships that
            // lapsed today are included.
            FitExpiry.Run(Today);
            // A blank status or "All" means no status filter.
            return Results.Ok(FitExpiry.Reminders(
                string.IsNullOrWhiteSpace(status) || status == "All" ? null : status));
        });
        read.MapGet("/renewals/settings", () => Results.Ok(new { templates = FitExpiry.Templates(), graceDays = FitExpiry.GraceDays(), reminderDays = FitExpiry.ReminderDays() }));

        // Done and skip close the same reminder, differing only in the status recorded.
        desk.MapPost("/renewals/reminders/done", (FitReminderAction a, HttpContext ctx) => Results.Ok(new { closed = FitExpiry.Close(a, "Done", User(ctx)) }));
        desk.MapPost("/renewals/reminders/skip", (FitReminderAction a, HttpContext ctx) => Results.Ok(new { closed = FitExpiry.Close(a, "Skipped", User(ctx)) }));
        desk.MapPost("/renewals/run", () => Results.Ok(new { ran = FitExpiry.Run(Today) }));
        setup.MapPut("/renewals/templates", (FitTemplates t) => Results.Ok(FitExpiry.SaveTemplates(t)));
    }

    /// <summary>Collections and daily closing: what each day came to, and
    /// the locking of the days already agreed.</summary>
    static void MapCollections(RouteGroupBuilder cash, RouteGroupBuilder setup)
    {
        cash.MapGet("/collections/day", (string? date) => Results.Ok(FitCollections.Day(date)));
        cash.MapGet("/collections/days", (string from, string to) => Results.Ok(FitCollections.Days(from, to)));
        cash.MapGet("/collections/month", (string from, string to) => Results.Ok(FitCollections.Month(from, to)));
        cash.MapGet("/fiscal-years", () => Results.Ok(Repo.FiscalYears()));
        cash.MapPost("/collections/close", (FitCloseRequest r, HttpContext ctx) => Results.Ok(FitCollections.Close(r, User(ctx))));
        setup.MapPost("/collections/reopen", (ReopenBody b, HttpContext ctx) => { FitCollections.Reopen(b.Date, User(ctx)); return Results.Ok(new { reopened = b.Date }); });
    }

    /// <summary>Check-ins: the log, the entry rules, and the members'
    /// access at the fingerprint machines.</summary>
    static void MapCheckins(RouteGroupBuilder read, RouteGroupBuilder desk,
        RouteGroupBuilder setup)
    {
        // The log, optionally narrowed to dates and a member.
        read.MapGet("/checkins", (string? from, string? to, long? memberId) =>
        {
            // Pending machine punches are turned into check-ins first, so the log includes them.
            FitCheckins.ProcessPunches();
            return Results.Ok(FitCheckins.List(from, to, memberId));
        });
        read.MapGet("/checkins/report", (string? from, string? to)
            => Results.Ok(FitCheckins.Report(from, to)));
        // Members who have stopped coming — so staff can chase them.
        read.MapGet("/checkins/inactive", (int? days) =>
        {
            FitCheckinRules rules = FitCheckinRules.Load(); var members = MemberRows()
                .Select(r => (r.Id, r.MemberNo, r.Name, r.Phone, r.Status, r.PackageName, r.JoinDate));
            // An explicit days value replaces the rule's threshold and is not clamped here.
            return Results.Ok(new { threshold = days ?? rules.InactiveDays, members = FitCheckins.Inactive(days ?? rules.InactiveDays, members, Today) });
        });

        // Whether a member may come in today.
        read.MapGet("/checkins/gate", (long memberId) =>
            Results.Ok(FitCheckins.Evaluate(memberId, Today)));
        read.MapGet("/checkin-rules", () => Results.Ok(FitCheckinRules.Load()));

        desk.MapPost("/checkins", (CheckinBody b, HttpContext ctx) =>
        {
            // An override from a user failing CanGiveSpecial is refused before anything is
            // recorded.
            if (b.Override && !CanGiveSpecial(ctx.User))
                throw new FitValidationException(
                    "Only an Admin or Manager can let a refused member in.", 403);
            // The overriding user is stored only when Override is set, and null otherwise.
            var (row, duplicate) = FitCheckins.Record(
                b.MemberId, DateTime.Now, "Desk", User(ctx),
                null, null, b.Override ? User(ctx) : null);
            // The gate is evaluated after recording, so it reflects this check-in.
            return Results.Ok(new { checkin = row, duplicate,
                gate = FitCheckins.Evaluate(b.MemberId, Today) });
        });

        // Turn the punches the machines hold into check-ins.
        desk.MapPost("/checkins/process", () =>
            Results.Ok(new { count = FitCheckins.ProcessPunches() }));

        // Drop one line — for a correction, like an operator editing the log.
        setup.MapDelete("/checkins/{id:long}",
            (long id) => { FitCheckins.Delete(id); return Results.Ok(new { deleted = id }); });

        // Give the member a device PIN and push their access to the machines.
        desk.MapPost("/members/{id:long}/enrol", async (long id) =>
        {
            if (FitMembers.Member(id) == null)
                throw new FitValidationException("Member not found.", 404);
            // The PIN is assigned before the sync, so the sync pushes the new PIN.
            long pin = FitCheckins.AssignPin(id);
            var results = await FitCheckins.SyncAccessAsync(id);
            return Results.Ok(new { pin, results });
        });

        // Whether this member has anything stored at the machines.
        read.MapGet("/members/{id:long}/has-samples", (long id) =>
        {
            using var con = Db.Open();
            var pin = con.ExecuteScalar<long?>(
                "SELECT device_pin FROM fit_members WHERE id=@id", new { id });
            // The pin is only turned to text when it is non-null, because && skips the query
            // otherwise. Any matching row in any of the four tables counts as stored samples.
            bool has = pin != null && con.ExecuteScalar<int>(
                @"SELECT (SELECT COUNT(*) FROM device_templates WHERE pin=@ps) + (SELECT COUNT(*) FROM device_biodata WHERE pin=@ps)
     + (SELECT COUNT(*) FROM fit_device_access WHERE member_id=@id AND (fingers > 0 OR faces > 0 OR card IS NOT NULL OR has_pin = 1))
     + (SELECT COUNT(*) FROM device_users WHERE pin=@ps AND (fp_count > 0 OR face_count > 0 OR card IS NOT NULL OR COALESCE(password, '') <> ''))",
                new { id, ps = pin.ToString() }) > 0;
            return Results.Ok(new { hasSamples = has, pin });
        });

        // The machines, and enrol into one specific machine.
        read.MapGet("/enrol-devices", () => Results.Ok(Repo.Devices()
            .Where(d => d.Active).Select(d => new { d.Id, d.Name, d.Mode, d.LinkStatus })));
        desk.MapPost("/members/{id:long}/device-enrol", async (long id, FitDeviceSync.EnrolRequest r, HttpContext ctx)
            => Results.Ok(await FitDeviceSync.EnrolAsync(id, r, User(ctx))));
        desk.MapPost("/members/{id:long}/device-refresh", async (long id)
            => Results.Ok(await FitCheckins.SyncAccessAsync(id)));

        // Forget the member's fingers, then reapply their access.
        setup.MapDelete("/members/{id:long}/fingers", async (long id) =>
        {
            var m = FitMembers.Member(id) ?? throw new FitValidationException("Member not found.", 404);
            long pin = m.DevicePin ?? throw new FitValidationException("The member has no Device ID.", 400);
            // Fingers are forgotten before the sync, so the reapplied access no longer carries
            // them.
            int removed = FitDeviceSync.ForgetFingers(pin);
            var results = await FitCheckins.SyncAccessAsync(id);
            return Results.Ok(new { removed, results });
        });
        setup.MapPut("/members/{id:long}/device-pin", (long id, PinBody b) =>
        { FitCheckins.SetPin(id, b.Pin); return Results.Ok(new { pin = b.Pin }); });
        setup.MapPost("/device-access/sync", async () =>
            Results.Ok(await FitCheckins.SyncAccessAsync(null)));

        setup.MapPut("/checkin-rules", (CheckinRulesBody b) =>
        {
            // This is checked before any setting is written, so a bad start saves nothing.
            if (b.PinStart < 1) throw new FitValidationException("Member PIN range must start at 1 or more.", 400);
            Repo.SetSetting("fit_pin_start", b.PinStart.ToString());
            // Out-of-range values are pulled to the limits, not refused. For example, 2 is stored
            // as 5 and 1000 as 720.
            Repo.SetSetting("fit_visit_gap_minutes", Math.Clamp(b.VisitGapMinutes, 5, 720).ToString());
            // Kept between 3 and 365 days. For example, 0 is stored as 3.
            Repo.SetSetting("fit_inactive_days", Math.Clamp(b.InactiveDays, 3, 365).ToString());
            Repo.SetSetting("fit_block_on_device", b.BlockOnDevice ? "1" : "0");
            Repo.SetSetting("fit_remove_fingers", b.RemoveFingers ? "1" : "0");
            Repo.SetSetting("fit_finger_sync", b.FingerSync ? "1" : "0");
            // Switching the rule back on clears every machine's own opt-out.
            if (b.DeviceValidDate && Repo.Setting("fit_device_valid_date", "1") != "1")
                using (var con = Db.Open())
                    con.Execute("UPDATE devices SET no_valid_date=0");
            // This write must come after the check above, which compares against the stored value.
            // Writing first would hide the switch from off to on. A missing setting reads as "1",
            // so it never triggers the reset.
            Repo.SetSetting("fit_device_valid_date", b.DeviceValidDate ? "1" : "0");
            return Results.Ok(FitCheckinRules.Load());
        });
    }

    /// <summary>The trainer a PT session is logged for: null for the front
    /// desk, the linked trainer's id for a trainer, refused otherwise.</summary>
    static long? PtScope(HttpContext ctx)
    {
        var u = ctx.User;
        // The desk roles are checked first, so a user who is both desk and trainer logs sessions
        // unscoped (null).
        if (Roles.FitnessDesk.Any(u.IsInRole)) return null;
        if (u.IsInRole("trainer"))
        {
            // A trainer login with no linked trainer is refused with 403 rather than falling back
            // to unscoped.
            return FitTrainers.TrainerOf(User(ctx))?.Id
                ?? throw new FitValidationException("Your login isn't linked to a trainer yet (Master Setup → Trainers → Login).", 403);
        }
        throw new FitValidationException("Only the front desk or the trainer can log PT sessions.", 403);
    }
}
