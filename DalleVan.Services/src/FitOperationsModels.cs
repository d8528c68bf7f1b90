/*
 * Defines a cancel-quote record and a rules record whose Load reads freeze-day and fee settings
 * through Repo.Setting.
 */
namespace DalleVan.Services;
using System.Globalization;
using System.Text.Json;
using DalleVan.Data;

public sealed record FitCancelQuote(string Package, string Date,
    int UnusedDays, int PaidDays,
    double OldValue, double UnusedValue,
    double CancelFee, double Credit, double Paid, double Due);

public sealed record FitOpsRules(int MaxFreezeDays, string CancelFeeType,
    double CancelFeeAmount, double TransferFee)
{
    /// <summary>
    /// Unparsable values fall back to the same defaults, so "abc" for fit_max_freeze_days gives 30;
    /// fees parse with invariant culture, so "2.5" means 2.5 under any locale.
    /// </summary>
    public static FitOpsRules Load() => new(
        int.TryParse(Repo.Setting("fit_max_freeze_days", "30"), out var md) ? md : 30,
        Repo.Setting("fit_cancel_fee_type", "None"),
        double.TryParse(Repo.Setting("fit_cancel_fee_amount", "0"),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var cfa) ? cfa : 0,
        double.TryParse(Repo.Setting("fit_transfer_fee", "0"),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var tf) ? tf : 0);
}
