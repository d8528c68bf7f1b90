using DalleVan.Data;

namespace DalleVan.Services;

/// <summary>
///     An access group on the device: a number, a name and up to three time
///     schedules.
/// </summary>
/// <remarks>
///     Schedule 1 and group 1 are fixed by the device and are not offered to be created.
/// </remarks>
public sealed record AccessGroup(
    int No,
    string Name,
    int Tz1,
    int Tz2,
    int Tz3,
    bool Holiday)
{
    /// <summary>
    ///     The schedules the group actually uses (the non-zero ones).
    /// </summary>
    public int[] Slots => new[] { Tz1, Tz2, Tz3 }.Where(t => t > 0).ToArray();
}

/// <summary>
/// Times are "HH:mm", grace values are minutes, and OffDays uses 0 Sunday .. 6 Saturday.
/// </summary>
public sealed record AccessShiftInput(
    string Name,
    string Start,
    string End,
    int GraceIn,
    int GraceOut,
    string OpenIn,
    string CloseOut,
    List<int> OffDays,
    long? AssignShiftId = null);

public static class AccessRules
{
    /// <summary>
    ///     The device's all-day schedule.
    /// </summary>
    public static readonly string AllDay =
        string.Concat(Enumerable.Repeat("00002359", 7));

    /// <summary>
    ///     The device's fixed schedule and the range of schedules that can be created.
    /// </summary>
    public const int OpenSlot = 1;

    public const int FirstSlot = 2;
    public const int LastSlot = 50;

    /// <summary>
    ///     The device's fixed group and the range of groups that can be created.
    /// </summary>
    public const int OpenGroup = 1;

    public const int FirstGroup = 2;
    public const int LastGroup = 99;

    /// <summary>
    /// Returned rather than thrown so callers write "throw Bad(...)", which also works inside a
    /// conditional expression.
    /// </summary>
    static FitValidationException Bad(string message)
    {
        return new FitValidationException(message, 400);
    }

    public static int Minutes(string hhmm, string what)
    {
        if (!TimeOnly.TryParseExact(
                hhmm,
                "HH:mm",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out TimeOnly t))
        {
            throw Bad($"{what}: enter a time like 09:30.");
        }

        // Result is 0–1439, e.g. 09:30 → 570.
        return (t.Hour * 60) + t.Minute;
    }

    public static string Clock(int minutes)
    {
        // Inverse of Minutes for 0–1439: 570 → "09:30".
        return $"{minutes / 60:00}:{minutes % 60:00}";
    }

    /// <summary>
    /// Index 0 is Sunday, matching the day numbers used by OffDays and Evaluate.
    /// </summary>
    public static readonly string[] DayNames =
        ["Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday"];

    /// <summary>
    ///     The <c>Tz1</c> encoding: 7 days of HHmmHHmm, a closed day as 23590000.
    /// </summary>
    public static string Encode(AccessSchedule s)
    {
        // Relies on From and To already being "HH:mm", as Validate produces, so each open day
        // gives exactly 8 digits, e.g. 07:30–15:30 → "07301530".
        return string.Concat(s.Days.Select(d => d.Open
            ? d.From.Replace(":", "") + d.To.Replace(":", "")
            : "23590000"));
    }

    /// <summary>
    ///     Drops anything that is not in the encoding (a spaced, separated read),
    ///     so what goes to the device is always the fixed-width form.
    /// </summary>
    public static string Normalize(string tz)
    {
        string digits =
            new string((tz ?? "").Where(char.IsDigit).ToArray());
        // 56 digits is 7 days × 8 (HHmm from, HHmm to); extra digits are cut off.
        return digits.Length > 56 ? digits[..56] : digits;
    }

