namespace DalleVan.Services;

/// <summary>
/// One command queued for a device, with its status and the device's answer.
/// </summary>
public sealed class DeviceCommand
{
    public long Id { get; set; }
    public long DeviceId { get; set; }
    public string Command { get; set; } = "";
    public string? Title { get; set; }
    /// <summary>
    /// A new command starts as "Pending"; ReturnCode, Result, SentAt and DoneAt stay null until
    /// assigned.
    /// </summary>
    public string Status { get; set; } = "Pending";
    public int? ReturnCode { get; set; }
    public string? Result { get; set; }
    public string? CreatedBy { get; set; }
    public string? CreatedAt { get; set; }
    public string? SentAt { get; set; }
    public string? DoneAt { get; set; }

    public string? DeviceName { get; set; }
}
