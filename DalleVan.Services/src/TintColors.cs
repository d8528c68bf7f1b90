/*
 * Maps a report tint to a pair of hex colours, background first and foreground second, for styling
 * table cells and rows.
 */
namespace DalleVan.Services;

/// <summary>Per-tint background/foreground colours for the report tables.</summary>
public static class TintColors
{
    /// <summary>
    /// Tint.None and any value not listed here give null, so callers must check for null before
    /// using the tuple.
    /// </summary>
    public static (string back, string fore)? Of(Tint t) => t switch {
        Tint.Present => ("#f0fdf4", "#065f46"), Tint.Absent  => ("#fff5f5", "#991b1b"), Tint.Leave => ("#eff6ff", "#1e40af"),
        Tint.Weekend => ("#f3f4f6", "#4b5563"), Tint.Holiday => ("#fefce8", "#854d0e"), Tint.Late  => ("#fff7ed", "#9a3412"), Tint.Total => ("#f1f5f9", "#111827"), _ => null };
}
