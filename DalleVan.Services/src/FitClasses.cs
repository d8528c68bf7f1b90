using Dapper;
using DalleVan.Core;
using DalleVan.Data;
using Microsoft.Data.Sqlite;

namespace DalleVan.Services;

/// <summary>
/// Group classes — rules, the class catalogue, derived sessions, the roster, the waitlist,
/// attendance and cancellation. A class belongs to a <b>fitness type</b>, is timetabled <b>weekly</b>, and
/// sessions are generated on demand for the dates asked for.
/// </summary>
public static class FitClasses
{
    /// <summary>
    /// Every read-count-then-write step on bookings and sessions takes this lock. Two desks in this
    /// process therefore can't both see the last free seat and both book it.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>The session row with its class, type, trainer and booking counts; each caller appends its own
    /// <c>WHERE</c>, so the one text cannot drift between copies.</summary>
    private const string SessionSelect = """
        SELECT s.*, k.name, k.type_id, k.waitlist AS waitlist_size, t.name AS type_name, t.color, tr.name AS trainer_name,
               (SELECT COUNT(*) FROM fit_bookings b WHERE b.session_id = s.id AND b.status IN ('Booked','Attended','No-show')) AS taken,
               (SELECT COUNT(*) FROM fit_bookings b WHERE b.session_id = s.id AND b.status = 'Waitlist') AS waiting,
               (SELECT COUNT(*) FROM fit_bookings b WHERE b.session_id = s.id AND b.status = 'Attended') AS attended,
               (SELECT COUNT(*) FROM fit_bookings b WHERE b.session_id = s.id AND b.status = 'No-show') AS no_show
        FROM fit_class_sessions s JOIN fit_classes k ON k.id = s.class_id
        LEFT JOIN fit_types t ON t.id = k.type_id LEFT JOIN fit_trainers tr ON tr.id = s.trainer_id
        """;

