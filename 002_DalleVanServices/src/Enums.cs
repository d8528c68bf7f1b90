namespace DalleVan.Services
{
    /// <summary>The report formats.</summary>
    public enum ReportKind
    {
        /// <summary>
        /// Values follow declaration order, so inserting a member renumbers every member after it.
        /// </summary>
        Daily,
        HalfMonthly,
        MonthlyPresentAbsent,
        MonthlySummary,
        Yearly,
        InOut,
        LateEarly,
        Absent,
        Leave,
        PunchLog,
        Overtime,
        DeviceWise
    }

    /// <summary>The period kind a report covers.</summary>
    public enum PeriodKind
    {
        Day,
        HalfMonth,
        Month,
        Year,
        Flexible
    }

    /// <summary>Legend colour applied to a cell.</summary>
    public enum Tint
    {
        /// <summary>
        /// None is zero, so a default Tint means no colour.
        /// </summary>
        None,
        Present,
        Absent,
        Leave,
        Weekend,
        Holiday,
        Late,
        Total
    }

    /// <summary>Result of a device serial-registration check.</summary>
    public enum SerialCheck
    {
        Compatible,
        NotRegistered,
        Unreachable
    }
}
