namespace StandaloneBridge.Models;

/// <summary>Where to connect: the device's address, port and optional numeric comm key.</summary>
public sealed class ConnectRequest
{
    public string ip { get; set; } = "";
    public int port { get; set; } = 4370;
    public string? password { get; set; }
}
