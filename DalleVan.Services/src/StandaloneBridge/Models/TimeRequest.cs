namespace StandaloneBridge.Models;

/// <summary>Asks for the device clock to be set to this PC's time.</summary>
public sealed class TimeRequest { }
