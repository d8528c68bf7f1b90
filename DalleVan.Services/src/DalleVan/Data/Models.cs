using System.Text.Json;
using DalleVan.Core;

namespace DalleVan.Data;

/// <summary>Domain rule the database cannot express on its own — returned to the
/// UI as the error message, so the desk sees the rule rather than an exception.</summary>
public sealed class FitValidationException(string message, int status = 400) : Exception(message)
{
    /// <summary>
    /// Defaults to 400, so a rule breach reads as a bad request unless a caller passes another
    /// status.
    /// </summary>
    public int Status { get; } = status;
}

//  Departments and posts — managed lists

public sealed class Department
{
    public long Id { get; set; }
    /// <summary>Full form — "Human Resources".</summary>
    public string Name { get; set; } = "";
    /// <summary>Abbreviation — "HR". Blank for lists where it is not kept.</summary>
    public string? ShortName { get; set; }
    public override string ToString() => Name;
}

public sealed class Post
{
    public long Id { get; set; }
    /// <summary>Full form — "Receptionist".</summary>
    public string Name { get; set; } = "";
    /// <summary>Abbreviation — "RCPT".</summary>
    public string? ShortName { get; set; }
    public override string ToString() => Name;
}

//  Settings that are managed lists rather than fixed values

/// <summary>A fiscal year, dated — From, To and whether it is current.</summary>
public sealed class FiscalYear
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string FromDate { get; set; } = "";
    public string ToDate { get; set; } = "";
    public bool IsDefault { get; set; }

    /// <summary>
    /// JsonIgnore keeps the parsed forms out of JSON, so only the string dates travel; each read
    /// parses them again.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public DateOnly From => Fmt.ParseDate(FromDate);
    [System.Text.Json.Serialization.JsonIgnore] public DateOnly To => Fmt.ParseDate(ToDate);
}

/// <summary>
/// A shift that is managed rather than hard coded. One may be marked default.
/// </summary>
public sealed class Shift
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// With these defaults a new shift runs 420 minutes.
    /// </summary>
    public string StartTime { get; set; } = "10:00";
    public string EndTime { get; set; } = "17:00";
    /// <summary>Grace minutes allowed at the start of the shift.</summary>
    public int GraceIn { get; set; }
    /// <summary>Grace minutes allowed at the end of the shift.</summary>
    public int GraceOut { get; set; }
    public bool IsDefault { get; set; }

    /// <summary>
    /// Start and End are parsed from the stored strings on every read, and a string TimeOnly cannot
    /// parse throws here rather than on save.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public TimeOnly Start => TimeOnly.Parse(StartTime);
    [System.Text.Json.Serialization.JsonIgnore] public TimeOnly End => TimeOnly.Parse(EndTime);
    /// <summary>
    /// TimeOnly subtraction wraps around midnight, so a night shift counts forward to its end. For
    /// example, 22:00 to 06:00 gives 480 rather than a negative number, and the default 10:00 to
    /// 17:00 gives 420. Equal start and end gives 0.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public int WorkMinutes => (int)(End - Start).TotalMinutes;
    /// <summary>
    /// Shows the times as stored, not as parsed, so this works even where they would fail to parse.
    /// </summary>
    public override string ToString() => $"{Name} ({StartTime}-{EndTime})";
}

//  Employees
//
//  People the biometric devices know, plus the office's own records about them.
//  The device knows a number; everything else about the person lives at the office.

public sealed class Employee
{
    public long Id { get; set; }
    /// <summary>The number enrolled on the device. Punches are matched to staff by this.</summary>
    public long DevicePin { get; set; }
    /// <summary>A printed ID number, where the office uses one. Distinct from DevicePin.</summary>
    public string? Code { get; set; }
    /// <summary>Whether a photo has been saved for this person.</summary>
    public bool HasPhoto => DalleVan.Services.Branding.HasStaffPhoto(Id);

