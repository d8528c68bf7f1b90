/*
 * Holds the locker settings and the input records for locker, bulk, allocate and release requests.
 * Load reads the rate, deposit and warning days as invariant-culture numbers, using each default
 * when a setting is blank or unparseable.
 */
using Dapper;
using DalleVan.Data;
using DalleVan.Domain.Enums;

namespace DalleVan.Services;

public sealed record FitLockerSettings(double DefaultRate, double Deposit, int WarnDays)
{
    public static FitLockerSettings Load()
    {
        // fit_locker_rate, when set, overrides the amount of the active Locker fee item.
        double N(string key, double def) => double.TryParse(Repo.Setting(key, "")!, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : def;

        using var c = Db.Open();
        // The default rate comes from the lowest-id active Locker fee item, or 0 when there is
        // none.
        var canonical = c.ExecuteScalar<double?>(
            "SELECT amount FROM fit_fee_items WHERE kind=@k AND active=1 ORDER BY id LIMIT 1",
            new { k = nameof(FitFeeKind.Locker) }) ?? 0;

        // The cast truncates the warning days, so a setting of 7.9 becomes 7.
        return new(N("fit_locker_rate", canonical), N("fit_locker_deposit", 0), (int)N("fit_locker_warn_days", 7));
    }
}

public sealed record FitLockerBody(string Number, string? Area, string? Size, double? Rate, bool OutOfOrder, string? Notes);

public sealed record FitLockerBulkBody(string? Prefix, int From, int To, int Digits, string? Area, string? Size, double? Rate);

public sealed record FitAllocateBody(long MemberId, string StartDate, int Months, double? Rate, double? Deposit, string? KeyNo, string? Notes);

public sealed record FitReleaseBody(string Date, string Deposit, string RefundMode);
