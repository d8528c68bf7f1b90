namespace StandaloneBridge.Models;

/// <summary>An access group: its three time-zone slots, holiday flag and verify style.</summary>
public sealed class GroupTimeZones
{
    public int tz1 { get; set; }
    public int tz2 { get; set; }
    public int tz3 { get; set; }
    public int validHoliday { get; set; }
    public int verifyStyle { get; set; }
}
