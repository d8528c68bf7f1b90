/*
 * Data shapes for recurring fitness classes: FitClass is a schedule definition, FitClassSession is
 * one dated occurrence with booking counts, and FitBooking is a booking row with joined member and
 * session details for display. FitClassRules reads the booking rules from settings through
 * Repo.Setting. FitClassBody and FitSessionBody are the inputs for writing a class definition and
 * a per-date session override.
 */
using DalleVan.Data;

namespace DalleVan.Services;

// ============================ Models ============================

/// <summary>Definition of one recurring class schedule.</summary>
public sealed class FitClass
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public long? TypeId { get; set; }
    public long? TrainerId { get; set; }
    public string? Room { get; set; }
    /// <summary>
    /// Days splits this on commas and parses each entry, so "1,3,5" gives [1, 3, 5]. An empty
    /// string gives an empty list because empty entries are dropped. A non-numeric entry such as
    /// "1,x" makes int.Parse throw a FormatException when Days is read.
    /// </summary>
    public string Weekdays { get; set; } = "";            // "1,3,5"  (Sun=0 .. Sat=6)
    public string StartTime { get; set; } = "";
    public string EndTime { get; set; } = "";
    public int Capacity { get; set; }
    /// <summary>
    /// Defaults to 0 when the initializer is not overridden.
    /// </summary>
    public int Waitlist { get; set; } = 0;
    public string ValidFrom { get; set; } = "";
    public string? ValidTo { get; set; }
    public string? Description { get; set; }
    public bool Active { get; set; } = true;

    // Joined fields (display only)
    public string? TypeName { get; set; }
    public string? Color { get; set; }
    public string? TrainerName { get; set; }

    /// <summary>Weekday ints parsed back from the CSV string.</summary>
    public List<int> Days =>
        Weekdays.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
}

/// <summary>One generated instance of a class on a specific date.</summary>
public sealed class FitClassSession
{
    public long Id { get; set; }
    public long ClassId { get; set; }
    public string Name { get; set; } = "";
    public string Date { get; set; } = "";
    public string StartTime { get; set; } = "";
    public string EndTime { get; set; } = "";
    public long? TypeId { get; set; }
    public string? TypeName { get; set; }
    public string? Color { get; set; }
    public long? TrainerId { get; set; }
    public string? TrainerName { get; set; }
    public string? Room { get; set; }
    public int Capacity { get; set; }
    public int WaitlistSize { get; set; }
    /// <summary>
    /// A new instance starts as not custom, with status "Scheduled".
    /// </summary>
    public bool Custom { get; set; } = false;
    public string Status { get; set; } = "Scheduled";
    public string? CancelReason { get; set; }
    public string? Note { get; set; }

    /// <summary>Number of taken spots.</summary>
    public int Taken { get; set; }
    /// <summary>
    /// Waiting is a separate count from Taken, so Free does not subtract the waitlist. Free clamps
    /// at zero: Capacity 10 with Taken 12 gives 0, not -2.
    /// </summary>
    public int Waiting { get; set; }
    public int Attended { get; set; }
    public int NoShow { get; set; }

    /// <summary>Convenience: free spots left = capacity - taken.</summary>
    public int Free => Math.Max(0, Capacity - Taken);
}

/// <summary>A booking row joined with member info for UI display.</summary>
public sealed class FitBooking
{
    public long Id { get; set; }
    public long SessionId { get; set; }
    public long MemberId { get; set; }
    /// <summary>
    /// A new instance starts with status "Booked". The cancellation fields are nullable and have no
    /// default.
    /// </summary>
    public string Status { get; set; } = "Booked";
    public string BookedAt { get; set; } = "";
    public string? BookedBy { get; set; }
    public string? PromotedAt { get; set; }
    public string? CancelledAt { get; set; }
    public string? CancelledBy { get; set; }
    public bool LateCancel { get; set; }
    public string? MarkedBy { get; set; }

    // Joined fields
    public string? MemberName { get; set; }
    public string? MemberNo { get; set; }
    public string? Phone { get; set; }
    public bool CheckedIn { get; set; }
    public int? Position { get; set; }           // waitlist position

    /// <summary>
    /// Session and class fields are copied onto the booking row, so a list of bookings can show its
    /// class, date, times and trainer without loading the session separately.
    /// </summary>
    public string? ClassName { get; set; }
    public string? Date { get; set; }
    public string? StartTime { get; set; }
    public string? EndTime { get; set; }
    public string? TrainerName { get; set; }
    public string? SessionStatus { get; set; }
}

// ============================ Config holders ============================

/// <summary>All tunable rules, loaded from the settings.</summary>
public sealed record FitClassRules(
    int    BookDaysAhead,
    int    CancelHours,
    int    NoShowLimit,
    bool   TypeCheck,
    bool   Sms)
{
    /// <summary>
    /// Each integer setting is read as a string and parsed with TryParse. If parsing fails, the
    /// same default used for a missing setting applies, so "abc" for fit_class_book_days yields 7.
    /// Boolean settings are true only when the stored text is exactly "1"; any other value, such as
    /// "true" or "yes", yields false.
    /// </summary>
    public static FitClassRules Load()
    {
        return new FitClassRules(
            int.TryParse(Repo.Setting("fit_class_book_days",   "7"), out var a) ? a : 7,
            int.TryParse(Repo.Setting("fit_class_cancel_hours","2"), out var b) ? b : 2,
            int.TryParse(Repo.Setting("fit_class_noshow_limit","0"), out var c) ? c : 0,
            Repo.Setting("fit_class_type_check", "1") == "1",
            Repo.Setting("fit_class_sms",        "1") == "1");
    }
}

/// <summary>Input for creating / updating a class definition.</summary>
public sealed record FitClassBody(
    string       Name,
    long?        TypeId,
    long?        TrainerId,
    string?      Room,
    List<int>    Days,          // 0=Sun .. 6=Sat
    string       StartTime,
    string       EndTime,
    int          Capacity,
    int          Waitlist,
    string       ValidFrom,
    string?      ValidTo,
    string?      Description,
    bool         Active = true);

/// <summary>Input for a per-date session override.</summary>
public sealed record FitSessionBody(
    long?   TrainerId,
    int     Capacity,
    string? Room,
    string? StartTime,
    string? EndTime,
    string? Note);