    /// <summary>
    ///     What a schedule is in clock times: "Sun–Thu 07:30-15:30, Fri 07:30-12:00"
    ///     rather than 56 digits.
    /// </summary>
    public static string Describe(string tz)
    {
        string digits = Normalize(tz);
        // With too few digits there is nothing to split into days, so the input is shown as it is,
        // or "—" when null or empty.
        if (digits.Length < 56)
        {
            return string.IsNullOrEmpty(tz) ? "—" : tz;
        }

        List<string> words = Enumerable.Range(0, 7).Select(i =>
        {
            string s = digits.Substring(i * 8, 8);
            string f = s[..4];
            string t = s[4..];
            // Ordinal comparison works because each half is four fixed-width HHmm digits. A closed
            // day is encoded as 23590000, so From is greater than To and it reads as "closed".
            // From equal to To still counts as open.
            return string.CompareOrdinal(f, t) <= 0
                ? f[..2] + ":" + f[2..] + "-" + t[..2] + ":" + t[2..]
                : "closed";
        }).ToList();

        List<string> parts = [];
        // Groups runs of neighbouring days with identical text, Sunday first. Saturday never joins
        // back to Sunday.
        for (int i = 0; i < 7;)
        {
            int j = i;
            while (j + 1 < 7 && words[j + 1] == words[i])
            {
                j++;
            }

            string label = DayNames[i][..3] + (j > i ? "–" + DayNames[j][..3] : "");
            parts.Add($"{label} {words[i]}");
            i = j + 1;
        }

        return string.Join(", ", parts);
    }

    public static AccessSchedule Validate(AccessSchedule s)
    {
        if (s.Slot < FirstSlot || s.Slot > LastSlot)
        {
            throw Bad(
                $"Schedule No. must be {FirstSlot}–{LastSlot} (No. {OpenSlot} is the device's all-day schedule).");
        }

        if (string.IsNullOrWhiteSpace(s.Name))
        {
            throw Bad("Schedule name is required.");
        }

        if (s.Days == null || s.Days.Count != 7)
        {
            throw Bad("A schedule needs all seven days.");
        }

        List<AccessDay> days = s.Days.Select((d, i) =>
        {
            if (!d.Open)
            {
                // A closed day's times are ignored; Encode writes 23590000 for it whatever they
                // hold.
                return new AccessDay(false, "00:00", "00:00");
            }

            int f = Minutes(d.From, $"{DayNames[i]} From");
            int t = Minutes(d.To, $"{DayNames[i]} To");
            // From equal to To is accepted. From after To is rejected because the device schedule
            // cannot cross midnight.
            return f > t
                ? throw Bad(
                    $"{DayNames[i]}: From must be before To. A schedule cannot cross midnight.")
                : new AccessDay(true, Clock(f), Clock(t));
        }).ToList();

        return new AccessSchedule(s.Slot, s.Name.Trim(), days);
    }

    public static AccessGroup Validate(
        AccessGroup g,
        IReadOnlyCollection<AccessSchedule> schedules)
    {
        if (g.No < FirstGroup || g.No > LastGroup)
        {
            throw Bad(
                $"Group No. must be {FirstGroup}–{LastGroup} (Group {OpenGroup} is the device's open group).");
        }

        if (string.IsNullOrWhiteSpace(g.Name))
        {
            throw Bad("Group name is required.");
        }

        if (g.Slots.Length == 0)
        {
            throw Bad("Choose at least one time schedule.");
        }

        foreach (int slot in g.Slots)
        {
            if (schedules.All(s => s.Slot != slot))
            {
                throw Bad($"Time schedule No. {slot} does not exist.");
            }
        }

        return g with { Name = g.Name.Trim() };
    }

