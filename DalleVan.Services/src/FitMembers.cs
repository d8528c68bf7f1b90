using System.Data;
using System.Data.Common;
using Dapper;
using DalleVan.Core;
using DalleVan.Data;
using Microsoft.Data.Sqlite;

namespace DalleVan.Services;

/// <summary>
/// Fitness gym — members (with health & waiver details) and their package memberships.
/// </summary>
public static class FitMembers
{
    // Scalar columns only, in one list so INSERT and UPDATE can't drift apart.
    private const string MemberCols =
        "member_no,name,gender,dob,phone,alt_phone,email,address,occupation,blood_group,emergency_name,emergency_phone,"
      + "emergency_relation,id_type,id_number,medical_conditions,medications,health_notes,health_declared,goals,goal_notes,"
      + "waiver_signed,waiver_date,join_date,lead_source_id,referred_by,notes,active";

    /// <summary>All members, by name.</summary>
    public static List<FitMember> Members()
    {
        using var db = Db.Open();
        return db.Query<FitMember>("SELECT * FROM fit_members ORDER BY name COLLATE NOCASE").ToList();
    }

    public static FitMember? Member(long id)
    {
        using var db = Db.Open();
        return db.QueryFirstOrDefault<FitMember>("SELECT * FROM fit_members WHERE id=@id", new { id });
    }

    /// <summary>Next member code: prefix + (highest existing number + 1).</summary>
    public static string NextMemberNo()
    {
        var prefix = Repo.Setting("fit_member_prefix", "M-");
        using var db = Db.Open();
        // A suffix that isn't a whole number counts as 0. With M-7 and M-12 stored, the next code
        // is M-13. After the prefix setting changes, numbering starts again at 1 for the new
        // prefix.
        var max = db.Query<string>("SELECT member_no FROM fit_members WHERE member_no LIKE @p", new { p = prefix + "%" })
            .Select(n => int.TryParse(n[prefix.Length..], out var k) ? k : 0)
            .DefaultIfEmpty(0).Max();
        return $"{prefix}{max + 1}";
    }

    public static void Save(FitMember m)
    {
        // A new member, or a saved one whose code is blank, gets the next free code before the
        // write.
        if (m.Id == 0 || string.IsNullOrWhiteSpace(m.MemberNo)) m.MemberNo = NextMemberNo();
        using var db = Db.Open();
        // One column list drives both statements, so they can't drift apart.
        var sets = MemberCols.Split(',');
        var p = new DynamicParameters(m);
        // Each column maps to a parameter named after the FitMember property, so emergency_phone
        // binds @EmergencyPhone. No column name may have an empty segment between underscores, or
        // Pascal throws.
        var values = string.Join(",", sets.Select(c => "@" + Pascal(c)));
        if (m.Id == 0)
            m.Id = db.ExecuteScalar<long>($"INSERT INTO fit_members({MemberCols}) VALUES ({values}) RETURNING id", p);
        else if (db.Execute("UPDATE fit_members SET " + string.Join(",", sets.Select(c => c + "=@" + Pascal(c))) + " WHERE id=@Id", p) == 0)
            throw new FitValidationException("Member not found.", 404);
    }

    private static string Pascal(string snake) => string.Concat(snake.Split('_').Select(s => char.ToUpperInvariant(s[0]) + s[1..]));

