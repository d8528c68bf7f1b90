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

    /// <summary>On an empty table, adds the current BS fiscal year (Shrawan 1 of y to the end of
    /// Asar of y+1, named "2083/84") as the default.</summary>
    public static void EnsureDefaults()
    {
        if (Repo.FiscalYears().Count > 0 || NepaliDate.FromAd(DateOnly.FromDateTime(DateTime.Today)) is not NepaliDate n) return;
        var y = n.Month >= 4 ? n.Year : n.Year - 1;
        if (!NepaliDate.IsSupportedYear(y + 1)) return;
        Repo.Save(new FiscalYear
        {
            Name = $"{y}/{(y + 1) % 100:00}", IsDefault = true,
            FromDate = Fmt.ToDb(NepaliDate.MonthRange(y, 4).From), ToDate = Fmt.ToDb(NepaliDate.MonthRange(y + 1, 3).To),
        });
    }
}