    public string Name { get; set; } = "";
    public long? DepartmentId { get; set; }
    /// <summary>Joined to the departments table, for display. Not stored on this table.</summary>
    public string? DepartmentName { get; set; }
    public string? Designation { get; set; }
    public long? ShiftId { get; set; }
    public string? ShiftName { get; set; }
    public string? Phone { get; set; }
    /// <summary>Stored as ISO yyyy-MM-dd. Blank where the date was not recorded.</summary>
    public string? JoinDate { get; set; }
    public string? Gender { get; set; }
    /// <summary>Permanent / Temporary / Contract, or left blank.</summary>
    public string? EmploymentMode { get; set; }
    public string? Email { get; set; }
    /// <summary>The branch this person belongs to, where one is recorded.</summary>
    public string? Branch { get; set; }
    /// <summary>Orders staff within a department.</summary>
    public int RankOrder { get; set; }
    public bool Active { get; set; } = true;

    /// <summary>
    /// Only null or empty counts as unrecorded; any other text goes to ParseDate.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public DateOnly? Joined => string.IsNullOrEmpty(JoinDate) ? null : Fmt.ParseDate(JoinDate);

    public static readonly string[] Genders = ["Male", "Female", "Other"];
    public static readonly string[] Modes = ["Permanent", "Temporary", "Contract"];

    /// <summary>
    /// The device PIN is shown beside the name so two people with the same name can be told apart.
    /// </summary>
    public override string ToString() => $"{Name} [{DevicePin}]";
}

//  Devices
//
//  The biometric machines this service talks to, and what was last learned about them.

public sealed class Device
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>Blank for an ADMS device, which dials in — there is no address to hold.</summary>
    public string Ip { get; set; } = "";
    public int Port { get; set; } = 4370;
    /// <summary>The password the device requires before it will talk to anything.
    /// Devices ship with none set; most sites leave it blank.</summary>
    public string? CommPassword { get; set; }
    /// <summary>The device's own serial number.</summary>
    public string? SerialNumber { get; set; }
    public bool Active { get; set; } = true;

    /// <summary>How it reaches this service. SDK — the service calls out to it.
    /// ADMS — the device dials in.</summary>
    public string Mode { get; set; } = "SDK";
    /// <summary>
    /// An exact, case-sensitive match: any Mode other than "ADMS", including "adms", is treated as
    /// a device this service calls out to.
    /// </summary>
    public bool IsAdms => Mode == "ADMS";

    //  Written when a download completes, so that the result of the last sync is seen
    //  without needing the log open.
    public string? LastSyncAt { get; set; }
    /// <summary>ok, empty, or error.</summary>
    public string? LastSyncStatus { get; set; }
    /// <summary>ok, down or busy — set when the list is refreshed.</summary>
    public string? LinkStatus { get; set; }
    public string? LastCheckAt { get; set; }
    /// <summary>When the device was last heard from.</summary>
    public string? LastSeenAt { get; set; }
    /// <summary>The device's count of the records it holds — kept so the list can
    /// show it without a connection. Not a count of this service's database.</summary>
    public int LogCount { get; set; }
    /// <summary>Whether the device's record count can be trusted for comparison.</summary>
    public bool CountReliable { get; set; }
    /// <summary>Which area the device sits in.</summary>
    public long? AreaId { get; set; }

    //  What the device reports about itself.
    public string? AdmsStamp { get; set; }
    public string? Firmware { get; set; }
    public int? UserCount { get; set; }
    public int? FpCount { get; set; }
    public int? FaceCount { get; set; }
    /// <summary>Fingerprint template version the device reports.</summary>
    public string? FpVersion { get; set; }
    /// <summary>True where the device has no usable valid date.</summary>
    public bool NoValidDate { get; set; }

    public override string ToString() => $"{Name} ({Ip}:{Port})";
}

//  Remarks against a single day
//
//  A remark sits beside what was recorded rather than in it: the log remains what
//  the device said, and the sheet shows both.

public sealed class DayRemark
{
    /// <summary>
    /// There is no Id of its own; EmployeeId and Date are what tie the remark to one person's day.
    /// </summary>
    public long EmployeeId { get; set; }
    public string Date { get; set; } = "";
    public string Remarks { get; set; } = "";
    public string? UpdatedBy { get; set; }
    public string? UpdatedAt { get; set; }
}

//  Extra time worked, and whether it has been approved
//
//  An approval is set against an employee and a date, not against a punch.

