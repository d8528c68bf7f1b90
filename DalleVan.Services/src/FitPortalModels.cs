namespace DalleVan.Services;

/// <summary>Portal switches/messages stored in the standard Setting table, kept under a namespaced
/// prefix (<c>fit_portal_*</c>). The portal is off by default; self-booking is on by default.</summary>
public sealed record FitPortalSettings(bool Enabled, bool SelfBooking, string? Welcome)
{
    /// <summary>
    /// Only the exact string "1" turns a switch on; any other stored value, such as "true" or " 1",
    /// reads as off. An empty welcome text becomes null, so callers check one case.
    /// </summary>
    public static FitPortalSettings Load() => new(
        Enabled: DalleVan.Data.Repo.Setting("fit_portal_enabled", "0") == "1",
        SelfBooking: DalleVan.Data.Repo.Setting("fit_portal_booking", "1") == "1",
        Welcome: DalleVan.Data.Repo.Setting("fit_portal_welcome", "") is { Length: > 0 } w ? w : null);
}

/// <summary>What the member-detail screen needs to know about a given member's portal account —
/// nothing more, so the screen doesn't have to parse the row itself.</summary>
public sealed record FitPortalAccount(long MemberId, string MemberNo, string Name,
    string Stamp, bool MustChange);

/// <summary>Whether the member may sign in at all right now, and whether they still must change
/// the temp PIN before doing anything else.</summary>
public sealed record FitPortalAccess(bool HasAccess, bool MustChange, string? LastLogin);
