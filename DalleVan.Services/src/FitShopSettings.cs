/*
 * Reads two stored setting strings and turns them into an immutable settings record.
 */
using DalleVan.Data;

namespace DalleVan.Services;

public sealed record FitShopSettings(bool AllowNegativeStock, int ServiceWarnDays)
{
    /// <summary>
    /// Only the string "1" turns on negative stock, and a warn-days value that is not an integer
    /// becomes 7.
    /// </summary>
    public static FitShopSettings Load() => new(
        Repo.Setting("fit_shop_negative", "0") == "1",
        int.TryParse(Repo.Setting("fit_service_warn_days", "7"), out var d) ? d : 7);
}