public sealed class OtApproval
{
    public long Id { get; set; }
    public long EmployeeId { get; set; }
    public string Date { get; set; } = "";
    public int OtMinutes { get; set; }
    /// <summary>Pending, Approved or Rejected.</summary>
    public string Status { get; set; } = "Pending";
    /// <summary>What is to be paid — usually all of it, sometimes less.</summary>
    public int ApprovedMinutes { get; set; }
    public string? Remarks { get; set; }
    public string? DecidedBy { get; set; }
    public string? DecidedAt { get; set; }
}

//  Holidays and leave

/// <summary>
/// A public holiday, for a single date or a run of days. ToDate is empty for one
/// day.
/// </summary>
public sealed class Holiday
{
    public long Id { get; set; }
    public string Date { get; set; } = "";
    public string? ToDate { get; set; }
    public string Name { get; set; } = "";

    /// <summary>Whom the holiday applies to — All, or one gender.</summary>
    public string Gender { get; set; } = "All";
    public static readonly string[] Genders = ["All", "Male", "Female", "Other"];

    /// <summary>
    /// True when the holiday applies to this gender. An "All" holiday applies to
    /// everyone; a gender-specific one to that gender only.
    /// </summary>
    public bool AppliesTo(string? gender) =>
        Gender == "All" || string.Equals(Gender, gender,
            System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Day, LastDay, Days and Covers-free members carry no JsonIgnore, so serialising a holiday
    /// parses its dates and writes the derived values out as well.
    /// </summary>
    public DateOnly Day => Fmt.ParseDate(Date);
    /// <summary>
    /// A null or empty ToDate makes the holiday a single day, ending where it starts.
    /// </summary>
    public DateOnly LastDay => string.IsNullOrEmpty(ToDate) ? Day : Fmt.ParseDate(ToDate);
    /// <summary>
    /// Both ends are included, so a holiday ending the day after it starts gives 2. A ToDate before
    /// Date gives 0 or less, and Covers then matches no day.
    /// </summary>
    public int Days => LastDay.DayNumber - Day.DayNumber + 1;

    /// <summary>
    /// Inclusive at both ends, so the first and last days are both covered.
    /// </summary>
    public bool Covers(DateOnly d) => d >= Day && d <= LastDay;
}

public sealed class LeaveType
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string? Code { get; set; }   // short form, e.g. C/L

    public bool Paid { get; set; } = true;

    /// <summary>Days allowed per year for this type.</summary>
    public int DaysPerYear { get; set; }

    /// <summary>True where weekends within an application do not count as leave days.</summary>
    public bool ReduceWeekend { get; set; }

    /// <summary>True where holidays within an application do not count as leave days.</summary>
    public bool ReduceHoliday { get; set; }

    /// <summary>True where a person may only take what they hold against this type.</summary>
    public bool OnlyOnBalance { get; set; }

    /// <summary>True where unused leave carries to the next fiscal year.</summary>
    public bool CarryForward { get; set; }

    /// <summary>Whom this type applies to — All, or one gender.</summary>
    public string Gender { get; set; } = "All";

    /// <summary>Whom it applies to — All, Permanent, Temporary or Contract.</summary>
    public string StaffMode { get; set; } = "All";

    /// <summary>True when this type applies to this person — by their gender and their
    /// employment mode.</summary>
    public bool AppliesTo(Employee e) =>
        (Gender == "All" || string.Equals(Gender, e.Gender, StringComparison.OrdinalIgnoreCase))
        && (StaffMode == "All" || string.Equals(StaffMode, e.EmploymentMode, StringComparison.OrdinalIgnoreCase));

    public override string ToString() =>
        string.IsNullOrEmpty(Code) ? Name : $"{Name} ({Code})";
}

/// <summary>
/// A leave application. The reason stays with the record.
/// </summary>
public sealed class Leave
{
    public long Id { get; set; }
    public long EmployeeId { get; set; }
    public long? LeaveTypeId { get; set; }
    public string FromDate { get; set; } = "";
    public string ToDate { get; set; } = "";
    public string? Reason { get; set; }

    /// <summary>True where the leave is half a day; HalfPart names which half.</summary>
    public bool HalfDay { get; set; }
    public string? HalfPart { get; set; }       // "first" | "second" | null

