using Dapper;
using DalleVan.Core;

namespace DalleVan.Data;

/// <summary>Data access. Department and shift live as id + a joined name everywhere, so the UI never juggles two worlds.</summary>
public static class Repo
{
    /// <summary>
    /// The LEFT JOINs keep employees without a department or shift, with null names. Callers append
    /// their WHERE after a separator.
    /// </summary>
    const string EmployeeSelect = """
        SELECT e.*, d.name AS department_name, s.name AS shift_name
        FROM employees e
        LEFT JOIN departments d ON d.id = e.department_id
        LEFT JOIN shifts s ON s.id = e.shift_id
        """;

    // Rank 1 first; anyone without a rank falls to the bottom, A→Z.
    public const string RankOrderBy = """
        CASE WHEN e.rank_order > 0 THEN 0 ELSE 1 END, e.rank_order, e.name COLLATE NOCASE
        """;

    // ---- Departments & posts -----------------------------------------------------------------------

    public static List<Department> Departments()
    {
        using var cn = Db.Open();
        return cn.Query<Department>("SELECT * FROM departments ORDER BY name").ToList();
    }

    public static void Save(Department d)
    {
        using var cn = Db.Open();
        // Id 0 marks a new row. RETURNING hands back the generated id in the same statement.
        if (d.Id == 0) d.Id = cn.ExecuteScalar<long>("INSERT INTO departments(name,short_name) VALUES (@Name,@ShortName) RETURNING id", d);
        else cn.Execute("UPDATE departments SET name=@Name,short_name=@ShortName WHERE id=@Id", d);
    }

    // FK is ON DELETE SET NULL, so employees in the department simply become "Unassigned".
    public static void DeleteDepartment(long id)
    { using var cn = Db.Open(); cn.Execute("DELETE FROM departments WHERE id=@id", new { id }); }

    public static List<Post> Posts()
    {
        using var cn = Db.Open();
        return cn.Query<Post>("SELECT * FROM posts ORDER BY name COLLATE NOCASE").ToList();
    }

    // Renaming a post also carries the name over to the employees already holding it, so the Employees screen's
    // appointment filter — which reads employees.designation — stays in step with the list.
    public static void Save(Post p)
    {
        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();
        if (p.Id == 0)
            p.Id = cn.ExecuteScalar<long>("INSERT INTO posts(name,short_name) VALUES (@Name,@ShortName) RETURNING id", p, tx);
        else
        {
            // The old name is read inside the same transaction as the update, so the rename
            // cascade sees the row as it was. A missing row gives null, and then no employees are
            // touched.
            var old = cn.ExecuteScalar<string?>("SELECT name FROM posts WHERE id=@Id", p, tx);
            cn.Execute("UPDATE posts SET name=@Name,short_name=@ShortName WHERE id=@Id", p, tx);
            // This is an ordinal, case-sensitive compare, so a case-only rename still reaches
            // employees. The update below matches case-insensitively, so it also rewrites
            // differently cased copies of the old name.
            if (old != null && old != p.Name)
                cn.Execute("UPDATE employees SET designation=@Name WHERE designation=@old COLLATE NOCASE",
                    new { Name = p.Name, old }, tx);
        }
        tx.Commit();
    }

    // Employees holding it keep their designation text; the post is just removed from the Posts list.
    public static void DeletePost(long id)
    { using var cn = Db.Open(); cn.Execute("DELETE FROM posts WHERE id=@id", new { id }); }

    // ---- OT approvals --------------------------------------------------------------------------
    public static List<OtApproval> OtApprovals(DateOnly from, DateOnly to)
    {
        using var cn = Db.Open();
        return cn.Query<OtApproval>("SELECT * FROM ot_approvals WHERE date >= @from AND date <= @to",
            new { from = Fmt.ToDb(from), to = Fmt.ToDb(to) }).ToList();
    }

