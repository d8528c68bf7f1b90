/*
 * Sets up the Fitness Management web API. MapFitness builds route groups that all share the
 * /api/fit prefix but each use their own authorization policy, then hands them to the Map*
 * registrars. Group's filter refuses every request with 403 while the licence has Fitness off, and
 * turns a FitValidationException into JSON carrying its status code. The fee-settings endpoint
 * stores values as string settings through Repo, and LoadFees reads them back. The dashboard is
 * built from MemberRows, which joins members with their memberships, freezes, accounts and master
 * names.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using DalleVan.Data;
using DalleVan.Services;
using static DalleVan.Web.ApiJson;

namespace DalleVan.Web;

/// <summary>
/// Fitness Management's web API. Everything lives under /api/fit, each group
/// behind its own authorization policy, and answers 403 until the licence
/// turns Fitness on.
/// </summary>
public static partial class FitnessApi
{
    /// <summary>
    /// Re-read from the local clock on each access, so a long-running process moves to the new day
    /// without restarting.
    /// </summary>
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);

    public static void MapFitness(this WebApplication app, RouteGroupBuilder admin)
    {
        // The licence routes go on the admin group, not a Fitness Group, so the Fitness-enabled
        // filter does not block them; otherwise a licence could never be activated while Fitness
        // is off.
        MapLicense(admin);

        var fit = Group(app, "fitness");
        var desk = Group(app, "fitnessDesk");
        var setup = Group(app, "fitnessSetup");
        var cash = Group(app, "fitnessCash");
        var refund = Group(app, "fitnessRefund");

        MapMasters(fit, setup);
        MapMembers(fit, desk, setup);
        MapBilling(fit, cash, refund, setup);
        MapEnquiries(fit, desk, setup);
        MapOperations(desk, setup);
        MapRenewals(fit, desk, setup);
        MapCollections(cash, setup);
        MapCheckins(fit, desk, setup);
        // Each Group call creates a separate group with its own copy of the filter, so the
        // repeated fitnessPayroll and fitnessCoach calls produce independent groups with the same
        // prefix and policy.
        MapTrainers(fit, desk, setup, Group(app, "fitnessPayroll"));
        MapSms(desk, setup);
        MapExpenses(Group(app, "fitnessPayroll"), setup);
        MapPlans(fit, Group(app, "fitnessCoach"));
        MapClasses(fit, desk, setup, Group(app, "fitnessCoach"));
        MapLockers(fit, desk, setup);
        MapShop(fit, desk, cash, setup, Group(app, "fitnessPayroll"));
        MapMarketing(app, fit, desk, cash, setup);
        MapPortalAdmin(fit, desk, setup);
    }

    /// <summary>Every Fitness endpoint sits under /api/fit behind the given policy, is tied to the Fitness licence, and turns a validation failure into the status code it carries.</summary>
    private static RouteGroupBuilder Group(WebApplication app, string policy) => app.MapGroup("/api/fit").RequireAuthorization(policy).AddEndpointFilter(async (ctx, next) =>
    {
        // Checked on every request before the handler runs, so a licence change takes effect on
        // the next call.
        if (!AppSettings.Current.FitnessEnabled)
            return Results.Json(new { error = "Fitness Management isn't enabled on this licence." }, statusCode: 403);
        // Only FitValidationException is turned into a response here; any other exception leaves
        // the filter unchanged.
        try { return await next(ctx); }
        catch (FitValidationException e) { return Results.Json(new { error = e.Message }, statusCode: e.Status); }
    });

    private static void MapLicense(RouteGroupBuilder admin)
    {
        admin.MapPost("/license/activate", async (ActivateBody b) =>
        {
            // A missing key is sent as an empty string, and a LicenseException is rethrown as an
            // ApiException.
            try { return Results.Ok(LicenseView.Of(await LiteLicense.ActivateAsync(b.Key ?? ""))); }
            catch (LicenseException e) { throw new ApiException(e.Message); }
        });
        // Returns the check-in outcome together with a fresh evaluation of the current licence.
        admin.MapPost("/license/check", async () =>
            Results.Ok(new { active = await LiteLicense.CheckInAsync(), license = LicenseView.Of(LiteLicense.Evaluate()) }));
    }

    // ==================== masters ====================

    private static void MapMasters(RouteGroupBuilder read, RouteGroupBuilder setup)
    {
        read.MapGet("/m/{key}", (string key) => Results.Ok(FitMasters.List(key)));
        // POST passes id 0 where PUT passes the route id, so the same Save call handles both
        // creating and updating.
        setup.MapPost("/m/{key}", (string key, JsonElement body) => Results.Ok(FitMasters.Save(key, 0, body)));
        setup.MapPut("/m/{key}/{id:long}", (string key, long id, JsonElement body) => Results.Ok(FitMasters.Save(key, id, body)));
        setup.MapDelete("/m/{key}/{id:long}", (string key, long id) => { FitMasters.Delete(key, id); return Results.Ok(); });

        // Gathers every dropdown list the forms need into one response; nextMemberNo is computed
        // fresh for each request.
        read.MapGet("/options", () => Results.Ok(new
        {
            genders = FitMasters.Genders, timings = FitMasters.Timings, packageTimings = FitMasters.PackageTimings,
            durationUnits = FitMasters.DurationUnits, categories = FitMasters.Categories, feeKinds = FitMasters.FeeKinds,
            feePer = FitMasters.FeePer, discountKinds = FitMasters.DiscountKinds, appliesTo = FitMasters.AppliesTo,
            fineTypes = FineTypes, conditions = FitMembers.Conditions, goals = FitMembers.GoalList,
            idTypes = FitMembers.IdTypes, bloodGroups = FitMembers.BloodGroups,
            nextMemberNo = FitMembers.NextMemberNo(),
        }));

        read.MapGet("/fee-settings", () => Results.Ok(LoadFees()));
        // Choice fields and negative amounts are rejected outright, while out-of-range counts are
        // silently clamped further down.
        setup.MapPut("/fee-settings", (FeeSettings b) =>
        {
            if (!FineTypes.Contains(b.LateFineType)) throw new ApiException("Late fine type must be None, Flat or Per day.");
            if (b.LateFineAmount < 0) throw new ApiException("Late fine can't be negative.");
            if (b.CancelFeeType is not ("None" or "Flat" or "Percent")) throw new ApiException("Cancellation fee must be None, Flat or Percent.");
            // A Percent fee is capped at 100, but a Flat fee has no upper limit.
            if (b.CancelFeeAmount < 0 || (b.CancelFeeType == "Percent" && b.CancelFeeAmount > 100)) throw new ApiException("Cancellation fee is out of range.");
            if (b.TransferFee < 0) throw new ApiException("Transfer fee can't be negative.");
            // The with-copy keeps the validated fields and overrides the clamped ones; for example
            // MaxInstallments 20 is stored as 12 and 0 as 1. LateFineAmount is rounded to two
            // decimals, but CancelFeeAmount and TransferFee are stored unrounded.
            var fees = b with
            {
                MaxInstallments = Math.Clamp(b.MaxInstallments, 1, 12),
                LateFineAmount = Math.Round(b.LateFineAmount, 2),
                FineAfterDays = Math.Clamp(b.FineAfterDays, 0, 365),
                ExpiryGraceDays = Math.Clamp(b.ExpiryGraceDays, 0, 90),
                ReminderDays1 = Math.Clamp(b.ReminderDays1, 0, 60),
                ReminderDays2 = Math.Clamp(b.ReminderDays2, 0, 60),
                ReminderDays3 = Math.Clamp(b.ReminderDays3, 0, 60),
                MaxFreezeDays = Math.Clamp(b.MaxFreezeDays, 0, 365),
            };
            // The flag is stored as "1" or "0", which is the form LoadFees compares against.
            Repo.SetSetting("fit_installments", fees.InstallmentsAllowed ? "1" : "0");
            Repo.SetSetting("fit_max_installments", fees.MaxInstallments.ToString());
            Repo.SetSetting("fit_fine_type", fees.LateFineType);
            // Amounts are written in invariant culture so LoadFees, which parses them in invariant
            // culture, reads them back the same way on any server locale.
            Repo.SetSetting("fit_fine_amount", fees.LateFineAmount.ToString(CultureInfo.InvariantCulture));
            Repo.SetSetting("fit_fine_after_days", fees.FineAfterDays.ToString());
            Repo.SetSetting("fit_expiry_grace_days", fees.ExpiryGraceDays.ToString());
            // The three reminder offsets are stored as one comma-separated value, which LoadFees
            // splits back apart.
            Repo.SetSetting("fit_reminder_days", $"{fees.ReminderDays1},{fees.ReminderDays2},{fees.ReminderDays3}");
            Repo.SetSetting("fit_max_freeze_days", fees.MaxFreezeDays.ToString());
            Repo.SetSetting("fit_cancel_fee_type", fees.CancelFeeType);
            Repo.SetSetting("fit_cancel_fee_amount", fees.CancelFeeAmount.ToString(CultureInfo.InvariantCulture));
            Repo.SetSetting("fit_transfer_fee", fees.TransferFee.ToString(CultureInfo.InvariantCulture));
            // The response is re-read rather than echoed, so it shows what was actually stored,
            // including the last four fields that LoadFees takes from FitOpsRules.Load.
            return Results.Ok(LoadFees());
        });

        read.MapGet("/dashboard", () =>
        {
            // Member rows are built once and reused for every member-based count below.
            var members = MemberRows();
            var soon = ExpiringDays();
            // collectionsToday sums only Valid payments for today's date. expiringSoon counts
            // Active members whose DaysLeft is at or below the window from ExpiringDays.
            // followupsDue compares yyyy-MM-dd strings ordinally, which sorts them like dates, so
            // overdue follow-ups count as well as today's. newThisMonth matches JoinDate by its
            // yyyy-MM prefix.
            return Results.Ok(new
            {
                counts = new
                {
                    packages = FitMasters.Count("types"), plans = FitMasters.Count("packages"),
                    trainers = FitMasters.Count("trainers"), batches = FitMasters.Count("batches"),
                    feeHeads = FitMasters.Count("fees"), discounts = FitMasters.Count("discounts"),
                    paymentModes = FitMasters.Count("payment-modes"), leadSources = FitMasters.Count("lead-sources"),
                    measurements = FitMasters.Count("measurements"),
                },
                // KPI strip
                expiringDays = soon,
                kpi = new
                {
                    collectionsToday = FitBilling.Payments(Today.ToString("yyyy-MM-dd"), Today.ToString("yyyy-MM-dd"))
                        .Where(p => p.Status == "Valid").Sum(p => p.Amount),
                    activeNow = members.Count(r => r.Status == "Active"),
                    expiringSoon = members.Count(r => r.Status == "Active" && r.DaysLeft <= soon),
                    checkinsToday = FitCheckins.List(Today.ToString("yyyy-MM-dd"), Today.ToString("yyyy-MM-dd")).Count(k => k.Result == "Allowed"),
                    enquiriesToday = FitEnquiries.List().Count(e => e.Date == Today.ToString("yyyy-MM-dd")),
                    totalDue = Math.Round(members.Sum(r => r.Due), 2),
                },
                remindersPending = FitExpiry.Reminders("Pending").Count,
                followupsDue = FitEnquiries.List().Count(e => e.IsOpen && e.NextFollowup != null && string.CompareOrdinal(e.NextFollowup, Today.ToString("yyyy-MM-dd")) <= 0),
                totalMembers = members.Count,
                newThisMonth = members.Count(r => r.JoinDate.StartsWith(DateTime.Today.ToString("yyyy-MM"))),
            });
        });
    }

    private static FeeSettings LoadFees()
    {
        // Falls back to the default when the stored value is missing or does not parse as an
        // integer.
        int I(string key, int def) => int.TryParse(Repo.Setting(key, def.ToString()), out var n) ? n : def;
        // Entries that don't parse become 0, and three zeros are appended so indexes 0 to 2 always
        // exist; for example "5,x" gives 5, 0, 0, 0, 0.
        var reminders = Repo.Setting("fit_reminder_days", "7,3,1").Split(',').Select(x => int.TryParse(x, out var n) ? n : 0)
            .Concat(new int[3]).ToArray();
        // The first fields come from fit_* settings, but freeze, cancellation and transfer values
        // come from FitOpsRules.Load, which is called once for each of them.
        return new FeeSettings(Repo.Setting("fit_installments", "0") == "1", I("fit_max_installments", 2),
            Repo.Setting("fit_fine_type", "None"),
            double.TryParse(Repo.Setting("fit_fine_amount", "0"), NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 0, I("fit_fine_after_days", 0),
            I("fit_expiry_grace_days", 0), reminders[0], reminders[1], reminders[2],
            FitOpsRules.Load().MaxFreezeDays, FitOpsRules.Load().CancelFeeType,
            FitOpsRules.Load().CancelFeeAmount, FitOpsRules.Load().TransferFee);
    }

    private static int ExpiringDays()
    {
        var fees = LoadFees();
        // The dashboard window is the largest reminder offset, never below 1; settings of 7,3,1
        // give 7, and 0,0,0 gives 1.
        return fees is null ? 7 : Math.Max(new[] { fees.ReminderDays1, fees.ReminderDays2, fees.ReminderDays3 }.Max(), 1);
    }

    /// <summary>
    /// Loads memberships, master names, accounts, freezes and grace days once, then resolves each
    /// member from these in-memory lookups.
    /// </summary>
    private static List<MemberRow> MemberRows()
    {
        var today = Today;
        // A lookup returns an empty sequence for a member with no memberships, so those members
        // still produce a row.
        var byMember = FitMembers.Memberships().ToLookup(m => m.MemberId);
        var trainers = FitMasters.List("trainers").ToDictionary(t => (long)t["id"]!, t => (string)t["name"]!);
        var batches = FitMasters.List("batches").ToDictionary(b => (long)b["id"]!, b => (string)b["name"]!);
        var accounts = FitBilling.Accounts();
        // Freezes are grouped by membership id, which is how StatusOf receives them.
        var freezes = FitMembershipOps.Freezes().ToLookup(f => f.MembershipId);
        var grace = FitExpiry.GraceDays();
        return FitMembers.Members().Select(m =>
        {
            // StatusOf returns the member's status and the membership shown on the row, which may
            // be null.
            var (status, ms) = FitMembers.StatusOf(m, byMember[m.Id], today, freezes, grace);
            // Days left is End minus the later of today and the day before Start, so a future
            // membership counts its full length: a start 10 days ahead with a 30-day span gives
            // 30. Remaining sessions are given only for session-limited memberships. A trainer or
            // batch id missing from the masters gives a null name. Due and Credit fall back to 0
            // when the member has no account.
            return new MemberRow(m.Id, m.MemberNo, m.Name, m.Gender, m.Phone, m.Email, m.JoinDate, m.Active,
                FitMembers.HasPhoto(m.Id), status, ms?.Id, ms?.PackageName, ms?.StartDate, ms?.EndDate,
                ms is null ? null : ms.End.DayNumber - Math.Max(today.DayNumber, ms.Start.DayNumber - 1),
                ms?.Sessions is { } s ? s - ms.SessionsUsed : null,
                ms?.TrainerId is { } tid ? trainers.GetValueOrDefault(tid) : null,
                ms?.BatchId is { } bid ? batches.GetValueOrDefault(bid) : null,
                byMember[m.Id].Count(x => x.Counts), accounts.GetValueOrDefault(m.Id)?.Due ?? 0, accounts.GetValueOrDefault(m.Id)?.Credit ?? 0);
        }).ToList();
    }
}