    /// <summary>
    /// From, To and Days are not JsonIgnore'd, so they are parsed and included whenever a leave is
    /// serialised.
    /// </summary>
    public DateOnly From => Fmt.ParseDate(FromDate);
    public DateOnly To => Fmt.ParseDate(ToDate);
    /// <summary>
    /// This counts every calendar day, both ends included, so a single-day leave gives 1. HalfDay,
    /// ReduceWeekend and ReduceHoliday play no part in this figure.
    /// </summary>
    public int Days => To.DayNumber - From.DayNumber + 1;

    public string? EmployeeName { get; set; }     // joined, for display
    public string? LeaveTypeName { get; set; }
    public string? LeaveTypeCode { get; set; }
}

// ── Users and roles ──────────────────────────────────────────────────────────────

/// <summary>A user account and the role it holds.</summary>
public sealed class AppUser
{
    public long Id { get; set; }
    public string Username { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    /// <summary>Display name — shown where the login name is the wrong thing to show.</summary>
    public string? FullName { get; set; }

    /// <summary>
    /// An account built without setting Role holds admin.
    /// </summary>
    public string Role { get; set; } = Roles.Admin;
    public bool Active { get; set; } = true;

    /// <summary>Set when the person must choose a new password at next login.</summary>
    public bool MustChange { get; set; }

    /// <summary>The employee this account belongs to, where there is one.</summary>
    public long? EmployeeId { get; set; }

    /// <summary>
    /// True only for the exact lowercase "admin" value in Roles.Admin.
    /// </summary>
    public bool IsAdmin => Role == Roles.Admin;
}

/// <summary>The roles a user may be given, and which roles may reach each group of routes.</summary>
public static class Roles
{
    public const string Admin = "admin";
    public const string Viewer = "viewer";
    public const string Manager = "manager";
    public const string Receptionist = "receptionist";
    public const string Accountant = "accountant";
    public const string Trainer = "trainer";

    /// <summary>
    /// Every role a user may hold. A role listed here but in none of the groups below reaches no
    /// routes.
    /// </summary>
    public static readonly string[] All = [Admin, Viewer, Manager, Receptionist, Accountant, Trainer];

    /// <summary>Route groups reachable per role.</summary>
    public static readonly string[] Attendance = [Admin, Viewer];
    public static readonly string[] Fitness = [Admin, Manager, Receptionist, Accountant, Trainer];
    /// <summary>
    /// The groups below are separate lists, so adding a role to Fitness does not give it any of the
    /// narrower desk, cash, payroll, refund, coach or setup groups.
    /// </summary>
    public static readonly string[] FitnessDesk = [Admin, Manager, Receptionist];
    public static readonly string[] FitnessCash = [Admin, Manager, Receptionist, Accountant];
    public static readonly string[] FitnessPayroll = [Admin, Manager, Accountant];
    public static readonly string[] FitnessRefund = [Admin, Manager, Accountant];
    public static readonly string[] FitnessCoach = [Admin, Manager, Receptionist, Trainer];
    public static readonly string[] FitnessSetup = [Admin, Manager];
}

/// <summary>
/// A recorded punch, with where it came from.
/// </summary>
public sealed class Punch
{
    public long Id { get; set; }
    public long DevicePin { get; set; }
    /// <summary>"YYYY-MM-DD HH:mm:ss" in recorder time, as the device reported it.</summary>
    public string PunchTime { get; set; } = "";
    /// <summary>How the person was verified, as the device reported it.</summary>
    public int? VerifyMode { get; set; }
    /// <summary>The device the punch came from, where known.</summary>
    public long? DeviceId { get; set; }
    /// <summary>In or out, as the device reported it.</summary>
    public int? InOutMode { get; set; }
    /// <summary>Where the punch came from — "device" unless entered otherwise.</summary>
    public string Source { get; set; } = "device";

    /// <summary>The reason a supervisor entered a punch by hand. Blank where the device
    /// reported it.</summary>
    public string? Remarks { get; set; }

    /// <summary>
    /// Parsed as the device reported it, in recorder time, with no zone change made here.
    /// </summary>
    public DateTime Time => Fmt.ParseDbDateTime(PunchTime);

    public string? EmployeeName { get; set; }
    /// <summary>The name of the punch's device, joined for display.</summary>
    public string? DeviceName { get; set; }
}