    public static void Save(OtApproval a)
    {
        using var cn = Db.Open();
        // The upsert needs a unique constraint on (employee_id, date), so there is one approval
        // per employee per day. A second save overwrites every decision field, including
        // decided_by and decided_at.
        cn.Execute("""
            INSERT INTO ot_approvals(employee_id,date,ot_minutes,approved_minutes,status,remarks,decided_by,decided_at)
                    VALUES (@EmployeeId,@Date,@OtMinutes,@ApprovedMinutes,@Status,@Remarks,@DecidedBy,@DecidedAt)
                    ON CONFLICT(employee_id,date) DO UPDATE SET ot_minutes=excluded.ot_minutes, approved_minutes=excluded.approved_minutes,
                      status=excluded.status, remarks=excluded.remarks, decided_by=excluded.decided_by, decided_at=excluded.decided_at
            """, a);
    }

    // ---- Day remarks ------------------------------------------------------------------------
    public static List<DayRemark> DayRemarks(DateOnly from, DateOnly to, long? employeeId = null)
    {
        using var cn = Db.Open();
        return cn.Query<DayRemark>("SELECT * FROM day_remarks WHERE date >= @from AND date <= @to AND (@employeeId IS NULL OR employee_id = @employeeId)",
            new { from = Fmt.ToDb(from), to = Fmt.ToDb(to), employeeId }).ToList();
    }

    public static void SetDayRemark(long employeeId, DateOnly date, string? remarks, string by)
    {
        using var cn = Db.Open();
        var param = new { employeeId, date = Fmt.ToDb(date), remarks = remarks?.Trim(), by };
        // Trimming comes first, so a null, empty or whitespace-only remark removes the day's row
        // instead of storing a blank one.
        if (string.IsNullOrWhiteSpace(param.remarks))
        {
            cn.Execute("DELETE FROM day_remarks WHERE employee_id=@employeeId AND date=@date", param);
            return;
        }
        // updated_at is stamped in SQLite's local time, not UTC.
        cn.Execute("""
            INSERT INTO day_remarks(employee_id,date,remarks,updated_by,updated_at) VALUES (@employeeId,@date,@remarks,@by,datetime('now','localtime'))
                         ON CONFLICT(employee_id,date) DO UPDATE SET remarks=excluded.remarks, updated_by=excluded.updated_by, updated_at=excluded.updated_at
            """, param);
    }

    // ---- Fiscal years -------------------------------------------------------------------------

    public static List<FiscalYear> FiscalYears()
    {
        using var cn = Db.Open();
        return cn.Query<FiscalYear>("SELECT * FROM fiscal_years ORDER BY from_date DESC").ToList();
    }

    // Only one default at a time, so flipping one clears the rest — same rule as shifts.
    public static void Save(FiscalYear f)
    {
        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();
        // The reset runs first and in the same transaction, so the row saved next ends up as the
        // only default. A failed save rolls back to the old default. Saving a non-default row
        // leaves other rows untouched, which can leave no default at all.
        if (f.IsDefault) cn.Execute("UPDATE fiscal_years SET is_default=0", transaction: tx);
        if (f.Id == 0)
            f.Id = cn.ExecuteScalar<long>("INSERT INTO fiscal_years(name,from_date,to_date,is_default) VALUES (@Name,@FromDate,@ToDate,@IsDefault) RETURNING id", f, tx);
        else
            cn.Execute("UPDATE fiscal_years SET name=@Name,from_date=@FromDate,to_date=@ToDate,is_default=@IsDefault WHERE id=@Id", f, tx);
        tx.Commit();
    }

    public static void DeleteFiscalYear(long id)
    { using var cn = Db.Open(); cn.Execute("DELETE FROM fiscal_years WHERE id=@id", new { id }); }

    // ---- Shifts ---------------------------------------------------------------------------

    public static List<Shift> Shifts()
    {
        using var cn = Db.Open();
        return cn.Query<Shift>("SELECT * FROM shifts ORDER BY name").ToList();
    }

