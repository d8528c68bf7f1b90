using StandaloneBridge.Models;

namespace DalleVan.Services;

/// <summary>The access-control calls AccessSync makes on a device. A refused call returns null
/// or false and leaves the driver's code in LastError.</summary>
public interface IAccessDevice
{
    int LastError { get; }
    Task<DeviceInfo?> InfoAsync();
    Task<int?> AccessFunctionAsync();
    Task<bool> SetClockAsync();
    Task<string?> ReadScheduleAsync(int slot);
    Task<bool> WriteScheduleAsync(int slot, string tz);
    Task<GroupTimeZones?> ReadGroupAsync(int group);
    Task<bool> WriteGroupAsync(int group, GroupTimeZones value);
    Task<int[]?> ReadCombinationAsync(int combination);
    Task<bool> WriteCombinationAsync(int combination, int[] groups);
    Task<UserAccess?> ReadUserAsync(int pin);
    Task<bool> WriteUserGroupAsync(int pin, int group);
    Task RefreshAsync();
}

/// <summary>The option calls DeviceCommands makes on a device.</summary>
public interface IOptionDevice
{
    int LastError { get; }
    Task<string?> ReadAsync(string name);
    Task<bool> WriteAsync(string name, string value);
    Task RefreshAsync();
    Task<bool> RestartAsync();
}
