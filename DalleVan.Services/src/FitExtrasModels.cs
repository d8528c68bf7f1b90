namespace DalleVan.Services;

/// <summary>
/// One measurable quantity with its unit. SortOrder sets its position among parameters.
/// </summary>
public sealed record FitMeasureParam(long Id, string Name, string Unit, long SortOrder);

/// <summary>One weigh-in session: a set of numbers taken on one day.</summary>
public sealed class FitMeasurement
{
    public long Id { get; set; }
    public long MemberId { get; set; }
    public string Date { get; set; } = "";
    public string? Notes { get; set; }
    public string? ByUser { get; set; }
    /// <summary>
    /// Keys are FitMeasureParam.Id values.
    /// </summary>
    public Dictionary<long, double> Values { get; set; } = new(); // param id → value
}

/// <summary>A progress photo entry for a member.</summary>
public sealed class FitProgressPhoto
{
    public long Id { get; set; }
    public long MemberId { get; set; }
    public string Date { get; set; } = "";
    /// <summary>
    /// Defaults to "Front" when no pose is given.
    /// </summary>
    public string Pose { get; set; } = "Front"; // Front | Side | Back
    public string? Note { get; set; }
    public string? ByUser { get; set; }
}
