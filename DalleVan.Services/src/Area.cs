/*
 * Holds one area's fields as a plain mutable object; AutoSync defaults to true until set.
 */
namespace DalleVan.Services;

public sealed class Area
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string? Notes { get; set; }
    public bool AutoSync { get; set; } = true;
    public int Devices { get; set; }
}
