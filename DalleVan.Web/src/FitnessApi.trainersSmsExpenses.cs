/*
 * Registers the fitness module's trainer, personal-training session, SMS and expense endpoints on
 * route groups that the caller builds, one group per access level (read, desk, setup, payroll).
 * Most handlers check the input and the caller's scope, then hand the work to FitTrainers, FitSms
 * or FitExpenses and wrap the result in a 200 response. Rejections are thrown as
 * FitValidationException, which carries a message and a status code. Callers in the trainer role
 * are narrowed to their own trainer record through TrainerOf before any data is read. The SMS test
 * and run endpoints send messages straight away and also write to the fit_sms queue table.
 */
using System.Security.Claims;
using System.Text.Json;
using Dapper;
using DalleVan.Data;
using DalleVan.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DalleVan.Web;

public static partial class FitnessApi
{
    #region Payroll & trainers (Fitness only)

    /// <summary>
    /// The group a route is mapped on decides who may call it. Trainer self-service and session
    /// logging go on read, assigning trainers goes on desk, money goes on payroll, and rule edits
    /// and payout deletes go on setup.
    /// </summary>
    private static void MapTrainers(RouteGroupBuilder read, RouteGroupBuilder desk, RouteGroupBuilder setup, RouteGroupBuilder payroll)
    {
        // The trainer's own portal (role trainer) — scoped to themselves.
        read.MapGet("/trainers/me", (HttpContext ctx) =>
        {
            // A login with no linked trainer gets a 404 here rather than an empty portal.
            var t = FitTrainers.TrainerOf(User(ctx)) ?? throw new FitValidationException("Your login isn't linked to a trainer.", 404);
            var (f, to) = FitTrainers.CurrentMonth();
            // The month bounds are passed on as yyyy-MM-dd strings, the same form the from/to
            // query parameters use elsewhere.
            var (df, dt) = (f.ToString("yyyy-MM-dd"), to.ToString("yyyy-MM-dd"));
            // Commission is asked for with this trainer's id only, so FirstOrDefault returns their
            // single row, or null if there is none.
            return Results.Ok(new
            {
                trainer = new { t.Id, t.Name },
                members = FitTrainers.MyMembers(t.Id),
                sessions = FitTrainers.Sessions(df, dt, trainerId: t.Id),
                commission = FitTrainers.Commission(df, dt, t.Id).FirstOrDefault() // own tier shown — own money only
            });
        });
        read.MapGet("/trainers/{id:long}/members", (long id, HttpContext ctx) =>
        {
            // Only the trainer role is restricted here; other roles on the read group can list any
            // trainer's members.
            if (ctx.User.IsInRole("trainer") && FitTrainers.TrainerOf(User(ctx))?.Id != id)
                throw new FitValidationException("You can only see your own members.", 403);
            return Results.Ok(FitTrainers.MyMembers(id));
        });
        // Sessions: a trainer sees only their own; the desk sees all (+ filter by trainer/member).
        read.MapGet("/pt-sessions", (string from, string to, long? trainerId, long? memberId, HttpContext ctx) =>
        {
            // This overwrites any trainerId the caller sent. A trainer with no linked record gets
            // -1 rather than null, because null is what the desk path passes when it wants no
            // trainer filter.
            if (ctx.User.IsInRole("trainer")) trainerId = FitTrainers.TrainerOf(User(ctx))?.Id ?? -1;
            return Results.Ok(FitTrainers.Sessions(from, to, trainerId, memberId));
        });
        // Id 0 makes Log create a session, and the PUT below passes a real id to update one.
        // PtScope bounds which trainer's sessions may be written.
        read.MapPost("/pt-sessions", (FitPtBody b, HttpContext ctx) => Results.Ok(FitTrainers.Log(0, b, User(ctx), PtScope(ctx))));
        read.MapPut("/pt-sessions/{id:long}", (long id, FitPtBody b, HttpContext ctx) => Results.Ok(FitTrainers.Log(id, b, User(ctx), PtScope(ctx))));
        read.MapDelete("/pt-sessions/{id:long}", (long id, HttpContext ctx) =>
        {
            FitTrainers.DeleteSession(id, PtScope(ctx));
            return Results.Ok(new { id });
        });

        // Who trains whom (Front Desk, per member).
        desk.MapPut("/memberships/{id:long}/trainer", (long id, TrainerBody b) =>
        {
            // The id is the membership id, not the member id, so one member can have a different
            // trainer on each membership.
            FitTrainers.SetTrainer(id, b.TrainerId);
            return Results.Ok(new { id, trainerId = b.TrainerId });
        });

        // Commission per trainer per month (Payroll.View, manager-only) + pay-out ledger.
        payroll.MapGet("/trainers/commission", (string from, string to) => Results.Ok(FitTrainers.Commission(from, to)));
        payroll.MapGet("/trainers/performance", (string from, string to) => Results.Ok(FitTrainers.Performance(from, to)));
        payroll.MapGet("/trainers/payouts", (long? trainerId) => Results.Ok(FitTrainers.Payouts(trainerId)));
        payroll.MapPost("/trainers/payouts", (FitPayoutBody b, HttpContext ctx) =>
        {
            FitTrainers.Pay(b, User(ctx));
            return Results.Ok(new { b.Amount });
        });
        payroll.MapGet("/trainers/commission-rules", () => Results.Ok(FitTrainers.Rules()));
        // Rules can be read with payroll access, but saving them needs setup.
        setup.MapPut("/trainers/commission-rules", (FitCommissionRules r) => Results.Ok(FitTrainers.SaveRules(r)));
        // Remove a mistaken payment.
        setup.MapDelete("/trainers/payouts/{id:long}", (long id) =>
        {
            FitTrainers.DeletePayout(id);
            return Results.Ok(new { id });
        });
    }

