using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Dapper;
using DalleVan.Core;
using DalleVan.Data;
using DalleVan.Services;
using Microsoft.Data.Sqlite;

namespace DalleVan.Services;

/// <summary>
/// The <B>member self-service portal</B> (fitness only) — for the <I>gym member</I>, not the office. The login lives on the
/// member profile (there is no separate account list): the front desk issues a random <B>password</B>, which the member
/// must change at first sign-in. They then see <B>their home screen</B>: access status, invoices/balance, upcoming classes,
/// active plans and points, and can optionally <B>self-book classes</B>.
/// A member signs in with their <B>member no.</B>, or failing that their <B>mobile</B>.
///
/// <para>Deliberately separate from staff auth: a portal session is tied to a stamp on the member row, so re-issuing or
/// revoking the password ends every session. Brute-force protection here is a local in-memory
/// throttle — <B>5 wrong passwords</B> lock that identifier for 10 minutes — which applies equally to a non-existent member so the
/// error doesn't reveal whether a number is registered.</para>
/// </summary>
public static class FitPortal
{
    /// <summary>Wrong passwords in a row that lock a login identifier.</summary>
    private const int MaxFails = 5;

    /// ──────────────────────────────── settings (founder) ────────────────────────────────

    /// <summary>Persist the portal switches and return the fresh settings.</summary>
    public static FitPortalSettings SaveSettings(FitPortalSettings s)
    {
        Repo.SetSetting("fit_portal_enabled", s.Enabled ? "1" : "0");
        Repo.SetSetting("fit_portal_booking", s.SelfBooking ? "1" : "0");
        // A null welcome text is stored as an empty string.
        Repo.SetSetting("fit_portal_welcome", s.Welcome?.Trim() ?? "");
        AppLog.Info("Member portal " + (s.Enabled ? "enabled" : "disabled"));
        return FitPortalSettings.Load();
    }

    /// ──────────────────────────────── per-member access (founder) ────────────────────────────────

    /// <summary>Whether this member's portal access is on, and when they last signed in.</summary>
    public static FitPortalAccess Access(long memberId)
    {
        using var db = Db.Open();
        var (hash, must, last) = db.QueryFirstOrDefault<(string? PortalHash, long PortalMustChange, string? PortalLastLogin)>(
            "SELECT portal_hash, portal_must_change, portal_last_login FROM fit_members WHERE id=@memberId", new { memberId });
        // When no row exists, the default tuple reads as access off, never signed in.
        return new FitPortalAccess(hash is not null, must == 1, last);
    }

    /// <summary>Turn the portal on for a member, setting a fresh random 6-digit password (the member must change it
    /// at first sign-in). Returns that password so it can be read out to the member.</summary>
    public static string Issue(long memberId)
    {
        using var db = Db.Open();
        var m = db.QueryFirstOrDefault<FitMember>("SELECT * FROM fit_members WHERE id=@memberId", new { memberId })
                ?? throw new FitValidationException("Member not found.", 404);
        if (!m.Active)
            throw new FitValidationException($"{m.Name} is inactive — make the member active first.");
        // The upper bound is exclusive, so this gives 100000–999999: always six digits, never a
        // leading zero.
        var password = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
        // A new stamp makes every cookie issued against the old password fail in Current.
        db.Execute("UPDATE fit_members SET portal_hash=@h, portal_must_change=1, portal_stamp=@s WHERE id=@memberId",
            new { h = AuthService.Hash(password), s = Guid.NewGuid().ToString("N"), memberId });
        // Attempts are keyed by what was typed. This clears only the entry under the member no.,
        // and in any letter case.
        Attempts.TryRemove(m.MemberNo, out _);
        AppLog.Info("Portal access issued for member " + m.MemberNo);
        return password;
    }

    /// <summary>Turn the portal off and end every outstanding session.</summary>
    public static void Revoke(long memberId)
    {
        using var db = Db.Open();
        // The stamp is replaced here as well, so sessions end even before Current notices the hash
        // is null.
        db.Execute("UPDATE fit_members SET portal_hash=NULL, portal_must_change=0, portal_stamp=@s WHERE id=@memberId",
            new { s = Guid.NewGuid().ToString("N"), memberId });
        AppLog.Info($"Portal access turned off for member {memberId}");
    }

    /// ──────────────────────────────── sign-in ────────────────────────────────

