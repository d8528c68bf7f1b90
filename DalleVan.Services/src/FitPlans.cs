namespace DalleVan.Services;

using System.Data;
using Microsoft.Data.Sqlite;
using Dapper;
using DalleVan.Core;
using DalleVan.Data;

/// <summary>
/// Workout and diet plans. A plan is either a reusable *template*
/// (<c>fit_plans.member_id IS NULL</c>) that any trainer with the right rights can assign, or a plan
/// assigned to one member. Assigning a copy of a template never links them — the member gets their
/// own plan row with a <c>template_id</c> back-reference for lineage only, so editing or deleting
/// the template later leaves every existing assignment alone. Who may do what is decided by the
/// caller; this layer only validates and stores.
/// </summary>
public static class FitPlans
{
    /// <summary>The plan kinds we accept.</summary>
    public static readonly string[] Kinds = { "Workout", "Diet" };

    /// <summary>Experience levels shared by plans and members.</summary>
    public static readonly string[] Levels = { "Beginner", "Intermediate", "Advanced" };

    /// <summary>The meal buckets of a diet plan, in the order a day is usually eaten.</summary>
    public static readonly string[] Meals =
    {
        "Early Morning", "Breakfast", "Mid-Morning", "Lunch", "Evening Snack", "Pre-Workout", "Post-Workout", "Dinner", "Bedtime",
    };

    /// <summary>Common goals — suggestions only; any goal text is accepted.</summary>
    public static readonly string[] Goals =
    {
        "Weight Loss", "Muscle Gain", "Strength", "Fitness / Toning", "Endurance", "Flexibility", "Rehab / Mobility", "Healthy Eating",
    };

    /// <summary>Every column of <c>fit_plans</c> a client needs, plus the joined names.</summary>
    private const string Select = """
SELECT p.*, m.name AS member_name, m.member_no, t.name AS trainer_name, tp.name AS template_name,
       (SELECT COUNT(*) FROM fit_plan_items i WHERE i.plan_id = p.id) AS item_count,
       (SELECT COUNT(*) FROM fit_plans u WHERE u.template_id = p.id) AS used_count
FROM fit_plans p
LEFT JOIN fit_members m ON m.id = p.member_id
LEFT JOIN fit_trainers t ON t.id = p.trainer_id
LEFT JOIN fit_plans tp ON tp.id = p.template_id
""";

    /// <summary>Today in the club's day — plan dates are dates, never instants.</summary>
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Dates are stored as yyyy-MM-dd so the text comparisons in SQL order them correctly.
    /// </summary>
    private static string D(DateOnly d) => d.ToString("yyyy-MM-dd");

    /*
     * Reads
     */

    /// <summary>Reusable templates of one kind, by name. Templates have no member or validity window.</summary>
    public static List<FitPlan> Templates(string kind)
    {
        using var c = Db.Open();
        // An unknown kind throws before querying.
        return c.Query<FitPlan>(Select + " WHERE p.member_id IS NULL AND p.kind = @kind ORDER BY p.name COLLATE NOCASE", new { kind = Kind(kind) }).ToList();
    }

    /// <summary>One member's plans — the Active one first, then newest first. Items included, so the
    /// member sees exactly what they walked away with even if the template changes later.</summary>
    public static List<FitPlan> ForMember(long memberId)
    {
        using var c = Db.Open();
        // status = 'Active' is 1 for the Active plan, so DESC puts it first.
        var plans = c.Query<FitPlan>(Select +
            " WHERE p.member_id = @memberId ORDER BY p.status = 'Active' DESC, p.start_date DESC, p.id DESC", new { memberId }).ToList();
        LoadItems(c, plans);
        return plans;
    }

    /// <summary>One plan by id, items included. Throws <see cref="FitValidationException"/> if gone.</summary>
    public static FitPlan Get(long id)
    {
        using var c = Db.Open();
        var plan = c.Query<FitPlan>(Select + " WHERE p.id = @id", new { id }).FirstOrDefault()
            ?? throw new FitValidationException("Plan not found.", 404);
        LoadItems(c, new List<FitPlan> { plan });
        return plan;
    }

