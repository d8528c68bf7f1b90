namespace DalleVan.Services;

/// <summary>
/// The filter behind the Reports screen: the period, the optional department and employee filters, and the
/// Device Wise report's device and punch-count filters.
/// </summary>
public sealed record ReportFilter(
    DateOnly From, DateOnly To,
    long? DepartmentId, long? EmployeeId,
    string PeriodLabel)
{
    /// <summary>The months the period covers, in order, each with its own first and last day. Empty unless
    /// set; carried alongside <c>From</c>/<c>To</c>.</summary>
    public IReadOnlyList<(string Label, DateOnly From, DateOnly To)> Months { get; init; } = [];

    /// <summary>The device key (its id, or "manual") the Device Wise report keeps; empty means every device.</summary>
    public string? DeviceKey { get; init; }

    /// <summary>Device Wise rows to keep: "multi" (more than one punch), "single" (one punch), else all.</summary>
    public string? Logs { get; init; }

    /// <summary>
    /// When set, narrows the employees a report covers to those it matches.
    /// </summary>
    public Func<Data.Employee, bool>? StaffMatch { get; init; }
}
