namespace StandaloneBridge.Models;

/// <summary>One user on the device; cardNumber "0" means no card.</summary>
public sealed class UserEntry
{
    public int enrollNumber { get; set; }
    public string name { get; set; } = "";
    public string? password { get; set; }
    public int privilege { get; set; }
    public bool enabled { get; set; }
    public string? cardNumber { get; set; }
}