    /// <summary>
    ///     The two device schedules for a shift's "In" and "Out" allowances.
    /// </summary>
    /// <remarks>
    ///     <para>
    ///     On a working day the In schedule runs from the In punch opening until
    ///     Shift Start + Grace In; the Out schedule runs from Shift End - Grace Out
    ///     until the Out punch closes. On off days both are closed.
    /// </para>
    /// </remarks>
    public static (AccessSchedule In, AccessSchedule Out) FromShift(
        AccessShiftInput i,
        int inSlot,
        int outSlot)
    {
        if (string.IsNullOrWhiteSpace(i.Name))
        {
            throw Bad("Group name is required.");
        }

        int start = Minutes(i.Start, "Shift start");
        int end = Minutes(i.End, "Shift end");
        if (end <= start)
        {
            throw Bad(
                "Night shifts (end before start) cannot be blocked: a device schedule cannot cross midnight.");
        }

        if (i.GraceIn is < 0 or > 240 || i.GraceOut is < 0 or > 240)
        {
            throw Bad("Grace must be 0–240 minutes.");
        }

        int openIn = Minutes(i.OpenIn, "In punch opens");
        int closeOut = Minutes(i.CloseOut, "Out punch closes");
        // Example: start 08:00 with Grace In 15 gives 08:15; end 17:00 with Grace Out 10 gives
        // blockOut 16:50. With openIn 07:00 and closeOut 18:00, In is 07:00–08:15 and Out is
        // 16:50–18:00.
        int blockIn = start + i.GraceIn;
        int blockOut = end - i.GraceOut;
        if (openIn > start)
        {
            throw Bad("\"In punch opens\" must be at or before the shift start.");
        }

        if (closeOut < end)
        {
            throw Bad("\"Out punch closes\" must be at or after the shift end.");
        }

        // Because start < end ≤ 23:59, this check also keeps blockIn and blockOut inside the same
        // day, so Clock never gets a value past 1439.
        if (blockIn >= blockOut)
        {
            throw Bad("Grace In and Grace Out overlap: there is no blocked time left between In and Out.");
        }

        // Duplicate off days collapse, so repeating a day does not count twice toward the seven.
        HashSet<int> off = [.. i.OffDays ?? []];
        if (off.Count >= 7)
        {
            throw Bad("At least one working day is needed.");
        }

        List<AccessDay> Day(int from, int to)
        {
            return Enumerable.Range(0, 7)
                .Select(d => off.Contains(d)
                    ? new AccessDay(false, "00:00", "00:00")
                    : new AccessDay(true, Clock(from), Clock(to)))
                .ToList();
        }

        string name = i.Name.Trim();
        return (
            new AccessSchedule(inSlot, name + " - In", Day(openIn, blockIn)),
            new AccessSchedule(outSlot, name + " - Out", Day(blockOut, closeOut)));
    }

    /// <summary>
    ///     What the device itself decides for a punch.
    /// </summary>
    /// <remarks>
    ///     <para>
    ///     The day is 0 Sunday .. 6 Saturday, the time HH:mm. No group or group 1
    ///     is open; a group not set up here is open; otherwise the punch must fall
    ///     inside one of the group's schedules on that day.
    /// </para>
    /// </remarks>
    public static AccessPunchResult Evaluate(
        int? groupNo,
        AccessGroup group,
        IReadOnlyCollection<AccessSchedule> schedules,
        int day,
        string time)
    {
        if (day is < 0 or > 6)
        {
            throw Bad("Choose a day.");
        }

        int clock = Minutes(time, "Punch time");
        // Day and time are checked before the open shortcuts, so bad input throws even when the
        // punch would be open.
        if (groupNo == null)
        {
            return new AccessPunchResult(
                true,
                "Open all day: no access group was given here, so the device's own setting applies.");
        }

        if (groupNo == OpenGroup)
        {
            return new AccessPunchResult(true, $"Group {OpenGroup} is open all day.");
        }

        if (group == null)
        {
            return new AccessPunchResult(true, $"Group {groupNo} is not set up here.");
        }

        foreach (int slot in group.Slots)
        {
            // A group slot with no matching schedule is skipped, not treated as an error.
            AccessSchedule s = schedules.FirstOrDefault(x => x.Slot == slot);
            if (s == null)
            {
                continue;
            }

            // Assumes every schedule has seven days, as Validate enforces.
            AccessDay d = s.Days[day];
            // Both ends are inclusive: with 07:00–08:15, a punch at 08:15 is allowed and one at
            // 08:16 is not.
            if (d.Open && clock >= Minutes(d.From, "From") && clock <= Minutes(d.To, "To"))
            {
                return new AccessPunchResult(true, $"Inside \"{s.Name}\" ({d.From}–{d.To}).");
            }
        }

        // Collects the open windows of all the group's schedules for that day to explain the
        // refusal.
        List<string> windows = group.Slots.Select(slot => schedules.FirstOrDefault(x => x.Slot == slot))
            .Where(x => x != null)
            .Select(x => x.Days[day])
            .Where(d => d.Open)
            .Select(d => d.From + "–" + d.To)
            .ToList();
        return new AccessPunchResult(
            false,
            windows.Count == 0
                ? $"No punching on {DayNames[day]} for this group."
                : $"Allowed only {string.Join(" and ", windows)} on {DayNames[day]}.");
    }
}

public sealed record AccessPunchResult(bool Allowed, string Reason);
