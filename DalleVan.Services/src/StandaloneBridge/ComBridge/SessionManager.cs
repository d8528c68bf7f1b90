using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace StandaloneBridge.ComBridge;

/// <summary>
/// Strings start empty rather than null.
/// </summary>
public sealed class SampleProbe
{
    public bool UserExists { get; set; }
    public string Name { get; set; } = "";
    public string Card { get; set; } = "";
    public string Password { get; set; } = "";
    public Dictionary<int, string> Fingers { get; } = new();
    public string FaceSig { get; set; } = "";
}
/// <summary>
/// Maps device ID → DeviceSession.
/// Sessions are created on first use and kept for the life of the manager.
/// All sessions share one STA dispatcher for their COM work.
/// </summary>
public sealed class SessionManager
{
    /// <summary>
    /// One dispatcher for every session, so COM calls to all devices run one at a time and a slow
    /// device call delays the rest.
    /// </summary>
    private readonly StaDispatcher _sta      = new();
    /// <summary>
    /// GetOrAdd may run the factory twice under a race, but only one session is ever stored per
    /// device.
    /// </summary>
    private readonly ConcurrentDictionary<int, DeviceSession> _sessions = new();

    /// <summary>
    /// Returns the existing session or creates a new one for the device.
    /// </summary>
    public DeviceSession GetOrCreate(int deviceId)
        => _sessions.GetOrAdd(deviceId, _ => new DeviceSession(_sta));
}
