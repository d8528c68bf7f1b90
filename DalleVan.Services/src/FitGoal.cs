namespace DalleVan.Services;

/// <summary>A body-tracking goal for a member – "bring Waist to 32 by D",
/// where Waist is a fitness parameter (Parameters master). The API computes
/// the current value (latest reading ≤ today), Progress % and status
/// (Active / Achieved / Missed) at read time, so this model is a plain
/// projection of one fit_goals row plus those computed fields.</summary>
public sealed class FitGoal
{
    public long Id { get; set; }
    public long MemberId { get; set; }
    public long ParamId { get; set; }
    /// <summary>Display name of the parameter (joined at read time).</summary>
    public string ParamName { get; set; } = "";
    /// <summary>
    /// Unit and the other strings without an initializer stay null until assigned, unlike ParamName
    /// and StartDate, which start empty.
    /// </summary>
    public string Unit { get; set; }
    /// <summary>Reading at goal-set time.</summary>
    public double StartValue { get; set; }
    public string StartDate { get; set; } = "";
    /// <summary>
    /// The target may lie below the start, as in bringing Waist from 36 to 32, so the goal's
    /// direction comes from the Start/Target pair. A current reading of 34, halfway there, gives
    /// Progress 50.
    /// </summary>
    public double TargetValue { get; set; }
    public string TargetDate { get; set; }
    /// <summary>Active / Achieved / Missed.</summary>
    public string Status { get; set; } = "Active";
    /// <summary>Current value = latest reading with date ≤ today (computed at read).</summary>
    public double? Current { get; set; }
    public string CurrentDate { get; set; }
    /// <summary>0–100, from Start→Current vs Start→Target.</summary>
    public int Progress { get; set; }
    public string AchievedOn { get; set; }
    public string Note { get; set; }
    public string CreatedBy { get; set; }
}

/// <summary>One body-measurements entry for a member: a date plus its readings —
/// a map of fitness-parameter display name → value. A null value means
/// "not measured this time".</summary>
public sealed record FitMeasurementBody(string Date,
    System.Collections.Generic.Dictionary<string, double?> Values,
    string? Notes);

/// <summary>Request body for creating/editing a goal. ParamId is the measurable
/// fitness parameter being tracked; StartDate/TargetDate are yyyy-MM-dd.</summary>
public sealed record FitGoalBody(
    long ParamId,
    double? StartValue,
    double TargetValue,
    string StartDate,
    string TargetDate,
    string Note);
