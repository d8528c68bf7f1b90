namespace DalleVan.Services;

/// <summary>
/// One row of a device's own user table. <c>Pin</c> is the user's id on the device;
/// <c>IsStaff</c> flags the rows that match staff.
/// </summary>
public sealed class DeviceUser
{
    public long DeviceId { get; set; }
    /// <summary>
    /// Defaults to empty, never null.
    /// </summary>
    public string Pin { get; set; } = "";
    public string? Name { get; set; }
    public int Privilege { get; set; }
    public string? Card { get; set; }
    /// <summary>
    /// Null leaves the count unset, which is distinct from zero.
    /// </summary>
    public int? FpCount { get; set; }
    public int? FaceCount { get; set; }
    public string? UpdatedAt { get; set; }

    public string? DeviceName { get; set; }

    public bool IsStaff { get; set; }
}
