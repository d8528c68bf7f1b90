/*
 * Stores and reads a member's body measurements, measurement goals and progress photos, using
 * SQLite through Dapper plus JPEG files on disk. Each write method first passes the member and
 * trainer id to FitPlans.EnsureMyMember, then validates input and writes. Measurement and goal
 * saves then call MarkAchieved, which re-reads goals through Goals. Goals pairs each goal with the
 * latest reading from Latest to derive Current and Progress. Dates are stored as yyyy-MM-dd
 * strings, so SQL and ordinal string comparisons order them correctly. A photo row and its file
 * share the row id, which names the file.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Text.Json;
using Dapper;
using DalleVan.Data;
using Microsoft.Data.Sqlite;

namespace DalleVan.Services;

/// <summary>Body-measurement log, goals and progress photos for a member.</summary>
public static class FitProgress
{
    /// <summary>
    /// Uses the server's local calendar day; it is the upper bound for measurement and photo dates.
    /// </summary>
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// The one storage format for dates; every date comparison in SQL and in Goals relies on this
    /// sortable form.
    /// </summary>
    private static string D(DateOnly d) => d.ToString("yyyy-MM-dd");

    // -------- catalogue --------

    public static List<FitMeasureParam> Params(bool activeOnly = true)
    {
        using var c = Db.Open();
        // Save methods pass activeOnly false so values for retired parameters can still be
        // validated and looked up.
        return c.Query<FitMeasureParam>("SELECT id, name, unit, sort_order FROM fit_measure_params" + (activeOnly ? " WHERE active=1" : "") + " ORDER BY sort_order, id").ToList();
    }

    /// <summary>
    /// An unrecognised pose in AddPhoto falls back to the first entry, "Front".
    /// </summary>
    public static readonly string[] Poses = { "Front", "Side", "Back", "Other" };
    /// <summary>
    /// The same strings appear as literals in SQL and in MarkAchieved, so renaming one means
    /// changing those too.
    /// </summary>
    public static readonly string[] GoalStatuses = { "Active", "Achieved", "Dropped" };

    /// <summary>
    /// Upper bounds are exclusive: 24.99 is "Normal" and 25 is "Overweight".
    /// </summary>
    public static string BmiBand(double bmi) => bmi < 18.5 ? "Underweight" : bmi < 25 ? "Normal" : bmi < 30 ? "Overweight" : "Obese";

    // -------- measurements --------

    public static List<FitMeasurement> Measurements(long memberId)
    {
        using var c = Db.Open();
        var list = c.Query<FitMeasurement>(
            "SELECT id, member_id, date, notes, by_user FROM fit_measurements WHERE member_id=@memberId ORDER BY date DESC", new { memberId }).ToList();
        // Loads every value for the member in one query and groups by measurement id. A
        // measurement with no values gets an empty lookup group, so its Values becomes an empty
        // dictionary.
        var values = c.Query<(long MId, long ParamId, double Value)>(
            "SELECT v.measurement_id, v.param_id, v.value FROM fit_measure_values v JOIN fit_measurements m ON m.id = v.measurement_id WHERE m.member_id=@memberId",
            new { memberId }).ToLookup(v => v.MId);
        foreach (var m in list) m.Values = values[m.Id].ToDictionary(v => v.ParamId, v => v.Value);
        return list;
    }

    /// <summary>New or edit one day's measurement (one per day per member). A submitted BMI is ignored; BMI is recomputed from the weight and that day's height, or the latest height recorded up to that day.</summary>
    public static FitMeasurement SaveMeasurement(long memberId, long id, FitMeasurementBody b, string user, long? onlyTrainerId)
    {
        FitPlans.EnsureMyMember(memberId, onlyTrainerId);
        DateOnly dt;
        if (!string.IsNullOrWhiteSpace(b.Date))
        {
            // Exact format only, so "2024-1-5" is rejected rather than guessed.
            if (!DateOnly.TryParseExact(b.Date.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                throw new FitValidationException("Date must be yyyy-mm-dd.");
        }
        else dt = Today;
        if (dt > Today) throw new FitValidationException("A measurement can't be in the future.");
        var allParams = Params(activeOnly: false);
        var vals = new Dictionary<long, double>();
        // Null Values counts as no entries, and a null value is skipped, so a blank field is
        // simply not stored.
        foreach (var (key, v) in b.Values ?? new Dictionary<string, double?>())
        {
            if (v is null) continue;
            // Keys arrive as parameter ids in string form; a non-numeric key or an id absent from
            // the catalogue fails the whole save.
            if (!long.TryParse(key, out var pid) || allParams.FirstOrDefault(p => p.Id == pid) is not { } pp)
                throw new FitValidationException("Unknown measurement.");
            if (v is <= 0 or >= 1000) throw new FitValidationException($"{pp.Name} must be more than 0 and less than 1000.");
            vals[pid] = Math.Round(v.Value, 2);
        }
        // Weight, height and BMI are found by name, case-insensitively; if any is missing from the
        // catalogue, BMI is not computed.
        var weight = allParams.FirstOrDefault(p => p.Name.Equals("Weight", StringComparison.OrdinalIgnoreCase));
        var height = allParams.FirstOrDefault(p => p.Name.Equals("Height", StringComparison.OrdinalIgnoreCase));
        var bmi = allParams.FirstOrDefault(p => p.Name.Equals("BMI", StringComparison.OrdinalIgnoreCase));
        // Removed before the emptiness check, so a body holding only BMI is rejected.
        if (bmi is not null) vals.Remove(bmi.Id);
        if (vals.Count == 0) throw new FitValidationException("Enter at least one measurement.");
        using var c = Db.Open();
        if (bmi is not null && weight is not null && height is not null && vals.TryGetValue(weight.Id, out var w))
        {
            // Height falls back to the member's most recent earlier-or-same-day height. Excluding
            // the row's own id stops an edit from reusing the height it is replacing; for a new
            // save id is 0, so nothing is excluded.
            double? hCm = vals.TryGetValue(height.Id, out var h) ? h
                : c.ExecuteScalar<double?>(
                    "SELECT v.value FROM fit_measure_values v JOIN fit_measurements m ON m.id = v.measurement_id\nWHERE m.member_id=@memberId AND v.param_id=@pid AND m.date <= @d AND m.id <> @id ORDER BY m.date DESC LIMIT 1",
                    new { memberId, pid = height.Id, d = D(dt), id });
            // Height is treated as centimetres. Example: weight 70 and height 175 give 70 / 1.75²
            // = 22.857, stored as 22.9. Heights outside 50–260 leave BMI unset.
            if (hCm is > 50 and < 260) vals[bmi.Id] = Math.Round(w / Math.Pow(hCm.Value / 100, 2), 1);
        }
        // The transaction starts after the height lookup, so only the writes below are atomic.
        using var tx = c.BeginTransaction();
        var p = new { id, memberId, d = D(dt), notes = string.IsNullOrWhiteSpace(b.Notes) ? null : b.Notes.Trim(), user };
        if (id == 0)
        {
            // A new save on a date that already has a row reuses that row. Its existing values
            // stay, and same-parameter values are replaced by the INSERT OR REPLACE below.
            var existing = c.ExecuteScalar<long?>("SELECT id FROM fit_measurements WHERE member_id=@memberId AND date=@d", p, tx);
            id = existing ?? c.ExecuteScalar<long>("INSERT INTO fit_measurements(member_id, date, notes, by_user) VALUES (@memberId, @d, @notes, @user) RETURNING id", p, tx);
        }
        else
        {
            // A missing row yields null, which also differs from memberId, so both cases report
            // 404.
            if (c.ExecuteScalar<long?>("SELECT member_id FROM fit_measurements WHERE id=@id", p, tx) != memberId)
                throw new FitValidationException("Measurement not found.", 404);
            if (c.ExecuteScalar<int>("SELECT COUNT(*) FROM fit_measurements WHERE member_id=@memberId AND date=@d AND id<>@id", p, tx) > 0)
                throw new FitValidationException("There is already a measurement on that date — edit that one.");
            // On an edit the old values are cleared first, so parameters left blank disappear
            // rather than surviving.
            c.Execute("DELETE FROM fit_measure_values WHERE measurement_id=@id", p, tx);
        }
        // Runs for both paths. On an edit the notes are overwritten, even with null. When a new
        // save lands on an existing date, COALESCE keeps the old note if none was given.
        c.Execute("UPDATE fit_measurements SET date=@d, notes = CASE WHEN @edit THEN @notes ELSE COALESCE(@notes, notes) END, by_user=@user WHERE id=@id",
            new { id, d = p.d, notes = p.notes, user, edit = p.id != 0 }, tx);
        foreach (var (pid, v) in vals)
            c.Execute("INSERT OR REPLACE INTO fit_measure_values(measurement_id, param_id, value) VALUES (@id, @pid, @v)", new { id, pid, v }, tx);
        tx.Commit();
        // Runs after commit, so the goal check sees the new values.
        MarkAchieved(memberId);
        return Measurements(memberId).First(m => m.Id == id);
    }

    public static void DeleteMeasurement(long id, long? onlyTrainerId)
    {
        using var c = Db.Open();
        // The owner is read first so the permission check runs against the member, not the
        // measurement id.
        var member = c.ExecuteScalar<long?>("SELECT member_id FROM fit_measurements WHERE id=@id", new { id });
        if (member is null) throw new FitValidationException("Measurement not found.", 404);
        FitPlans.EnsureMyMember(member.Value, onlyTrainerId);
        c.Execute("DELETE FROM fit_measurements WHERE id=@id", new { id });
    }

    // -------- goals --------

    /// <summary>param id → (latest recorded value, that date).</summary>
    private static Dictionary<long, (double Value, string Date)> Latest(System.Data.IDbConnection c, long memberId) =>
        c.Query<(long ParamId, double Value, string Date)>(
            "SELECT v.param_id, v.value, m.date FROM fit_measure_values v JOIN fit_measurements m ON m.id = v.measurement_id\nWHERE m.member_id=@memberId ORDER BY m.date", new { memberId })
            .GroupBy(x => x.ParamId).ToDictionary(g => g.Key, g => (g.Last().Value, g.Last().Date));

    public static List<FitGoal> Goals(long memberId)
    {
        using var c = Db.Open();
        var list = c.Query<FitGoal>(
            "SELECT g.*, p.name AS param_name, p.unit FROM fit_goals g JOIN fit_measure_params p ON p.id = g.param_id\nWHERE g.member_id=@memberId ORDER BY g.status = 'Active' DESC, g.start_date DESC, g.id DESC", new { memberId }).ToList();
        var latest = Latest(c, memberId);
        foreach (var g in list)
        {
            // Only readings on or after the goal's start date count. Ordinal comparison is valid
            // because both dates are yyyy-MM-dd.
            if (latest.TryGetValue(g.ParamId, out var lv) && string.CompareOrdinal(lv.Date, g.StartDate) >= 0)
            {
                g.Current = lv.Value;
                g.CurrentDate = lv.Date;
            }
            var span = g.TargetValue - g.StartValue;
            // Fraction of the way from start to target. Example: start 80, target 70, current 75
            // gives (75−80)/(−10) = 50%. Moving the wrong way clamps to 0. With a zero span or no
            // reading, progress is 0; an Achieved goal is always 100.
            g.Progress = g.Status == "Achieved" ? 100 : g.Current is not null && Math.Abs(span) > 1e-9
                ? (int)Math.Clamp(Math.Round((g.Current.Value - g.StartValue) / span * 100), 0, 100)
                : 0;
        }
        return list;
    }

    /// <summary>New or edit a goal. Start date defaults to today, start value to the member's latest value for that measurement.</summary>
    public static FitGoal SaveGoal(long memberId, long id, FitGoalBody b, string user, long? onlyTrainerId)
    {
        FitPlans.EnsureMyMember(memberId, onlyTrainerId);
        using var c = Db.Open();
        var param = Params(activeOnly: false).FirstOrDefault(p => p.Id == b.ParamId) ?? throw new FitValidationException("Choose what the goal measures.");
        DateOnly start;
        if (!string.IsNullOrWhiteSpace(b.StartDate))
        {
            if (!DateOnly.TryParseExact(b.StartDate.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var sd))
                throw new FitValidationException("Start date must be yyyy-mm-dd.");
            start = sd;
        }
        else start = Today;
        string? target = null;
        if (!string.IsNullOrWhiteSpace(b.TargetDate))
        {
            if (!DateOnly.TryParseExact(b.TargetDate.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var td))
                throw new FitValidationException("Target date must be yyyy-mm-dd.");
            // Strictly after, so a target on the start day is rejected.
            if (td <= start) throw new FitValidationException("Target date must be after the start date.");
            target = D(td);
        }
        // A supplied start value wins. Otherwise the member's latest reading of that parameter is
        // used, regardless of date. With neither, the save fails.
        var startValue = b.StartValue ?? (Latest(c, memberId).TryGetValue(param.Id, out var lv) ? lv.Value
            : throw new FitValidationException($"Enter the starting {param.Name.ToLowerInvariant()} (no measurement recorded yet)."));
        if (startValue <= 0 || b.TargetValue <= 0 || b.TargetValue >= 1000)
            throw new FitValidationException("Values must be more than 0 and less than 1000.");
        // Values are rounded to 2 decimals before storing, so a difference under 0.005 could round
        // to equal and leave a zero span.
        if (Math.Abs(startValue - b.TargetValue) < 0.005) throw new FitValidationException("The target must differ from the starting value.");
        var p = new { id, memberId, pid = param.Id, sv = Math.Round(startValue, 2), tv = Math.Round(b.TargetValue, 2), sd = D(start), target, note = string.IsNullOrWhiteSpace(b.Note) ? null : b.Note.Trim(), user };
        if (id == 0)
            id = c.ExecuteScalar<long>("INSERT INTO fit_goals(member_id, param_id, start_value, target_value, start_date, target_date, note, created_by) VALUES (@memberId, @pid, @sv, @tv, @sd, @target, @note, @user) RETURNING id", p);
        else if (c.Execute("UPDATE fit_goals SET param_id=@pid, start_value=@sv, target_value=@tv, start_date=@sd, target_date=@target, note=@note WHERE id=@id AND member_id=@memberId", p) == 0)
            throw new FitValidationException("Goal not found.", 404);
        // A goal whose latest reading already meets the target is flipped to Achieved straight
        // after saving.
        MarkAchieved(memberId);
        return Goals(memberId).First(g => g.Id == id);
    }

    public static FitGoal SetGoalStatus(long id, string status, long? onlyTrainerId)
    {
        using var c = Db.Open();
        var member = c.ExecuteScalar<long?>("SELECT member_id FROM fit_goals WHERE id=@id", new { id }) ?? throw new FitValidationException("Goal not found.", 404);
        FitPlans.EnsureMyMember(member, onlyTrainerId);
        // Matched case-insensitively, but the canonical spelling from GoalStatuses is what gets
        // stored.
        var st = GoalStatuses.FirstOrDefault(s => s.Equals(status?.Trim(), StringComparison.OrdinalIgnoreCase))
                 ?? throw new FitValidationException("Status must be Active, Achieved or Dropped.");
        // Re-marking Achieved keeps the first achieved date. Any other status clears it. Setting a
        // goal back to Active does not re-run MarkAchieved, so it stays Active until the next
        // measurement or goal save.
        c.Execute("UPDATE fit_goals SET status=@st, achieved_on = CASE WHEN @st='Achieved' THEN COALESCE(achieved_on, @t) ELSE NULL END WHERE id=@id",
            new { id, st, t = D(Today) });
        return Goals(member).First(g => g.Id == id);
    }

    public static void DeleteGoal(long id, long? onlyTrainerId)
    {
        using var c = Db.Open();
        var member = c.ExecuteScalar<long?>("SELECT member_id FROM fit_goals WHERE id=@id", new { id });
        if (member is null) throw new FitValidationException("Goal not found.", 404);
        FitPlans.EnsureMyMember(member.Value, onlyTrainerId);
        c.Execute("DELETE FROM fit_goals WHERE id=@id", new { id });
    }

    /// <summary>Flip Active goals to Achieved once the latest reading has met the target (on or past it).</summary>
    private static void MarkAchieved(long memberId)
    {
        using var c = Db.Open();
        foreach (var g in Goals(memberId).Where(g => g.Status == "Active" && g.Current is not null))
        {
            // Direction comes from whether the target is below the start. Example: start 80,
            // target 70, current 69.5 gives 69.5 <= 70, so the goal is met.
            var met = g.TargetValue < g.StartValue ? g.Current <= g.TargetValue : g.Current >= g.TargetValue;
            // The achieved date is the date of the reading that met the target, not today.
            if (met) c.Execute("UPDATE fit_goals SET status='Achieved', achieved_on=@d WHERE id=@id", new { id = g.Id, d = g.CurrentDate });
        }
    }

    // -------- progress photos (one JPEG file on disk per photo) --------

    private static string Dir => Path.Combine(Core.AppPaths.DataDir, "fitness", "progress");
    /// <summary>
    /// The file name depends only on the row id, so each photo row has its own file.
    /// </summary>
    public static string PhotoFile(long id) => Path.Combine(Dir, $"{id}.jpg");

    public static List<FitProgressPhoto> Photos(long memberId)
    {
        using var c = Db.Open();
        return c.Query<FitProgressPhoto>("SELECT id, member_id, date, pose, note, by_user FROM fit_progress_photos WHERE member_id=@memberId ORDER BY date DESC, id DESC", new { memberId }).ToList();
    }

    /// <summary>New progress photo: file saved (resized, re-encoded as JPEG, EXIF rotation applied) before commit — a bad file rolls back the row.</summary>
    public static FitProgressPhoto AddPhoto(long memberId, string? date, string? pose, string? note, Stream image, string user, long? onlyTrainerId)
    {
        FitPlans.EnsureMyMember(memberId, onlyTrainerId);
        DateOnly dt;
        if (!string.IsNullOrWhiteSpace(date))
        {
            if (!DateOnly.TryParseExact(date.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                throw new FitValidationException("Date must be yyyy-mm-dd.");
        }
        else dt = Today;
        if (dt > Today) throw new FitValidationException("A photo can't be dated in the future.");
        var poseName = Poses.FirstOrDefault(p => p.Equals(pose?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "Front";
        using var c = Db.Open();
        using var tx = c.BeginTransaction();
        // The row is inserted first to obtain the id that names the file. Image.FromStream throws
        // ArgumentException on unreadable data; the exception leaves the transaction uncommitted,
        // and disposal rolls the row back.
        var id = c.ExecuteScalar<long>("INSERT INTO fit_progress_photos(member_id, date, pose, note, by_user) VALUES (@memberId, @d, @ps, @note, @user) RETURNING id",
            new { memberId, d = D(dt), ps = poseName, note = string.IsNullOrWhiteSpace(note) ? null : note.Trim(), user }, tx);
        try { SaveJpeg(image, PhotoFile(id), 1200); } catch (ArgumentException) { throw new FitValidationException("That file isn't a photo."); }
        tx.Commit();
        return Photos(memberId).First(x => x.Id == id);
    }

    public static void DeletePhoto(long id, long? onlyTrainerId)
    {
        using var c = Db.Open();
        var member = c.ExecuteScalar<long?>("SELECT member_id FROM fit_progress_photos WHERE id=@id", new { id });
        if (member is null) throw new FitValidationException("Photo not found.", 404);
        FitPlans.EnsureMyMember(member.Value, onlyTrainerId);
        c.Execute("DELETE FROM fit_progress_photos WHERE id=@id", new { id });
        // The row is deleted before the file, and an absent file is not an error.
        if (File.Exists(PhotoFile(id))) File.Delete(PhotoFile(id));
    }

    /// <summary>All the member's photo file paths (for a full export archive).</summary>
    public static List<string> PhotoFilesOf(long memberId) => Photos(memberId).Select(p => PhotoFile(p.Id)).ToList();

    /// <summary>Resize to max pixels, apply EXIF orientation, save as JPEG.</summary>
    private static void SaveJpeg(Stream source, string file, int max)
    {
        // Creates the progress folder on first use; it does nothing if the folder exists.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        using var orig = Image.FromStream(source);
        // The orientation tag's first byte selects the rotation or flip that makes the pixels
        // upright; unknown values leave the image as is.
        if (orig.PropertyIdList.Contains(0x0112)) // Exif Orientation
        {
            var o = orig.GetPropertyItem(0x0112)?.Value is { Length: > 0 } v ? v[0] : 1;
            orig.RotateFlip(o switch
            {
                2 => RotateFlipType.RotateNoneFlipX, 3 => RotateFlipType.Rotate180FlipNone, 4 => RotateFlipType.Rotate180FlipX,
                5 => RotateFlipType.Rotate90FlipX, 6 => RotateFlipType.Rotate90FlipNone, 7 => RotateFlipType.Rotate270FlipX,
                8 => RotateFlipType.Rotate270FlipNone, _ => RotateFlipType.RotateNoneFlipNone,
            });
        }
        // Shrinks only, never enlarges. Example: 4000×3000 with max 1200 gives scale 0.3, so the
        // output is 1200×900. A 800×600 image keeps scale 1.
        var scale = Math.Min(1.0, (double)max / Math.Max(orig.Width, orig.Height));
        var w = Math.Max(1, (int)Math.Round(orig.Width * scale));
        var h = Math.Max(1, (int)Math.Round(orig.Height * scale));
        // The new bitmap carries no metadata, so the saved JPEG has no orientation tag that
        // viewers could apply a second time.
        using var bmp = new Bitmap(w, h);
        using (var g = Graphics.FromImage(bmp))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            // A white background fills transparent areas, since JPEG has no alpha channel.
            g.Clear(Color.White);
            g.DrawImage(orig, 0, 0, w, h);
        }
        var jpeg = ImageCodecInfo.GetImageEncoders().First(e => e.FormatID == ImageFormat.Jpeg.Guid);
        using var ep = new EncoderParameters(1);
        // JPEG quality is fixed at 85 on the encoder's 0–100 scale.
        ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 85L);
        bmp.Save(file, jpeg, ep);
    }
}
