/*
 * Keeps the attendance access-control settings in SQLite through Dapper, and each method opens and
 * disposes its own connection from Db.Open. Schedule days and per-device backups are stored as
 * JSON text, while groups, staff membership, the pending queue and the log use plain columns.
 * Queue writes one pending row per employee and device, stamped with the queue time. Code that
 * works through Pending() hands the same row back to PendingDone or PendingUpdate. Both match on
 * that stamp, so a row that was queued again in the meantime is left alone.
 */
using System.Text.Json;
using Dapper;
using DalleVan.Core;
using DalleVan.Services;
using Microsoft.Data.Sqlite;

namespace DalleVan.Data;

/// <summary>Attendance access control — schedules (time profiles), groups, per-staff group
/// membership, the pending-apply queue, the "applied so far" copy per device, and the audit log.</summary>
public static class AccessRepo
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, and both the days column and
    /// the backup blobs are written and read with these options, so they have to stay the same on
    /// both sides.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    // ── schedules + groups + membership ──

    private sealed class ScheduleRow { public long Slot { get; set; } public string Name { get; set; } = ""; public string Days { get; set; } = ""; }

    /// <summary>
    /// SQLite integers come back as 64-bit, so slot is read as long and narrowed to int. Each row's
    /// days JSON is turned back into a list of AccessDay.
    /// </summary>
    public static List<AccessSchedule> Schedules()
    {
        using var db = Db.Open();
        return db.Query<ScheduleRow>("SELECT slot, name, days FROM access_schedules ORDER BY slot")
                 .Select(r => new AccessSchedule((int)r.Slot, r.Name, JsonSerializer.Deserialize<List<AccessDay>>(r.Days, Json)!))
                 .ToList();
    }

    /// <summary>
    /// Upsert keyed on slot: saving to an existing slot replaces its name and its whole days list.
    /// </summary>
    public static void Save(AccessSchedule s)
    {
        using var db = Db.Open();
        db.Execute(
            "INSERT INTO access_schedules (slot, name, days) VALUES (@Slot, @Name, @days) " +
            "ON CONFLICT(slot) DO UPDATE SET name = @Name, days = @days",
            new { s.Slot, s.Name, days = JsonSerializer.Serialize(s.Days, Json) });
    }

    /// <summary>
    /// Only the schedule row is removed here; group tz columns that still point at this slot are
    /// not changed.
    /// </summary>
    public static void DeleteSchedule(int slot)
    {
        using var db = Db.Open();
        db.Execute("DELETE FROM access_schedules WHERE slot = @slot", new { slot });
    }

    /// <summary>
    /// Dapper target shaped like the table: integers as long, and holiday as a number that Groups
    /// turns into a bool.
    /// </summary>
    private sealed class GroupRow
    {
        public long No { get; set; }
        public string Name { get; set; } = "";
        public long Tz1 { get; set; }
        public long Tz2 { get; set; }
        public long Tz3 { get; set; }
        public long Holiday { get; set; }
    }

    public static List<AccessGroup> Groups()
    {
        using var db = Db.Open();
        // Any non-zero holiday value reads as true, and the three schedule slot numbers are
        // narrowed to int.
        return db.Query<GroupRow>("SELECT no, name, tz1, tz2, tz3, holiday FROM access_groups ORDER BY no")
                 .Select(r => new AccessGroup((int)r.No, r.Name, (int)r.Tz1, (int)r.Tz2, (int)r.Tz3, r.Holiday != 0))
                 .ToList();
    }

    /// <summary>
    /// Upsert keyed on group number, so every column of an existing group is overwritten.
    /// </summary>
    public static void Save(AccessGroup g)
    {
        using var db = Db.Open();
        db.Execute(
            """
            INSERT INTO access_groups (no, name, tz1, tz2, tz3, holiday) VALUES (@No, @Name, @Tz1, @Tz2, @Tz3, @Holiday)
            ON CONFLICT(no) DO UPDATE SET name = @Name, tz1 = @Tz1, tz2 = @Tz2, tz3 = @Tz3, holiday = @Holiday
            """, new { g.No, g.Name, g.Tz1, g.Tz2, g.Tz3, g.Holiday });
    }

    /// <summary>
    /// Membership rows in access_staff that name this group are not touched here.
    /// </summary>
    public static void DeleteGroup(int no)
    {
        using var db = Db.Open();
        db.Execute("DELETE FROM access_groups WHERE no = @no", new { no });
    }

    private sealed class MemberRow { public long EmployeeId { get; set; } public long GroupNo { get; set; } }

    /// <summary>employee id → assigned group number (absent = default group).</summary>
    public static Dictionary<long, int> StaffGroups()
    {
        // Employees with no row are simply missing from the result. employee_id is the conflict
        // target in Assign, so it is unique and ToDictionary meets no duplicate keys.
        using var db = Db.Open();
        return db.Query<MemberRow>("SELECT employee_id AS EmployeeId, group_no AS GroupNo FROM access_staff")
                 .ToDictionary(r => r.EmployeeId, r => (int)r.GroupNo);
    }

    /// <summary>
    /// A null groupNo deletes the membership. Otherwise the row is upserted through SELECT from
    /// employees, so an unknown id inserts nothing; for example, Assign([5, 9], 2, by) with no
    /// employee 9 only writes employee 5. All ids share one transaction, and it rolls back on
    /// dispose if an Execute throws before Commit.
    /// </summary>
    public static void Assign(IEnumerable<long> employeeIds, int? groupNo, string? by)
    {
        using var db = Db.Open();
        using var tx = db.BeginTransaction();
        foreach (var id in employeeIds)
        {
            if (groupNo is null)
                db.Execute("DELETE FROM access_staff WHERE employee_id = @id", new { id }, tx);
            else
                db.Execute(
                    """
                    INSERT INTO access_staff (employee_id, group_no, updated_by) SELECT id, @groupNo, @by FROM employees WHERE id = @id
                    ON CONFLICT(employee_id) DO UPDATE SET group_no = @groupNo, updated_by = @by, updated_at = datetime('now','localtime')
                    """, new { id, groupNo, by }, tx);
        }
        tx.Commit();
    }

    // ── queue (one row per staff × device, kept until that device applies it) ──

    public static bool AutoSend
    {
        // A missing setting defaults to "1", and any stored value other than "0" also counts as
        // on.
        get => Repo.Setting("access_auto_send", "1") != "0";
        set => Repo.SetSetting("access_auto_send", value ? "1" : "0");
    }

    /// <summary>
    /// Public so callers can pass a row read by Pending back to PendingDone or PendingUpdate;
    /// DeviceId, EmployeeId and Stamp together pick out the exact queued version.
    /// </summary>
    public sealed class PendingRow
    {
        public long DeviceId { get; set; }
        public long EmployeeId { get; set; }
        public string DeviceName { get; set; } = "";
        public string Name { get; set; } = "";
        public long Pin { get; set; }
        public long Stamp { get; set; }
        public long Tries { get; set; }
        public string NextAt { get; set; } = "";
        public bool Stopped { get; set; }
        public string? Error { get; set; }
        public string? ByUser { get; set; }
    }

    public static List<PendingRow> Pending()
    {
        using var db = Db.Open();
        // Inner joins drop pending rows whose device or employee no longer exists. Rows are
        // ordered by device name, then PIN.
        return db.Query<PendingRow>(
            """
            SELECT p.device_id AS DeviceId, p.employee_id AS EmployeeId, p.stamp, p.tries, p.next_at AS NextAt, p.stopped,
                   p.error, p.by_user AS ByUser, d.name AS DeviceName, e.name, e.device_pin AS Pin
            FROM access_pending p JOIN devices d ON d.id = p.device_id JOIN employees e ON e.id = p.employee_id
            ORDER BY d.name, e.device_pin
            """).ToList();
    }

    /// <summary>
    /// Upserts the cross product: 2 employees × 3 devices gives 6 rows, all with the same UTC-ticks
    /// stamp. Devices are copied to a list because they are enumerated once per employee. A row
    /// that already exists is restamped and its tries, stopped and error are reset, and employee
    /// ids not in employees are skipped.
    /// </summary>
    public static void Queue(IEnumerable<long> employeeIds, IEnumerable<long> deviceIds, string? by, string nextAt)
    {
        var devices = deviceIds.ToList();
        var stamp = DateTime.UtcNow.Ticks;
        using var db = Db.Open();
        using var tx = db.BeginTransaction();
        foreach (var id in employeeIds)
            foreach (var dev in devices)
                db.Execute(
                    """
                    INSERT INTO access_pending (device_id, employee_id, stamp, next_at, by_user)
                    SELECT @device, id, @stamp, @nextAt, @by FROM employees WHERE id = @id
                    ON CONFLICT(device_id, employee_id) DO UPDATE SET stamp = @stamp, tries = 0, next_at = @nextAt, stopped = 0, error = NULL, by_user = @by
                    """, new { device = dev, id, stamp, nextAt, by }, tx);
        tx.Commit();
    }

    /// <summary>
    /// If Queue restamped the row after it was read, the stamps no longer match and nothing is
    /// deleted, so the newer change stays queued.
    /// </summary>
    public static void PendingDone(PendingRow r)
    {
        using var db = Db.Open();
        db.Execute("DELETE FROM access_pending WHERE device_id = @DeviceId AND employee_id = @EmployeeId AND stamp = @Stamp", r);
    }

    /// <summary>
    /// Uses the same stamp guard as PendingDone, so retry state is not written onto a row that was
    /// queued again.
    /// </summary>
    public static void PendingUpdate(PendingRow r)
    {
        using var db = Db.Open();
        db.Execute(
            """
            UPDATE access_pending SET tries = @Tries, next_at = @NextAt, stopped = @Stopped, error = @Error
            WHERE device_id = @DeviceId AND employee_id = @EmployeeId AND stamp = @Stamp
            """, r);
    }

    /// <summary>
    /// Resets every pending row on every device, stopped ones included, and gives them all the same
    /// next attempt time.
    /// </summary>
    public static void PendingRetry(string nextAt)
    {
        using var db = Db.Open();
        db.Execute("UPDATE access_pending SET tries = 0, stopped = 0, error = NULL, next_at = @nextAt", new { nextAt });
    }

    /// <summary>Remove pending applies. Null filters = no restriction; up_to_stamp makes a
    /// "pending" device delete skip anything changed after the delete was queued.</summary>
    public static void PendingClear(long? deviceId = null, long? employeeId = null, long? upToStamp = null, bool stoppedOnly = false)
    {
        using var db = Db.Open();
        // stoppedOnly is sent as 1 or 0 for the SQL comparison. For example,
        // PendingClear(deviceId: 4, upToStamp: s) removes device 4's rows stamped at s or earlier
        // and keeps later ones.
        db.Execute(
            """
            DELETE FROM access_pending WHERE (@deviceId IS NULL OR device_id = @deviceId) AND (@employeeId IS NULL OR employee_id = @employeeId)
              AND (@upToStamp IS NULL OR stamp <= @upToStamp) AND (@stoppedOnly = 0 OR stopped = 1)
            """, new { deviceId, employeeId, upToStamp, stoppedOnly = stoppedOnly ? 1 : 0 });
    }

    /// <summary>The "applied so far" copy for the device; null if none is stored.</summary>
    public static AccessBackup? Backup(long deviceId)
    {
        using var db = Db.Open();
        var data = db.ExecuteScalar<string?>("SELECT data FROM access_backup WHERE device_id = @deviceId", new { deviceId });
        return data is null ? null : JsonSerializer.Deserialize<AccessBackup>(data, Json);
    }

    public static void SaveBackup(long deviceId, AccessBackup? backup)
    {
        using var db = Db.Open();
        // Passing null deletes the stored copy instead of saving one.
        if (backup is null) { db.Execute("DELETE FROM access_backup WHERE device_id = @deviceId", new { deviceId }); return; }
        db.Execute(
            "INSERT INTO access_backup (device_id, data) VALUES (@deviceId, @data) ON CONFLICT(device_id) DO UPDATE SET data = @data",
            new { deviceId, data = JsonSerializer.Serialize(backup, Json) });
    }

    // ── audit log ──

    public sealed class LogRow
    {
        public long Id { get; set; }
        public string At { get; set; } = "";
        public string? DeviceName { get; set; }
        public string Action { get; set; } = "";
        public bool Ok { get; set; }
        public string? Detail { get; set; }
        public string? ByUser { get; set; }
    }

    public static List<LogRow> Log(int take = 50)
    {
        using var db = Db.Open();
        // Newest entries first by id, capped at take rows. The device name is read from the log
        // row itself, not joined from devices.
        return db.Query<LogRow>("SELECT id, at, device_name AS DeviceName, action, ok, detail, by_user AS ByUser FROM access_log ORDER BY id DESC LIMIT @take",
            new { take }).ToList();
    }

    public static void AddLog(Device d, string action, bool ok, string? detail, string? by)
    {
        using var db = Db.Open();
        // The device name is copied into the log as it is at write time, so old entries keep the
        // name they were logged under.
        db.Execute("INSERT INTO access_log (device_id, device_name, action, ok, detail, by_user) VALUES (@Id, @Name, @action, @ok, @detail, @by)",
            new { d.Id, d.Name, action, ok, detail, by });
    }
}
