namespace DalleVan.Services;

/// <summary>One row of a workout/nutrition plan.</summary>
public sealed class FitPlanItem
{
    public long Id { get; set; }
    public long PlanId { get; set; }
    public int Sort { get; set; }

    // workout day · nutrition day label
    public int? Day { get; set; }

    // workout
    public long? ExerciseId { get; set; }
    public string? Exercise { get; set; }       // joined from exercises
    public string? MuscleGroup { get; set; }    // joined from exercises
    public int? Sets { get; set; }
    public string? Reps { get; set; }
    public string? Load { get; set; }
    public int? RestSec { get; set; }

    // nutrition
    public string? Meal { get; set; }
    public string? Time { get; set; }
    public string? Food { get; set; }
    public string? Qty { get; set; }
    public int? Calories { get; set; }

    /// <summary>
    /// Shared by workout and nutrition rows.
    /// </summary>
    public string? Notes { get; set; }
}

/// <summary>A plan header row, with its items.</summary>
public sealed class FitPlan
{
    public long Id { get; set; }

    /// <summary>'Workout' | 'Nutrition'.</summary>
    public string Kind { get; set; } = "Workout";

    /// <summary>
    /// Defaults to an empty string, so a new plan has a non-null name before one is set.
    /// </summary>
    public string Name { get; set; } = "";
    public string? Goal { get; set; }
    public string? Level { get; set; }

    /// <summary>
    /// New plans default to "Active" unless a status is given.
    /// </summary>
    public string Status { get; set; } = "Active";

    /// <summary>The day names as stored, joined with '|'.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? DayNames { get; set; }

    /// <summary><see cref="DayNames"/> split on '|'; empty when there are none.</summary>
    public List<string> Days =>
        string.IsNullOrEmpty(DayNames) ? new() : DayNames.Split('|').ToList();

    // Nutrition totals
    public int? Calories { get; set; }
    public int? Protein { get; set; }
    public int? Carbs { get; set; }
    public int? Fat { get; set; }
    public string? Water { get; set; }

    public string? Notes { get; set; }

    // Assignment
    public long? MemberId { get; set; }
    public long? TemplateId { get; set; }
    public long? TrainerId { get; set; }
    /// <summary>
    /// Dates are kept as text; nothing here parses or checks their format or that the start comes
    /// before the end.
    /// </summary>
    public string? StartDate { get; set; }
    public string? EndDate { get; set; }

    public string? CreatedBy { get; set; }
    public string? CreatedAt { get; set; }
    public string? UpdatedAt { get; set; }

    // shown on the list views
    public string? MemberName { get; set; }
    public string? MemberNo { get; set; }
    public string? TrainerName { get; set; }
    public string? TemplateName { get; set; }

    /// <summary>List view counts.</summary>
    public int ItemCount { get; set; }
    /// <summary>
    /// Plain ints, so these read as 0 wherever a query does not fill them.
    /// </summary>
    public int UsedCount { get; set; }

    /// <summary>
    /// Starts as an empty list rather than null, so a header read without its rows shows no items.
    /// The property can still be set to null.
    /// </summary>
    public List<FitPlanItem> Items { get; set; } = new();
}

/// <summary>Save payload for one item.</summary>
public sealed record FitPlanItemBody(
    int? Day, long? ExerciseId, int? Sets, string? Reps, string? Load, int? RestSec,
    string? Meal, string? Time, string? Food, string? Qty, int? Calories, string? Notes);

/// <summary>Save payload for a whole plan and its sheet. <paramref name="Days"/>
/// carries the workout training days or the meal types.</summary>
public sealed record FitPlanBody(
    string Kind, string Name, string? Goal, string? Level,
    List<string>? Days, int? Calories, int? Protein, int? Carbs, int? Fat, string? Water, string? Notes,
    long? TrainerId, string? StartDate, string? EndDate, long? TemplateId,
    List<FitPlanItemBody> Items);
