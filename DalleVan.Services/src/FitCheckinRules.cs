/*
 * Reads check-in settings through Repo.Setting and builds a FitCheckinRules record from them. Each
 * numeric setting is parsed separately.
 */
using DalleVan.Data;

namespace DalleVan.Services;

/// <summary>Parsed check-in settings. Missing/invalid value falls back to the default.</summary>
public sealed record FitCheckinRules(
    long PinStart,
    int VisitGapMinutes,
    int InactiveDays,
    bool BlockOnDevice,
    bool RemoveFingers = false,
    bool DeviceValidDate = false,
    bool FingerSync = true)
{
    public static FitCheckinRules Load()
    {
        // Parsing falls back per value: for example, a stored pin start of "abc" yields 10001
        // while the other settings still load.
        long start = long.TryParse(Repo.Setting("fit_pin_start", "10001"), out var s) ? s : 10001;
        int gap = int.TryParse(Repo.Setting("fit_visit_gap_minutes", "180"), out var g) ? g : 180;
        int inact = int.TryParse(Repo.Setting("fit_inactive_days", "14"), out var i) ? i : 14;
        // A flag is on only when its stored text is exactly "1". Any other text, such as "true" or
        // "yes", reads as off.
        bool block = Repo.Setting("fit_block_on_device", "1") == "1";
        bool remove = Repo.Setting("fit_remove_fingers", "0") == "1";
        bool devValid = Repo.Setting("fit_device_valid_date", "1") == "1";
        bool sync = Repo.Setting("fit_finger_sync", "1") == "1";
        return new FitCheckinRules(start, gap, inact, block, remove, devValid, sync);
    }
}