    // Only one default shift at a time, so flipping one clears the rest.
    public static void Save(Shift s)
    {
        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();
        // Same ordering as fiscal years: all defaults are cleared, then the saved row sets its own
        // flag inside the same transaction.
        if (s.IsDefault) cn.Execute("UPDATE shifts SET is_default=0", transaction: tx);
        if (s.Id == 0)
            s.Id = cn.ExecuteScalar<long>("""
                INSERT INTO shifts(name,start_time,end_time,grace_in,grace_out,is_default)
                  VALUES (@Name,@StartTime,@EndTime,@GraceIn,@GraceOut,@IsDefault) RETURNING id
                """, s, tx);
        else
            cn.Execute("""
                UPDATE shifts SET name=@Name,start_time=@StartTime,end_time=@EndTime,
                        grace_in=@GraceIn,grace_out=@GraceOut,is_default=@IsDefault WHERE id=@Id
                """, s, tx);
        tx.Commit();
    }

    // Employees keep working but fall back to "no shift" (FK is ON DELETE SET NULL).
    public static void DeleteShift(long id)
    { using var cn = Db.Open(); cn.Execute("DELETE FROM shifts WHERE id=@id", new { id }); }

    // ---- Employees -------------------------------------------------------------------------

    public static List<Employee> Employees(bool activeOnly = false, long? departmentId = null)
    {
        using var cn = Db.Open();
        // activeOnly is sent as 1/0 to compare against the integer column.
        return cn.Query<Employee>(EmployeeSelect + "\n" + """
            WHERE (@activeOnly = 0 OR e.active = 1)
              AND (@departmentId IS NULL OR e.department_id = @departmentId)
            ORDER BY CASE WHEN e.rank_order > 0 THEN 0 ELSE 1 END, e.rank_order, e.name COLLATE NOCASE
            """, new { activeOnly = activeOnly ? 1 : 0, departmentId }).ToList();
    }

    // Next free rank, one past the highest in use.
    public static int NextRank()
    { using var cn = Db.Open(); return cn.ExecuteScalar<int>("SELECT COALESCE(MAX(rank_order), 0) + 1 FROM employees"); }

    // ---- Lookups & inspection -------------------------------------------------------------------------

    public static Employee? EmployeeByPin(long pin)
    {
        using var cn = Db.Open();
        return cn.QueryFirstOrDefault<Employee>(EmployeeSelect + " WHERE e.device_pin=@pin", new { pin });
    }

    // One past the highest employee PIN, skipping any PIN a fitness member already holds.
    public static long NextFreePin()
    {
        using var cn = Db.Open();
        var taken = cn.Query<long>("SELECT device_pin FROM fit_members WHERE device_pin IS NOT NULL").ToHashSet();
        // Only PINs above the current employee maximum are handed out; gaps below it are never
        // reused. For example, with employees up to 105 and members holding 106 and 107, the
        // result is 108.
        var next = cn.ExecuteScalar<long>("SELECT COALESCE(MAX(device_pin), 0) + 1 FROM employees");
        while (taken.Contains(next)) next++;
        return next;
    }

    public static void Save(Employee e)
    {
        using var cn = Db.Open();
        if (e.Id == 0)
            e.Id = cn.ExecuteScalar<long>("""
                INSERT INTO employees(code,name,device_pin,department_id,designation,shift_id,phone,join_date,active,
                                        gender,employment_mode,email,branch,rank_order)
                  VALUES (@Code,@Name,@DevicePin,@DepartmentId,@Designation,@ShiftId,@Phone,@JoinDate,@Active,
                          @Gender,@EmploymentMode,@Email,@Branch,@RankOrder) RETURNING id
                """, e);
        else
            cn.Execute("""
                UPDATE employees SET code=@Code,name=@Name,device_pin=@DevicePin,department_id=@DepartmentId,
                        designation=@Designation,shift_id=@ShiftId,phone=@Phone,join_date=@JoinDate,active=@Active,
                        gender=@Gender,employment_mode=@EmploymentMode,email=@Email,branch=@Branch,rank_order=@RankOrder
                        WHERE id=@Id
                """, e);
        // Keep the Posts list in step with what employees are actually called.
        if (!string.IsNullOrWhiteSpace(e.Designation))
            cn.Execute("INSERT OR IGNORE INTO posts(name) VALUES (@n)", new { n = e.Designation.Trim() });
    }

    // The employee's punches stay; they just no longer match anyone.
    public static void DeleteEmployee(long id)
    { using var cn = Db.Open(); cn.Execute("DELETE FROM employees WHERE id=@id", new { id }); }

