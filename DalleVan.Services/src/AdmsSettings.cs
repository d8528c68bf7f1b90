namespace DalleVan.Services;

/// <summary>
/// ADMS settings — a typed view over the <c>settings</c> table.
/// They are stored under the keys adms_enabled, adms_auto_register,
/// adms_port and adms_timezone.
/// </summary>
public sealed record AdmsSettings(
    bool Enabled, bool AutoRegister, int? ExtraPort, int TimeZone)
{
    /// <summary>Read the saved settings from the <c>settings</c> table.</summary>
    public static AdmsSettings Load() => new(
        Enabled: Data.Repo.Setting("adms_enabled", "0") == "1",
        AutoRegister: Data.Repo.Setting("adms_auto_register", "1") == "1",
        ExtraPort: int.TryParse(Data.Repo.Setting("adms_port", ""), out var p) && p > 0 ? p : null,
        TimeZone: int.TryParse(Data.Repo.Setting("adms_timezone", "345"), out var tz) ? tz : 345);
}
