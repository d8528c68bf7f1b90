/*
 * Holds company, distributor, date-display and weekend settings as one shared instance in Current,
 * backed by key/value rows through Repo. Load reads each key with a fallback and parses enums and
 * numbers leniently, Save writes the same keys back, and ApplyFormatting copies the date settings
 * into Fmt. License-driven flags are worked out on each read and never stored.
 */
using System.Text.Json;
using DalleVan.Core;
using DalleVan.Data;

namespace DalleVan.Services;

public sealed class AppSettings
{
    /// <summary>
    /// Other code reads this shared instance directly, for example Analytics reads weekend days
    /// from it, so a loaded instance must be assigned here for saved settings to take effect.
    /// </summary>
    public static AppSettings Current { get; set; } = new();

    public string CompanyName { get; set; } = "";
    public string CompanyAddress { get; set; } = "";
    public string CompanyPhone { get; set; } = "";
    public string CompanyEmail { get; set; } = "";
    public string CompanyWebsite { get; set; } = "";
    public string LicenseNo { get; set; } = "";
    public string DistributorName { get; set; } = DefaultDistributor;
    public string DistributorContact { get; set; } = DefaultDistributorContact;

    /// <summary>
    /// These constants serve both as property initialisers and as Load fallbacks, so a new instance
    /// and a missing row give the same distributor values.
    /// </summary>
    public const string DefaultDistributor = "Example Distributor";
    public const string DefaultDistributorContact = "0100000000 | 9800000000";

    /// <summary>
    /// A new instance has no weekend days, whereas Load falls back to Saturday when the key is
    /// absent.
    /// </summary>
    public HashSet<DayOfWeek> WeekendDays { get; set; } = new();

    public DateDisplay DateDisplay { get; set; } = DateDisplay.BS;
    public string DateFormat { get; set; } = "dd-MMM-yyyy";
    public int AutoSyncMinutes { get; set; }

    /// <summary>The Fitness accompaniment product, available when the license grants it.</summary>
    public bool FitnessEnabled => LiteLicense.Allows("Fitness");

    /// <summary>Daily-attendance features, available when the license grants them.</summary>
    public bool AttendanceEnabled => LiteLicense.Allows("Attendance");

    /// <summary>
    /// Unlike the property initialiser, a missing company_name row loads as "My Company".
    /// </summary>
    public static AppSettings Load()
    {
        var s = new AppSettings
        {
            CompanyName = Repo.Setting("company_name", "My Company"),
            CompanyAddress = Repo.Setting("company_address", ""),
            CompanyPhone = Repo.Setting("company_phone", ""),
            CompanyEmail = Repo.Setting("company_email", ""),
            CompanyWebsite = Repo.Setting("company_website", ""),
            LicenseNo = Repo.Setting("license_no", ""),
            DistributorName = Repo.Setting("distributor_name", DefaultDistributor),
            DistributorContact = Repo.Setting("distributor_contact", DefaultDistributorContact),
            DateDisplay = Enum.TryParse<DateDisplay>(Repo.Setting("date_display", "BS"), out var dd) ? dd : DateDisplay.BS,
            AutoSyncMinutes = int.TryParse(Repo.Setting("auto_sync_minutes", "0"), out var asm) ? asm : 0,
            DateFormat = Repo.Setting("date_format", "dd-MMM-yyyy"),
        };
        // Weekend days are stored comma-separated; blanks are skipped, and names that are not
        // DayOfWeek values are ignored without error.
        foreach (var w in Repo.Setting("weekend_days", "Saturday").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (Enum.TryParse<DayOfWeek>(w, out var dow)) s.WeekendDays.Add(dow);
        return s;
    }

    /// <summary>The trial/license status surfaced in Settings → License.</summary>
    public LicenseView License => LicenseView.Of(LiteLicense.Evaluate(false));

    public void Save()
    {
        Repo.SetSetting("company_name", CompanyName);
        Repo.SetSetting("company_address", CompanyAddress);
        Repo.SetSetting("company_phone", CompanyPhone);
        Repo.SetSetting("company_email", CompanyEmail);
        Repo.SetSetting("company_website", CompanyWebsite);
        Repo.SetSetting("license_no", LicenseNo);
        Repo.SetSetting("distributor_name", DistributorName);
        Repo.SetSetting("distributor_contact", DistributorContact);
        // Sorting by enum value, with Sunday first, writes the same string for the same set of
        // days whatever order they were added.
        Repo.SetSetting("weekend_days", string.Join(",", WeekendDays.OrderBy(d => (int)d)));
        Repo.SetSetting("date_display", DateDisplay.ToString());
        Repo.SetSetting("auto_sync_minutes", AutoSyncMinutes.ToString());
        Repo.SetSetting("date_format", DateFormat);
    }

    /// <summary>
    /// Fmt holds its own copies, so changes to DateDisplay or DateFormat show up in formatting only
    /// after this runs.
    /// </summary>
    public void ApplyFormatting()
    {
        Fmt.Display = DateDisplay;
        Fmt.DisplayFormat = DateFormat;
    }
}
