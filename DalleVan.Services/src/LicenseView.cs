using DalleVan.Core;

namespace DalleVan.Services;

/// <summary>
/// A flat view of the licence state for display.
/// </summary>
public sealed record LicenseView(string State, bool Valid, string Message, string Client, string Expires, string[] Modules,
    string LastCheckIn, string Type, string PcCode, int? DaysLeft, LiteLicense.Distributor Distributor)
{
    /// <summary>
    /// A null expiry also gives no count; it uses the local date, so it is 1 the day before expiry,
    /// 0 on it and negative after.
    /// </summary>
    public static LicenseView Of(LicenseStatus s)
    {
        // A licence that runs until 2099-12-31 has no day count.
        int? daysLeft = s.Expires is { } exp && exp != new DateOnly(2099, 12, 31)
            ? exp.DayNumber - DateOnly.FromDateTime(DateTime.Now).DayNumber
            : null;
        return new LicenseView(s.State.ToString(), s.IsValid, s.Message, s.Client,
            s.Expires?.ToString("yyyy-MM-dd"), s.Modules, s.LastCheckIn?.ToString("yyyy-MM-dd"),
            s.Type, LiteLicense.PcCode, daysLeft, LiteLicense.DistributorInfo());
    }
}