    // ---- Unified PIN space ------------------------------------------------------------------
    // Fitness-member PINs and employee PINs share one space on the device, so they must never collide.

    public static string? MemberNameByPin(long pin)
    {
        using var cn = Db.Open();
        // In SQLite, || with a NULL operand yields NULL. A member missing either name or member_no
        // therefore reads the same as no member.
        return cn.ExecuteScalar<string?>("SELECT name || ' (' || member_no || ')' FROM fit_members WHERE device_pin=@pin", new { pin });
    }

    // Every PIN in use, by employees and fitness members alike.
    public static HashSet<long> EmployeePins()
    {
        using var cn = Db.Open();
        return cn.Query<long>("SELECT device_pin FROM employees UNION SELECT device_pin FROM fit_members WHERE device_pin IS NOT NULL").ToHashSet();
    }

    // ---- Biometric devices -------------------------------------------------------------------------

    public static List<Device> Devices()
    {
        using var cn = Db.Open();
        return cn.Query<Device>("SELECT * FROM devices ORDER BY name").ToList();
    }

    public static void Save(Device d)
    {
        using var cn = Db.Open();
        if (d.Id == 0)
            d.Id = cn.ExecuteScalar<long>("""
                INSERT INTO devices(name,ip,port,comm_password,active,mode,area_id,serial_number)
                  VALUES (@Name,@Ip,@Port,@CommPassword,@Active,@Mode,@AreaId,@SerialNumber) RETURNING id
                """, d);
        else
            cn.Execute("""
                UPDATE devices SET name=@Name,ip=@Ip,port=@Port,comm_password=@CommPassword,active=@Active,mode=@Mode,area_id=@AreaId,
                        serial_number=COALESCE(@SerialNumber, serial_number) WHERE id=@Id
                """, d);
    }

    // A sync that reports no serial number keeps the last known one.
    public static void UpdateDeviceSync(long id, string status, string? serialNumber)
    {
        using var cn = Db.Open();
        cn.Execute("""
            UPDATE devices SET last_sync_at=@at, last_sync_status=@status,
                    serial_number=COALESCE(@serialNumber, serial_number) WHERE id=@id
            """, new { id, status, serialNumber, at = Fmt.ToDb(DateTime.Now) });
    }

    // Only an online check refreshes last_seen_at.
    public static void SetDeviceLink(long id, bool online)
    {
        using var cn = Db.Open();
        var now = Fmt.ToDb(DateTime.Now);
        cn.Execute("""
            UPDATE devices SET link_status=@status, last_check_at=@now,
                    last_seen_at=CASE WHEN @online THEN @now ELSE last_seen_at END WHERE id=@id
            """, new { id, online, status = online ? "Online" : "Offline", now });
    }

    // Stores the device's log count as its punch watermark.
    public static void SetDeviceWatermark(long id, int logCount, bool countReliable)
    {
        using var cn = Db.Open();
        cn.Execute("UPDATE devices SET log_count=@logCount, count_reliable=@countReliable WHERE id=@id",
            new { id, logCount, countReliable });
    }

    // FK is ON DELETE SET NULL, so existing punches simply lose their device link.
    public static void DeleteDevice(long id)
    {
        // The check runs before any connection is opened. When a backup exists, the device row
        // stays and the exception carries 400.
        if (AccessRepo.Backup(id) != null)
            throw new FitValidationException("This device has access settings synced from the software. " +
                "Open Settings → Access Control → Device Sync and press Restore (or Forget Backup) first.", 400);
        using var cn = Db.Open();
        cn.Execute("DELETE FROM devices WHERE id=@id", new { id });
    }

    // ---- Punches ------------------------------------------------------------------------------

