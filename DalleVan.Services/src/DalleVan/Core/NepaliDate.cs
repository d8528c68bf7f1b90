namespace DalleVan.Core;

/// <summary>
/// A Bikram Sambat (Nepali) date. Conversion walks a table of month lengths for BS MinYear..MaxYear,
/// counted from BS 2000-01-01 = AD 1943-04-14; dates outside the table have no BS form.
/// </summary>
public readonly record struct NepaliDate(int Year, int Month, int Day)
{
    public const int MinYear = 2000, MaxYear = 2090;
    private static readonly DateOnly Epoch = new(1943, 4, 14);

    public static readonly string[] MonthsEn =
        ["Baishakh", "Jestha", "Asar", "Shrawan", "Bhadra", "Ashwin", "Kartik", "Mangsir", "Poush", "Magh", "Falgun", "Chaitra"];

    /// <summary>Month lengths per BS year, one digit per month: days - 29 (public calendar data,
    /// as in the MIT npm package nepali-date-converter).</summary>
    private static readonly string[] Lengths =
    [
        "132321110102", "223222101011", "223321101011", "232321110012", "132321110102", // 2000
        "223222101011", "223321101011", "232321110012", "222322011002", "223222101011", // 2005
        "223321101011", "232321110012", "222322011011", "223222101011", "223321101011", // 2010
        "232321110012", "222322011011", "223222101011", "232321101011", "232321110102", // 2015
        "222322101011", "223222101011", "232321110011", "232321110102", "222322101011", // 2020
        "223222101011", "232321110012", "132321110102", "223222101011", "223231101011", // 2025
        "232321110012", "132321110102", "223222101011", "223321101011", "232321110012", // 2030
        "132322011002", "223222101011", "223321101011", "232321110012", "222322011011", // 2035
        "223222101011", "223321101011", "232321110012", "222322011011", "223222101011", // 2040
        "232321101011", "232321110012", "222322101011", "223222101011", "232321110011", // 2045
        "232321110102", "222322101011", "223222101011", "232321110011", "232321110102", // 2050
        "223222101011", "223231101011", "232321110012", "132321110102", "223222101011", // 2055
        "223321101011", "232321110012", "132322010102", "223222101011", "223321101011", // 2060
        "232321110012", "222322011002", "223222101011", "223321101011", "232321110012", // 2065
        "222322011011", "223222101011", "232321101011", "232321110012", "222322101011", // 2070
        "223222101011", "232321110011", "232321110102", "222322101011", "223222101011", // 2075
        "232321110011", "232321110102", "223222101011", "223222101011", "232321110012", // 2080
        "132321110102", "223222101011", "223222110111", "123312110111", "132321110111", // 2085
        "132321110111", // 2090
    ];

    /// <summary>Days from Epoch to Baishakh 1 of each table year, plus the end of the table.</summary>
    private static readonly int[] YearStart = BuildStarts();

    private static int[] BuildStarts()
    {
        var s = new int[Lengths.Length + 1];
        for (int i = 0; i < Lengths.Length; i++) s[i + 1] = s[i] + Lengths[i].Sum(c => 29 + c - '0');
        return s;
    }

    public static bool IsSupportedYear(int year) => year is >= MinYear and <= MaxYear;

    public static int DaysInMonth(int year, int month) => 29 + Lengths[year - MinYear][month - 1] - '0';

    public DateOnly ToAd()
    {
        var n = YearStart[Year - MinYear] + Day - 1;
        for (int m = 1; m < Month; m++) n += DaysInMonth(Year, m);
        return Epoch.AddDays(n);
    }

    /// <summary>The BS date of an AD date; null outside the table.</summary>
    public static NepaliDate? FromAd(DateOnly ad)
    {
        var n = ad.DayNumber - Epoch.DayNumber;
        if (n < 0 || n >= YearStart[^1]) return null;
        int y = MinYear, m = 1;
        while (YearStart[y - MinYear + 1] <= n) y++;
        n -= YearStart[y - MinYear];
        while (n >= DaysInMonth(y, m)) n -= DaysInMonth(y, m++);
        return new NepaliDate(y, m, n + 1);
    }

    /// <summary>First and last AD day of a BS month.</summary>
    public static (DateOnly From, DateOnly To) MonthRange(int year, int month)
    {
        var from = new NepaliDate(year, month, 1).ToAd();
        return (from, from.AddDays(DaysInMonth(year, month) - 1));
    }

    public override string ToString() => $"{Year:0000}-{Month:00}-{Day:00}";
}