    #endregion

    #region SMS

    private static void MapSms(RouteGroupBuilder desk, RouteGroupBuilder setup)
    {
        // A blank status or "All" becomes null, which means no status filter.
        desk.MapGet("/sms", (string from, string to, string? status) =>
            Results.Ok(FitSms.List(from, to, string.IsNullOrWhiteSpace(status) || status == "All" ? null : status)));

        desk.MapGet("/sms/summary", () =>
        {
            // Queued and failed are counted across all dates because from/to are null. Usage
            // counts only today's Sent and DryRun rows, summed by parts, so messages of 1 and 3
            // parts give usedToday = 4.
            var cfg = FitSms.Config();
            var queued = FitSms.List(null, null, "Queued").Count;
            var failed = FitSms.List(null, null, "Failed").Count;
            var used = FitSms.List(Today.ToString("yyyy-MM-dd"), Today.ToString("yyyy-MM-dd"))
                .Where(s => s.Status == "Sent" || s.Status == "DryRun")
                .Sum(s => s.Parts);
            return Results.Ok(new { provider = cfg.Provider, queued, failed, usedToday = used });
        });

        // A missing Ids list is treated as empty instead of failing.
        desk.MapPost("/sms/retry", (IdsBody b) => Results.Ok(new { retried = FitSms.Retry(b.Ids ?? []) }));
        desk.MapPost("/sms/cancel", (IdsBody b) => Results.Ok(new { cancelled = FitSms.Cancel(b.Ids ?? []) }));

        // One-off send to a member (e.g. from a renewal/follow-up context).
        desk.MapPost("/sms/member", (MemberSmsBody b, HttpContext ctx) =>
        {
            var m = FitMembers.Member(b.MemberId) ?? throw new FitValidationException("Member not found.", 404);
            if (string.IsNullOrWhiteSpace(b.Text)) throw new FitValidationException("Write the message.");
            if (FitSms.Config().Provider == "None") throw new FitValidationException("Set up the SMS gateway first (Messages → Gateway).");
            // Sending is blocked before anything is queued if the stored phone does not normalize.
            if (FitSms.NormalizePhone(m.Phone) == null) throw new FitValidationException($"{m.Name}'s mobile number isn't a valid Nepali mobile.");
            FitSms.Queue(m.Id, m.Phone, b.Text.Trim(), "Manual", user: User(ctx));
            // Parts is worked out from the same trimmed text that was queued.
            return Results.Ok(new { queued = 1, parts = FitSms.Parts(b.Text.Trim()) });
        });

        setup.MapGet("/sms/config", () => Results.Ok(FitSms.PublicConfig()));
        setup.MapPut("/sms/config", (FitSmsConfig c) => Results.Ok(FitSms.SaveConfig(c)));
        setup.MapGet("/sms/balance", async () => Results.Ok(new { balance = await FitSms.BalanceAsync() }));
        setup.MapPost("/sms/test", async (TestSmsBody b) =>
        {
            // The normalized number is used both for the send and for the log row.
            var to = FitSms.NormalizePhone(b.Phone) ?? throw new FitValidationException("Enter a valid Nepali mobile number (98XXXXXXXX).");
            var cfg = FitSms.Config();
            if (cfg.Provider == "None") throw new FitValidationException("Choose a provider and save first.");
            var text = string.IsNullOrWhiteSpace(b.Text) ? $"Test message from {AppSettings.Current.CompanyName} (dalleVan)." : b.Text.Trim();
            // DryRun never calls the gateway; it returns a fixed success so the test can run
            // without a provider.
            var (ok, response) = cfg.Provider == "DryRun"
                ? (true, "Dry run — not sent")
                : await FitSms.SendAsync(cfg, to, text);
            // Queue only adds the row. The UPDATE below writes the result onto the row with the
            // highest id, expected to be the one just added, so the test shows up in the log
            // already finished.
            FitSms.Queue(null, to, text, "Test");
            using (var conn = Db.Open())
                conn.Execute("UPDATE fit_sms SET status=@st, response=@resp, attempts=1, sent_at=datetime('now','localtime') WHERE id=(SELECT MAX(id) FROM fit_sms)",
                    new { st = ok ? (cfg.Provider == "DryRun" ? "DryRun" : "Sent") : "Failed", resp = response });
            return Results.Ok(new { ok, response });
        });

        setup.MapPost("/sms/bulk", (FitBulkRequest r, HttpContext ctx) =>
        {
            // Only active members are passed in, and FitSms.Bulk works from this list together
            // with the request.
            var all = MemberRows().Where(m => m.Active).Select(m =>
                new FitSms.BulkTarget(m.Id, m.Name, m.MemberNo, m.Phone, m.Status)).ToList();
            return Results.Ok(FitSms.Bulk(r, all, User(ctx)));
        });

        // Run now — catch-up for the daily triggers + send whatever's queued.
        setup.MapPost("/sms/run", async (bool? force) =>
        {
            // force=true clears the fit_sms_last_auto setting before the daily triggers run.
            if (force == true) Repo.SetSetting("fit_sms_last_auto", "");
            // Before SendHour the run time is moved up to today at SendHour. With SendHour 9, a
            // call at 07:30 runs as 09:00, while a call at 14:10 uses the real time.
            var now = DateTime.Now.Hour < FitSms.Config().SendHour ? DateTime.Today.AddHours(FitSms.Config().SendHour) : DateTime.Now;
            // Queued is the combined count from the SMS and marketing triggers, and only then is
            // the queue processed.
            var queued = FitSms.RunDaily(now) + FitMarketing.RunDaily(now);
            var (sent, failed) = await FitSms.ProcessQueueAsync(true);
            return Results.Ok(new { queued, sent, failed });
        });
    }