    // (device_pin, punch_time) is UNIQUE with INSERT OR IGNORE, so pulls are repeatable and never double up.
    public static int InsertPunches(IEnumerable<Punch> punches)
    {
        using var cn = Db.Open();
        // One transaction for the whole batch makes it all-or-nothing. Execute returns 0 for an
        // ignored duplicate, so n counts only new rows. For example, 10 pulled punches with 3
        // already stored return 7.
        using var tx = cn.BeginTransaction();
        var n = 0;
        foreach (var p in punches)
            n += cn.Execute("""
                INSERT OR IGNORE INTO punches(device_pin,punch_time,device_id,verify_mode,in_out_mode,source,remarks)
                  VALUES (@DevicePin,@PunchTime,@DeviceId,@VerifyMode,@InOutMode,@Source,@Remarks)
                """, p, tx);
        tx.Commit();
        return n;
    }

    // `to` is inclusive on the screens; here it becomes an exclusive upper bound so late punches stay inside the day.
    public static List<Punch> Punches(DateOnly from, DateOnly to, long? pin = null)
    {
        using var cn = Db.Open();
        return cn.Query<Punch>("""
            SELECT p.*, e.name AS employee_name, d.name AS device_name
            FROM punches p
            LEFT JOIN employees e ON e.device_pin = p.device_pin
            LEFT JOIN devices d ON d.id = p.device_id
            WHERE p.punch_time >= @from AND p.punch_time < @toExclusive
              AND (@pin IS NULL OR p.device_pin = @pin)
              AND p.device_pin NOT IN (SELECT device_pin FROM fit_members WHERE device_pin IS NOT NULL) -- fitness members' check-ins
            ORDER BY p.punch_time
            """, new { from = Fmt.ToDb(from), toExclusive = Fmt.ToDb(to.AddDays(1)), pin }).ToList();
    }

    // PINs that logged punches in the period but aren't linked to any active employee.
    public sealed class UnassignedPin
    {
        public long Pin { get; set; }
        public long Punches { get; set; }
        public long Days { get; set; }
        public string First { get; set; } = "";
        public string Last { get; set; } = "";
        public string? InactiveName { get; set; }   // set when the PIN is on a record that's just inactive — ready to reactivate
    }

    // Active links only: punches on a PIN whose employee record has since been deactivated show up here again, named —
    // reactivating that record restores the link and clears the item (nothing is deleted).
    public static List<UnassignedPin> UnassignedPins(DateOnly from, DateOnly to)
    {
        using var cn = Db.Open();
        return cn.Query<UnassignedPin>("""
            SELECT p.device_pin AS Pin, COUNT(*) AS Punches, COUNT(DISTINCT substr(p.punch_time, 1, 10)) AS Days,
                   MIN(p.punch_time) AS First, MAX(p.punch_time) AS Last,
                   (SELECT name FROM employees x WHERE x.device_pin = p.device_pin ORDER BY x.id DESC LIMIT 1) AS InactiveName
            FROM punches p
            WHERE p.punch_time >= @from AND p.punch_time < @toExclusive
              AND NOT EXISTS (SELECT 1 FROM employees e WHERE e.device_pin = p.device_pin AND e.active = 1)
              AND p.device_pin NOT IN (SELECT device_pin FROM fit_members WHERE device_pin IS NOT NULL)
            GROUP BY p.device_pin
            ORDER BY p.device_pin
            """, new { from = Fmt.ToDb(from), toExclusive = Fmt.ToDb(to.AddDays(1)) }).ToList();
    }

    // For removing a punch that the device pull brought in wrongly (a stray tap, a test record).
    // The next pull brings it back if the device still holds it and the pulled range covers that day.
    public static void DeletePunch(long id)
    { using var cn = Db.Open(); cn.Execute("DELETE FROM punches WHERE id=@id", new { id }); }

    public static (long Count, string? Last) PunchStats()
    {
        using var cn = Db.Open();
        // On an empty table this gives Count 0 and Last null.
        return cn.QueryFirst<(long, string?)>("SELECT COUNT(*), MAX(punch_time) FROM punches");
    }

    // ---- Holidays ------------------------------------------------------------------------------

    // Overlap filter, not containment: a holiday crossing the range's boundary counts.
    public static List<Holiday> Holidays(DateOnly? from = null, DateOnly? to = null)
    {
        using var cn = Db.Open();
        return cn.Query<Holiday>("""
            SELECT * FROM holidays WHERE (@from IS NULL OR to_date >= @from) AND (@to IS NULL OR date <= @to) ORDER BY date, to_date
            """, new { from = from is { } f ? Fmt.ToDb(f) : null, to = to is { } t ? Fmt.ToDb(t) : null }).ToList();
    }