    /// <summary>Fetch every item for the given plans in one query.</summary>
    private static void LoadItems(IDbConnection c, List<FitPlan> plans)
    {
        // With no plans there is nothing to fetch, so the query is skipped.
        if (plans.Count == 0) return;
        // A missing exercise leaves e.name null, so the stored name shows instead.
        var items = c.Query<FitPlanItem>(@"SELECT i.*, COALESCE(e.name, i.exercise) AS exercise, e.muscle_group
FROM fit_plan_items i LEFT JOIN fit_exercises e ON e.id = i.exercise_id
WHERE i.plan_id IN @ids ORDER BY i.plan_id, i.day, i.sort, i.id", new { ids = plans.Select(p => p.Id).ToList() }).ToLookup(i => i.PlanId);
        // A plan with no items gets an empty list, never null.
        foreach (var p in plans) p.Items = items[p.Id].ToList();
    }

    /*
     * Writes — everything funnels through Save()
     */

    /// <summary>
    /// Save a reusable template — create (<c>id = 0</c>) or overwrite one. Templates carry no member
    /// and no validity window: their exercise rows are who/when-neutral, which is the whole point of
    /// a template. The caller must already have checked the kind against the caller's own rights.
    /// </summary>
    public static FitPlan SaveTemplate(long id, FitPlanBody b, string user)
    {
        using var c = Db.Open();
        // A template or an unknown id passes. An unknown id then fails with 404 in Save.
        if (id != 0 && c.ExecuteScalar<long?>("SELECT member_id FROM fit_plans WHERE id=@id", new { id }) != null)
            throw new FitValidationException("That is a member's plan, not a template.", 400);
        return Save(c, id, null, b, user);
    }

    /// <summary>
    /// Assign a copy of a plan (a template — or nothing, for a one-off) to one member. The body
    /// carries its own kind and, when built from a template, its id; the copy records that id as a
    /// lineage back-reference so editing or deleting the template later leaves this plan alone.
    /// <paramref name="onlyTrainerId"/> is set for a Trainer full-write, which may only assign to a
    /// member on their own caseload.
    /// </summary>
    public static FitPlan Assign(long memberId, FitPlanBody b, string user, long? onlyTrainerId)
    {
        EnsureMyMember(memberId, onlyTrainerId);
        using var c = Db.Open();
        return Save(c, 0, memberId, b, user);
    }

    /// <summary>
    /// Edit a member's own plan. The kind/lineage the plan already has stays — changing them makes no
    /// sense and is ignored by <see cref="Save"/>. <paramref name="onlyTrainerId"/> as for
    /// <see cref="Assign"/>.
    /// </summary>
    public static FitPlan UpdateMemberPlan(long id, FitPlanBody b, string user, long? onlyTrainerId)
    {
        // Throws 404 before any ownership check.
        var existing = Get(id);
        if (existing.MemberId is not long memberId)
            throw new FitValidationException("That is a template.", 400);
        EnsureMyMember(memberId, onlyTrainerId);
        using var c = Db.Open();
        // Kind and lineage are forced to what the plan already has, whatever the body says.
        return Save(c, id, memberId, b with { Kind = existing.Kind, TemplateId = existing.TemplateId }, user);
    }

    /// <summary>
    /// The one save path: validates the body, writes the plan row and its items in a single
    /// transaction, and returns the fresh plan. <paramref name="memberId"/> null = a template;
    /// <paramref name="id"/> 0 = new; anything else = edit (the kind is read back and kept). For an
    /// assignment it also closes whatever Active plan of the same kind the member had, so their
    /// "today" stays one plan — and records the template's id (an id that matches no template of
    /// that kind is refused), kept across later edits of an existing plan, so "built from &lt;x&gt;"
    /// stays true.
    /// </summary>
    private static FitPlan Save(IDbConnection c, long id, long? memberId, FitPlanBody b, string user)
    {
        // On an edit, the kind comes from the stored row and the body's kind is ignored. A missing
        // id fails here with 404 before any validation.
        var kind = id == 0 ? Kind(b.Kind) : c.ExecuteScalar<string>("SELECT kind FROM fit_plans WHERE id=@id", new { id }) ?? throw new FitValidationException("Plan not found.", 404);
        // Required; longer names are cut to 80 characters.
        var name = Text(b.Name, 80) ?? throw new FitValidationException("Give the plan a name.", 400);
        var workout = kind == "Workout";

        // plan-level targets; a blank or 0 target can be left out of the body entirely
        var level = workout && Text(b.Level, 20) is { } lv ? (Levels.FirstOrDefault(l => l.Equals(lv, StringComparison.OrdinalIgnoreCase)) ?? throw new FitValidationException("Level must be Beginner, Intermediate or Advanced.", 400)) : null;

        /*
         * Days (workout) or calorie / macro targets (diet)
         */
        List<string>? days = null;
        if (workout)
        {
            // Day names are stored joined by '|', so a '|' inside a name becomes '/'. A blank name
            // becomes "Day n" from its 1-based position, e.g. a blank third entry is "Day 3".
            days = (b.Days ?? new List<string>()).Select((d, i) => (Text(d, 40) ?? $"Day {i + 1}").Replace("|", "/")).ToList();
            // An empty day list still yields one day, so items default to day 1.
            if (days.Count == 0) days.Add("Day 1");
            // Checked after defaulting, so 1 to 7 days are allowed.
            if (days.Count > 7) throw new FitValidationException("A workout plan can have at most 7 days.", 400);
        }
        var dayNames = days == null ? null : string.Join("|", days);
        // Counting via Split matches days.Count only because every '|' in a day name was already
        // replaced. If that changes, item day checks run against the wrong count.
        var dayCount = dayNames?.Split('|').Length ?? 0;

        // Zero or absent means no target and is stored as null. Only negatives and values above
        // max are refused.
        static int? Target(int? on, string label, int max) => on is null or 0 ? null
            : on < 0 || on > max ? throw new FitValidationException($"{label} must be between 0 and {max}.", 400) : on;
        // Diet targets only; a workout plan always stores them as null.
        var cal = !workout ? Target(b.Calories, "Daily calories", 10000) : null;
        var pro = !workout ? Target(b.Protein, "Protein", 1000) : null;
        var carb = !workout ? Target(b.Carbs, "Carbs", 2000) : null;
        var fat = !workout ? Target(b.Fat, "Fat", 1000) : null;

        // an assignment's dates: blank start = today, blank end = open-ended. A template's are never used.
        string? start = null, end = null;
        // Templates, including edited ones, always get null start and end dates.
        if (memberId is not null)
        {
            var s = string.IsNullOrWhiteSpace(b.StartDate) ? Today : ParseDate(b.StartDate, "Start date");
            start = D(s);
            if (!string.IsNullOrWhiteSpace(b.EndDate))
            {
                var e = ParseDate(b.EndDate, "End date");
                // An end equal to the start is allowed, giving a one-day plan.
                if (e < s) throw new FitValidationException("End date must be on or after the start date.", 400);
                end = D(e);
            }
        }

        // Only a given trainer id is checked. A null clears the trainer on an edit.
        if (b.TrainerId is { } tid && c.ExecuteScalar<int>("SELECT COUNT(*) FROM fit_trainers WHERE id=@tid", new { tid }) == 0)
            throw new FitValidationException("That trainer no longer exists.", 400);

        /*
         * Items — validate every row and build the insert now, so any exception fires before
         * the transaction below and there is nothing to roll back.
         */
        var exNames = c.Query<(long Id, string Name)>("SELECT id, name FROM fit_exercises").ToDictionary(e => e.Id, e => e.Name);
        var rows = new List<object>();
        var row = 0;
        foreach (var it in b.Items ?? new List<FitPlanItemBody>())
        {
            // The counter advances before blank rows are skipped, so sort keeps each row's
            // position in the body. If rows 1 and 3 are kept, they get sort 1 and 3.
            row++;
            if (workout)
            {
                if (it.ExerciseId is not long eid) continue; // a row with no exercise picked
                if (!exNames.TryGetValue(eid, out var exName)) throw new FitValidationException("An exercise in the plan no longer exists — pick it again.", 400);
                // A row with no day goes on day 1. The day must lie within 1..dayCount of this
                // plan.
                var day = it.Day ?? 1;
                if (day < 1 || day > dayCount) throw new FitValidationException($"{exName}: day {day} isn't in this plan.", 400);
                if (it.Sets is int s && (s < 1 || s > 20)) throw new FitValidationException(exName + ": sets must be 1 – 20.", 400);
                if (it.RestSec is int rr && (rr < 0 || rr > 900)) throw new FitValidationException(exName + ": rest must be 0 – 900 seconds.", 400);
                // The exercise name is stored with the row. LoadItems prefers the live name and
                // falls back to this copy once the exercise row is gone.
                rows.Add(new { sort = row, day, ex = eid, exName, it.Sets, reps = Text(it.Reps, 20), load = Text(it.Load, 20), it.RestSec, meal = (string?)null, time = (string?)null, food = (string?)null, qty = (string?)null, cal = (int?)null, notes = Text(it.Notes, 200) });
            }
            else
            {
                if (Text(it.Food, 200) is not { } food) continue; // a meal row with nothing typed in it
                var meal = Text(it.Meal, 30) ?? throw new FitValidationException($"Choose the meal for \"{food}\".", 400);
                var mealName = Meals.FirstOrDefault(x => x.Equals(meal, StringComparison.OrdinalIgnoreCase)) ?? throw new FitValidationException("Meal must be one of: " + string.Join(", ", Meals) + ".", 400);
                // Text cuts to 5 characters before parsing, so "07:30:00" is stored as "07:30".
                // Anything that isn't then exactly HH:mm is refused.
                var time = Text(it.Time, 5) is { } tm ? (TimeOnly.TryParseExact(tm, "HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _) ? tm : throw new FitValidationException(mealName + ": time must be HH:mm.", 400)) : null;
                // Unlike plan targets, 0 calories is kept here as a real value.
                if (it.Calories is int kc && (kc < 0 || kc > 5000)) throw new FitValidationException(food + ": calories must be 0 – 5000.", 400);
                rows.Add(new { sort = row, day = (int?)null, ex = (long?)null, exName = (string?)null, Sets = (int?)null, reps = (string?)null, load = (string?)null, RestSec = (int?)null, meal = mealName, time, food, qty = Text(it.Qty, 40), cal = it.Calories, notes = Text(it.Notes, 200) });
            }
        }
        // Counted after blank rows were skipped, so a body of only empty rows is refused.
        if (rows.Count == 0)
            throw new FitValidationException(workout ? "Add at least one exercise." : "Add at least one food item.", 400);
        // Writes start only here. The template check below still runs before any write, so
        // throwing leaves nothing changed.
        using var tx = c.BeginTransaction();
        if (id == 0)
        {
            /*
             * New plan — a template (memberId null), or an assignment or a one-off for one member.
             */
            if (memberId is not null && b.TemplateId is { } tpl && c.ExecuteScalar<int>("SELECT COUNT(*) FROM fit_plans WHERE id=@tpl AND member_id IS NULL AND kind=@kind", new { tpl, kind }, tx) == 0)
                throw new FitValidationException("That template no longer exists.", 400);
            // Runs inside the transaction, so a failing insert also undoes the closing.
            if (memberId is not null)
                c.Execute("UPDATE fit_plans SET status='Ended', end_date = CASE WHEN end_date IS NULL OR end_date >= @start THEN max(COALESCE(start_date, ''), date(@start, '-1 day')) ELSE end_date END,\n    updated_at = datetime('now','localtime')\nWHERE member_id=@memberId AND kind=@kind AND status='Active'", new { memberId, kind, start }, tx);
            id = c.ExecuteScalar<long>(@"INSERT INTO fit_plans(kind, name, goal, level, day_names, calories, protein, carbs, fat, water, notes, member_id, template_id, trainer_id, start_date, end_date, created_by)
VALUES (@kind, @name, @goal, @level, @dayNames, @cal, @pro, @carb, @fat, @water, @notes, @memberId, @templateId, @TrainerId, @start, @end, @user) RETURNING id",
                new { kind, name, goal = Text(b.Goal, 60), level, dayNames, cal, pro, carb, fat, water = workout ? null : Text(b.Water, 40), notes = Text(b.Notes, 1000), memberId, templateId = memberId is null ? null : b.TemplateId, b.TrainerId, start, end, user }, tx);
        }
        else
        {
            /*
             * Existing plan — update it, replace its items. The kind/lineage a member's plan
             * already had stays the same by design (UpdateMemberPlan always passes back what was read).
             */
            c.Execute("UPDATE fit_plans SET name=@name, goal=@goal, level=@level, day_names=@dayNames, calories=@cal, protein=@pro, carbs=@carb, fat=@fat, water=@water,\n    notes=@notes, trainer_id=@TrainerId, start_date=@start, end_date=@end, updated_at=datetime('now','localtime')\nWHERE id=@id",
                new { id, name, goal = Text(b.Goal, 60), level, dayNames, cal, pro, carb, fat, water = workout ? null : Text(b.Water, 40), notes = Text(b.Notes, 1000), b.TrainerId, start, end }, tx);
            // Items are replaced wholesale on every edit, so item ids change each save.
            c.Execute("DELETE FROM fit_plan_items WHERE plan_id=@id", new { id }, tx);
        }
        // Each prepared row gets the plan id, new or existing, added to its parameters.
        foreach (var r in rows)
            c.Execute(@"INSERT INTO fit_plan_items(plan_id, sort, day, exercise_id, exercise, sets, reps, load, rest_sec, meal, time, food, qty, calories, notes)
VALUES (@planId, @sort, @day, @ex, @exName, @Sets, @reps, @load, @RestSec, @meal, @time, @food, @qty, @cal, @notes)", Also(new DynamicParameters(r), dp => dp.Add("planId", id)), tx);
        tx.Commit();
        AppLog.Info($"{kind} plan \"{name}\" saved{(memberId == null ? " (template)" : $" for member {memberId}")} by {user}");
        // Re-read through a fresh connection after commit so the joined names and counts are
        // current.
        return Get(id);
    }

    /// <summary>End a member's plan now — today becomes its last day.</summary>
    public static FitPlan End(long id, long? onlyTrainerId)
    {
        var p = Get(id);
        if (p.MemberId is not long memberId) throw new FitValidationException("A template can't be ended.", 400);
        EnsureMyMember(memberId, onlyTrainerId);
        // Decided from the row read above.
        if (p.Status == "Ended") throw new FitValidationException("This plan has already ended.", 400);
        using var c = Db.Open();
        var today = D(Today);
        // Today becomes the last day unless the plan already ended earlier.
        c.Execute("UPDATE fit_plans SET status='Ended', end_date = CASE WHEN end_date IS NULL OR end_date > @t THEN @t ELSE end_date END, updated_at=datetime('now','localtime') WHERE id=@id", new { id, t = today });
        return Get(id);
    }

    /// <summary>
    /// Delete a plan. A template may be deleted only when <paramref name="mayDeleteAny"/> is set or by
    /// whoever made it; a member's plan only after the member check of <see cref="EnsureMyMember"/>.
    /// </summary>
    public static void Delete(long id, string user, bool mayDeleteAny, long? onlyTrainerId)
    {
        var plan = Get(id);
        if (plan.MemberId is long memberId)
            EnsureMyMember(memberId, onlyTrainerId);
        else if (!mayDeleteAny && !string.Equals(plan.CreatedBy, user, StringComparison.OrdinalIgnoreCase))
            throw new FitValidationException("Only the person who made this template (or a manager) can delete it.", 403);
        using var c = Db.Open();
        c.Execute("DELETE FROM fit_plans WHERE id=@id", new { id });
        AppLog.Info($"{plan.Kind} plan \"{plan.Name}\" deleted by {user}");
    }

    /// <summary>404 if the member no longer exists, 403 if <paramref name="onlyTrainerId"/> isn't on them — every check a Trainer full-write needs before touching a member-plan route.</summary>
    public static void EnsureMyMember(long memberId, long? onlyTrainerId)
    {
        using var c = Db.Open();
        if (c.ExecuteScalar<int>("SELECT COUNT(*) FROM fit_members WHERE id=@memberId", new { memberId }) == 0)
            throw new FitValidationException("Member not found.", 404);
        // Any membership with this trainer that isn't Cancelled counts as the trainer's member.
        if (onlyTrainerId is long own && c.ExecuteScalar<int>("SELECT COUNT(*) FROM fit_memberships WHERE member_id=@memberId AND trainer_id=@own AND status<>'Cancelled'", new { memberId, own }) == 0)
            throw new FitValidationException("That member isn't assigned to you.", 403);
    }

    /*
     * Small helpers
     */

    private static string Kind(string? k) => Kinds.FirstOrDefault(x => x.Equals(k?.Trim(), StringComparison.OrdinalIgnoreCase))
        ?? throw new FitValidationException("Plan type must be Workout or Diet.", 400);

    /// <summary>
    /// Blank becomes null. Other text is trimmed and silently cut to max characters.
    /// </summary>
    private static string? Text(string? s, int max) { if (string.IsNullOrWhiteSpace(s)) return null; s = s.Trim(); return s.Length <= max ? s : s[..max]; }

    /// <summary>
    /// Only yyyy-MM-dd after trimming is accepted.
    /// </summary>
    private static DateOnly ParseDate(string s, string label) => DateOnly.TryParseExact(s.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d : throw new FitValidationException($"{label} must be a date (yyyy-mm-dd).", 400);
    /// <summary>
    /// Runs an action on x and returns x, so parameters can be built inline.
    /// </summary>
    private static T Also<T>(this T x, Action<T> a) { a(x); return x; }
}