    #endregion

    #region Other expenses / P&L (Fitness only)

    // Money out that isn't equipment or salary. No delete (voidable, reason).
    private static void MapExpenses(RouteGroupBuilder payroll, RouteGroupBuilder setup)
    {
        payroll.MapGet("/expenses", (string from, string to) => Results.Ok(FitExpenses.List(from, to)));
        payroll.MapPost("/expenses", (FitExpenseBody b, HttpContext ctx) => Results.Ok(FitExpenses.Save(0, b, User(ctx))));
        payroll.MapPut("/expenses/{id:long}", (long id, FitExpenseBody b, HttpContext ctx) => Results.Ok(FitExpenses.Save(id, b, User(ctx))));
        setup.MapPost("/expenses/{id:long}/void", (long id, ReasonBody b, HttpContext ctx) => Results.Ok(FitExpenses.Void(id, b.Reason, User(ctx))));
        payroll.MapGet("/expenses/{id:long}/doc", (long id) =>
        {
            var path = FitExpenses.DocFile(id);
            // The content type follows the extension: .pdf gives application/pdf and anything else
            // is served as image/png. The whole file is read into memory.
            return path == null ? Results.NotFound() : Results.File(File.ReadAllBytes(path), path.EndsWith(".pdf") ? "application/pdf" : "image/png");
        });
        payroll.MapPost("/expenses/{id:long}/doc", async (long id, IFormFile file) =>
        {
            // The limit is 8 × 1024 × 1024 = 8,388,608 bytes, checked before the stream is opened.
            if (file.Length > 8 * 1024 * 1024) throw new FitValidationException("The file must be 8 MB or smaller.");
            await using var stream = file.OpenReadStream();
            // SetDoc signals an unsupported file with ArgumentException, which is turned into a
            // user-facing 400-style message here.
            try { FitExpenses.SetDoc(id, stream); }
            catch (ArgumentException) { throw new FitValidationException("Upload a PDF or a photo of the bill."); }
            return Results.Ok(new { id });
        }).DisableAntiforgery();
        payroll.MapGet("/pnl", (string from, string to) => Results.Ok(FitExpenses.Pnl(from, to)));
    }

    #endregion

    // --- Scoping helpers ---

    /// Which trainer's data the caller may touch: null = the whole desk, else that one trainer.
    private static long? CoachScope(HttpContext ctx)
    {
        // Any desk role returns null, meaning every trainer's data.
        if (Roles.FitnessDesk.Any(ctx.User.IsInRole)) return null;
        // A non-desk caller with no linked trainer is refused with 403 rather than given an empty
        // scope.
        var t = FitTrainers.TrainerOf(User(ctx)) ?? throw new FitValidationException("Your login isn't linked to a trainer yet (Master Setup → Trainers → Login).", 403);
        return t.Id;
    }
}