    /// <summary>Members with payments or refunds can't be hard-deleted — their receipt history must stay.</summary>
    public static void DeleteMember(long id)
    {
        using var db = Db.Open();
        // Refunds count as receipts too, so a member with only a refund still can't be deleted.
        var paid = db.ExecuteScalar<int>(
            @"SELECT (SELECT COUNT(*) FROM fit_payments WHERE member_id=@id)
                   + (SELECT COUNT(*) FROM fit_refunds  WHERE member_id=@id)", new { id });
        if (paid > 0)
            throw new FitValidationException("This member has receipts — their payment history must be kept. Mark the member Inactive instead.", 400);
        // The photo list is collected before the row goes. Files are removed only after the delete
        // succeeds.
        var photos = FitProgress.PhotoFilesOf(id);     // their progress photos go with them
        db.Execute("DELETE FROM fit_members WHERE id=@id", new { id });
        foreach (var f in photos.Where(File.Exists)) File.Delete(f);
        ClearPhoto(id);
        ClearIdDoc(id);
    }

    // ---- photo & id document (data/fitness) ---------------------------------

    private static string Dir => Path.Combine(AppPaths.DataDir, "fitness");

    /// <summary>The member's photo — a square PNG.</summary>
    public static string PhotoFile(long id) => Path.Combine(Dir, "photos", $"member-{id}.png");

    public static bool HasPhoto(long id) => File.Exists(PhotoFile(id));

    /// <summary>Stores the image as a 320 px square.</summary>
    public static void SetPhoto(long id, Stream s) => Branding.SaveSquare(s, PhotoFile(id), 320);

    public static void ClearPhoto(long id)
    {
        var f = PhotoFile(id);
        if (File.Exists(f)) File.Delete(f);
    }

    /// <summary>
    /// The member's ID document (citizenship, licence, passport) — a scan for your records
    /// only, never anything the member sees. Images are re-encoded as PNG; PDFs are kept
    /// as-is, after a magic-byte check.
    /// </summary>
    public static string? IdDocFile(long id) => new[] { "pdf", "png" }
        .Select(ext => Path.Combine(Dir, "documents", $"member-{id}-id.{ext}"))
        .FirstOrDefault(File.Exists);                  // at most one per member (SetIdDoc clears the rest)

    public static void SetIdDoc(long id, Stream s)
    {
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        var bytes = ms.ToArray();
        Directory.CreateDirectory(Path.Combine(Dir, "documents"));
        // The old scan is cleared just before the new one is written, so that at most one of the pdf
        // and png files exists. If the image below fails to load, the old scan stays.
        // Only the first four bytes are checked, and the input needs more than four bytes. A match
        // is stored untouched.
        if (bytes.Length > 4 && bytes[0] == '%' && bytes[1] == 'P' && bytes[2] == 'D' && bytes[3] == 'F')
        {
            ClearIdDoc(id);
            File.WriteAllBytes(Path.Combine(Dir, "documents", $"member-{id}-id.pdf"), bytes);
            return;
        }
        // CopyTo left the stream at its end, so rewind it before decoding.
        ms.Position = 0;
        using var img = System.Drawing.Image.FromStream(ms);        // throws on anything not an image
        ClearIdDoc(id);
        img.Save(Path.Combine(Dir, "documents", $"member-{id}-id.png"), System.Drawing.Imaging.ImageFormat.Png);
    }

    public static void ClearIdDoc(long id)
    {
        var f = IdDocFile(id);
        if (f != null) File.Delete(f);
    }

    public static List<FitMembership> Memberships(long? memberId = null)
    {
        using var db = Db.Open();
        // With no member id, every membership is returned, newest start first.
        return db.Query<FitMembership>("SELECT * FROM fit_memberships" + (memberId == null ? "" : " WHERE member_id=@memberId")
            + " ORDER BY start_date DESC, id DESC", new { memberId }).ToList();
    }

    public static FitMembership? MembershipById(long id)
    {
        using var db = Db.Open();
        return db.QueryFirstOrDefault<FitMembership>("SELECT * FROM fit_memberships WHERE id=@id", new { id });
    }

    /// <summary>
    /// Delete a membership, along with its bill. Only for one that has never been
    /// paid — a bill with money on it gets <i>cancelled</i> (kept as a record,
    /// payment becomes advance), not deleted.
    /// </summary>
    public static void DeleteMembership(long id, string user)
    {
        using var db = Db.Open();
        using var tx = db.BeginTransaction();
        var membership = db.QueryFirstOrDefault<FitMembership>("SELECT * FROM fit_memberships WHERE id=@id", new { id }, tx)
            ?? throw new FitValidationException("Membership not found.", 404);
        // The check, bill cancel, delete and usage rollback share one transaction, so a failure
        // leaves all of them as they were.
        if (FitBilling.MembershipHasPayments(db, tx, id))
            throw new FitValidationException(
                $"Money was received on the \"{membership.PackageName}\" bill — cancel the bill in Billing instead (the payment becomes advance).", 400);
        FitBilling.CancelMembershipBills(db, tx, id, user);   // its pending bill is cancelled
        db.Execute("DELETE FROM fit_memberships WHERE id=@id", new { id }, tx);
        if (membership.DiscountId is long did)
            db.Execute("UPDATE fit_discounts SET used = MAX(used - 1, 0) WHERE id=@did", new { did }, tx);
        tx.Commit();
    }

    // ---- assigning a package & pricing it -----------------------------------

    /// <summary>End date = start + the package's length, minus a day (June 1 + 1 month = June 30, not July 1).</summary>
    public static DateOnly EndDate(DateOnly start, int value, string unit) => (unit switch
    {
        "Day" => start.AddDays(value),
        "Week" => start.AddDays(7 * value),
        "Year" => AddMonths(start, 12 * value),
        _ => AddMonths(start, value),
    }).AddDays(-1);

    // In BS mode a month is a Nepali month: Baisakh 28 + 1 month is Jestha 28
    // (not 28 days later).
    private static DateOnly AddMonths(DateOnly start, int months)
    {
        if (Fmt.Display == DateDisplay.BS)
        {
            // If the date has no Nepali equivalent, or the target year isn't supported, the
            // Gregorian month step below is used.
            var bs = NepaliDate.FromAd(start);
            if (bs is { } b)
            {
                // The date becomes a month count and is split back into year and month. Year 2080,
                // month 11, plus 3 months gives total 24973, which is year 2081, month 2. The day
                // is capped at that month's length.
                var total = b.Year * 12 + (b.Month - 1) + months;
                int y = total / 12, m = total % 12 + 1;
                if (NepaliDate.IsSupportedYear(y))
                    return new NepaliDate(y, m, Math.Min(b.Day, NepaliDate.DaysInMonth(y, m))).ToAd();
            }
        }
        // DateOnly.AddMonths caps the day at the month's end, so Jan 31 plus 1 month is the last
        // day of February.
        return start.AddMonths(months);
    }

    /// <summary>
    /// Pricing for an assignment, without writing anything. A member's first membership
    /// is a <b>new</b> one — package fee plus its admission fee; any later one is a
    /// <b>renewal</b> — the renewal price if the package has one, and no admission fee.
    /// Overlaps, batch timing and capacity, the trainer and any discount are checked here.
    /// </summary>
    public static FitQuote Quote(FitAssignRequest r, bool allowExtra, DateOnly today)
    {
        using var db = Db.Open();
        var member = db.QueryFirstOrDefault<FitMember>("SELECT * FROM fit_members WHERE id=@MemberId", r)
            ?? throw new FitValidationException("Member not found.", 404);
        if (!member.Active)
            throw new FitValidationException($"{member.Name} is marked inactive — activate the member first.", 400);
        var pkg = db.QueryFirstOrDefault<FitPackageRow>("SELECT * FROM fit_packages WHERE id=@PackageId", r)
            ?? throw new FitValidationException("Choose a package.", 400);
        if (!pkg.Active)
            throw new FitValidationException($"Package \"{pkg.Name}\" is inactive.", 400);
        var theirs = db.Query<FitMembership>(
            "SELECT * FROM fit_memberships WHERE member_id=@MemberId AND status <> 'Cancelled' ORDER BY end_date", r).ToList();
        var kind = theirs.Count == 0 ? "New" : "Renewal";
        var warnings = new List<string>();
        // Validation messages name dates in the user's calendar (Fmt.Date), not as AD.
        DateOnly start;
        if (string.IsNullOrWhiteSpace(r.StartDate))
            start = theirs.Count > 0 && theirs[^1].End >= today ? theirs[^1].End.AddDays(1) : today;
        else if (!DateOnly.TryParseExact(r.StartDate, "yyyy-MM-dd", out start))
            throw new FitValidationException("Start date must be a date (yyyy-mm-dd).", 400);
        var end = EndDate(start, pkg.DurationValue, pkg.DurationUnit);
        // A new membership may not overlap any existing one.
        var clash = theirs.FirstOrDefault(x => x.Start <= end && x.End >= start);
        if (clash != null)
            throw new FitValidationException(
                $"{member.Name} already has \"{clash.PackageName}\" from {Fmt.Date(clash.Start)} to {Fmt.Date(clash.End)}. Start on {Fmt.Date(clash.End.AddDays(1))} or later.", 400);
        if (start > today) warnings.Add($"Starts in {start.DayNumber - today.DayNumber} day(s).");
        if (start < today) warnings.Add("Start date is in the past.");
        // A batch can be full on a given day but open the next — check the start day.
        if (r.BatchId is { } bid)
        {
            var b = db.QueryFirstOrDefault<FitBatchRow>("SELECT * FROM fit_batches WHERE id=@bid", new { bid })
                ?? throw new FitValidationException("That batch no longer exists.", 400);
            if (!b.Active) throw new FitValidationException($"Batch \"{b.Name}\" is inactive.", 400);
            if (pkg.Timing != "Any time" && b.Timing != pkg.Timing)
                throw new FitValidationException($"\"{pkg.Name}\" is for {pkg.Timing} hours only, but batch \"{b.Name}\" is {b.Timing}.", 400);
            if (b.Capacity is { } cap)
            {
                // Only members in the batch on the start day count. The member being assigned is
                // left out, so renewing into their own batch doesn't count them twice.
                var filled = db.ExecuteScalar<int>(
                    @"SELECT COUNT(DISTINCT member_id) FROM fit_memberships
                      WHERE batch_id=@bid AND status <> 'Cancelled' AND member_id <> @MemberId
                        AND start_date <= @s AND end_date >= @s",
                    new { bid, r.MemberId, s = start.ToString("yyyy-MM-dd") });
                if (filled >= cap)
                    throw new FitValidationException($"Batch \"{b.Name}\" is full ({filled} of {cap}) on {Fmt.Date(start)}.", 400);
            }
        }
        if (r.TrainerId is { } tid)
        {
            var tr = db.ExecuteScalar<int>("SELECT COUNT(*) FROM fit_trainers WHERE id=@tid AND active=1", new { tid });
            if (tr == 0) throw new FitValidationException("That trainer is inactive or no longer exists.", 400);
        }
        // A renewal falls back to the normal price when the package has no renewal price.
        var fee = kind == "Renewal" ? pkg.RenewalPrice ?? pkg.Price : pkg.Price;
        var admission = kind == "New" ? pkg.AdmissionFee : 0;
        // The discount's rules are checked again now, since it may have changed while the form was open.
        FitDiscountRow? discount = null;
        if (!string.IsNullOrWhiteSpace(r.PromoCode))
        {
            var code = r.PromoCode.Trim();
            discount = db.QueryFirstOrDefault<FitDiscountRow>("SELECT * FROM fit_discounts WHERE code = @code COLLATE NOCASE", new { code })
                ?? throw new FitValidationException($"Promo code \"{code.ToUpperInvariant()}\" doesn't exist.", 400);
        }
        else if (r.DiscountId is long did)
        {
            discount = db.QueryFirstOrDefault<FitDiscountRow>("SELECT * FROM fit_discounts WHERE id=@did", new { did })
                ?? throw new FitValidationException("That discount no longer exists.", 400);
        }
        double off = 0;
        if (discount is not null)
        {
            var why = discount.Problem(kind, today);
            if (why != null) throw new FitValidationException(why, 400);
            // A percent discount applies to the fee only. A fixed discount is capped at the fee:
            // with a fee of 3000, a 5000 discount gives 3000 off.
            var raw = discount.Kind == "Percent" ? fee * discount.Value / 100.0 : Math.Min(discount.Value, fee);
            off = Math.Round(raw, 2);
        }
        var extra = Math.Round(Math.Max(0, r.ExtraDiscount), 2);
        if (extra > 0 && !allowExtra)
            throw new FitValidationException("Only an Admin or Manager can give a special discount.", 400);
        // The admission fee is never discounted, so the limit is the package fee alone.
        if (off + extra > fee)
            throw new FitValidationException($"Discounts (Rs. {Fmt.Amount(off + extra, false)}) can't be more than the package fee (Rs. {Fmt.Amount(fee, false)}).", 400);
        var label = discount?.Label;
        if (extra > 0)
            label = label == null ? $"Special (Rs. {Fmt.Amount(extra, false)})" : $"{label} + Special (Rs. {Fmt.Amount(extra, false)})";
        if (kind == "Renewal")
            warnings.Add("Renewal — no admission fee, renewal price applies.");
        return new FitQuote(kind, start.ToString("yyyy-MM-dd"), end.ToString("yyyy-MM-dd"),
            end.DayNumber - start.DayNumber + 1, pkg.Sessions, pkg.Name, fee, admission, discount?.Id, label, off + extra,
            Math.Round(fee - off - extra + admission, 2), warnings);
    }

    public static FitMembership Assign(FitAssignRequest r, bool allowExtra, DateOnly today, string user)
    {
        // Every check lives in Quote. Nothing is written unless it passes.
        var q = Quote(r, allowExtra, today);
        var m = new FitMembership
        {
            MemberId = r.MemberId, PackageId = r.PackageId, PackageName = q.PackageName, Kind = q.Kind, StartDate = q.StartDate, EndDate = q.EndDate,
            Sessions = q.Sessions, TrainerId = r.TrainerId, BatchId = r.BatchId, Fee = q.Fee, AdmissionFee = q.AdmissionFee,
            DiscountId = q.DiscountId, DiscountName = q.DiscountName, DiscountAmount = q.DiscountAmount, NetAmount = q.NetAmount,
            Notes = string.IsNullOrWhiteSpace(r.Notes) ? null : r.Notes.Trim(), CreatedBy = user,
        };
        using var db = Db.Open();
        using var tx = db.BeginTransaction();
        m.Id = db.ExecuteScalar<long>(
            @"INSERT INTO fit_memberships(member_id,package_id,package_name,kind,start_date,end_date,sessions,trainer_id,batch_id,fee,admission_fee,
                            discount_id,discount_name,discount_amount,net_amount,notes,created_by)
VALUES (@MemberId,@PackageId,@PackageName,@Kind,@StartDate,@EndDate,@Sessions,@TrainerId,@BatchId,@Fee,@AdmissionFee,
        @DiscountId,@DiscountName,@DiscountAmount,@NetAmount,@Notes,@CreatedBy) RETURNING id", m, tx);
        // The usage count goes up in the same transaction as the insert. DeleteMembership takes it
        // back down.
        if (m.DiscountId is long did)
            db.Execute("UPDATE fit_discounts SET used = used + 1 WHERE id=@did", new { did }, tx);
        // Same save, same bill — the package IS the invoice, never a manual step.
        FitBilling.InvoiceForMembership(db, tx, m, today, user);
        tx.Commit();
        AppLog.Info($"Fitness package \"{m.PackageName}\" assigned to member {m.MemberId} ({m.StartDate}..{m.EndDate}) by {user}");
        return m;
    }

    // The membership covering today wins (latest end first), then the next one to
    // start, then the last one that ended; a covering membership inside a freeze is Frozen.
    public static (string Status, FitMembership? Current) StatusOf(FitMember m, IEnumerable<FitMembership> theirs, DateOnly today, ILookup<long, FitFreeze>? freezes = null, int graceDays = 0)
    {
        // Only memberships whose Counts is true take part in any of the three picks.
        var eff = theirs.Where(x => x.Counts).ToList();
        var cover = eff.Where(x => x.Start <= today && x.End >= today).OrderByDescending(x => x.End).FirstOrDefault();
        var next = eff.Where(x => x.Start > today).OrderBy(x => x.Start).FirstOrDefault();
        var last = eff.OrderByDescending(x => x.End).FirstOrDefault();
        var current = cover ?? next ?? last;
        // An inactive member still reports the chosen membership, for display.
        if (!m.Active) return ("Inactive", current);
        if (cover != null)
            return (freezes != null && freezes[cover.Id].Any(f => f.From <= today && f.To >= today) ? "Frozen" : "Active", cover);
        if (next != null) return ("Upcoming", next);
        // A membership with an ended reason gives No Package, not Grace or Expired. With an end of
        // June 30 and 3 grace days, July 3 is Grace and July 4 is Expired.
        if (last != null && last.EndedReason == null)
            return (graceDays > 0 && today.DayNumber - last.End.DayNumber <= graceDays ? "Grace" : "Expired", last);
        return ("No Package", last);
    }

    public static readonly string[] Conditions =
    {
        "Heart condition", "High blood pressure", "Diabetes", "Asthma", "Back / joint problem",
        "Recent surgery or injury", "Pregnancy", "Epilepsy",
    };

    public static readonly string[] GoalList =
    {
        "Weight loss", "Muscle gain", "General fitness", "Strength", "Flexibility", "Endurance",
        "Rehabilitation", "Sports performance",
    };

    public static readonly string[] IdTypes = { "Citizenship", "Driving Licence", "Passport", "National ID", "Student ID", "Other" };

    public static readonly string[] BloodGroups = { "A+", "A-", "B+", "B-", "AB+", "AB-", "O+", "O-" };
}