    public static void Save(Holiday h)
    {
        using var cn = Db.Open();
        // An empty end date is a single day — store it as the same day.
        if (string.IsNullOrEmpty(h.ToDate)) h.ToDate = h.Date;
        if (h.Id == 0)
            h.Id = cn.ExecuteScalar<long>("INSERT INTO holidays(date,to_date,name,gender) VALUES (@Date,@ToDate,@Name,@Gender) RETURNING id", h);
        else
            cn.Execute("UPDATE holidays SET date=@Date,to_date=@ToDate,name=@Name,gender=@Gender WHERE id=@Id", h);
    }

    public static void DeleteHoliday(long id)
    { using var cn = Db.Open(); cn.Execute("DELETE FROM holidays WHERE id=@id", new { id }); }

    // ---- Leave types ---------------------------------------------------------------------------

    public static List<LeaveType> LeaveTypes()
    {
        using var cn = Db.Open();
        return cn.Query<LeaveType>("SELECT * FROM leave_types ORDER BY name").ToList();
    }

    public static void Save(LeaveType t)
    {
        using var cn = Db.Open();
        if (t.Id == 0)
            t.Id = cn.ExecuteScalar<long>("""
                INSERT INTO leave_types(name,code,paid,days_per_year,reduce_weekend,reduce_holiday,only_on_balance,gender,staff_mode,carry_forward)
                  VALUES (@Name,@Code,@Paid,@DaysPerYear,@ReduceWeekend,@ReduceHoliday,@OnlyOnBalance,@Gender,@StaffMode,@CarryForward)
                  RETURNING id
                """, t);
        else
            cn.Execute("""
                UPDATE leave_types SET name=@Name,code=@Code,paid=@Paid,days_per_year=@DaysPerYear,
                        reduce_weekend=@ReduceWeekend,reduce_holiday=@ReduceHoliday,only_on_balance=@OnlyOnBalance,
                        gender=@Gender,staff_mode=@StaffMode,carry_forward=@CarryForward WHERE id=@Id
                """, t);
    }

    // FK is ON DELETE SET NULL, so existing leaves drop their type link but keep the range.
    public static void DeleteLeaveType(long id)
    { using var cn = Db.Open(); cn.Execute("DELETE FROM leave_types WHERE id=@id", new { id }); }

    // ---- Leaves ------------------------------------------------------------------------------

    public static List<Leave> Leaves(DateOnly from, DateOnly to, long? employeeId = null)
    {
        using var cn = Db.Open();
        return cn.Query<Leave>("""
            SELECT l.*, e.name AS employee_name, t.name AS leave_type_name, t.code AS leave_type_code
            FROM leaves l
            JOIN employees e ON e.id = l.employee_id
            LEFT JOIN leave_types t ON t.id = l.leave_type_id
            WHERE l.from_date <= @to AND l.to_date >= @from
              AND (@employeeId IS NULL OR l.employee_id = @employeeId)
            ORDER BY l.from_date DESC, e.name
            """, new { from = Fmt.ToDb(from), to = Fmt.ToDb(to), employeeId }).ToList();
    }

    // ---- Branch choices --------------------------------------------------------
    public static List<string> Branches()
    {
        using var cn = Db.Open();
        // NULL and blank branches are left out so the choice list has no empty entry.
        return cn.Query<string>("SELECT DISTINCT branch FROM employees WHERE branch IS NOT NULL AND branch <> '' ORDER BY branch").ToList();
    }

    // ---- Leave overlaps ---------------------------------------------------------
    public static bool LeaveOverlaps(Leave l)
    {
        using var cn = Db.Open();
        // A new leave has Id 0, so no row is excluded; an edited leave skips itself. Bounds are
        // inclusive, so a leave ending on day D and one starting on D count as overlapping.
        return cn.ExecuteScalar<long>("""
            SELECT COUNT(*) FROM leaves
            WHERE employee_id=@EmployeeId AND id<>@Id AND from_date <= @ToDate AND to_date >= @FromDate
            """, l) > 0;
    }