    /// <summary>Check a login against the member's portal password. The member is looked up by <B>member no.</B>
    /// first and, if none matches, by <B>mobile</B> among members who have portal access.</summary>
    public static FitPortalAccount SignIn(string login, string password)
    {
        if (!FitPortalSettings.Load().Enabled)
            throw new FitValidationException("The member portal isn't open yet. Please ask at the front desk.", 403);

        var key = (login ?? "").Trim();
        if (key.Length == 0 || string.IsNullOrEmpty(password))
            throw new FitValidationException("Enter your member no. (or mobile) and password.");
        // The lock is checked before any lookup. It is keyed by the normalised mobile when the login
        // reads as one, else by the trimmed login text, so an unregistered number gets locked the same way.
        var attemptKey = FitSms.NormalizePhone(key) ?? key;
        if (Attempts.TryGetValue(attemptKey, out var lockout) && lockout.LockedUntil > DateTime.Now)
            throw new FitValidationException($"Too many wrong passwords — try again after {lockout.LockedUntil:HH:mm}.", 429);

        using var db = Db.Open();
        const string Cols = "id, member_no, name, phone, active, portal_hash, portal_stamp, portal_must_change";
        // Member no. first; failing that, the mobile number among members who have portal access.
        var matches = db.Query<LoginRow>("SELECT " + Cols + " FROM fit_members WHERE member_no = @key COLLATE NOCASE", new { key }).ToList();
        // The mobile fallback runs only when no member no. matches. It looks only at members with
        // portal access, which keeps members without a login from making a mobile ambiguous. Both
        // sides are normalised in memory before comparing.
        if (matches.Count == 0 && FitSms.NormalizePhone(key) is { } phone)
            matches = db.Query<LoginRow>("SELECT " + Cols + " FROM fit_members WHERE portal_hash IS NOT NULL")
                .Where(r => FitSms.NormalizePhone(r.Phone) == phone).ToList();
        // This throws before the failure counter is touched, so it does not count toward a lock.
        if (matches.Count > 1)
            throw new FitValidationException("More than one member uses this mobile — sign in with your member no.");

        var account = matches.FirstOrDefault();
        // An unknown member, missing access, an inactive member and a wrong password all go
        // through the same counting path.
        if (account is null || account.PortalHash is null || !account.Active || !AuthService.Verify(password, account.PortalHash))
        {
            // A first miss is stored as (1, MinValue). A lock that has already run out restarts
            // the count at 0. Any other entry keeps counting, so
            // five wrong passwords lock the login, and the first miss after the lock ends counts
            // as 1, not 6.
            var now = DateTime.Now;
            // LockedUntil stays MinValue until the fifth straight failure. Only that failure sets
            // a lock, ten minutes from now.
            Attempts.AddOrUpdate(attemptKey, (1, DateTime.MinValue), (_, l) =>
            {
                var f = l.LockedUntil <= now && l.Fails >= MaxFails ? 0 : l.Fails;
                return (f + 1, f + 1 >= MaxFails ? now.Add(LockFor) : DateTime.MinValue);
            });
            // A member without portal access still has the failure counted before the message is
            // picked.
            if (account is not null && account.PortalHash is null)
                throw new FitValidationException("Portal access isn't set up for you yet — ask at the front desk.", 401);
            throw new FitValidationException("Wrong member no. / mobile or password.", 401);
        }

        Attempts.TryRemove(attemptKey, out _);
        // Dapper reads @Id from the account object's Id property.
        db.Execute("UPDATE fit_members SET portal_last_login=datetime('now','localtime') WHERE id=@Id", account);
        return new FitPortalAccount(account.Id, account.MemberNo, account.Name, account.PortalStamp, account.PortalMustChange);
    }

    /// <summary>Resolve a member from their cookie, <b>only</b> while the portal is on and their
    /// password hasn't been changed since this cookie was issued (the embedded stamp ties every cookie to a specific
    /// password — revoking or re-issuing kills outstanding sessions).</summary>
    public static FitPortalAccount? Current(long memberId, string stamp)
    {
        using var db = Db.Open();
        var row = db.QueryFirstOrDefault<LoginRow>(
            "SELECT id, member_no, name, phone, active, portal_hash, portal_stamp, portal_must_change FROM fit_members WHERE id=@memberId",
            new { memberId });
        // Three things must hold: the member is active, portal access is on, and the stamp
        // matches. Making a member inactive therefore ends their sessions without touching the
        // stamp.
        return row is { Active: true, PortalHash: not null } && row.PortalStamp == stamp
            ? new FitPortalAccount(row.Id, row.MemberNo, row.Name, row.PortalStamp, row.PortalMustChange)
            : null;
    }

