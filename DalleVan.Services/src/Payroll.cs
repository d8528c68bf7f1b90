using System.Data;
using System.Globalization;
using System.Text.Json;
using Dapper;
using DalleVan.Core;
using DalleVan.Data;

namespace DalleVan.Services;

/// <summary>Salary generation. A salary is built from the office's counted days (the attendance
/// engine), the staff's own pay structure, and every earning/deduction head switched on — then
/// saved so the table shows what was paid.</summary>
public static partial class Payroll
{
    public const string SalaryOrigin = "2000-01-01";

    /// <summary>
    /// Rounds to two decimals with halves going away from zero, so 0.125 becomes 0.13 and -0.125
    /// becomes -0.13.
    /// </summary>
    private static double R2(double v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// A missing, unreadable, zero or negative setting falls back to 1.5. The value is parsed with
    /// the invariant culture, so a stored "1.5" reads the same under any regional format.
    /// </summary>
    public static double OtMultiplier()
    {
        using var db = Db.Open();
        string? v = db.ExecuteScalar<string>("SELECT value FROM payroll_settings WHERE key='ot_multiplier'");
        return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && d > 0 ? d : 1.5;
    }

    /// <summary>
    /// With no row this returns "Approved". A stored value is returned as it is; Generate maps
    /// anything but "All" to "Approved".
    /// </summary>
    public static string OtSourceDefault()
    {
        using var db = Db.Open();
        return db.ExecuteScalar<string>("SELECT value FROM payroll_settings WHERE key='ot_source'") ?? "Approved";
    }

    /// <summary>
    /// The multiplier must be above 0 and at most 10. Any OT source other than "All" is stored as
    /// "Approved". The multiplier is written in the invariant culture so that OtMultiplier can
    /// parse it back.
    /// </summary>
    public static void SaveSettings(double otMultiplier, string otSource)
    {
        if (otMultiplier <= 0 || otMultiplier > 10) throw new FitValidationException("OT multiplier must be between 0 and 10.");
        using var db = Db.Open();
        db.Execute("INSERT INTO payroll_settings(key,value) VALUES('ot_multiplier',@v) " +
                   "ON CONFLICT(key) DO UPDATE SET value=excluded.value",
            new { v = otMultiplier.ToString(CultureInfo.InvariantCulture) });
        db.Execute("INSERT INTO payroll_settings(key,value) VALUES('ot_source',@v) " +
                   "ON CONFLICT(key) DO UPDATE SET value=excluded.value",
            new { v = otSource == "All" ? "All" : "Approved" });
    }

    // ════════════════════════════════════════════════════════════════
    // Staffwise salary posting: each person's basic and deduction heads
    // ════════════════════════════════════════════════════════════════
    /// <summary>Every staff member's salary settings. A person with no row gets no salary
    /// when one is generated.</summary>
    public static List<PayStaff> StaffPay()
    {
        using var db = Db.Open();
        return db.Query<PayStaff>("SELECT * FROM payroll_staff").ToList();
    }

    /// <summary>Which heads somebody has a deviation from the routine value — and the value, where
    /// the office overrides what is set as routine. A head somebody is not in carries no row.</summary>
    public static Dictionary<long, double> StaffHeads(long employeeId)
    {
        using var db = Db.Open();
        return db.Query<(long HeadId, double Value)>(
            "SELECT head_id AS HeadId, value AS Value FROM payroll_staff_heads WHERE employee_id=@employeeId",
            new { employeeId }).ToDictionary(x => x.HeadId, x => x.Value);
    }

    /// <summary>Save one staff member. Heads arrive as (head id, value): a value is this person's
    /// own figure for the head (0 meaning it no longer applies to them), no value leaves them on the
    /// routine one. The person's head rows are replaced by these. A change of basic is recorded in
    /// the salary history from today.</summary>
    public static void SaveStaff(PayStaff s, Dictionary<long, double?> heads)
    {
        // Every amount must be zero or more. The salary type and marital status must be one of the
        // two listed words, because BuildLines and SlabsFor compare them literally.
        if (s.BasicSalary < 0 || s.OtRate < 0 || s.LifePremium < 0 || s.HealthPremium < 0
            || s.BuildingPremium < 0 || s.OtherDeduction < 0)
            throw new FitValidationException("Amounts cannot be negative.");
        if (s.SalaryType != "Monthly" && s.SalaryType != "Daily")
            throw new FitValidationException("Salary type must be Monthly or Daily.");
        if (s.Marital != "Single" && s.Marital != "Couple")
            throw new FitValidationException("Marital status must be Single or Couple.");
        using var db = Db.Open();
        using var tx = db.BeginTransaction();
        var hist = db.Query<PaySalaryRev>(
            "SELECT * FROM payroll_salary_history WHERE employee_id=@EmployeeId ORDER BY effective_from, id", s, tx).ToList();
        double current = db.QueryFirstOrDefault<double?>(
            "SELECT basic_salary FROM payroll_staff WHERE employee_id=@EmployeeId", s, tx) ?? 0;
        // The basic is compared with what the history says is in force today, not only with the
        // stored figure. With no history, the stored basic is used.
        double inForce = hist.Count > 0 ? BasicAt(hist, DateTime.Today.ToString("yyyy-MM-dd"), current) : current;
        // Differences below 0.004 are treated as rounding and record no revision.
        if (Math.Abs(s.BasicSalary - inForce) > 0.004)
        {
            // Going from no salary to no salary records nothing.
            if (s.BasicSalary > 0 || inForce > 0)
            {
                // A salary with nothing to go back to starts the history, so an increase made later
                // still has somewhere to begin from.
                if (hist.Count == 0)
                {
                    // Setting a first salary of 20000 with no history writes one Initial round at
                    // SalaryOrigin (0 → 20000). Changing a stored 20000 to 25000 with no history
                    // writes Initial 0 → 20000 at SalaryOrigin, then an Edit 20000 → 25000 from
                    // today.
                    InsertRev(db, tx, new PaySalaryRev { EmployeeId = s.EmployeeId, EffectiveFrom = SalaryOrigin,
                        OldBasic = 0, NewBasic = inForce > 0 ? inForce : s.BasicSalary,
                        ChangeType = "Initial", Reason = inForce > 0 ? "Salary before the first revision" : "Salary set" });
                    if (inForce > 0)
                        InsertRev(db, tx, new PaySalaryRev { EmployeeId = s.EmployeeId, EffectiveFrom = DateTime.Today.ToString("yyyy-MM-dd"),
                            OldBasic = inForce, NewBasic = s.BasicSalary, ChangeType = "Edit",
                            ChangeValue = s.BasicSalary - inForce, Reason = "Changed in Staffwise Salary Posting" });
                }
                else
                    InsertRev(db, tx, new PaySalaryRev { EmployeeId = s.EmployeeId, EffectiveFrom = DateTime.Today.ToString("yyyy-MM-dd"),
                        OldBasic = inForce, NewBasic = s.BasicSalary, ChangeType = "Edit",
                        ChangeValue = s.BasicSalary - inForce, Reason = "Changed in Staffwise Salary Posting" });
            }
        }
        // This is an upsert: each staff member has at most one pay row, and saving again
        // overwrites every field.
        db.Execute(
            "INSERT INTO payroll_staff(employee_id,basic_salary,salary_type,pay_off_days,ot_rate,deduct_late,tax_exempt,tds_applicable,marital,bank_account,remarks,\n                      life_premium,health_premium,building_premium,other_deduction,female_rebate)\n                    VALUES (@EmployeeId,@BasicSalary,@SalaryType,@PayOffDays,@OtRate,@DeductLate,@TaxExempt,@TdsApplicable,@Marital,@BankAccount,@Remarks,\n                      @LifePremium,@HealthPremium,@BuildingPremium,@OtherDeduction,@FemaleRebate)\n                    ON CONFLICT(employee_id) DO UPDATE SET basic_salary=excluded.basic_salary, salary_type=excluded.salary_type, pay_off_days=excluded.pay_off_days,\n                      ot_rate=excluded.ot_rate, deduct_late=excluded.deduct_late, tax_exempt=excluded.tax_exempt, tds_applicable=excluded.tds_applicable,\n                      marital=excluded.marital, bank_account=excluded.bank_account, remarks=excluded.remarks, life_premium=excluded.life_premium,\n                      health_premium=excluded.health_premium, building_premium=excluded.building_premium, other_deduction=excluded.other_deduction,\n                      female_rebate=excluded.female_rebate", s, tx);
        // The person's head rows are replaced as a whole. A head passed with no value gets no row,
        // so that person goes back to the routine value. Everything runs in one transaction, so a
        // failure keeps the old rows.
        db.Execute("DELETE FROM payroll_staff_heads WHERE employee_id=@EmployeeId", s, tx);
        foreach (var (headId, v) in heads)
            if (v.HasValue) db.Execute(
                "INSERT INTO payroll_staff_heads(employee_id,head_id,value) VALUES (@e,@h,@v)",
                new { e = s.EmployeeId, h = headId, v = v.Value }, tx);
        tx.Commit();
    }

    // ════════════════════════════════════════════════════════════════
    // Salary increments: once in a while, or enter every increase afterwards
    // ════════════════════════════════════════════════════════════════
    /// <summary>The salary in force at a date: the latest change round that begins on or before it.
    /// Before the first round, the salary that round started from.</summary>
    public static double BasicAt(IReadOnlyList<PaySalaryRev> history, string date, double fallback)
    {
        // With no history the fallback is returned. With any history the fallback is never used.
        if (history.Count == 0) return fallback;
        // Dates are compared as ordinal strings, which orders correctly only for yyyy-MM-dd. On
        // the same date, the round with the higher id wins.
        var r = history.Where(r => string.CompareOrdinal(r.EffectiveFrom, date) <= 0)
            .OrderBy(r => r.EffectiveFrom).ThenBy(r => r.Id).LastOrDefault();
        // For a date before every round, the result is the first round's OldBasic, which is 0 for
        // an Initial round.
        return r?.NewBasic ?? history.OrderBy(r => r.EffectiveFrom).ThenBy(r => r.Id).First().OldBasic;
    }

    /// <summary>Writes a round and sets its new id on it, so the round returned to the caller can be deleted.</summary>
    private static void InsertRev(IDbConnection c, IDbTransaction tx, PaySalaryRev r)
    {
        c.Execute(
            "INSERT INTO payroll_salary_history(employee_id,effective_from,old_basic,new_basic,change_type,change_value,approved_by,recommended_by,reason,created_by)\n                    VALUES (@EmployeeId,@EffectiveFrom,@OldBasic,@NewBasic,@ChangeType,@ChangeValue,@ApprovedBy,@RecommendedBy,@Reason,@CreatedBy)", r, tx);
        r.Id = c.ExecuteScalar<long>("SELECT last_insert_rowid()", transaction: tx);
    }

    /// <summary>
    /// Writes today's basic from the history into payroll_staff. A revision dated in the future
    /// leaves the stored basic as it is at this call. A person with no history is left untouched.
    /// </summary>
    private static void RefreshCurrentBasic(IDbConnection c, IDbTransaction tx, long employeeId)
    {
        var hist = c.Query<PaySalaryRev>("SELECT * FROM payroll_salary_history WHERE employee_id=@employeeId",
            new { employeeId }, tx).ToList();
        if (hist.Count == 0) return;
        c.Execute("UPDATE payroll_staff SET basic_salary=@b WHERE employee_id=@employeeId",
            new { b = BasicAt(hist, DateTime.Today.ToString("yyyy-MM-dd"), 0), employeeId }, tx);
    }

    /// <summary>
    /// Newest first. SalaryView relies on this order to take the first round not in the future as
    /// the one in force.
    /// </summary>
    public static List<PaySalaryRev> SalaryHistory(long employeeId)
    {
        using var db = Db.Open();
        return db.Query<PaySalaryRev>(
            "SELECT * FROM payroll_salary_history WHERE employee_id=@employeeId ORDER BY effective_from DESC, id DESC",
            new { employeeId }).ToList();
    }

    /// <summary>The back history of every change round, by staff — the office keeps the salary
    /// employee-wise, not as one number.</summary>
    public static Dictionary<long, List<PaySalaryRev>> AllSalaryHistory()
    {
        using var db = Db.Open();
        return db.Query<PaySalaryRev>("SELECT * FROM payroll_salary_history ORDER BY effective_from, id")
            .GroupBy(r => r.EmployeeId).ToDictionary(g => g.Key, g => g.ToList());
    }

    /// <summary>Record an increase to somebody's salary at a date. The amount is either a percentage
    /// of the salary in force on that date, or a fixed amount more; the new salary is worked out from
    /// that and is in force from the effective date. A salary with no history yet gets its present
    /// figure recorded as the starting round first.</summary>
    public static PaySalaryRev AddSalaryRevision(long employeeId, string effectiveFrom, string changeType, double value,
        string? approvedBy, string? recommendedBy, string? reason, string by)
    {
        if (!DateOnly.TryParseExact(effectiveFrom, "yyyy-MM-dd", out _))
            throw new FitValidationException("Choose the effective date.");
        if (changeType != "Percent" && changeType != "Amount")
            throw new FitValidationException("Increase by Percent or Amount.");
        // A zero or negative increase is refused, and so is a percentage above 1000.
        if (value <= 0) throw new FitValidationException("The increase must be more than zero.");
        if (changeType == "Percent" && value > 1000) throw new FitValidationException("Percent is too large.");
        using var db = Db.Open();
        using var tx = db.BeginTransaction();
        var hist = db.Query<PaySalaryRev>(
            "SELECT * FROM payroll_salary_history WHERE employee_id=@employeeId ORDER BY effective_from, id",
            new { employeeId }, tx).ToList();
        double current = db.QueryFirstOrDefault<double?>(
            "SELECT basic_salary FROM payroll_staff WHERE employee_id=@employeeId", new { employeeId }, tx) ?? 0;
        if (hist.Count == 0)
        {
            // An increase needs a base to work from, so a person with no history and no positive
            // salary is refused.
            if (current <= 0)
                throw new FitValidationException("Set this staff member's salary first (double-click the row), then add increases.");
            // The person's own salary stands as the starting round; an increase is computed from what
            // is in force on the date, so the first one keeps working against this figure.
            var first = new PaySalaryRev { EmployeeId = employeeId, EffectiveFrom = SalaryOrigin,
                OldBasic = 0, NewBasic = current, ChangeType = "Initial", Reason = "Salary before the first revision", CreatedBy = by };
            InsertRev(db, tx, first);
            hist.Add(first);
        }
        // The base is the salary in force on the effective date, so a backdated increase works
        // from the salary of that time.
        double old = BasicAt(hist, effectiveFrom, current);
        // This is reached when the effective date falls before the Initial round, whose OldBasic
        // is 0.
        if (old <= 0) throw new FitValidationException("There is no salary in force on that date to increase.");
        // Example: an old basic of 20000 with Percent 10 gives 22000, and with Amount 1500 gives
        // 21500. Rounds dated after this one keep their own figures and are not worked out again.
        double nb = R2(changeType == "Percent" ? old * (1 + value / 100.0) : old + value);
        var r = new PaySalaryRev { EmployeeId = employeeId, EffectiveFrom = effectiveFrom, OldBasic = old, NewBasic = nb,
            ChangeType = changeType, ChangeValue = value,
            ApprovedBy = string.IsNullOrWhiteSpace(approvedBy) ? null : approvedBy.Trim(),
            RecommendedBy = string.IsNullOrWhiteSpace(recommendedBy) ? null : recommendedBy.Trim(),
            Reason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim(), CreatedBy = by };
        InsertRev(db, tx, r);
        // Keeps payroll_staff.basic_salary equal to what the history gives for today.
        RefreshCurrentBasic(db, tx, employeeId);
        tx.Commit();
        return r;
    }

    /// <summary>Remove a change round (the starting salary, which speaks for every salary before the
    /// first round, can't be removed this way). The current salary is worked out again from what remains.</summary>
    public static void DeleteSalaryRevision(long id)
    {
        using var db = Db.Open();
        using var tx = db.BeginTransaction();
        var cur = db.QueryFirstOrDefault<PaySalaryRev>("SELECT * FROM payroll_salary_history WHERE id=@id", new { id }, tx)
            ?? throw new FitValidationException("Revision not found.");
        // The Initial round is kept so that BasicAt always has a figure for dates before the first
        // increase.
        if (cur.ChangeType == "Initial")
            throw new FitValidationException("The starting salary can't be deleted.");
        db.Execute("DELETE FROM payroll_salary_history WHERE id=@id", new { id }, tx);
        // Today's basic is worked out again from the rounds that remain.
        RefreshCurrentBasic(db, tx, cur.EmployeeId);
        tx.Commit();
    }

    // ════════════════════════════════════════════════════════════════
    // Pay heads, tax shares and TDS slabs
    // ════════════════════════════════════════════════════════════════
    public static List<PayHead> Heads()
    {
        using var db = Db.Open();
        return db.Query<PayHead>("SELECT * FROM payroll_heads ORDER BY kind, name").ToList();
    }

    public static void Save(PayHead h)
    {
        if (string.IsNullOrWhiteSpace(h.Name)) throw new FitValidationException("Name is required.");
        if (h.Kind != "Addition" && h.Kind != "Deduction") throw new FitValidationException("Kind must be Addition or Deduction.");
        if (h.Mode != "Fixed" && h.Mode != "Percent") throw new FitValidationException("Mode must be Fixed or Percent.");
        if (h.Value < 0) throw new FitValidationException("Value cannot be negative.");
        if (h.Frequency != "Monthly" && h.Frequency != "Yearly") throw new FitValidationException("Paying method must be Every month or Once a year.");
        // A blank scheme is stored as null. A scheme must be one of Schemes and is only allowed on
        // a Deduction.
        if (string.IsNullOrWhiteSpace(h.Scheme)) h.Scheme = null;
        if (h.Scheme is not null && !Schemes.Contains(h.Scheme))
            throw new FitValidationException("Choose the fund or insurance from the list.");
        if (h.Scheme is not null && h.Kind != "Deduction")
            throw new FitValidationException("A fund or insurance head must be a Deduction.");
        // Only a deduction carries an employer share; an addition's share is forced to 0.
        if (h.Kind != "Deduction") h.EmployerValue = 0;
        // A percentage employer share must not exceed 100.
        if (h.EmployerValue < 0 || (h.Mode == "Percent" && h.EmployerValue > 100))
            throw new FitValidationException("The employer's share is not valid.");
        h.Name = h.Name.Trim();
        using var db = Db.Open();
        // An Id of 0 means a new head; any other Id updates that row.
        if (h.Id == 0)
            h.Id = db.ExecuteScalar<long>(
                "INSERT INTO payroll_heads(name,kind,mode,value,applies_all,active,frequency,scheme,employer_value) " +
                "VALUES (@Name,@Kind,@Mode,@Value,@AppliesAll,@Active,@Frequency,@Scheme,@EmployerValue) RETURNING id", h);
        else
            db.Execute(
                "UPDATE payroll_heads SET name=@Name,kind=@Kind,mode=@Mode,value=@Value,applies_all=@AppliesAll," +
                "active=@Active,frequency=@Frequency,scheme=@Scheme,employer_value=@EmployerValue WHERE id=@Id", h);
    }

    /// <summary>
    /// Posted salary details keep the head id, so SalaryEntries still books a deleted head under
    /// its id.
    /// </summary>
    public static void DeleteHead(long id)
    {
        using var db = Db.Open();
        db.Execute("DELETE FROM payroll_heads WHERE id=@id", new { id });
    }

    public static List<PayTaxRule> TaxRules()
    {
        using var db = Db.Open();
        return db.Query<PayTaxRule>("SELECT * FROM payroll_tax_rules ORDER BY name").ToList();
    }

    public static void Save(PayTaxRule t)
    {
        if (string.IsNullOrWhiteSpace(t.Name)) throw new FitValidationException("Name is required.");
        if (t.Base != "Basic" && t.Base != "Gross") throw new FitValidationException("Base must be Basic or Gross.");
        // A rule at 0 percent may be saved, but BuildLines and PreviewItems skip it.
        if (t.Pct < 0 || t.Pct > 100) throw new FitValidationException("Percent must be between 0 and 100.");
        t.Name = t.Name.Trim();
        using var db = Db.Open();
        if (t.Id == 0)
            t.Id = db.ExecuteScalar<long>(
                "INSERT INTO payroll_tax_rules(name,base,pct,active) VALUES (@Name,@Base,@Pct,@Active) RETURNING id", t);
        else
            db.Execute("UPDATE payroll_tax_rules SET name=@Name,base=@Base,pct=@Pct,active=@Active WHERE id=@Id", t);
    }

    public static void DeleteTaxRule(long id)
    {
        using var db = Db.Open();
        db.Execute("DELETE FROM payroll_tax_rules WHERE id=@id", new { id });
    }

    // ── TDS slabs ─────────────────────────────────────────────────────
    public static List<PayTdsSlab> TdsSlabs()
    {
        using var db = Db.Open();
        return db.Query<PayTdsSlab>("SELECT * FROM payroll_tds_slabs ORDER BY marital, effective_from, from_amount").ToList();
    }

    /// <summary>The slabs in force for a marital status at a date — the latest effective set that
    /// is not in the future.</summary>
    public static List<PayTdsSlab> SlabsFor(IEnumerable<PayTdsSlab> all, string marital, string on)
    {
        // Only sets dated on or before the given date count, compared as yyyy-MM-dd strings. An
        // empty result means TaxForYear charges no slab tax.
        var set = all.Where(s => s.Marital == marital && string.CompareOrdinal(s.EffectiveFrom, on) <= 0).ToList();
        if (set.Count == 0) return set;
        string latest = set.Max(s => s.EffectiveFrom)!;
        // Ascending FromAmount is required, because TaxForYear stops at the first slab above the
        // taxable income.
        return set.Where(s => s.EffectiveFrom == latest).OrderBy(s => s.FromAmount).ToList();
    }

    /// <summary>Duplicate a set of slabs under a new effective date, ready to edit. Copies the slabs
    /// only.</summary>
    public static void CopyTdsSet(string marital, string fromDate, string toDate)
    {
        // Only the slabs of one marital status are copied; the tax limits are not. A source date
        // with no slabs copies nothing.
        if (!DateOnly.TryParseExact(toDate, "yyyy-MM-dd", out _))
            throw new FitValidationException("Choose the new effective date.");
        using var db = Db.Open();
        if (db.ExecuteScalar<int>(
                "SELECT COUNT(*) FROM payroll_tds_slabs WHERE marital=@marital AND effective_from=@toDate",
                new { marital, toDate }) > 0)
            throw new FitValidationException("Slabs already exist for that effective date.");
        db.Execute(
            "INSERT INTO payroll_tds_slabs(marital,from_amount,to_amount,pct,effective_from)\n                    SELECT marital,from_amount,to_amount,pct,@toDate FROM payroll_tds_slabs WHERE marital=@marital AND effective_from=@fromDate",
            new { marital, fromDate, toDate });
    }

    public static void Save(PayTdsSlab s)
    {
        // A slab without a date belongs to the earliest set.
        if (string.IsNullOrWhiteSpace(s.EffectiveFrom)) s.EffectiveFrom = SalaryOrigin;
        if (!DateOnly.TryParseExact(s.EffectiveFrom, "yyyy-MM-dd", out _))
            throw new FitValidationException("Effective date is not a valid date.");
        if (s.Marital != "Single" && s.Marital != "Couple") throw new FitValidationException("Marital status must be Single or Couple.");
        // A null ToAmount marks an open-ended top slab. Any other upper limit must be above the
        // lower limit.
        if (s.FromAmount < 0 || (s.ToAmount is not null && s.ToAmount <= s.FromAmount))
            throw new FitValidationException("The slab's upper limit must be above its lower limit.");
        if (s.Pct < 0 || s.Pct > 100) throw new FitValidationException("Percent must be between 0 and 100.");
        using var db = Db.Open();
        if (s.Id == 0)
            s.Id = db.ExecuteScalar<long>(
                "INSERT INTO payroll_tds_slabs(marital,from_amount,to_amount,pct,effective_from) VALUES (@Marital,@FromAmount,@ToAmount,@Pct,@EffectiveFrom) RETURNING id", s);
        else
            db.Execute("UPDATE payroll_tds_slabs SET marital=@Marital,from_amount=@FromAmount,to_amount=@ToAmount,pct=@Pct,effective_from=@EffectiveFrom WHERE id=@Id", s);
    }

    public static void DeleteSlab(long id)
    {
        using var db = Db.Open();
        db.Execute("DELETE FROM payroll_tds_slabs WHERE id=@id", new { id });
    }

    // ════════════════════════════════════════════════════════════════
    // Advances: loans recovered from salary
    // ════════════════════════════════════════════════════════════════
    public static List<PayAdvance> Advances(long? employeeId = null)
    {
        using var db = Db.Open();
        return db.Query<PayAdvance>(
            "SELECT * FROM payroll_advances WHERE (@employeeId IS NULL OR employee_id=@employeeId) ORDER BY date, id",
            new { employeeId }).ToList();
    }

    /// <summary>How much of each staff member's advances is recovered in a posted salary.</summary>
    public static Dictionary<long, double> Recovered()
    {
        using var db = Db.Open();
        return db.Query<(long E, double A)>(
            "SELECT l.employee_id AS E, SUM(l.advance_deduct) AS A FROM payroll_lines l\n                                              JOIN payroll_runs r ON r.id=l.run_id WHERE r.status='Posted' GROUP BY l.employee_id")
            .ToDictionary(x => x.E, x => x.A);
    }

    /// <summary>Add an advance, or edit one.</summary>
    public static void Save(PayAdvance a)
    {
        if (a.Amount <= 0) throw new FitValidationException("Amount must be more than zero.");
        // An instalment of 0 means the whole outstanding amount is due at once in the next salary.
        if (a.Installment < 0) throw new FitValidationException("Instalment cannot be negative.");
        using var db = Db.Open();
        if (a.Id == 0)
            a.Id = db.ExecuteScalar<long>(
                "INSERT INTO payroll_advances(employee_id,date,amount,installment,remarks,created_by) " +
                "VALUES (@EmployeeId,@Date,@Amount,@Installment,@Remarks,@CreatedBy) RETURNING id", a);
        else
            db.Execute(
                "UPDATE payroll_advances SET employee_id=@EmployeeId,date=@Date,amount=@Amount,installment=@Installment,remarks=@Remarks WHERE id=@Id", a);
    }

    public static void DeleteAdvance(long id)
    {
        using var db = Db.Open();
        var row = db.QueryFirstOrDefault<PayAdvance>("SELECT * FROM payroll_advances WHERE id=@id", new { id });
        // Once some of it is recovered in a posted salary, the row is the record of that — block it
        // from going, so the ledger and the salary slips don't disagree.
        if (row is not null && Recovered().GetValueOrDefault(row.EmployeeId) > 0)
            throw new FitValidationException("Part of this staff member's advances is already recovered in a posted salary — it can't be deleted.");
        db.Execute("DELETE FROM payroll_advances WHERE id=@id", new { id });
    }

    public static List<PayPayment> Payments(long? employeeId = null)
    {
        using var db = Db.Open();
        return db.Query<PayPayment>(
            "SELECT * FROM payroll_payments WHERE (@employeeId IS NULL OR employee_id=@employeeId) ORDER BY date, id",
            new { employeeId }).ToList();
    }

    /// <summary>
    /// An update keeps the payment's employee; only the date, amount, mode and remarks change.
    /// </summary>
    public static void Save(PayPayment p)
    {
        if (p.Amount <= 0) throw new FitValidationException("Amount must be more than zero.");
        using var db = Db.Open();
        if (p.Id == 0)
            db.Execute(
                "INSERT INTO payroll_payments(employee_id,date,amount,mode,remarks,created_by) " +
                "VALUES (@EmployeeId,@Date,@Amount,@Mode,@Remarks,@CreatedBy)", p);
        else
            db.Execute("UPDATE payroll_payments SET date=@Date,amount=@Amount,mode=@Mode,remarks=@Remarks WHERE id=@Id", p);
    }

    public static void DeletePayment(long id)
    {
        using var db = Db.Open();
        db.Execute("DELETE FROM payroll_payments WHERE id=@id", new { id });
    }

    // ════════════════════════════════════════════════════════════════
    // Salaries: generated for a period, viewed, posted, corrected
    // ════════════════════════════════════════════════════════════════
    public static List<PayRun> Runs()
    {
        using var db = Db.Open();
        return db.Query<PayRun>("SELECT * FROM payroll_runs ORDER BY from_date DESC, id DESC").ToList();
    }

    public static PayRun? Run(long id)
    {
        using var db = Db.Open();
        return db.QueryFirstOrDefault<PayRun>("SELECT * FROM payroll_runs WHERE id=@id", new { id });
    }

    public static List<PayLine> Lines(long runId)
    {
        using var db = Db.Open();
        return db.Query<PayLine>("SELECT * FROM payroll_lines WHERE run_id=@runId ORDER BY id", new { runId }).ToList();
    }

    public static void DeleteRun(long id)
    {
        var run = Run(id) ?? throw new FitValidationException("Salary run not found.");
        // Only a Draft can be deleted.
        if (run.Status == "Posted") throw new FitValidationException("A posted salary can't be deleted — un-post it first.");
        using var db = Db.Open();
        db.Execute("DELETE FROM payroll_runs WHERE id=@id", new { id });
    }

    /// <summary>The books are posted: this salary settles the advances it recovers and takes its
    /// place in each person's ledger — the lines are no longer only a calculation.</summary>
    public static void Post(long id)
    {
        if (Run(id) is null) throw new FitValidationException("Salary run not found.");
        using var db = Db.Open();
        // Counts this run's staff who also appear in another posted run whose period overlaps this
        // one, with both ends inclusive. For example, a posted run of the 1st–30th and this draft
        // of the 15th–45th clash for any person in both. The two periods also clash when one ends
        // on the same day the other starts.
        int overlap = db.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM payroll_lines a JOIN payroll_runs ra ON ra.id=a.run_id\n              JOIN payroll_lines b ON b.employee_id=a.employee_id JOIN payroll_runs rb ON rb.id=b.run_id\n              WHERE ra.id=@id AND rb.status='Posted' AND rb.id<>@id AND rb.from_date<=ra.to_date AND rb.to_date>=ra.from_date", new { id });
        if (overlap > 0)
            throw new FitValidationException("Some of these staff already have a posted salary overlapping this period. Delete this draft and generate again.");
        db.Execute("UPDATE payroll_runs SET status='Posted', posted_at=datetime('now','localtime') WHERE id=@id", new { id });
    }

    /// <summary>Only the latest posted salary can be taken back — an earlier one can't be unwound
    /// without redoing the ones after it, as their advance recovery was settled on top of it.</summary>
    public static void Unpost(long id)
    {
        using var db = Db.Open();
        var run = Run(id) ?? throw new FitValidationException("Salary run not found.");
        // Any posted run of any staff that starts after this run ends blocks un-posting. Runs that
        // begin on or before this run's end do not block it.
        int later = db.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM payroll_runs WHERE status='Posted' AND from_date>@to", new { to = run.ToDate });
        if (later > 0)
            throw new FitValidationException("A later salary is already posted (its advance recovery depends on this one). Un-post the later salary first.");
        db.Execute("UPDATE payroll_runs SET status='Draft', posted_at=NULL WHERE id=@id", new { id });
    }

    public static PayGenResult Generate(DateOnly from, DateOnly to, string otSource, string by,
        IReadOnlyCollection<YearlyHeadPick>? yearly = null)
    {
        if (to < from) throw new FitValidationException("The period's end is before its start.");
        // Allows at most 62 days, counting both ends.
        if (to.DayNumber - from.DayNumber + 1 > 62) throw new FitValidationException("Choose a period of up to two months.");
        // Anything but "All" is treated as "Approved".
        otSource = (otSource == "All") ? "All" : "Approved";

        var pay = StaffPay().ToDictionary(p => p.EmployeeId);
        var salaryHist = AllSalaryHistory();
        var active = Repo.Employees(activeOnly: true);
        // Only active staff with a positive basic are paid. noSalary counts the active staff who
        // were skipped.
        var set = active.Where(e => pay.TryGetValue(e.Id, out var p) && p.BasicSalary > 0).ToList();
        int noSalary = active.Count - set.Count;
        if (set.Count == 0)
            throw new FitValidationException("No staff has a salary yet. Set it in Payroll → Payroll Setting → Staffwise Salary Posting.");

        var result = new List<string>();

        // A salary that is already posted is left alone and not generated again: the books already
        // carry it, and regenerating it would count it twice or silently change numbers that are settled.
        using (var dbx = Db.Open())
        {
            // Drafts of exactly the same period are replaced. Drafts covering other, overlapping
            // periods are kept.
            dbx.Execute("DELETE FROM payroll_runs WHERE status='Draft' AND from_date=@f AND to_date=@t",
                new { f = Fmt.ToDb(from), t = Fmt.ToDb(to) });
            // Staff already holding a posted line that overlaps this period are dropped and
            // reported by name.
            var posted = dbx.Query<long>(
                    "SELECT DISTINCT l.employee_id FROM payroll_lines l JOIN payroll_runs r ON r.id=l.run_id\n                    WHERE r.status='Posted' AND r.from_date<=@t AND r.to_date>=@f", new { f = Fmt.ToDb(from), t = Fmt.ToDb(to) })
                .ToHashSet();
            foreach (var e in set.Where(e => posted.Contains(e.Id)))
                result.Add(e.Name + " — salary for this period is already posted");
            set = set.Where(e => !posted.Contains(e.Id)).ToList();
        }
        if (set.Count == 0)
            throw new FitValidationException("Every staff member's salary for this period is already posted.");

        // The yearly heads chosen for this salary, one pick per head.
        var yearlyPicks = (yearly ?? Array.Empty<YearlyHeadPick>()).GroupBy(y => y.HeadId).ToDictionary(g => g.Key, g => g.First());

        // Lines are worked out before the transaction. Only the run and its lines are written
        // inside it, so a failure leaves no run that is only half filled.
        var lines = BuildLines(from, to, set, pay, salaryHist, otSource, yearlyPicks);

        using var db = Db.Open();
        using var tx = db.BeginTransaction();
        long runId = db.ExecuteScalar<long>(
            "INSERT INTO payroll_runs(from_date,to_date,label,status,ot_source,created_by) VALUES (@f,@t,@label,'Draft',@o,@by) RETURNING id",
            new { f = Fmt.ToDb(from), t = Fmt.ToDb(to), label = $"{from:yyyy-MM-dd} to {to:yyyy-MM-dd}", o = otSource, by }, tx);
        foreach (var l in lines)
        {
            l.RunId = runId;
            db.Execute(
                "INSERT INTO payroll_lines(run_id,employee_id,name,days,paid_days,present,absent,leave_paid,leave_unpaid,weekend,holiday,ot_minutes,late_minutes,\n                          basic,earned_basic,ot_amount,late_deduct,additions,deductions,tax,tds,gross,advance_deduct,net,detail)\n                        VALUES (@RunId,@EmployeeId,@Name,@Days,@PaidDays,@Present,@Absent,@LeavePaid,@LeaveUnpaid,@Weekend,@Holiday,@OtMinutes,@LateMinutes,\n                          @Basic,@EarnedBasic,@OtAmount,@LateDeduct,@Additions,@Deductions,@Tax,@Tds,@Gross,@AdvanceDeduct,@Net,@Detail)", l, tx);
        }
        tx.Commit();
        AppLog.Info($"Payroll generated {from:yyyy-MM-dd}..{to:yyyy-MM-dd} for {lines.Count} staff by {by}");
        return new PayGenResult(runId, lines.Count, noSalary, result);
    }

    /// <summary>Recalculate one person's salary line from the attendance, the salary in force and the
    /// structure of pay — in an un-posted salary. The other staff's lines are left as they are; the
    /// person keeps the yearly figures the line already carries unless new ones are passed in.
    /// A posted salary is not recalculated — posting signs it off.</summary>
    public static PayLine RecalculateLine(long runId, long employeeId, IReadOnlyCollection<YearlyLineItem>? yearly, string by)
    {
        var run = Run(runId) ?? throw new FitValidationException("Salary run not found.");
        if (run.Status == "Posted")
            throw new FitValidationException("This salary is posted — un-post it first.");
        var line = Lines(runId).FirstOrDefault(x => x.EmployeeId == employeeId)
            ?? throw new FitValidationException("This staff member is not in this salary.");
        var pay = StaffPay().ToDictionary(x => x.EmployeeId);
        var active = Repo.Employees(activeOnly: true).Where(e => e.Id == employeeId).ToList();
        if (active.Count == 0)
            throw new FitValidationException($"{line.Name} is no longer an active staff member.");
        if (!pay.TryGetValue(employeeId, out var p) || p.BasicSalary <= 0)
            throw new FitValidationException($"No salary is set for {line.Name}.");
        // Null amounts are allowed and fall back to the person's own value or the head's value in
        // BuildLines.
        if (yearly is not null && yearly.Any(y => (y.Amount ?? 0) < 0))
            throw new FitValidationException("Amounts cannot be negative.");

        // Keep a person's yearly pay on a recalculate unless the new values are handed in — otherwise
        // the line's yearly figures would be lost from its total.
        var yearlyPicks = (yearly ?? YearlyItemsOf(line)).GroupBy(y => y.HeadId)
            .ToDictionary(g => g.Key, g => new YearlyHeadPick(g.Key,
                new List<YearlyStaffPick> { new(employeeId, g.First().Amount) }));
        var fromD = DateOnly.ParseExact(run.FromDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var toD   = DateOnly.ParseExact(run.ToDate,   "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // active holds exactly this employee, and pay has their positive basic, so exactly one
        // line comes back.
        var recalc = BuildLines(fromD, toD, active, pay, AllSalaryHistory(), run.OtSource, yearlyPicks)[0];
        // Keeps the existing row id so the UPDATE rewrites the same line.
        recalc.Id   = line.Id;
        recalc.RunId = runId;
        using var db = Db.Open();
        db.Execute(
            "UPDATE payroll_lines SET name=@Name,days=@Days,paid_days=@PaidDays,present=@Present,absent=@Absent,leave_paid=@LeavePaid,leave_unpaid=@LeaveUnpaid,\n                      weekend=@Weekend,holiday=@Holiday,ot_minutes=@OtMinutes,late_minutes=@LateMinutes,basic=@Basic,earned_basic=@EarnedBasic,ot_amount=@OtAmount,\n                      late_deduct=@LateDeduct,additions=@Additions,deductions=@Deductions,tax=@Tax,tds=@Tds,gross=@Gross,advance_deduct=@AdvanceDeduct,net=@Net,detail=@Detail\n                    WHERE id=@Id", recalc);
        AppLog.Info($"Payroll {run.FromDate}..{run.ToDate}: salary of {recalc.Name} recalculated by {by}");
        return recalc;
    }

    /// <summary>The yearly pay a line carries, lifted back out of its detail. A detail without its
    /// value gets one back from its amount — as a percent of the earned basic for a percent head.</summary>
    private static List<YearlyLineItem> YearlyItemsOf(PayLine line)
    {
        // Only heads that are yearly today are matched.
        var yh = Heads().Where(h => h.Frequency == "Yearly").ToList();
        var res = new List<YearlyLineItem>();
        foreach (var d in JsonSerializer.Deserialize<List<PayDetail>>(line.Detail ?? "[]",
                     new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new List<PayDetail>())
        {
            // A detail with a head id is matched by id. An older detail without one is matched by
            // kind and name.
            PayHead? h = d.HeadId is long id ? yh.FirstOrDefault(x => x.Id == id)
                       : d.Kind is "Addition" or "Deduction" ? yh.FirstOrDefault(x => x.Kind == d.Kind && x.Name == d.Name)
                       : null;
            if (h is not null)
                res.Add(new YearlyLineItem(h.Id, d.Value ?? (h.Mode == "Percent"
                    ? (line.EarnedBasic > 0 ? Math.Round(d.Amount * 100.0 / line.EarnedBasic, 4) : null)
                    : d.Amount)));
        }
        return res;
    }

    /// <summary>Every person's salary line for a period: the attendance counted into days, the basic
    /// earned, overtime and late deductions, heads, tax shares, TDS and advance recovery.</summary>
    private static List<PayLine> BuildLines(DateOnly from, DateOnly to, List<Employee> emps,
        Dictionary<long, PayStaff> pay, Dictionary<long, List<PaySalaryRev>> salaryHist, string otSource,
        Dictionary<long, YearlyHeadPick> yearlyPicks)
    {
        // The number of days in the period, counting both ends.
        int days = to.DayNumber - from.DayNumber + 1;
        var rec = AttendanceEngine.Compute(from, to, emps).GroupBy(r => r.Employee.Id)
            .ToDictionary(g => g.Key, g => g.ToList());
        // Leave types are matched by name, ignoring case; among duplicate names the first one is
        // used.
        var leaveTypes = Repo.LeaveTypes().GroupBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var approvedOt = Repo.OtApprovals(from, to).Where(a => a.Status == "Approved")
            .GroupBy(a => a.EmployeeId).ToDictionary(g => g.Key, g => g.Sum(a => a.ApprovedMinutes));
        // A yearly head enters only when it was picked for this salary.
        var heads = Heads().Where(h => h.Active && (h.Frequency != "Yearly" || yearlyPicks.ContainsKey(h.Id))).ToList();
        // Each person's answer to every head — only somebody on a different amount has a row.
        var perPerson = new Dictionary<long, Dictionary<long, double>>();
        using (var dbx = Db.Open())
            foreach (var g in dbx.Query<(long E, long H, double V)>(
                "SELECT employee_id AS E, head_id AS H, value AS V FROM payroll_staff_heads").GroupBy(x => x.E))
                perPerson[g.Key] = g.ToDictionary(x => x.H, x => x.V);
        // Tax rules at 0 percent or switched off are left out.
        var taxRules = TaxRules().Where(t => t.Active && t.Pct > 0).ToList();
        var slabs = TdsSlabs();
        // The limits and, further down, the slabs are taken at the period's end date.
        var limits = LimitsFor(TaxLimits(), Fmt.ToDb(to));
        double ot = OtMultiplier();

        // ── Advances: each staff's advances in the order they were given, and what has already
        //    been recovered in posted salaries, so the deduction can never take back more than's owed. ──
        var advPerson = Advances().GroupBy(a => a.EmployeeId).ToDictionary(g => g.Key, g => g.ToList());
        var recovered = Recovered();

        var weekend = AppSettings.Current.WeekendDays;
        var lines = new List<PayLine>();

        foreach (var e in emps)
        {
            var pay0 = pay[e.Id];               // only staff that actually have a salary on file reach here
            var drs = rec.GetValueOrDefault(e.Id) ?? new List<DayRecord>();
            // The salary in force on the start date: the one whose change round had begun by then.
            double basic = salaryHist.TryGetValue(e.Id, out var sh) ? BasicAt(sh, Fmt.ToDb(from), pay0.BasicSalary) : pay0.BasicSalary;
            var line = new PayLine { EmployeeId = e.Id, Name = e.Name, Days = days, Basic = basic };

            double unearnedDays = 0;   // days not joined yet, absent, or on unpaid leave
            double untilDays    = 0;   // days still to come — not unpaid, just not due yet
            int lateMin = 0, otMin = 0;
            foreach (var r in drs)
            {
                switch (r.Status)
                {
                    case DayStatus.NotJoined: unearnedDays++; break;
                    case DayStatus.Upcoming:  untilDays++; break;
                    case DayStatus.Present:   line.Present++; break;
                    case DayStatus.Absent:    line.Absent++; unearnedDays++; break;
                    case DayStatus.Weekend:   line.Weekend++; break;
                    case DayStatus.Holiday:   line.Holiday++; break;
                    case DayStatus.Leave:
                        // The half-day suffix is removed so the name matches its leave type.
                        string ltName = (r.StatusDetail ?? "").Replace(" (½ day)", "");
                        // A leave type not found by name counts as paid.
                        if (!leaveTypes.TryGetValue(ltName, out var lt) || lt.Paid) line.LeavePaid++;
                        else { line.LeaveUnpaid++; unearnedDays++; }
                        break;
                }
                if (r.IsLate) lateMin += r.LateMinutes ?? 0;
                if (r.IsEarlyOut) lateMin += r.EarlyOutMinutes ?? 0;            // leaving early counts the same as
                                                                                // coming late
                if (r.Status is DayStatus.Weekend or DayStatus.Holiday) otMin += r.WorkedMinutes ?? 0;   // a weekend / holiday worked is all OT
                else otMin += r.OvertimeMinutes ?? 0;
            }
            line.LateMinutes = lateMin;
            // With "Approved", the attendance OT tally is ignored and only approved minutes count.
            line.OtMinutes = otSource == "All" ? otMin : approvedOt.GetValueOrDefault(e.Id);

            // ── Money ──
            var shift = drs.FirstOrDefault()?.Shift;
            // Hours come from the first day's shift, or 8 when there is none.
            double hoursPerDay = shift is not null && shift.WorkMinutes > 0 ? shift.WorkMinutes / 60.0 : 8;
            double daily;

            // For Daily staff the basic is a rate per day. Example: 1000 a day, 20 days present, 2
            // days of paid leave, and PayOffDays with 4 weekends and 1 holiday gives 27 paid days
            // and 27000. Days still to come earn nothing.
            if (pay0.SalaryType == "Daily")
            {
                // Daily: paid per day present or on paid leave, plus weekends and holidays where
                // the person is paid for days off — never for the days not worked.
                daily = basic;
                double extraPaid = pay0.PayOffDays
                    ? line.Weekend + line.Holiday : 0;
                line.PaidDays = line.Present + line.LeavePaid + extraPaid;
                line.EarnedBasic = R2(daily * line.PaidDays);
            }
            else
            {
                // Monthly: the salary is set for a whole month, so it is divided by the period's days
                // (30 when the period is shorter than 28), taken off only for days not earned, and
                // never more than the basic.
                daily = basic / (days >= 28 ? days : 30);
                line.PaidDays = Math.Max(0, days - unearnedDays);
                line.EarnedBasic = R2(Math.Min(basic, daily * line.PaidDays));
            }

            // Example: 1000 a day over an 8-hour shift is 125 an hour.
            double hourly = daily / hoursPerDay;
            var detail = new List<PayDetail>();
            if (line.OtMinutes > 0)
            {
                // The person's own OT rate wins. Otherwise 125 an hour × 1.5 gives 187.5, and 120
                // minutes then come to 375.
                double rate = pay0.OtRate > 0 ? pay0.OtRate : hourly * ot;
                line.OtAmount = R2(line.OtMinutes / 60.0 * rate);
                detail.Add(new PayDetail("OT", $"Overtime {Fmt.Hm(line.OtMinutes)} × {R2(rate)}/hr", line.OtAmount));
            }
            // Only an employee with "Deduct late / early" marked on is docked for lateness. Others
            // may still show LateMinutes — no amount is charged against their pay.
            if (pay0.DeductLate && lateMin > 0)
            {
                // Late minutes are charged at the plain hourly rate, with no multiplier: 90
                // minutes at 125 gives 187.5.
                line.LateDeduct = R2(lateMin / 60.0 * hourly);
                detail.Add(new PayDetail("Deduction", "Late / early out " + Fmt.Hm(lateMin), line.LateDeduct));
            }

            // Every head switched on: this person's own value where they have one, else the routine
            // value where the head applies to all. A yearly head counts only when it was chosen for this
            // salary — where staff were named for it, only for them and at their amount; where no one
            // was named, everyone on the head carries it.
            var ownValues = perPerson.GetValueOrDefault(e.Id);      // this person's own head values
            var shares = new TaxBase(0, 0, 0, 0, 0);   // monthly heads, by fund or insurance
            var yr = new TaxBase(0, 0, 0, 0, 0);       // yearly heads paid in this salary
            double yearlyAdd = 0;                      // yearly additions paid in this salary
            bool ssfEmp = false;
            foreach (var h in heads)
            {
                // The person's own value wins, even when it is 0, and a 0 then drops the head for
                // them. Otherwise the routine value applies only if the head applies to all.
                double? headValue = ownValues is not null && ownValues.TryGetValue(h.Id, out double yv) ? yv : (h.AppliesAll ? h.Value : null);
                if (h.Frequency == "Yearly" && yearlyPicks.TryGetValue(h.Id, out var yp)
                    && yp.Staff is not null && yp.Staff.Count > 0)
                {
                    var pick = yp.Staff.FirstOrDefault(x => x.EmployeeId == e.Id);
                    if (pick is null) continue;      // not one of the chosen staff for this head
                    // The order is: the pick's amount when positive, else the person's own
                    // positive value, else the head's value. An own value of 0 does not opt a
                    // named person out.
                    headValue = pick.Amount is not null && pick.Amount.Value > 0 ? pick.Amount
                        : (ownValues is not null && ownValues.TryGetValue(h.Id, out double yv2) && yv2 > 0 ? yv2 : h.Value);
                }
                if (headValue is null) continue;
                double value = headValue.Value;
                if (value == 0) continue;
                // Percent heads work on the earned basic, not on the basic or the gross: 11% of
                // 28064.52 gives 3087.10. The employer share uses the same base.
                double amount = R2(h.Mode == "Percent" ? line.EarnedBasic * value / 100.0 : value);
                if (amount == 0) continue;
                double coAmount = h.Kind == "Deduction" && h.EmployerValue > 0
                    ? R2(h.Mode == "Percent" ? line.EarnedBasic * h.EmployerValue / 100.0 : h.EmployerValue) : 0;
                if (h.Kind == "Addition")
                {
                    line.Additions += amount; detail.Add(new PayDetail("Addition", h.Name, amount, h.Id, value));
                }
                else
                {
                    line.Deductions += amount;
                    detail.Add(new PayDetail("Deduction", h.Name, amount, h.Id, value, coAmount > 0 ? coAmount : null));
                }
                // Any SSF or Pension head that produced an amount turns on the first-slab waiver
                // in TaxForYear.
                if (h.Scheme is "SSF" or "Pension") ssfEmp = true;
                // Monthly heads are scaled to a year by Times(12), while yearly heads are counted
                // once, so they are kept apart.
                if (h.Frequency == "Yearly")
                {
                    yr = yr.With(h.Scheme, amount, coAmount);
                    if (h.Kind == "Addition") yearlyAdd += amount;
                }
                else
                    shares = shares.With(h.Scheme, amount, coAmount);
            }
            line.Additions = R2(line.Additions);
            line.Deductions = R2(line.Deductions);
            // The gross is the earned basic plus OT plus additions; deductions are not taken off
            // it.
            line.Gross = R2(line.EarnedBasic + line.OtAmount + line.Additions);

            // Tax shares are taken off the salary. Exempt staff pay no tax share at all.
            if (!pay0.TaxExempt)
                foreach (var t in taxRules)
                {
                    double amt = R2((t.Base == "Gross" ? line.Gross : line.EarnedBasic) * t.Pct / 100.0);
                    if (amt <= 0) continue;
                    line.Tax += amt;
                    detail.Add(new PayDetail("Tax", $"{t.Name} ({t.Pct:0.##}% of {t.Base.ToLower()})", amt));
                }
            line.Tax = R2(line.Tax);

            // TDS: the year's tax on twelve months like this one, a twelfth of it in this salary —
            // plus, in full, the extra tax that the yearly heads paid in this salary bring on top.
            if (pay0.TdsApplicable)
            {
                var slabSet = SlabsFor(slabs, pay0.Marital, Fmt.ToDb(to));
                bool female = e.Gender == "Female";
                // The yearly additions are taken out of the gross before it is scaled by 12, so a
                // one-off payment is not counted twelve times.
                var year = (shares with { Income = shares.Income + line.Gross - yearlyAdd }).Times(12);
                var forward = year.Plus(yr with { Income = yr.Income + yearlyAdd });
                var tYear = TaxForYear(year, pay0, female, ssfEmp, limits, slabSet);
                var tFwd  = TaxForYear(forward, pay0, female, ssfEmp, limits, slabSet);
                // Example: if a year like this one taxes 120000 and this salary's yearly heads
                // raise it to 135000, the TDS is 10000 + 15000 = 25000.
                line.Tds = R2(Math.Max(0, tYear.Tax / 12 + (tFwd.Tax - tYear.Tax)));
                if (line.Tds > 0) detail.Add(new PayDetail("Tax", TdsText(pay0, tFwd), line.Tds));
            }

            // Take the advance recovery against the outstanding balance — what was recovered before
            // is applied across the staff member's advances oldest first, so the earliest advance is
            // cleared first.
            double net = line.Gross - line.Deductions - line.LateDeduct - line.Tax - line.Tds;
            double wantAdv = 0, wantInst = 0;
            double advLeft = recovered.GetValueOrDefault(e.Id);
            foreach (var ad in advPerson.GetValueOrDefault(e.Id) ?? new List<PayAdvance>())
            {
                double usedBefore = Math.Min(advLeft, ad.Amount);
                advLeft -= usedBefore;
                double afterPrev = ad.Amount - usedBefore;        // what this advance owes before this month
                if (afterPrev <= 0) continue;                      // fully recovered in the past
                wantAdv  += afterPrev;
                // Example: advances of 10000 (instalment 2000) then 5000 (instalment 1000), with
                // 11000 already recovered. The first is cleared and the second owes 4000, so 1000
                // is due.
                wantInst += ad.Installment > 0 ? Math.Min(ad.Installment, afterPrev) : afterPrev;
            }
            // The instalments due, never more than what's owed and never more than what's left after
            // the other deductions.
            line.AdvanceDeduct = R2(Math.Max(0, Math.Min(Math.Min(wantAdv, wantInst), net)));
            if (line.AdvanceDeduct > 0)
                detail.Add(new PayDetail("Advance", "Advance recovery", line.AdvanceDeduct));
            // LateDeduct joins the deductions only after the net is taken; adding it earlier would
            // subtract it twice.
            line.Deductions = R2(line.Deductions + line.LateDeduct);       // the late deduction counts among the deductions
            line.Net = R2(net - line.AdvanceDeduct);
            // Web defaults write camelCase. YearlyItemsOf, SalaryView and SalaryEntries read the
            // detail with the same options.
            line.Detail = JsonSerializer.Serialize(detail, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            lines.Add(line);
        }
        return lines;
    }

    // ════════════════════════════════════════════════════════════════
    // Payroll preview: the components the staffwise setting picks up
    // ════════════════════════════════════════════════════════════════
    /// <summary>One person's salary components worked
    /// out without a run: the allowances and deductions they're set up for (plus the
    /// tax rules and TDS they're liable for).
    /// Only the figures, dated today — not a salary, which is built from the month's
    /// attendance.</summary>
    public static List<SalaryItem> PreviewItems(double basic, PayStaff? p, IReadOnlyDictionary<long, double> mine, IEnumerable<PayHead> heads, IEnumerable<PayTaxRule> taxRules, IEnumerable<PayTdsSlab> slabs, string today, bool female = false, PayTaxLimits? limits = null)
    {
        // Unlike BuildLines, percentages here work on the full basic. Yearly heads are listed but
        // kept out of the gross, the shares and the TDS.
        var items = new List<SalaryItem>();
        TaxBase shares = new(0, 0, 0, 0, 0);
        bool ssfEmp = false;
        foreach (var h in heads.Where(h => h.Active))
        {
            double? headValue = mine.TryGetValue(h.Id, out double m) ? m : (h.AppliesAll ? h.Value : null);
            // A person's own 0 removes the head, just as it does in BuildLines.
            if (headValue is not { } v || v == 0) continue;
            double amount = R2(h.Mode == "Percent" ? basic * v / 100.0 : v);
            if (amount == 0) continue;
            double coAmount = h.Kind == "Deduction" && h.EmployerValue > 0
                ? R2(h.Mode == "Percent" ? basic * h.EmployerValue / 100.0 : h.EmployerValue) : 0;
            string basis = (h.Mode == "Percent" ? $"{v:0.##}% of basic" : "Fixed")
                + (coAmount > 0 ? " · employer adds " + Fmt.Amount(coAmount) : "");
            items.Add(new SalaryItem(h.Name, h.Kind == "Addition" ? "Addition" : "Deduction", basis, amount, h.Frequency == "Yearly"));
            if (h.Frequency != "Yearly") shares = shares.With(h.Scheme, amount, coAmount);
            if (h.Scheme is "SSF" or "Pension") ssfEmp = true;
        }
        double gross = R2(basic + items.Where(i => i.Kind == "Addition" && !i.Yearly).Sum(i => i.Amount));
        // With no pay row (p null), the tax rules still apply, but no TDS is worked out.
        if (p is null || !p.TaxExempt)
            foreach (var t in taxRules.Where(t => t.Active && t.Pct > 0))
            {
                double amount = R2((t.Base == "Gross" ? gross : basic) * t.Pct / 100.0);
                if (amount > 0) items.Add(new SalaryItem(t.Name, "Deduction", $"{t.Pct:0.##}% of {t.Base.ToLower()}", amount));
            }
        if (p is not null && p.TdsApplicable)
        {
            // The TDS here is a twelfth of the tax on twelve months of this gross and these
            // shares.
            var tds = TaxForYear((shares with { Income = shares.Income + gross }).Times(12), p, female, ssfEmp, limits, SlabsFor(slabs, p.Marital, today));
            if (R2(tds.Tax / 12) > 0)
                items.Add(new SalaryItem("TDS", "Deduction", p.Marital + ", on " + Fmt.Amount(tds.Taxable, false) + " a year", R2(tds.Tax / 12)));
        }
        return items;
    }

    /// <summary>The salary screen: every change round with the salary and components it works out
    /// to, and the salaries generated for this person.</summary>
    public sealed record SalaryViewData(string SalaryType, double Current, List<SalaryChange> Changes, List<SalaryPaid> Paid);
    public sealed record SalaryChange(PaySalaryRev Revision, bool Current, bool Upcoming, double Basic, List<SalaryItem> Items, double Additions, double Deductions, double Net);
    public sealed record SalaryPaid(long RunId, string FromDate, string ToDate, string Status, double Basic, List<SalaryItem> Items, double Additions, double Deductions, double Net);

    public static SalaryViewData SalaryView(long employeeId)
    {
        var p = StaffPay().FirstOrDefault(x => x.EmployeeId == employeeId);
        var rounds = SalaryHistory(employeeId);
        double current = p?.BasicSalary ?? 0;
        string today = DateTime.Today.ToString("yyyy-MM-dd");
        // This Initial round is for display only and is never saved.
        if (rounds.Count == 0 && current > 0)  // a salary with no history yet
            rounds.Add(new PaySalaryRev { EmployeeId = employeeId, EffectiveFrom = SalaryOrigin, NewBasic = current, ChangeType = "Initial" });
        // Relies on SalaryHistory being newest first.
        var inForce = rounds.FirstOrDefault(r => string.CompareOrdinal(r.EffectiveFrom, today) <= 0);
        var mine = StaffHeads(employeeId);
        var heads = Heads();
        var taxRules = TaxRules();
        var slabs = TdsSlabs();
        var limits = LimitsFor(TaxLimits(), today);
        bool female = Repo.Employees(false).FirstOrDefault(e => e.Id == employeeId)?.Gender == "Female";
        var changes = rounds.Select(r =>
        {
            // A daily rate is shown as 30 days' pay: 1000 a day becomes 30000.
            double basic = p?.SalaryType == "Daily" ? R2(r.NewBasic * 30) : r.NewBasic;
            // Every round is previewed with today's heads, rules, slabs and limits, not those of
            // its own date.
            var items = PreviewItems(basic, p, mine, heads, taxRules, slabs, today, female, limits);
            double additions = R2(items.Where(i => i.Kind == "Addition" && !i.Yearly).Sum(i => i.Amount));
            double deductions = R2(items.Where(i => i.Kind == "Deduction" && !i.Yearly).Sum(i => i.Amount));
            return new SalaryChange(r, ReferenceEquals(r, inForce),
                string.CompareOrdinal(r.EffectiveFrom, today) > 0, basic, items, additions, deductions, R2(basic + additions - deductions));
        }).ToList();
        using var db = Db.Open();
        var paid = db.Query<PaidRow>(
            "SELECT r.id AS RunId, r.from_date AS FromDate, r.to_date AS ToDate, r.status AS Status, l.earned_basic AS EarnedBasic, l.net AS Net, l.detail AS Detail\nFROM payroll_lines l JOIN payroll_runs r ON r.id = l.run_id\nWHERE l.employee_id = @employeeId ORDER BY r.from_date DESC, r.id DESC", new { employeeId })
            .Select(r =>
            {
                List<PayDetail> d;
                // An unreadable detail shows as no components here, while SalaryEntries throws on
                // the same input.
                try { d = JsonSerializer.Deserialize<List<PayDetail>>(r.Detail ?? "[]", new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new(); }
                catch (JsonException) { d = new(); }
                // OT counts as an addition; tax, advance and deduction entries count as
                // deductions. The detail's kind is shown as the basis.
                var items = d.Select(d => new SalaryItem(d.Name, d.Kind == "OT" || d.Kind == "Addition" ? "Addition" : "Deduction", d.Kind, d.Amount)).ToList();
                return new SalaryPaid(r.RunId, r.FromDate, r.ToDate, r.Status, r.EarnedBasic, items, R2(items.Where(i => i.Kind == "Addition").Sum(i => i.Amount)), R2(items.Where(i => i.Kind == "Deduction").Sum(i => i.Amount)), r.Net);
            }).ToList();
        return new SalaryViewData(p?.SalaryType ?? "Monthly", current, changes, paid);
    }

    /// <summary>A salary component — allowance or deduction, the basis the office writes on the
    /// salary slip, and the amount. A yearly component is left out of the preview's totals.</summary>
    public sealed record SalaryItem(string Name, string Kind, string Basis, double Amount, bool Yearly = false);

    /// <summary>One journal line of an employee's payroll ledger: either a salary posted to their
    /// account (a credit — what the company owes them) or an advance or payment (a debit — what's
    /// been paid them), so balance = amount still payable to the employee.</summary>
    public sealed record LedgerRow(string Date, string Type, string Description, double Debit, double Credit,
        double Balance, long? RefId);

    /// <summary>The journal lines of one employee's payroll ledger from a posted salary, in date order
    /// with the running balance. Two optional date bounds (yyyy-MM-dd, inclusive): <paramref name="from"/>
    /// carries anything before it in as the OPENING balance (returned via <paramref name="opening"/>) and
    /// is not generated as a row; lines past <paramref name="to"/> are left out.</summary>
    public static List<LedgerRow> Ledger(long employeeId, string? from, string? to, out double opening)
    {
        var raw = new List<(string Date, int Ord, string Type, string Desc, double Debit, double Credit, long? RefId)>();
        using (var dbx = Db.Open())
        {
            // The salary is credited before its advance recovery (net + advance_deduct), because
            // the advance was already debited when it was given. Crediting the net would take the
            // advance off twice. Each salary is dated at its run's end date.
            foreach (var r in dbx.Query<(string To, string Label, double NetBefore, long Id)>(
                "SELECT r.to_date AS [To], r.label AS Label, l.net+l.advance_deduct AS NetBefore, l.id AS Id\n                        FROM payroll_lines l JOIN payroll_runs r ON r.id=l.run_id WHERE r.status='Posted' AND l.employee_id=@employeeId",
                new { employeeId }))
                raw.Add((r.To, 1, "Salary", "Salary " + r.Label, 0, r.NetBefore, r.Id));
        }
        foreach (var a in Advances(employeeId))
            raw.Add((a.Date, 2, "Advance", string.IsNullOrWhiteSpace(a.Remarks) ? "Advance salary" : "Advance — " + a.Remarks,
                a.Amount, 0, a.Id));
        foreach (var p in Payments(employeeId))
            raw.Add((p.Date, 3, "Payment",
                (string.IsNullOrWhiteSpace(p.Remarks) ? "Payment" + (string.IsNullOrWhiteSpace(p.Mode) ? "" : " (" + p.Mode + ")") : "Payment — " + p.Remarks),
                p.Amount, 0, p.Id));
        // On the same date the salary credit comes first, then advances, then payments. OrderBy is
        // stable, so equal keys keep the query order.
        raw = raw.OrderBy(e => e.Date).ThenBy(e => e.Ord).ToList();
        opening = 0;
        double bal = 0;
        var rows = new List<LedgerRow>();
        foreach (var e in raw)
        {
            bal += e.Credit - e.Debit;
            // opening ends as the balance after the last entry before from. Entries past to still
            // move the balance but are not returned.
            if (from is not null && string.CompareOrdinal(e.Date, from) < 0) opening = bal;
            else if (to is null || string.CompareOrdinal(e.Date, to) <= 0)
                rows.Add(new LedgerRow(e.Date, e.Type, e.Desc, R2(e.Debit), R2(e.Credit), R2(bal), e.RefId));
        }
        opening = R2(opening);
        return rows;
    }

    /// <summary>Why Pay Register / Summary might print nothing: no salary has been generated for the
    /// dates (or for that person), or the generated one is still a Draft / outside the range.</summary>
    public static List<string> WhyNoSalary(long? employeeId, string? from, string? to)
    {
        string Day(string? d) => DateOnly.TryParse(d, out var x) ? Fmt.Date(x) : (d ?? "");
        // Both bounds are inclusive and compared as yyyy-MM-dd strings. Only a run's end date is
        // tested.
        bool Bounded(string? date) => (from is null || string.CompareOrdinal(date, from) >= 0)
                                      && (to is null || string.CompareOrdinal(date, to) <= 0);
        using var db = Db.Open();
        // The salaries this person is in (or every salary), newest first.
        var runs = db.Query<(string Label, string ToDate, string Status)>(
            "SELECT r.label, r.to_date, r.status FROM payroll_runs r\n                WHERE @employeeId IS NULL OR EXISTS (SELECT 1 FROM payroll_lines l WHERE l.run_id = r.id AND l.employee_id = @employeeId)\n                ORDER BY r.to_date DESC, r.id DESC", new { employeeId }).ToList();
        // An empty list means nothing is missing: a posted run ends within the dates.
        if (runs.Any(r => r.Status == "Posted" && Bounded(r.ToDate))) return new List<string>();
        var result = new List<string>();
        var staff = employeeId is long id ? Repo.Employees(false).FirstOrDefault(e => e.Id == id) : null;
        string who = staff?.Name ?? "any staff";
        if (staff is not null)
        {
            var row = StaffPay().FirstOrDefault(p => p.EmployeeId == staff.Id);
            if (row is null || !(row.BasicSalary > 0))
                result.Add("No salary is set for " + staff.Name + ". Set it in Payroll → Payroll Setting → Staffwise Salary Posting, then generate the salary.");
        }
        // At most three drafts and three posted runs are listed, newest first.
        foreach (var r in runs.Where(r => r.Status != "Posted").Take(3))
            result.Add($"The salary \"{r.Label}\" is generated but still a Draft{(Bounded(r.ToDate) ? "" : " (it ends " + Day(r.ToDate) + ", outside these dates)")}. Open Payroll → Salary Generation, choose it under Saved salaries and press Post Salary.");
        foreach (var r in runs.Where(r => r.Status == "Posted").Take(3))
            result.Add($"The salary \"{r.Label}\" is posted, but it ends {Day(r.ToDate)} — outside the selected dates. Change From / To to see it.");
        // The general message is given only when there is no run at all and no other reason was
        // found.
        if (runs.Count == 0 && result.Count == 0)
            result.Add("No salary has been generated for " + who + " yet. In Payroll → Salary Generation press Generate Salary, then Post Salary." + (staff is not null ? " A salary generated before this staff member's salary was set does not include them: delete that draft and generate it again." : ""));
        if (staff is not null && !staff.Active) result.Add(staff.Name + " is Not working: new salaries include only working staff.");
        return result;
    }

    /// <summary>One person's months of posted salary, one row a month, for the month-wise view.</summary>
    public static List<object> MonthWise(long employeeId)
    {
        using var db = Db.Open();
        var runs = db.Query<PayRun>(
            "SELECT * FROM payroll_runs WHERE status='Posted' ORDER BY to_date, id").ToList();
        var rows = new List<object>();
        foreach (var r in runs)
        {
            // One query per posted run. A month with two posted runs gives two rows.
            var l = db.QueryFirstOrDefault<PayLine>(
                "SELECT * FROM payroll_lines WHERE run_id=@RunId AND employee_id=@employeeId",
                new { RunId = r.Id, employeeId });
            if (l is null) continue;
            rows.Add(new { RunId = r.Id, r.FromDate, r.ToDate, r.Label, l.Days, l.PaidDays, l.Present, l.Absent,
                Leave = l.LeavePaid + l.LeaveUnpaid, l.Weekend, l.Holiday, l.OtMinutes, l.Basic, l.EarnedBasic,
                l.OtAmount, l.LateDeduct, l.Additions, l.Deductions, l.Tax, l.Tds, l.Gross, l.AdvanceDeduct, l.Net });
        }
        return rows;
    }

    /// <summary>One row per staff member with ledger entries, with the closing balance.</summary>
    public static List<object> LedgerSummary(string? upto)
    {
        var rows = new List<object>();
        foreach (var e in Repo.Employees(activeOnly: false))
        {
            // Runs to upto with no lower bound, so the last row's balance is the closing balance.
            // Staff with no entries by then are skipped.
            var led = Ledger(e.Id, null, upto, out _);
            if (led.Count == 0) continue;
            double earned = led.Sum(r => r.Credit);
            double paidAdv = led.Where(r => r.Type == "Advance").Sum(r => r.Debit);
            double paid = led.Where(r => r.Type == "Payment").Sum(r => r.Debit);
            rows.Add(new { EmployeeId = e.Id, e.Name, e.Designation,
                TotalEarned = R2(earned), TotalAdvance = R2(paidAdv), TotalPaid = R2(paid), Closing = led[^1].Balance });
        }
        return rows;
    }

    /// <summary>Top up the built-in defaults: the Nepal income tax slabs and tax limits effective
    /// 2026-07-17, and the SSF, EPF, CIT and insurance heads. Missing items only; nothing you have
    /// edited is overwritten. Returns how many rows were added.</summary>
    public static int LoadNepalDefaults()
    {
        using var db = Db.Open();
        using var tx = db.BeginTransaction();
        // Every insert is guarded (NOT EXISTS, INSERT OR IGNORE), so running it again adds
        // nothing. Heads are also matched by name patterns, so an office's own fund head under a
        // different name is not duplicated. The new heads do not apply to all, so nobody carries
        // them until a value is set for that person.
        int added = db.Execute(
@"INSERT INTO payroll_tds_slabs(marital,from_amount,to_amount,pct,effective_from)
SELECT m.marital, s.f, s.t, s.p, '2026-07-17'
FROM (SELECT 'Single' AS marital UNION ALL SELECT 'Couple') m
CROSS JOIN (SELECT 0 AS f, 1000000 AS t, 1 AS p
            UNION ALL SELECT 1000000, 1500000, 10
            UNION ALL SELECT 1500000, 2500000, 20
            UNION ALL SELECT 2500000, 4000000, 27
            UNION ALL SELECT 4000000, NULL, 29) s
WHERE NOT EXISTS (SELECT 1 FROM payroll_tds_slabs x WHERE x.marital = m.marital AND x.effective_from = '2026-07-17');

INSERT OR IGNORE INTO payroll_tax_limits(effective_from,retirement_cap,retirement_divisor,life_cap,health_cap,building_cap,female_rebate_pct,waive_first_slab)
VALUES ('2026-07-17', 500000, 3, 40000, 20000, 10000, 10, 1);

INSERT INTO payroll_heads(name,kind,mode,value,applies_all,active,frequency,scheme,employer_value)
SELECT 'SSF (Social Security Fund)', 'Deduction', 'Percent', 11, 0, 1, 'Monthly', 'SSF', 20
WHERE NOT EXISTS (SELECT 1 FROM payroll_heads WHERE scheme = 'SSF' OR upper(name) LIKE '%SSF%' OR upper(name) LIKE '%SOCIAL SECURITY FUND%');

INSERT INTO payroll_heads(name,kind,mode,value,applies_all,active,frequency,scheme,employer_value)
SELECT 'EPF (Employees Provident Fund)', 'Deduction', 'Percent', 10, 0, 1, 'Monthly', 'EPF', 10
WHERE NOT EXISTS (SELECT 1 FROM payroll_heads WHERE scheme = 'EPF' OR upper(name) LIKE '%EPF%' OR upper(name) LIKE '%PROVIDENT%' OR upper(trim(name)) = 'PF');

INSERT INTO payroll_heads(name,kind,mode,value,applies_all,active,frequency,scheme,employer_value)
SELECT 'CIT (Citizen Investment Trust)', 'Deduction', 'Fixed', 0, 0, 1, 'Monthly', 'CIT', 0
WHERE NOT EXISTS (SELECT 1 FROM payroll_heads WHERE scheme = 'CIT' OR upper(trim(name)) = 'CIT' OR upper(name) LIKE 'CIT %' OR upper(name) LIKE '%(CIT)%' OR upper(name) LIKE '%CITIZEN INVEST%');

INSERT INTO payroll_heads(name,kind,mode,value,applies_all,active,frequency,scheme,employer_value)
SELECT 'Life Insurance Premium', 'Deduction', 'Fixed', 0, 0, 1, 'Monthly', 'LifeInsurance', 0
WHERE NOT EXISTS (SELECT 1 FROM payroll_heads WHERE scheme = 'LifeInsurance' OR upper(name) LIKE '%LIFE INS%');

INSERT INTO payroll_heads(name,kind,mode,value,applies_all,active,frequency,scheme,employer_value)
SELECT 'Health Insurance Premium', 'Deduction', 'Fixed', 0, 0, 1, 'Monthly', 'HealthInsurance', 0
WHERE NOT EXISTS (SELECT 1 FROM payroll_heads WHERE scheme = 'HealthInsurance' OR upper(name) LIKE '%HEALTH INS%');", tx);
        tx.Commit();
        return added;
    }

    // ════════════════════════════════════════════════════════════════
    // Tax limits and the year's tax
    // ════════════════════════════════════════════════════════════════
    /// <summary>The limits each fiscal year is worked by, oldest first — the tax allowances and the
    /// female rebate, alongside the slabs.</summary>
    public static List<PayTaxLimits> TaxLimits()
    {
        using var db = Db.Open();
        return db.Query<PayTaxLimits>("SELECT * FROM payroll_tax_limits ORDER BY effective_from").ToList();
    }

    /// <summary>The limits in force on a date: the one whose set began latest, that hasn't begun after
    /// it — dated the same way as <see cref="SlabsFor"/>.</summary>
    public static PayTaxLimits? LimitsFor(IEnumerable<PayTaxLimits> all, string on) =>
        all.Where(l => string.CompareOrdinal(l.EffectiveFrom, on) <= 0)
            .OrderBy(l => l.EffectiveFrom, StringComparer.Ordinal).LastOrDefault();

    /// <summary>Save a fiscal year's limits. Overwrites the set that began on the same date.</summary>
    public static void Save(PayTaxLimits l)
    {
        // Saving again on the same effective date overwrites that set.
        if (!DateOnly.TryParseExact(l.EffectiveFrom, "yyyy-MM-dd", out _))
            throw new FitValidationException("Effective date is not a valid date.");
        if (l.RetirementCap < 0 || l.LifeCap < 0 || l.HealthCap < 0 || l.BuildingCap < 0)
            throw new FitValidationException("Limits cannot be negative.");
        // A divisor of at least 1 keeps income / divisor no larger than the income; 1 allows the
        // whole income.
        if (l.RetirementDivisor < 1) throw new FitValidationException("The share of income must be 1 / 1 or smaller.");
        if (l.FemaleRebatePct < 0 || l.FemaleRebatePct > 100)
            throw new FitValidationException("Percent must be between 0 and 100.");
        using var db = Db.Open();
        db.Execute(
            "INSERT INTO payroll_tax_limits(effective_from,retirement_cap,retirement_divisor,life_cap,health_cap,building_cap,female_rebate_pct,waive_first_slab)\n                    VALUES (@EffectiveFrom,@RetirementCap,@RetirementDivisor,@LifeCap,@HealthCap,@BuildingCap,@FemaleRebatePct,@WaiveFirstSlab)\n                    ON CONFLICT(effective_from) DO UPDATE SET retirement_cap=excluded.retirement_cap, retirement_divisor=excluded.retirement_divisor, life_cap=excluded.life_cap,\n                      health_cap=excluded.health_cap, building_cap=excluded.building_cap, female_rebate_pct=excluded.female_rebate_pct, waive_first_slab=excluded.waive_first_slab", l);
    }

    /// <summary>The year's tax: the retirement fund, insurance and other deductions (within the
    /// limits) come off the income first; tax is then worked slab by slab over the rest. The first
    /// slab can be waived for SSF contributors, and the women's rebate comes off the tax.</summary>
    public static YearTax TaxForYear(TaxBase b, PayStaff p, bool female, bool ssf, PayTaxLimits? lim,
        IReadOnlyList<PayTdsSlab> slabs)
    {
        // OtherDeduction always counts. Without limits there is no allowance, no waiver and no
        // rebate.
        double deductions = p.OtherDeduction;
        // Example: an income of 1200000, retirement contributions of 450000, a cap of 500000 and a
        // divisor of 3 allow min(450000, 500000, 400000) = 400000.
        if (lim is not null)
            deductions += Math.Max(0, Math.Min(b.Retirement, Math.Min(lim.RetirementCap, b.Income / lim.RetirementDivisor)))
                + Math.Min(b.Life + p.LifePremium, lim.LifeCap) + Math.Min(b.Health + p.HealthPremium, lim.HealthCap)
                + Math.Min(b.Building + p.BuildingPremium, lim.BuildingCap);
        // Deductions never exceed the income, so the taxable amount is never negative.
        deductions = Math.Min(deductions, b.Income);
        double taxable = b.Income - deductions;
        double tax = 0;
        bool waived = ssf && lim is { WaiveFirstSlab: true };
        for (int i = 0; i < slabs.Count; i++)
        {
            var s = slabs[i];
            // Example: a taxable 1800000 over slabs of 1% to 1000000, 10% to 1500000 and 20% above
            // gives 10000 + 50000 + 60000 = 120000. With the waiver it gives 110000, and a 10%
            // rebate then leaves 99000.
            if (taxable <= s.FromAmount) break;
            // The waiver skips only the lowest slab.
            if (i == 0 && waived) continue;
            // A null ToAmount makes the slab open-ended.
            tax += (Math.Min(taxable, s.ToAmount ?? double.MaxValue) - s.FromAmount) * s.Pct / 100.0;
        }
        double rebate = female && p.FemaleRebate && lim is not null ? lim.FemaleRebatePct : 0;
        tax *= 1 - rebate / 100.0;
        return new YearTax(R2(b.Income), R2(deductions), R2(taxable), R2(tax), waived, rebate);
    }

    private static string TdsText(PayStaff p, YearTax y) =>
        "TDS (" + p.Marital + $" · yearly {Fmt.Amount(y.Income, false)} − tax-free {Fmt.Amount(y.TaxFree, false)} = {Fmt.Amount(y.Taxable, false)}"
        + (y.FirstSlabWaived ? " · SSF: first slab free" : "")
        + (y.RebatePct > 0 ? $" · women's rebate {y.RebatePct:0.##}%" : "") + ")";

    // ════════════════════════════════════════════════════════════════
    // Fiscal year: Shrawan 1 to the end of Ashadh
    // ════════════════════════════════════════════════════════════════
    /// <summary>The start of a BS fiscal year as an AD date: Shrawan 1 of <paramref name="year"/>.
    /// Null when the year can't be converted.</summary>
    private static string? FyStart(int year) =>
        NepaliDate.IsSupportedYear(year) ? Fmt.ToDb(new NepaliDate(year, 4, 1).ToAd()) : null;

    /// <summary>The FY label as the office writes it — "2083/84".</summary>
    private static string FyName(int year) => $"{year}/{(year + 1) % 100:00}";

    /// <summary>A tax year's label for a date in it — the fiscal year the date belongs to (Shrawan
    /// starts it), named as the office writes the year — or "Earlier years" for the bottom of the
    /// range, which speaks for everything before any set of its own.</summary>
    public static string TaxYearLabel(string effectiveFrom)
    {
        // Anything on or before SalaryOrigin counts as earlier years.
        if (string.CompareOrdinal(effectiveFrom, SalaryOrigin) <= 0) return "Earlier years";
        bool converted = DateOnly.TryParseExact(effectiveFrom, "yyyy-MM-dd", out var ad);
        if (!converted || NepaliDate.FromAd(ad) is not NepaliDate n) return "From " + effectiveFrom;
        // A date in a month before Shrawan belongs to the fiscal year numbered one lower.
        string name = "FY " + FyName(n.Month >= 4 ? n.Year : n.Year - 1);
        // Only a set starting on Shrawan 1 gets the bare name; any other start date is added in
        // brackets.
        return n.Month == 4 && n.Day == 1 ? name : name + $" (from {NepaliDate.MonthsEn[n.Month - 1]} {n.Day})";
    }

    /// <summary>The current and next fiscal years as of today, whether the next already has a set of
    /// slabs, every dated set of slabs with its label, and the tax limits.</summary>
    public static TaxYears TaxYearList(DateOnly today)
    {
        // A date NepaliDate can't convert falls back to a year worked from the AD year.
        int cur = NepaliDate.FromAd(today) is NepaliDate n ? (n.Month >= 4 ? n.Year : n.Year - 1) : today.Year + 56;
        string start = FyStart(cur) ?? $"{today.Year}-07-16";
        string next = FyStart(cur + 1) ?? $"{today.Year + 1}-07-16";
        var dates = TdsSlabs().Select(s => s.EffectiveFrom).Distinct(StringComparer.Ordinal).OrderByDescending(d => d, StringComparer.Ordinal).ToList();
        // Only a year that has a saved set is listed.
        return new TaxYears(start, "FY " + FyName(cur), dates.Any(d => string.CompareOrdinal(d, start) >= 0 && string.CompareOrdinal(d, next) < 0),
            next, "FY " + FyName(cur + 1), dates.Select(d => new TaxYearSet(d, TaxYearLabel(d))).ToList(), TaxLimits());
    }

    /// <summary>Duplicate the fiscal-year set the given date falls under to a new date — the tax
    /// slabs and the tax limits together, so amending last year's tax for a new year is one step.</summary>
    public static void CopyTaxYear(string fromDate, string toDate)
    {
        if (!DateOnly.TryParseExact(toDate, "yyyy-MM-dd", out _))
            throw new FitValidationException("Choose the date the new fiscal year starts.");
        // The limits are those in force on fromDate, while the slabs are copied only from sets
        // dated exactly fromDate.
        var l = LimitsFor(TaxLimits(), fromDate);
        using var db = Db.Open();
        using var tx = db.BeginTransaction();
        // The check covers both marital statuses, so a date that already holds any slabs is
        // refused.
        if (db.ExecuteScalar<int>("SELECT COUNT(*) FROM payroll_tds_slabs WHERE effective_from=@toDate", new { toDate }, tx) > 0)
            throw new FitValidationException("Tax slabs already exist for that date — choose it from the list.");
        // Copying nothing throws, and the transaction then rolls back.
        if (db.Execute(
                "INSERT INTO payroll_tds_slabs(marital,from_amount,to_amount,pct,effective_from)\n                    SELECT marital,from_amount,to_amount,pct,@toDate FROM payroll_tds_slabs WHERE effective_from=@fromDate",
                new { fromDate, toDate }, tx) == 0)
            throw new FitValidationException("There are no slabs to copy.");
        // INSERT OR IGNORE keeps any limits already saved for toDate.
        if (l is not null)
            db.Execute(
                "INSERT OR IGNORE INTO payroll_tax_limits(effective_from,retirement_cap,retirement_divisor,life_cap,health_cap,building_cap,female_rebate_pct,waive_first_slab)\n                        VALUES (@toDate,@RetirementCap,@RetirementDivisor,@LifeCap,@HealthCap,@BuildingCap,@FemaleRebatePct,@WaiveFirstSlab)",
                new { toDate, l.RetirementCap, l.RetirementDivisor, l.LifeCap, l.HealthCap, l.BuildingCap, l.FemaleRebatePct, l.WaiveFirstSlab }, tx);
        tx.Commit();
    }
}
