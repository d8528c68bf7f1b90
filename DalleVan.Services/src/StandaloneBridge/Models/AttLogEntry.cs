namespace StandaloneBridge.Models;

/// <summary>One attendance record with its date split into parts, as the driver gives it.</summary>
public sealed class AttLogEntry
{
    public int enrollNumber { get; set; }
    public int verifyMode { get; set; }
    public int inOutMode { get; set; }
    public int year { get; set; }
    public int month { get; set; }
    public int day { get; set; }
    public int hour { get; set; }
    public int minute { get; set; }
    public int second { get; set; }
}
