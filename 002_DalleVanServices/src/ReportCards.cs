namespace DalleVan.Services;

/// <summary>
/// The filter behind the Reports screen: the period, the optional department and employee filters, the
/// device the record is pulled from, and a log file to walk.
/// </summary>
public sealed record ReportFilter(
    DateOnly From, DateOnly To,
    long? DepartmentId, long? EmployeeId,
    string PeriodLabel)
{
    /// <summary>The months the period covers, in order, each with its own first and last day. Empty unless
    /// set; carried alongside <c>From</c>/<c>To</c>.</summary>
    public IReadOnlyList<(string Label, DateOnly From, DateOnly To)> Months { get; init; } = [];

    /// <summary>The device the record is pulled from, for the reports that draw on one.</summary>
    public string DeviceKey { get; init; }

    /// <summary>A log file to walk instead of the device.</summary>
    public string Logs { get; init; }

    /// <summary>
    /// When set, narrows the employees a report covers to those it matches.
    /// </summary>
    public Func<Data.Employee, bool>? StaffMatch { get; init; }
}
