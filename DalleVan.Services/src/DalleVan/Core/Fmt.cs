using System.Globalization;

namespace DalleVan.Core;

/// <summary>Which calendar dates are shown in: Gregorian, Bikram Sambat, or both.</summary>
public enum DateDisplay { AD, BS, Both }

/// <summary>Stored (database) and displayed forms of dates, times and amounts.</summary>
public static class Fmt
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Set from the settings by AppSettings.ApplyFormatting.</summary>
    public static DateDisplay Display { get; set; } = DateDisplay.BS;
    /// <summary>The AD display format; one of DisplayFormats.</summary>
    public static string DisplayFormat { get; set; } = "dd-MMM-yyyy";
    public static IEnumerable<string> DisplayFormats { get; } = ["dd-MMM-yyyy", "dd/MM/yyyy", "MM/dd/yyyy", "yyyy-MM-dd", "dd MMM yyyy"];

    public static bool ShowAd => Display != DateDisplay.BS;
    public static bool ShowBs => Display != DateDisplay.AD;

    public static string ToDb(this DateOnly d) => d.ToString("yyyy-MM-dd", Inv);
    public static string ToDb(this DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss", Inv);
    public static DateOnly ParseDate(string s) => DateOnly.ParseExact(s, "yyyy-MM-dd", Inv);
    public static DateTime ParseDbDateTime(string s) => DateTime.ParseExact(s, "yyyy-MM-dd HH:mm:ss", Inv);

    public static string Ad(DateOnly d) => d.ToString(DisplayFormat, Inv);
    /// <summary>The BS date, or the AD form when the date is outside the BS table.</summary>
    public static string Bs(DateOnly d) => NepaliDate.FromAd(d)?.ToString() ?? Ad(d);
    public static string Date(DateOnly d) => Display switch
    {
        DateDisplay.AD => Ad(d),
        DateDisplay.BS => Bs(d),
        _ => $"{Ad(d)} ({Bs(d)})",
    };
    public static string DayName(DateOnly d) => d.DayOfWeek.ToString();

    public static string Time(DateTime? t) => t?.ToString("HH:mm", Inv) ?? "";
    /// <summary>Minutes as h:mm; "" for null.</summary>
    public static string Hm(int? minutes) => minutes is int m ? $"{(m < 0 ? "-" : "")}{Math.Abs(m) / 60}:{Math.Abs(m) % 60:00}" : "";
    /// <summary>Minutes as hh:mm.</summary>
    public static string Hhmm(int minutes) => $"{(minutes < 0 ? "-" : "")}{Math.Abs(minutes) / 60:00}:{Math.Abs(minutes) % 60:00}";

    /// <summary>Nepali grouping: the last three digits, then pairs ("12,34,567.00").</summary>
    public static string Amount(double v, bool decimals = true)
    {
        var s = Math.Abs(v).ToString(decimals ? "0.00" : "0", Inv);
        var dot = s.IndexOf('.');
        var whole = dot < 0 ? s : s[..dot];
        var head = whole.Length > 3 ? whole[..^3] : "";
        var grouped = whole.Length > 3 ? whole[^3..] : whole;
        for (; head.Length > 0; head = head.Length > 2 ? head[..^2] : "")
            grouped = (head.Length > 2 ? head[^2..] : head) + "," + grouped;
        return (v < 0 && s.Any(c => c is > '0' and <= '9') ? "-" : "") + grouped + (dot < 0 ? "" : s[dot..]);
    }

    /// <summary>An Excel number format showing the value with Nepali grouping.</summary>
    public static string ExcelAmountFormat(double v) => Math.Abs(v) switch
    {
        >= 1e7 => @"##\,##\,##\,##0.00",
        >= 1e5 => @"##\,##\,##0.00",
        _ => "#,##0.00",
    };
}