    /// <summary>Replace the member's password with a new one, and sign out every other session.
    /// Returns the fresh stamp so the caller can re-issue this session's cookie.</summary>
    public static string ChangePassword(long memberId, string current, string next)
    {
        if (string.IsNullOrWhiteSpace(next) || next.Length < 6)
            throw new FitValidationException("The new password must be at least 6 characters.");
        if (next.Length > 100)
            throw new FitValidationException("That password is too long.");
        using var db = Db.Open();
        // Both "no such member" and "portal_hash is NULL" come back as null here and are reported
        // as access off.
        var hash = db.ExecuteScalar<string>("SELECT portal_hash FROM fit_members WHERE id=@memberId", new { memberId })
                   ?? throw new FitValidationException("Portal access is off.", 403);
        if (!AuthService.Verify(current ?? "", hash))
            throw new FitValidationException("Your current password is wrong.");
        // This runs only after the current password is verified, so the message is never shown to
        // someone who doesn't know it.
        if (next == current)
            throw new FitValidationException("Choose a password different from the current one.");
        // Every session holding the old stamp stops resolving. The caller has to re-issue this
        // session's cookie with the returned stamp, or it ends too.
        var stamp = Guid.NewGuid().ToString("N");
        db.Execute("UPDATE fit_members SET portal_hash=@h, portal_must_change=0, portal_stamp=@stamp WHERE id=@memberId",
            new { h = AuthService.Hash(next), stamp, memberId });
        return stamp;
    }

    /// ──────────────────────────────── the member's view ────────────────────────────────

