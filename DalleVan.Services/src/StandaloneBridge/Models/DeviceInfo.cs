namespace StandaloneBridge.Models;

/// <summary>The device's identity as the driver reports it.</summary>
public sealed class DeviceInfo
{
    public string serialNumber { get; set; } = "";
    public string productCode { get; set; } = "";
    public string firmwareVersion { get; set; } = "";
}
