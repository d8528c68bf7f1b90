namespace DalleVan.Services;

public static partial class Payroll
{
    /// <summary>One generated salary of a person, as the salary screen reads it.</summary>
    private sealed class PaidRow
    {
        /// <summary>
        /// Filled by Dapper from the aliases in SalaryView's query, which must match these property
        /// names.
        /// </summary>
        public long RunId { get; set; }
        public double EarnedBasic { get; set; }
        public double Net { get; set; }
        public string? Detail { get; set; }
        public string FromDate { get; set; } = "";
        public string ToDate { get; set; } = "";
        public string Status { get; set; } = "";
    }
}