    /// <summary>
    /// Local time throughout, matching the datetime('now','localtime') stamps written to bookings.
    /// </summary>
    private static DateTime Now => DateTime.Now;
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);
    private static string D(DateOnly d) => d.ToString("yyyy-MM-dd");
    private static DateOnly P(string s) => DateOnly.ParseExact(s, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    private static DateTime At(string date, string time) => P(date).ToDateTime(TimeOnly.ParseExact(time, "HH:mm", System.Globalization.CultureInfo.InvariantCulture));

    // ---- rules ----
    public static FitClassRules SaveRules(FitClassRules r)
    {
        // Ranges also bound what Book and Cancel compute. For the no-show limit, 0 turns the check
        // off.
        if (r.BookDaysAhead is < 0 or > 60) throw new FitValidationException("Booking ahead must be 0 – 60 days.");
        if (r.CancelHours is < 0 or > 72) throw new FitValidationException("The cancellation cut-off must be 0 – 72 hours.");
        if (r.NoShowLimit is < 0 or > 20) throw new FitValidationException("The no-show limit must be 0 – 20 (0 = off).");
        Repo.SetSetting("fit_class_book_days", r.BookDaysAhead.ToString());
        Repo.SetSetting("fit_class_cancel_hours", r.CancelHours.ToString());
        Repo.SetSetting("fit_class_noshow_limit", r.NoShowLimit.ToString());
        Repo.SetSetting("fit_class_type_check", r.TypeCheck ? "1" : "0");
        Repo.SetSetting("fit_class_sms", r.Sms ? "1" : "0");
        // The rules are read back so the caller gets exactly what was persisted.
        return FitClassRules.Load();
    }

    // ---- class catalogue ----
    public static List<FitClass> Classes()
    {
        using var c = Db.Open();
        return c.Query<FitClass>("""
            SELECT k.*, t.name AS type_name, t.color, tr.name AS trainer_name FROM fit_classes k
            LEFT JOIN fit_types t ON t.id = k.type_id LEFT JOIN fit_trainers tr ON tr.id = k.trainer_id
            ORDER BY k.active DESC, k.start_time, k.name COLLATE NOCASE
            """).ToList();
    }

    /// <summary>Validates a class; a deleted fitness type / trainer record is <i>gone</i> — the edit is
    /// refused rather than saving a dangling id (a stale picker hands back last open's list, whose tag may have
    /// been deleted in another window). Existing sessions are then <b>re-synced</b> to the new schedule
    /// (see <see cref="Resync"/>).</summary>
    public static FitClass SaveClass(long id, FitClassBody b)
    {
        var name = b.Name?.Trim();
        if (string.IsNullOrEmpty(name)) throw new FitValidationException("Give the class a name.");
        // Names over 60 characters are cut, not refused.
        if (name.Length > 60) name = name[..60];
        // Stored as sorted, distinct numbers joined by commas. 0 is Sunday, matching DayOfWeek in
        // Runs.
        var days = (b.Days ?? []).Distinct().OrderBy(x => x).ToList();
        if (days.Count == 0) throw new FitValidationException("Tick at least one day of the week.");
        if (days.Any(x => x is < 0 or > 6)) throw new FitValidationException("Unknown weekday.");
        var (start, end) = Times(b.StartTime, b.EndTime);
        if (b.Capacity is < 1 or > 500) throw new FitValidationException("Capacity must be 1 – 500.");
        if (b.Waitlist is < 0 or > 100) throw new FitValidationException("Waitlist must be 0 – 100.");
        // A blank start date means the class starts today. A blank end date leaves it open-ended,
        // and the lifted comparison below is then false.
        var from = string.IsNullOrWhiteSpace(b.ValidFrom) ? Today : Date(b.ValidFrom, "Starts on");
        DateOnly? to = string.IsNullOrWhiteSpace(b.ValidTo) ? null : Date(b.ValidTo, "Ends on");
        if (to < from) throw new FitValidationException("Ends on must be on or after Starts on.");
        using var c = Db.Open();
        // The type and trainer checks here stop the save from storing an id that was deleted in
        // another window.
        if (b.TypeId is { } ty && c.ExecuteScalar<int>("SELECT COUNT(*) FROM fit_types WHERE id=@ty", new { ty }) == 0) throw new FitValidationException("That fitness type no longer exists.");
        if (b.TrainerId is { } tid && c.ExecuteScalar<int>("SELECT COUNT(*) FROM fit_trainers WHERE id=@tid", new { tid }) == 0) throw new FitValidationException("That trainer no longer exists.");
        // A missing Active flag counts as active.
        var args = new { id, name, b.TypeId, b.TrainerId, room = b.Room?.Trim() is { Length: > 0 } r ? r : null, wd = string.Join(",", days),
            start, end, b.Capacity, b.Waitlist, vf = D(from), vt = to is { } d ? D(d) : null, desc = b.Description?.Trim(), active = b.Active != false ? 1 : 0 };
        lock (Gate)
        {
            if (id == 0)
                id = c.ExecuteScalar<long>("""
                    INSERT INTO fit_classes(name, type_id, trainer_id, room, weekdays, start_time, end_time, capacity, waitlist, valid_from, valid_to, description, active)
                    VALUES (@name, @TypeId, @TrainerId, @room, @wd, @start, @end, @Capacity, @Waitlist, @vf, @vt, @desc, @active) RETURNING id
                    """, args);
            else if (c.Execute("""
                    UPDATE fit_classes SET name=@name, type_id=@TypeId, trainer_id=@TrainerId, room=@room, weekdays=@wd, start_time=@start, end_time=@end,
                    capacity=@Capacity, waitlist=@Waitlist, valid_from=@vf, valid_to=@vt, description=@desc, active=@active WHERE id=@id
                    """, args) == 0) throw new FitValidationException("Class not found.", 404);
            Resync(c, id);
        }
        AppLog.Info($"Class \"{name}\" saved");
        // Reloaded through the catalogue query so the type and trainer names come back joined.
        return Classes().First(k => k.Id == id);
    }

    /// <summary>A class with <i>any</i> booking is removed via Inactive — history stays intact.</summary>
    public static void DeleteClass(long id)
    {
        using var c = Db.Open();
        // Bookings of any status count, cancelled ones too, so any class that was ever booked can
        // only be made Inactive.
        if (c.ExecuteScalar<int>("SELECT COUNT(*) FROM fit_bookings b JOIN fit_class_sessions s ON s.id = b.session_id WHERE s.class_id=@id", new { id }) > 0)
            throw new FitValidationException("This class has bookings — mark it Inactive instead (future sessions without bookings are removed).");
        c.Execute("DELETE FROM fit_classes WHERE id=@id", new { id });
    }

    /// <summary>Re-syncs the class's sessions from today on — past days keep their history. A day the
    /// schedule no longer covers is removed when nobody holds a live booking on it, otherwise left for the manager
    /// to review. A day that still runs and wasn't edited by hand follows the new
    /// times/trainer/room/capacity, and the waitlist moves up into any room that opened.</summary>
    private static void Resync(SqliteConnection c, long classId)
    {
        var k = c.QueryFirst<FitClass>("SELECT * FROM fit_classes WHERE id=@classId", new { classId });
        var from = D(Today);
        // The whole list is read before the loop deletes and updates rows of the same table on
        // this connection.
        foreach (var (sid, date, live) in c.Query<(long Id, string Date, long Live)>("""
            SELECT s.id, s.date, (SELECT COUNT(*) FROM fit_bookings b WHERE b.session_id = s.id AND b.status <> 'Cancelled') AS live
            FROM fit_class_sessions s WHERE s.class_id=@classId AND s.date >= @from
            """, new { classId, from }).ToList())
        {
            // Runs is also false for an inactive class or a day outside the valid dates. Marking a
            // class Inactive therefore deletes every future session nobody holds a live booking
            // on.
            if (!Runs(k, P(date)))
            {
                // Live means any status except Cancelled, including Waitlist, Attended and
                // No-show. A day with live bookings keeps its row and status and is left for the
                // manager.
                if (live == 0) c.Execute("DELETE FROM fit_class_sessions WHERE id=@Id", new { Id = sid });
                continue;
            }
            // capacity never drops below the places already taken — a place some member already holds stays hers
            c.Execute("""
                UPDATE fit_class_sessions SET start_time=@StartTime, end_time=@EndTime, trainer_id=@TrainerId, room=@Room, capacity=MAX(@Capacity,
                    (SELECT COUNT(*) FROM fit_bookings b WHERE b.session_id = fit_class_sessions.id AND b.status IN ('Booked','Attended','No-show')))
                WHERE id=@id AND custom=0
                """, new { k.StartTime, k.EndTime, k.TrainerId, k.Room, k.Capacity, id = sid });
            // This also runs for hand-edited (custom) days that the update above skipped. It fills
            // seats only if the session's own capacity already has room.
            Promote(c, sid, null);  // a raised capacity can seat someone on the waitlist
        }
    }

    private static bool Runs(FitClass k, DateOnly d)
        => k.Active && k.Days.Contains((int)d.DayOfWeek) && d >= P(k.ValidFrom) && (k.ValidTo is null || d <= P(k.ValidTo));

    // ---- sessions ----
    /// <summary>Generate missing session rows for every class-day in the range (idempotent — re-cancelled days stay
    /// cancelled). Up to two months per call.</summary>
    public static void EnsureSessions(DateOnly from, DateOnly to)
    {
        // DayNumber difference ≤ 62, so at most 63 days inclusive. Because Sessions calls this, a
        // longer listing range is refused too.
        if (to < from || to.DayNumber - from.DayNumber > 62) throw new FitValidationException("Choose up to two months at a time.");
        lock (Gate)
        {
            using var c = Db.Open();
            // Inactive classes get no new days. Generation stays idempotent only while the table
            // refuses a second row for the same class and date; an existing row keeps its status
            // and values.
            var classes = c.Query<FitClass>("SELECT * FROM fit_classes WHERE active=1").ToList();
            // One transaction covers up to 63 days × every active class, so the range is written
            // all at once or not at all.
            using var tx = c.BeginTransaction();
            for (var d = from; d <= to; d = d.AddDays(1))
                foreach (var k in classes.Where(k => Runs(k, d)))
                    c.Execute("""
                        INSERT OR IGNORE INTO fit_class_sessions(class_id, date, start_time, end_time, trainer_id, room, capacity)
                        VALUES (@Id, @d, @StartTime, @EndTime, @TrainerId, @Room, @Capacity)
                        """, new { k.Id, d = D(d), k.StartTime, k.EndTime, k.TrainerId, k.Room, k.Capacity }, tx);
            tx.Commit();
        }
    }

    public static List<FitClassSession> Sessions(string from, string to, long? trainerId = null)
    {
        EnsureSessions(Date(from, "From"), Date(to, "To"));
        using var c = Db.Open();
        return c.Query<FitClassSession>(SessionSelect + " WHERE s.date BETWEEN @from AND @to AND (@trainerId IS NULL OR s.trainer_id=@trainerId) ORDER BY s.date, s.start_time, k.name",
            new { from, to, trainerId }).ToList();
    }

    public static FitClassSession Session(long id)
    {
        using var c = Db.Open();
        return Session(c, id);
    }

    private static FitClassSession Session(System.Data.IDbConnection c, long id, System.Data.IDbTransaction? tx = null)
        => c.QueryFirstOrDefault<FitClassSession>(SessionSelect + " WHERE s.id=@id", new { id }, tx) ?? throw new FitValidationException("Class session not found.", 404);

    /// <summary>The roster: people on the list first (booked before waitlist), then spot numbers count the waitlist.</summary>
    public static List<FitBooking> Roster(long sessionId)
    {
        using var c = Db.Open();
        var list = c.Query<FitBooking>("""
            SELECT b.*, m.name AS member_name, m.member_no, m.phone,
                   EXISTS (SELECT 1 FROM fit_checkins ci WHERE ci.member_id = b.member_id AND ci.date = s.date AND ci.result = 'Allowed') AS checked_in
            FROM fit_bookings b JOIN fit_members m ON m.id = b.member_id JOIN fit_class_sessions s ON s.id = b.session_id
            WHERE b.session_id=@sessionId ORDER BY CASE b.status WHEN 'Waitlist' THEN 1 WHEN 'Cancelled' THEN 2 ELSE 0 END, b.booked_at, b.id
            """, new { sessionId }).ToList();
        var n = 0;
        // Positions number only the waitlist, in the same booked_at, id order Promote uses, so
        // position 1 moves up next.
        foreach (var b in list.Where(b => b.Status == "Waitlist")) b.Position = ++n;
        return list;
    }

    /// <summary>A member's own bookings — the trail that shows what a taken or lost place is a result of.
    /// Only the last 60 days, up to 200 rows.</summary>
    public static List<FitBooking> MemberBookings(long memberId)
    {
        using var c = Db.Open();
        // The 60 days are by class date, so upcoming bookings are always included.
        return c.Query<FitBooking>("""
            SELECT b.*, k.name AS class_name, s.date, s.start_time, s.end_time, tr.name AS trainer_name, s.status AS session_status
            FROM fit_bookings b JOIN fit_class_sessions s ON s.id = b.session_id JOIN fit_classes k ON k.id = s.class_id
            LEFT JOIN fit_trainers tr ON tr.id = s.trainer_id
            WHERE b.member_id=@memberId AND s.date >= @since ORDER BY s.date DESC, s.start_time DESC LIMIT 200
            """, new { memberId, since = D(Today.AddDays(-60)) }).ToList();
    }

    // ---- booking ----
    /// <summary>The desk's booking: not already on this class and not over a class time <i>she</i> already
    /// holds. Unless <paramref name="force"/> is set (a manager), the class must also be inside the
    /// booking window, the member must pass the check-in gate, her package must include the class's type if types
    /// matter, and she must be under the no-show limit. Class full → waitlist (if room), else refused.</summary>
    public static FitBooking Book(long sessionId, long memberId, string user, bool force = false)
    {
        var rules = FitClassRules.Load();
        lock (Gate)
        {
            using var c = Db.Open();
            var s = Session(c, sessionId);
            if (s.Status == "Cancelled") throw new FitValidationException("This class is cancelled.");
            // Booking stays open until the class ends, so a member can still be added after it has
            // started.
            if (At(s.Date, s.EndTime) <= Now) throw new FitValidationException("This class is already over.");
            var mem = c.QueryFirstOrDefault<FitMember>("SELECT * FROM fit_members WHERE id=@memberId", new { memberId })
                ?? throw new FitValidationException("Member not found.", 404);
            // Cancelled bookings don't count, so a member who cancelled can book the same class
            // again.
            if (c.ExecuteScalar<int>("SELECT COUNT(*) FROM fit_bookings WHERE session_id=@sessionId AND member_id=@memberId AND status<>'Cancelled'", new { sessionId, memberId }) > 0)
                throw new FitValidationException($"{mem.Name} is already on this class.");
            var date = P(s.Date);
            if (!force)
            {
                // Example: with 7 days ahead, classes up to today + 7 can be booked. With 0, only
                // today's classes can.
                if (date > Today.AddDays(rules.BookDaysAhead)) throw new FitValidationException($"Bookings open {rules.BookDaysAhead} day(s) before the class.");
                var gate = FitCheckins.Evaluate(memberId, date);
                if (!gate.Allowed) throw new FitValidationException($"{mem.Name} can't book: {gate.Reason ?? gate.Status}");
                if (rules.TypeCheck && s.TypeId is { } tid && !Covers(c, memberId, date, tid))
                    throw new FitValidationException($"{mem.Name}'s package doesn't include {s.TypeName}.");
                if (rules.NoShowLimit > 0)
                {
                    var bad = c.ExecuteScalar<int>("""
                        SELECT COUNT(*) FROM fit_bookings b JOIN fit_class_sessions x ON x.id = b.session_id
                        WHERE b.member_id=@memberId AND x.date >= @since AND (b.status='No-show' OR b.late_cancel=1)
                        """, new { memberId, since = D(Today.AddDays(-30)) });
                    // Example: with a limit of 3, a third no-show or late cancel pauses bookings.
                    // The window is by class date, so late cancels on upcoming classes already
                    // count.
                    if (bad >= rules.NoShowLimit) throw new FitValidationException($"{mem.Name} has {bad} no-shows / late cancels in the last 30 days — bookings are paused (a manager can still book).");
                }
            }
            // already has an ACTIVE booking on a class overlapping this time — cancelled ones don't count
            var clash = c.QueryFirstOrDefault<string?>("""
                SELECT k.name FROM fit_bookings b JOIN fit_class_sessions x ON x.id = b.session_id JOIN fit_classes k ON k.id = x.class_id
                WHERE b.member_id=@memberId AND b.status IN ('Booked','Waitlist') AND x.status='Scheduled' AND x.date=@d AND x.id<>@sessionId
                  AND x.start_time < @e AND x.end_time > @st
                """, new { memberId, d = s.Date, sessionId, e = s.EndTime, st = s.StartTime });
            if (clash is not null) throw new FitValidationException($"{mem.Name} is already booked on {clash} at that time.");
            // Seat first, then waitlist, else refuse. Taken counts Booked, Attended and No-show,
            // so marking attendance never frees a place. Example: capacity 20, taken 20, waiting 3
            // of 5 gives Waitlist; waiting 5 of 5 is refused.
            var status = s.Taken < s.Capacity ? "Booked" : s.Waiting < s.WaitlistSize ? "Waitlist" : null;
            if (status is null) throw new FitValidationException(s.WaitlistSize == 0 ? "The class is full." : "The class and its waitlist are full.");
            var id = c.ExecuteScalar<long>("INSERT INTO fit_bookings(session_id, member_id, status, booked_by) VALUES (@sessionId, @memberId, @status, @user) RETURNING id",
                new { sessionId, memberId, status, user });
            AppLog.Info($"Class booking {id}: member {memberId} {status} on {s.Name} {s.Date} {s.StartTime} by {user}");
            // Roster opens its own connection; the lock is still held while it reads.
            return Roster(sessionId).First(b => b.Id == id);
        }
    }

    /// <summary>Does a non-cancelled membership of the member, current on that date (within the expiry grace),
    /// carry a package that includes this fitness type?</summary>
    private static bool Covers(SqliteConnection c, long memberId, DateOnly date, long typeId)
        => c.ExecuteScalar<int>("""
            SELECT COUNT(*) FROM fit_memberships ms JOIN fit_package_types pt ON pt.package_id = ms.package_id
            WHERE ms.member_id=@memberId AND ms.status <> 'Cancelled' AND ms.start_date <= @d AND ms.end_date >= @g AND pt.type_id=@typeId
            """, new { memberId, d = D(date), g = D(date.AddDays(-FitExpiry.GraceDays())), typeId }) > 0;

    // ---- cancel / promote ----
    /// <summary>Cancels a booking; if a <b>Booked</b> seat freed, the next waitlisted (by position) is promoted,
    /// SMS'd, and takes the free place. Inside the cut-off window it's allowed and flagged as a late cancel.</summary>
    public static FitBooking Cancel(long bookingId, string user)
    {
        var rules = FitClassRules.Load();
        lock (Gate)
        {
            using var c = Db.Open();
            var b = c.QueryFirstOrDefault<FitBooking>("SELECT * FROM fit_bookings WHERE id=@bookingId", new { bookingId }) ?? throw new FitValidationException("Booking not found.", 404);
            if (b.Status is not ("Booked" or "Waitlist")) throw new FitValidationException($"This booking is already {b.Status.ToLowerInvariant()}.");
            var s = Session(c, b.SessionId);
            var start = At(s.Date, s.StartTime);
            if (At(s.Date, s.EndTime) <= Now) throw new FitValidationException("The class is over — mark the member No-show instead.");
            // Only a Booked place can be a late cancel; leaving the waitlist never is. Example:
            // with a 12-hour cut-off and a class at 18:00, cancelling at 08:00 leaves 10 hours and
            // is late. After the start time the gap is negative, so even a 0-hour cut-off flags
            // it.
            var lateCancel = b.Status == "Booked" && start - Now < TimeSpan.FromHours(rules.CancelHours);
            c.Execute("UPDATE fit_bookings SET status='Cancelled', cancelled_at=datetime('now','localtime'), cancelled_by=@user, late_cancel=@late WHERE id=@bookingId",
                new { bookingId, user, late = lateCancel ? 1 : 0 });
            // A Waitlist cancel frees no seat, so only a Booked cancel triggers promotion. The row
            // is updated first so the recount inside Promote already sees the freed seat.
            if (b.Status == "Booked") Promote(c, s.Id, user);
            return Roster(s.Id).First(x => x.Id == bookingId);
        }
    }

    /// <summary>Moves waitlisted bookings, oldest first, into the seats the session has free now — a seat is
    /// never created, only filled. It only runs while the class is still open (scheduled, not yet started), and each
    /// promoted member is sent one SMS.</summary>
    private static void Promote(SqliteConnection c, long sessionId, string? user)
    {
        var s = Session(c, sessionId);
        // Once the class has started, nobody moves up, so a seat freed mid-class stays empty and
        // the waitlist stays as it is.
        if (s.Status != "Scheduled" || At(s.Date, s.StartTime) <= Now) return;
        // Only seats that are already free are filled. Example: capacity 12 with 10 taken promotes
        // the two oldest waitlisted bookings. Taken above capacity gives a negative number, which
        // returns here.
        var free = s.Capacity - s.Taken;
        if (free <= 0) return;
        foreach (var (id, memberId) in c.Query<(long, long)>(
            "SELECT id, member_id FROM fit_bookings WHERE session_id=@sessionId AND status='Waitlist' ORDER BY booked_at, id LIMIT @free",
            new { sessionId, free }).ToList())
        {
            c.Execute("UPDATE fit_bookings SET status='Booked', promoted_at=datetime('now','localtime') WHERE id=@Id", new { Id = id });
            Notify(c, memberId, "class-promo", id, "Good news {name}! A place opened for you in {class} on {date} at {time}. See you there. - {company}", s);
            AppLog.Info($"Class booking {id} moved up from the waitlist ({s.Name} {s.Date})");
        }
    }

    /// <summary>Queues an SMS for a class event when class SMS alerts are on and a gateway is configured.</summary>
    private static void Notify(SqliteConnection c, long memberId, string refKind, long refId, string template, FitClassSession s, string? reason = null)
    {
        // Settings are reloaded on each message, so a rule change applies without restarting.
        if (!FitClassRules.Load().Sms || FitSms.Config().Provider == "None") return;
        var m = c.QueryFirstOrDefault<FitMember>("SELECT * FROM fit_members WHERE id=@memberId", new { memberId });
        if (m is null) return;
        var body = FitSms.Fill(template, new()
        {
            ["name"] = m.Name, ["memberno"] = m.MemberNo, ["class"] = s.Name,
            ["date"] = Fmt.Date(P(s.Date)), ["time"] = s.StartTime, ["reason"] = string.IsNullOrWhiteSpace(reason) ? "" : $" ({reason})"
        });
        FitSms.Queue(m.Id, m.Phone, body, "Class", refKind, refId.ToString(), "system");
    }

    // ---- attendance ----
    public static readonly string[] MarkStatuses = ["Attended", "No-show", "Booked"];

    /// <summary>Sets one booking's attendance; <c>onlyTrainerId</c> (the trainer's seat) can only mark its own
    /// classes. <c>Booked</c> puts a wrongly marked Attended/No-show back.</summary>
    public static FitBooking Mark(long bookingId, string status, string user, long? onlyTrainerId)
    {
        // The match ignores case and spacing, but the canonical spelling from MarkStatuses is what
        // gets stored.
        var st = MarkStatuses.FirstOrDefault(x => x.Equals(status?.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new FitValidationException("Mark Attended, No-show or Booked.");
        using var c = Db.Open();
        var b = c.QueryFirstOrDefault<FitBooking>("SELECT * FROM fit_bookings WHERE id=@bookingId", new { bookingId }) ?? throw new FitValidationException("Booking not found.", 404);
        var s = Session(c, b.SessionId);
        CheckMarking(s, onlyTrainerId);
        // Waitlist and Cancelled bookings never hold a seat, so they can't be marked.
        if (b.Status is not ("Booked" or "Attended" or "No-show")) throw new FitValidationException($"A {b.Status.ToLowerInvariant()} booking can't be marked.");
        c.Execute("UPDATE fit_bookings SET status=@st, marked_by=@user WHERE id=@bookingId", new { bookingId, st, user });
        return Roster(s.Id).First(x => x.Id == bookingId);
    }

    /// <summary>Per-class bulk marking: attend/no-show the still-booked ones, optionally only those checked in.</summary>
    public static int MarkAll(long sessionId, string status, bool checkedInOnly, string user, long? onlyTrainerId)
    {
        // The match is exact. Any value other than "No-show", in any other casing, marks Attended.
        var st = status == "No-show" ? "No-show" : "Attended";
        using var c = Db.Open();
        var s = Session(c, sessionId);
        CheckMarking(s, onlyTrainerId);
        // Only bookings still in Booked are touched, so earlier individual marks survive a bulk
        // mark.
        var ids = Roster(sessionId).Where(b => b.Status == "Booked" && (!checkedInOnly || b.CheckedIn)).Select(b => b.Id).ToList();
        foreach (var id in ids) c.Execute("UPDATE fit_bookings SET status=@st, marked_by=@user WHERE id=@id", new { id, st, user });
        return ids.Count;
    }

    private static void CheckMarking(FitClassSession s, long? onlyTrainerId)
    {
        if (onlyTrainerId is { } t && s.TrainerId != t) throw new FitValidationException("Only this class's trainer (or the desk) can mark attendance.", 403);
        if (s.Status == "Cancelled") throw new FitValidationException("This class was cancelled.");
        // There is no upper limit. Example: a class at 18:00 can be marked from 17:45 on, on any
        // later day too.
        if (At(s.Date, s.StartTime) > Now.AddMinutes(15)) throw new FitValidationException("Attendance can be marked from 15 minutes before the class starts.");
    }

    // ---- session edits: cancel / restore / tweak one day ----
    /// <summary>Capacity can never drop below what's already taken; cancelled sessions can't be edited (restore first).
    /// Editing a day <b>marks it manual</b> — the pattern resync won't overwrite it any more.</summary>
    public static FitClassSession UpdateSession(long id, FitSessionBody b)
    {
        lock (Gate)
        {
            using var c = Db.Open();
            var s = Session(c, id);
            if (s.Status == "Cancelled") throw new FitValidationException("This class is cancelled — restore it first.");
            if (P(s.Date) < Today) throw new FitValidationException("A past class can't be changed.");
            if (b.Capacity is < 1 or > 500) throw new FitValidationException("Capacity must be 1 – 500.");
            if (b.Capacity < s.Taken) throw new FitValidationException($"{s.Taken} place(s) are already booked — capacity can't be less.");
            // A missing time keeps the session's own. Trainer, room and note are replaced as sent,
            // so null or blank clears them.
            var (start, end) = Times(b.StartTime ?? s.StartTime, b.EndTime ?? s.EndTime);
            if (b.TrainerId is { } tid && c.ExecuteScalar<int>("SELECT COUNT(*) FROM fit_trainers WHERE id=@tid", new { tid }) == 0) throw new FitValidationException("That trainer no longer exists.");
            // custom=1 takes this day out of Resync's pattern updates for good.
            c.Execute("UPDATE fit_class_sessions SET trainer_id=@TrainerId, capacity=@Capacity, room=@room, start_time=@start, end_time=@end, note=@note, custom=1 WHERE id=@id",
                new { id, b.TrainerId, b.Capacity, room = b.Room?.Trim() is { Length: > 0 } r ? r : null, start, end, note = b.Note?.Trim() is { Length: > 0 } n ? n : null });
            Promote(c, id, null);
            return Session(c, id);
        }
    }

    /// <summary>Cancels one day's class with a reason; its bookings and waitlist are cancelled and the people told.</summary>
    public static FitClassSession CancelSession(long id, string reason, string user)
    {
        if (string.IsNullOrWhiteSpace(reason)) throw new FitValidationException("Give a reason (members are told).");
        lock (Gate)
        {
            using var c = Db.Open();
            var s = Session(c, id);
            if (s.Status == "Cancelled") throw new FitValidationException("Already cancelled.");
            if (At(s.Date, s.EndTime) <= Now) throw new FitValidationException("A class that is over can't be cancelled.");
            // The affected rows are read before the update below turns them all into Cancelled.
            // Afterwards the Booked and Waitlist people could no longer be told apart.
            var affected = c.Query<(long Id, long MemberId, string Status)>("SELECT id, member_id, status FROM fit_bookings WHERE session_id=@id AND status IN ('Booked','Waitlist')", new { id }).ToList();
            c.Execute("UPDATE fit_class_sessions SET status='Cancelled', cancel_reason=@reason WHERE id=@id", new { id, reason = reason.Trim() });
            c.Execute("UPDATE fit_bookings SET status='Cancelled', cancelled_at=datetime('now','localtime'), cancelled_by=@by WHERE session_id=@id AND status IN ('Booked','Waitlist')",
                new { id, by = user + " (class cancelled)" });
            // Waitlisted people get no message. late_cancel stays 0 here, so a class cancelled by
            // the gym never counts toward a member's no-show limit.
            foreach (var b in affected.Where(b => b.Status == "Booked"))   // the people who actually booked get the news
                Notify(c, b.MemberId, "class-cancel", b.Id, "Dear {name}, sorry - {class} on {date} at {time} is cancelled{reason}. - {company}", s, reason.Trim());
            AppLog.Info($"Class session {id} ({s.Name} {s.Date}) cancelled by {user}: {reason}");
            return Session(c, id);
        }
    }

    /// <summary>Restores a cancelled session whose time hasn't passed.</summary>
    public static FitClassSession RestoreSession(long id)
    {
        using var c = Db.Open();
        var s = Session(c, id);
        if (s.Status != "Cancelled") throw new FitValidationException("This class isn't cancelled.");
        if (At(s.Date, s.EndTime) <= Now) throw new FitValidationException("The class time has passed.");
        // Bookings cancelled together with the session stay Cancelled. Members must book again.
        c.Execute("UPDATE fit_class_sessions SET status='Scheduled', cancel_reason=NULL WHERE id=@id", new { id });
        return Session(c, id);
    }

    // ---- report ----
    /// <summary>Per class for the range: sessions, cancels, fill rate %, booked / attended / no-show / late cancels /
    /// waitlisted, attend rate %. Counts skip cancelled class-days where stated.</summary>
    public static List<FitClassReportRow> Report(string from, string to)
    {
        var df = Date(from, "From");
        var dt = Date(to, "To");
        // the range only counts to today: rolling-forward sessions exist up to two months ahead, and counting their
        // empty capacity as "places" for a current range would drag the fill rate and attend rate down to fiction
        var placesTo = dt > Today ? Today : dt;
        using var c = Db.Open();
        return c.Query("""
            SELECT k.id, k.name, ty.name AS type_name, tr.name AS trainer_name,
                   SUM(s.status='Scheduled') AS sessions, SUM(s.status='Cancelled') AS cancelled,
                   SUM(CASE WHEN s.status='Scheduled' THEN s.capacity ELSE 0 END) AS places,
                   SUM((SELECT COUNT(*) FROM fit_bookings b WHERE b.session_id=s.id AND b.status IN ('Booked','Attended','No-show'))) AS booked,
                   SUM((SELECT COUNT(*) FROM fit_bookings b WHERE b.session_id=s.id AND b.status='Attended')) AS attended,
                   SUM((SELECT COUNT(*) FROM fit_bookings b WHERE b.session_id=s.id AND b.status='No-show')) AS no_show,
                   SUM((SELECT COUNT(*) FROM fit_bookings b WHERE b.session_id=s.id AND b.status='Booked')) AS not_marked,
                   SUM((SELECT COUNT(*) FROM fit_bookings b WHERE b.session_id=s.id AND b.late_cancel=1)) AS late,
                   SUM((SELECT COUNT(*) FROM fit_bookings b WHERE b.session_id=s.id AND (b.promoted_at IS NOT NULL OR b.status='Waitlist'))) AS waitlisted
            FROM fit_class_sessions s JOIN fit_classes k ON k.id = s.class_id
            LEFT JOIN fit_types ty ON ty.id = k.type_id LEFT JOIN fit_trainers tr ON tr.id = k.trainer_id
            WHERE s.date BETWEEN @f AND @u GROUP BY k.id ORDER BY k.name COLLATE NOCASE
            """, new { f = D(df), u = D(placesTo) }).Select(r => {
                int places = AsInt(r.places), booked = AsInt(r.booked), attended = AsInt(r.attended), noShow = AsInt(r.no_show);
                int sessions = AsInt(r.sessions), cancelled = AsInt(r.cancelled), notMarked = AsInt(r.not_marked), late = AsInt(r.late), waitlisted = AsInt(r.waitlisted);
                return new FitClassReportRow((long)r.id, (string)r.name, (string?)r.type_name, (string?)r.trainer_name,
                    sessions, cancelled, places, booked, attended, noShow, notMarked, late, waitlisted,
                    places == 0 ? null : Math.Round(booked * 100.0 / places, 1),
                    attended + noShow == 0 ? null : Math.Round(attended * 100.0 / (attended + noShow), 1));
            }).ToList();
    }

    // ---- helpers ----
    internal static int AsInt(object? v) => v is null ? 0 : Convert.ToInt32(v);

    private static DateOnly Date(string? s, string label)
        => DateOnly.TryParseExact(s?.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d
        : throw new FitValidationException($"{label} must be a date (yyyy-mm-dd).");

    private static (string, string) Times(string? start, string? end)
    {
        if (!TimeOnly.TryParseExact(start?.Trim(), "HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var s)) throw new FitValidationException("Start time must be HH:mm.");
        if (!TimeOnly.TryParseExact(end?.Trim(), "HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var e)) throw new FitValidationException("End time must be HH:mm.");
        if (e <= s) throw new FitValidationException("The class must end after it starts.");
        // Times are stored zero-padded as HH:mm, and dates as yyyy-MM-dd, so the SQL text
        // comparisons (<, >, BETWEEN) order them as real times and dates. Because of the e <= s
        // check, no class can run past midnight.
        return (s.ToString("HH:mm"), e.ToString("HH:mm"));
    }
}