    public static void Save(Leave l)
    {
        using var cn = Db.Open();
        if (l.Id == 0)
            l.Id = cn.ExecuteScalar<long>("""
                INSERT INTO leaves(employee_id,leave_type_id,from_date,to_date,reason,half_day,half_part)
                  VALUES (@EmployeeId,@LeaveTypeId,@FromDate,@ToDate,@Reason,@HalfDay,@HalfPart) RETURNING id
                """, l);
        else
            cn.Execute("""
                UPDATE leaves SET employee_id=@EmployeeId,leave_type_id=@LeaveTypeId,from_date=@FromDate,
                        to_date=@ToDate,reason=@Reason,half_day=@HalfDay,half_part=@HalfPart WHERE id=@Id
                """, l);
    }

    public static void DeleteLeave(long id)
    { using var cn = Db.Open(); cn.Execute("DELETE FROM leaves WHERE id=@id", new { id }); }

    // ---- Settings -------------------------------------------------------------------------

    public static string Setting(string key, string fallback = "")
    {
        using var cn = Db.Open();
        // A missing key and a NULL value both give the fallback.
        return cn.ExecuteScalar<string?>("SELECT value FROM settings WHERE key=@key", new { key }) ?? fallback;
    }

    public static void SetSetting(string key, string value)
    {
        using var cn = Db.Open();
        cn.Execute("INSERT INTO settings(key,value) VALUES (@key,@value) ON CONFLICT(key) DO UPDATE SET value=excluded.value",
            new { key, value });
    }

    // ---- Users -------------------------------------------------------------------------

    public static AppUser? UserByName(string username)
    {
        using var cn = Db.Open();
        return cn.QueryFirstOrDefault<AppUser>("SELECT * FROM app_users WHERE username=@username", new { username });
    }

    public static long UserCount()
    {
        using var cn = Db.Open();
        return cn.ExecuteScalar<long>("SELECT COUNT(*) FROM app_users");
    }

    public static AppUser? UserById(long id)
    {
        using var cn = Db.Open();
        return cn.QueryFirstOrDefault<AppUser>("SELECT * FROM app_users WHERE id=@id", new { id });
    }

    public static List<AppUser> Users()
    {
        using var cn = Db.Open();
        return cn.Query<AppUser>("SELECT * FROM app_users ORDER BY username").ToList();
    }

    // Active admins not counting the built-in owner login — removing/cutting one off must keep at least one left.
    public static long ActiveAdminCount()
    {
        using var cn = Db.Open();
        // The built-in owner login 'super' is left out of the count, so it never alone satisfies
        // the keep-one-admin rule.
        return cn.ExecuteScalar<long>("SELECT COUNT(*) FROM app_users WHERE role='admin' AND active=1 AND username<>'super'");
    }
    public static void DeleteUser(long id)
    { using var cn = Db.Open(); cn.Execute("DELETE FROM app_users WHERE id=@id", new { id }); }

    public static void Save(AppUser u)
    {
        using var cn = Db.Open();
        if (u.Id == 0)
            u.Id = cn.ExecuteScalar<long>("""
                INSERT INTO app_users(username,password_hash,full_name,must_change,role,active,employee_id)
                  VALUES (@Username,@PasswordHash,@FullName,@MustChange,@Role,@Active,@EmployeeId) RETURNING id
                """, u);
        else
            cn.Execute("""
                UPDATE app_users SET username=@Username,password_hash=@PasswordHash,full_name=@FullName,
                        must_change=@MustChange,role=@Role,active=@Active,employee_id=@EmployeeId WHERE id=@Id
                """, u);
    }

    // An employee may hold more than one account — take the first.
    public static AppUser? UserByEmployee(long employeeId)
    {
        using var cn = Db.Open();
        // Ordering by id makes "first" the oldest account.
        return cn.QueryFirstOrDefault<AppUser>("SELECT * FROM app_users WHERE employee_id=@employeeId ORDER BY id LIMIT 1", new { employeeId });
    }
}
