namespace StandaloneBridge.Models;

/// <summary>A user's access group, and whether they use the group's time zones (null when unreadable).</summary>
public sealed class UserAccess
{
    public int groupNo { get; set; }
    public bool? usesGroupTime { get; set; }
}
