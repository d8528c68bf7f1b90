using DalleVan.Core;
using DalleVan.Data;

namespace DalleVan.Services;

public static class FiscalYears
{
    public static FiscalYear? Containing(DateOnly d)
    {
        var s = Fmt.ToDb(d);
        // Both bounds are inclusive on the stored date strings; the first matching year wins, and
        // null means no year covers d.
        return Repo.FiscalYears().FirstOrDefault(f =>
            string.CompareOrdinal(f.FromDate, s) <= 0 && string.CompareOrdinal(f.ToDate, s) >= 0);
    }
}
