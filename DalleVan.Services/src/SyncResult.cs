using DalleVan.Data;

namespace DalleVan.Services;

/// One device's answer to a sync.
public sealed record SyncResult(Device Device, bool Ok, int Downloaded, int Added, string Message);