    /// <summary>Everything a signed-in member sees on their home screen.</summary>
    public static object Home(long memberId)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        var m = FitMembers.Member(memberId);
        var gate = FitCheckins.Evaluate(memberId, today);
        var account = FitBilling.Account(memberId);
        var current = FitMembers.Memberships(memberId).FirstOrDefault(x => x.Id == gate.MembershipId);
        // Next upcoming classes this member is booked into OR put on the waitlist for.
        var next = FitClasses.MemberBookings(memberId)
            .Where(b => b.Status is "Booked" or "Waitlist" && string.CompareOrdinal(b.Date, today.ToString("yyyy-MM-dd")) >= 0)
            .OrderBy(b => b.Date).ThenBy(b => b.StartTime).Take(5).ToList();
        // Active plans.
        var plans = FitPlans.ForMember(memberId).Where(p => p.Status == "Active")
            .Select(p => new { p.Id, p.Kind, p.Name }).ToList();
        // Allowed visits in the last 30 days.
        var from = today.AddDays(-30);
        var visits = FitCheckins.List(from.ToString("yyyy-MM-dd"), today.ToString("yyyy-MM-dd"), memberId).Count(v => v.Result == "Allowed");
        var cfg = FitMarketing.Config();
        return new
        {
            member = new { m.Id, m.MemberNo, m.Name, m.Phone, m.Email, m.JoinDate, m.Gender },
            access = gate.Status, reason = gate.Reason, packageName = gate.PackageName, endDate = gate.EndDate,
            daysLeft = gate.DaysLeft, sessionsLeft = gate.SessionsLeft, startDate = current?.StartDate,
            trainer = current?.TrainerId is { } tid ? FitMasters.List("trainers").FirstOrDefault(x => (long)x["id"] == tid)?["name"] : null,
            due = account.Due, credit = account.Credit, overdue = account.Overdue,
            points = cfg.PointsEnabled ? FitMarketing.Balance(memberId) : (int?)null, pointValue = cfg.PointValue,
            visitsLast30 = visits, upcoming = next, plans,
            portal = FitPortalSettings.Load(),
            company = AppSettings.Current.CompanyName, hotline = AppSettings.Current.CompanyPhone,
        };
    }

    /// <summary>The member's statement: balance, invoices and valid payments.</summary>
    public static object Payments(long memberId) => new
    {
        account = FitBilling.Account(memberId),
        invoices = FitBilling.Invoices(memberId: memberId).Select(i => new { i.Id, i.InvoiceNo, i.Date, i.DueDate, i.Total, i.Paid, i.Balance, i.State }),
        payments = FitBilling.Payments(memberId: memberId).Where(p => p.Status == "Valid").Select(p => new { p.Id, p.ReceiptNo, p.Date, p.Amount, p.Mode }),
    };

    /// <summary>Scheduled classes from today up to the booking horizon, with what's left, plus the member's own bookings on them.</summary>
    public static object Classes(long memberId)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        var rules = FitClassRules.Load();
        // Math.Max keeps a negative horizon from producing a range that ends before today.
        // Sessions that have already ended today are dropped.
        var sessions = FitClasses.Sessions(today.ToString("yyyy-MM-dd"), today.AddDays(Math.Max(0, rules.BookDaysAhead)).ToString("yyyy-MM-dd"))
            .Where(s => s.Status == "Scheduled" && DateTime.Parse(s.Date + " " + s.EndTime) > DateTime.Now).ToList();
        // This assumes at most one Booked or Waitlist booking per session per member. ToDictionary
        // throws on a duplicate SessionId.
        var mine = FitClasses.MemberBookings(memberId).Where(b => b.Status is "Booked" or "Waitlist").ToDictionary(b => b.SessionId);
        var allowSelf = FitPortalSettings.Load().SelfBooking;
        return new
        {
            selfBooking = allowSelf, cancelHours = rules.CancelHours,
            sessions = sessions.Select(s => new
            {
                s.Id, s.Name, s.TypeName, s.Color, s.Date, s.StartTime, s.EndTime, s.TrainerName, s.Room,
                s.Capacity, s.Taken, s.Waiting, s.WaitlistSize,
                booking = mine.GetValueOrDefault(s.Id)?.Id, state = mine.GetValueOrDefault(s.Id)?.Status,
            }),
        };
    }

    /// <summary>Book the signed-in member into a class — only when self-booking is on.</summary>
    public static FitBooking Book(long memberId, string memberNo, long sessionId)
    {
        if (!FitPortalSettings.Load().SelfBooking)
            throw new FitValidationException("Please book classes at the front desk.", 403);
        return FitClasses.Book(sessionId, memberId, "portal:" + memberNo, false);
    }

    /// <summary>Cancel the signed-in member's own booking.</summary>
    public static FitBooking CancelBooking(long memberId, string memberNo, long bookingId)
    {
        using (var db = Db.Open())
        {
            // A booking that doesn't exist (null) and one owned by another member both give the
            // same 404.
            var owner = db.ExecuteScalar<long?>("SELECT member_id FROM fit_bookings WHERE id=@bookingId", new { bookingId });
            if (owner != memberId) throw new FitValidationException("Booking not found.", 404);
        }
        return FitClasses.Cancel(bookingId, "portal:" + memberNo);
    }

    /// <summary>Progress — the measurement parameters, the measurements on file, and the goals.</summary>
    public static object Progress(long memberId) => new
    {
        parameters = FitProgress.Params(true),
        measurements = FitProgress.Measurements(memberId),
        goals = FitProgress.Goals(memberId),
    };

    /// <summary>A plan the signed-in member owns (null otherwise).</summary>
    public static FitPlan? Plan(long memberId, long planId)
    {
        // Another member's plan and a FitValidationException from Get both come back as null, so
        // the caller can't tell them apart.
        try { var p = FitPlans.Get(planId); return p.MemberId == memberId ? p : null; }
        catch (FitValidationException) { return null; }
    }

    /// ──────────────────────────────── internals ────────────────────────────────

    /// <summary>Login lookup row — never leaves this class.</summary>
    private sealed class LoginRow
    {
        public long Id { get; set; }
        public string MemberNo { get; set; } = "";
        public string Name { get; set; } = "";
        public string? Phone { get; set; }
        public bool Active { get; set; }
        public string? PortalHash { get; set; }
        public string? PortalStamp { get; set; }
        public bool PortalMustChange { get; set; }
    }

    /// <summary>
    /// Case-insensitive so the key matches the NOCASE lookup of member_no. The state is held in
    /// memory and is lost when the process restarts.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (int Fails, DateTime LockedUntil)> Attempts =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan LockFor = TimeSpan.FromMinutes(10);
}
