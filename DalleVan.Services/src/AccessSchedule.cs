using DalleVan.Data;

namespace DalleVan.Services;

/// <summary>
/// One day in a timetable: whether it is open, and from–to.
/// </summary>
public sealed record AccessDay(bool Open, string From, string To);

/// <summary>
/// One timetable – a slot number, a name, and a time per day.
/// </summary>
public sealed record AccessSchedule(int Slot, string Name, List<AccessDay> Days);
