/*
 * Works out, for each fitness member with a device PIN, whether the access devices should let them
 * in and until which day, then applies that to each device and records the result per member and
 * device in fit_device_access. Plan builds the list of Want entries from the database and the
 * check-in rules. SdkAsync applies the list over a live session, while Adms queues commands for
 * the device's next check-in; both start from the state recorded by the previous sync and finish
 * through SaveOutcomes. Fingerprint templates are backed up into device_templates, keyed by PIN
 * and finger index, and device_fp_seen keeps the hash last read per device, so an unchanged sample
 * is not imported twice. EnrolAsync puts one member on one device and starts device-side
 * enrolment; the in-memory Enrolling map blocks a second biometric enrolment on the same device.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Dapper;
using DalleVan.Core;
using DalleVan.Data;
using StandaloneBridge.ComBridge;
using StandaloneBridge.Models;

namespace DalleVan.Services;

/// Puts fitness members on the access devices and keeps their state there (on/off, validity date,
/// fingerprints) in line with their packages.
public static class FitDeviceSync
{
    /// The desired access for one fitness member on one device.
    public sealed record Want(long MemberId, long Pin, string Name, bool Allowed, DateOnly? ValidUntil);

    /// Devices waiting for an enrolment started from the software, in memory only. While a key
    /// sits here another fingerprint or face enrolment on that device is refused. 2 minutes is
    /// enough for any enrolment.
    private static readonly ConcurrentDictionary<long, DateTime> Enrolling = new();

    /// <summary>
    /// Switching on sets or extends the entry to two minutes from now, and switching off drops it,
    /// so a finished enrolment frees the device before the timeout.
    /// </summary>
    public static void MarkEnrolling(long deviceId, bool on)
    {
        if (on) Enrolling[deviceId] = DateTime.Now.AddMinutes(2);
        else Enrolling.TryRemove(deviceId, out _);
    }

    /// <summary>
    /// An expired entry is never removed here; it only reads as false until MarkEnrolling clears it
    /// or a new enrolment overwrites it.
    /// </summary>
    public static bool IsEnrolling(long deviceId) => Enrolling.TryGetValue(deviceId, out var until) && until > DateTime.Now;

    /// Identity of a sample is the SHA-1 of its template, so a fingerprint kept in the software
    /// and one read back from the device compare equal.
    private static string Hash(string tmp) => Convert.ToHexString(SHA1.HashData(Encoding.ASCII.GetBytes(tmp)));

    /// A fingerprint template enrolled on a 9.0 reader does not verify on a 10.0 one and vice versa,
    /// so the two go separately; an unknown version passes.
    private static bool Compatible(string? deviceVer, string? templateVer) =>
        deviceVer == null || templateVer == null || deviceVer == templateVer;

    /// <summary>
    /// Timestamp in the database format given by Fmt.ToDb, written into synced_at and updated_at.
    /// </summary>
    private static string Now() => Fmt.ToDb(DateTime.Now);

    /// The last day the member stays in: latest end date reachable through contiguous or
    /// overlapping counting packages, then the grace days on top. Null = no current package.
    public static DateOnly? ValidUntil(IEnumerable<FitMembership> theirs, DateOnly today, int graceDays)
    {
        // Only packages flagged Counts take part, both when finding today's package and when
        // chaining later ones.
        var pkgs = theirs.Where(x => x.Counts).ToList();
        // Of the counting packages that cover today, the one ending last is the starting point;
        // with none, the member has no end date and null comes back before grace is added.
        var cur = pkgs.Where(x => x.Start <= today && x.End >= today).OrderByDescending(x => x.End).FirstOrDefault();
        if (cur == null) return null;
        DateOnly end = cur.End;
        // Each pass takes a package that starts no later than the day after the current end and
        // ends later, so gaps of even one day stop the chain. Example: today is the 10th, packages
        // 1st–15th, 16th–31st and 5th–30th of the next month, grace 3: the end moves from the 15th
        // to the 31st, the third package starts after the 1st, and the result is the 3rd of the
        // next month. The end grows on every pass, so the loop ends.
        while (true)
        {
            var next = pkgs.Where(x => x.Start <= end.AddDays(1) && x.End > end).OrderByDescending(x => x.End).FirstOrDefault();
            if (next == null) break;
            end = next.End;
        }
        return end.AddDays(graceDays);
    }

    /// <summary>
    /// With onlyMemberId null every member with a device PIN is planned, otherwise just that one; a
    /// member without a device PIN yields an empty list.
    /// </summary>
    public static List<Want> Plan(FitCheckinRules rules, long? onlyMemberId, DateOnly today)
    {
        List<(long MemberId, long Pin, string Name)> members;
        ILookup<long, FitMembership> memberships;
        using (var connection = Db.Open())
        {
            // Members without a device_pin are left out here, so they are never put on or switched
            // on any device.
            members = connection.Query<(long, long, string)>(
                "SELECT id, device_pin, name FROM fit_members WHERE device_pin IS NOT NULL AND (@onlyMemberId IS NULL OR id=@onlyMemberId)",
                new { onlyMemberId }).ToList();
            // Memberships are loaded for every member with a PIN, even when only one member is
            // planned; the lookup returns an empty sequence for a member with none.
            memberships = connection.Query<FitMembership>(
                "SELECT * FROM fit_memberships WHERE member_id IN (SELECT id FROM fit_members WHERE device_pin IS NOT NULL)")
                .ToLookup(m => m.MemberId);
        }
        // Grace days are read once and applied to every member of this plan.
        int grace = FitExpiry.GraceDays();
        return members.Select(m =>
        {
            // Access comes from FitCheckins.Evaluate, called once per member; an end date is
            // computed only for an allowed member, so a blocked one always carries null.
            bool allowed = FitCheckins.Evaluate(m.MemberId, today).Allowed;
            return new Want(m.MemberId, m.Pin, m.Name, allowed,
                allowed ? ValidUntil(memberships[m.MemberId], today, grace) : null);
        }).ToList();
    }

    /// What the last sync recorded for each member on one device.
    private sealed class Prev
    {
        /// <summary>
        /// Holds the fit_device_access row of one member for one device, as written by SaveOutcomes
        /// or SaveSample.
        /// </summary>
        public long MemberId { get; set; }
        public bool Enabled { get; set; }
        /// <summary>
        /// Set once fingerprints were taken off for a blocked member; the next syncs read it to put
        /// them back.
        /// </summary>
        public bool FingersRemoved { get; set; }
        /// <summary>
        /// Kept as yyyy-MM-dd text and compared as text with the wanted date, so an unchanged date
        /// is not sent again.
        /// </summary>
        public string? ValidUntil { get; set; }
    }

    /// <summary>
    /// Keyed by member id; a member with no row on this device has no entry, which both sync paths
    /// treat as new on the device.
    /// </summary>
    private static Dictionary<long, Prev> Previous(long deviceId)
    {
        using var connection = Db.Open();
        return connection.Query<Prev>(
                "SELECT member_id, enabled, fingers_removed, valid_until FROM fit_device_access WHERE device_id=@deviceId",
                new { deviceId })
            .ToDictionary(p => p.MemberId);
    }

    /// <summary>
    /// Upserts one row per member and device, all in one transaction committed after the loop, so a
    /// failure partway leaves the earlier rows of this batch unsaved.
    /// </summary>
    private static void SaveOutcomes(long deviceId, IEnumerable<Outcome> outcomes)
    {
        using var connection = Db.Open();
        using var tx = connection.BeginTransaction();
        foreach (var o in outcomes)
            connection.Execute("""
                INSERT INTO fit_device_access(member_id, device_id, enabled, synced_at, fingers_removed, fingers, valid_until, note, faces, card, has_pin)
                VALUES (@MemberId, @deviceId, @Enabled, @now, @FingersRemoved, @Fingers, @ValidUntil, @Note, @Faces, @Card, @HasPin)
                ON CONFLICT(member_id, device_id) DO UPDATE SET enabled=@Enabled, synced_at=@now, fingers_removed=@FingersRemoved,
                    fingers=@Fingers, valid_until=@ValidUntil, note=@Note, faces=@Faces, card=@Card, has_pin=@HasPin
                """, new { o.MemberId, deviceId, o.Enabled, now = Now(), o.FingersRemoved, o.Fingers, o.ValidUntil, o.Note, o.Faces, o.Card, o.HasPin }, tx);
        tx.Commit();
    }

    /// A fingerprint template kept in the software, with the reader version it came from.
    private sealed class Stored
    {
        /// <summary>
        /// Held as text because device_fp_seen and the sync dictionaries key templates by the PIN
        /// string.
        /// </summary>
        public string Pin { get; set; } = "";
        public long Fid { get; set; }
        /// <summary>
        /// Size and Valid carry the device's template length and flag so a template can be written
        /// back unchanged.
        /// </summary>
        public long Size { get; set; }
        public long Valid { get; set; }
        public string Tmp { get; set; } = "";
        public string? FpVersion { get; set; }
    }

    /// <summary>
    /// Reads the whole template table and filters it in memory by the PINs as text; the inserts
    /// upsert on (pin, fid), so each key occurs once.
    /// </summary>
    private static Dictionary<(string Pin, long Fid), Stored> StoredTemplates(IEnumerable<long> pins)
    {
        var set = pins.Select(p => p.ToString()).ToHashSet();
        using var connection = Db.Open();
        return connection.Query<Stored>("SELECT pin, fid, size, valid, tmp, fp_version FROM device_templates")
            .Where(t => set.Contains(t.Pin))
            .ToDictionary(t => (t.Pin, t.Fid));
    }

    /// What a sync leaves for one member on one device.
    private sealed record Outcome(
        long MemberId, bool Enabled, bool FingersRemoved, int Fingers, string? ValidUntil, string? Note,
        int? Faces = null, string? Card = null, bool HasPin = false);

    /// One pass over a live connection: every user read in a single sweep, only the wanted
    /// members' fingerprints read, new or changed ones backed up, and missing ones written back
    /// in one bulk write.
    public static async Task<FitCheckins.AccessResult> SdkAsync(Device d, List<Want> wants, FitCheckinRules rules, DateOnly today)
    {
        // The previous outcomes decide below whether fingerprints must be restored and whether a
        // validity date actually changed.
        var prev = Previous(d.Id);
        // Fingerprints are touched when they are synced, when blocked members lose them, or when
        // any member of this device still has them removed and may need them back.
        bool needFingers = rules.FingerSync || (rules.BlockOnDevice && rules.RemoveFingers) || prev.Values.Any(p => p.FingersRemoved);
        // Dates go to the device only when blocking on the device with validity dates on and the
        // device not already flagged as refusing them.
        bool validDates = rules.BlockOnDevice && rules.DeviceValidDate && !d.NoValidDate;
        // When fingerprints are not needed the store stays empty, so no template is read, imported
        // or written in this pass.
        var store = needFingers ? StoredTemplates(wants.Select(w => w.Pin)) : new Dictionary<(string Pin, long Fid), Stored>();
        Dictionary<(string Pin, long Fid), string> seen;
        // Hashes of templates last read from this device; a device copy matching its hash here is
        // not backed up again even if the stored copy has since changed.
        using (var connection = Db.Open())
            seen = connection.Query<(string Pin, long Fid, string Hash)>(
                    "SELECT pin, fid, hash FROM device_fp_seen WHERE device_id=@Id", d)
                .ToDictionary(x => (x.Pin, x.Fid), x => x.Hash);
        int changed = 0, imported = 0, pushed = 0, removed = 0, dated = 0;
        var notes = new List<string>();
        var outcomes = new List<Outcome>();
        // Members whose user record could not be written are skipped in every later step, and
        // their device_fp_seen rows are left as they were.
        HashSet<long> failedPins = [];
        // Set on the first refused validity date; later members in this pass then get no date
        // call, and the device is flagged once the session ends.
        bool noValidDate = false;
        // Starts from the version stored on the device row and is filled from the device only when
        // fingerprints are needed and it is still unknown.
        string? fpVersion = d.FpVersion;

        await DeviceService.RunAsync(d, async s =>
        {
            string? bioRead = null;
            // The reader version is asked for once per device; a non-empty answer is stored on the
            // device row so later passes skip this read.
            if (needFingers && fpVersion == null && (bioRead = (await s.GetSysOptionAsync("~ZKFPVersion")).data) is { Length: > 0 })
            {
                fpVersion = bioRead.Trim();
                using var db = Db.Open();
                db.Execute("UPDATE devices SET fp_version=@fpVersion WHERE id=@Id", new { fpVersion, d.Id });
            }
            // If the device reports one enroll number twice, only its first entry is kept.
            var users = DeviceService.Unwrap(await s.GetUsersAsync(), "Read users")
                .GroupBy(u => (long)u.enrollNumber).ToDictionary(g => g.Key, g => g.First());
            foreach (var w in wants)
            {
                // With blocking on the device switched off every member stays enabled, whatever
                // their package.
                bool enabled = !rules.BlockOnDevice || w.Allowed;
                string name = w.Name.Length > 24 ? w.Name[..24] : w.Name;
                users.TryGetValue(w.Pin, out var have);
                // The user record is written only when the member is missing, has the wrong
                // enabled flag or has no name; an existing name, password, privilege and card are
                // passed back unchanged.
                if (have == null || have.enabled != enabled || string.IsNullOrEmpty(have.name))
                {
                    // A failed write adds the PIN to failedPins instead of stopping the pass.
                    if ((await s.SetUserAsync(new() { enrollNumber = (int)w.Pin, name = string.IsNullOrEmpty(have?.name) ? name : have.name, enabled = enabled, password = have?.password ?? "", privilege = have?.privilege ?? 0, cardNumber = have?.cardNumber })).ok) changed++; else failedPins.Add(w.Pin);
                }
            }
            // faces are only counted where the device has face recognition switched on
            HashSet<int>? faceUsers = null;
            // With face recognition off, faceUsers stays null and each outcome records no face
            // count at all instead of zero.
            if ((await s.GetSysOptionAsync("FaceFunOn")).data?.Trim() == "1")
                faceUsers = (await s.GetFaceUsersAsync(wants.Where(w => !failedPins.Contains(w.Pin)).Select(w => (int)w.Pin).ToList())).data;

            // Every fingerprint of the wanted members on the device, keyed by PIN text and finger
            // index; it is kept up to date through deletions and writes and yields the final
            // finger counts.
            Dictionary<(string Pin, long Fid), FingerprintTemplate> onDevice = [];
            if (needFingers)
            {
                foreach (var t in DeviceService.Unwrap(await s.GetFingerprintsAsync(
                        wants.Where(w => !failedPins.Contains(w.Pin)).Select(w => (int)w.Pin).ToList()), "Read fingerprints"))
                    onDevice[(t.enrollNumber.ToString(), t.fingerIndex)] = t;
                using var db = Db.Open();
                foreach (var (k, tpl) in onDevice)
                {
                    string hash = Hash(tpl.templateData);
                    // A template is backed up only when it differs from the stored copy and also
                    // differs from what was last seen on this device. Example: the store holds
                    // hash X from another reader while this device still holds Y, already seen
                    // last time; Y is not imported, so the stored X is not overwritten.
                    if ((!store.TryGetValue(k, out var kept) || Hash(kept.Tmp) != hash) && (!seen.TryGetValue(k, out var was) || was != hash))
                    {
                        db.Execute("""
                            INSERT INTO device_templates(pin, fid, size, valid, tmp, device_id, updated_at, fp_version) VALUES (@pin, @fid, @size, @valid, @tmp, @dev, @now, @ver)
                            ON CONFLICT(pin, fid) DO UPDATE SET size=@size, valid=@valid, tmp=@tmp, device_id=@dev, updated_at=@now, fp_version=@ver
                            """, new { pin = k.Pin, fid = k.Fid, size = tpl.templateLength, valid = tpl.flag, tmp = tpl.templateData, dev = d.Id, now = Now(), ver = fpVersion });
                        // The store entry is updated as well, so the restore step below compares
                        // against the copy just taken.
                        store[k] = new Stored { Pin = k.Pin, Fid = k.Fid, Size = tpl.templateLength, Valid = tpl.flag, Tmp = tpl.templateData, FpVersion = fpVersion };
                        imported++;
                    }
                    // Every template read gets its hash recorded, whether or not it was imported.
                    seen[k] = hash;
                }
            }

            var toWrite = new List<(long MemberId, Stored S)>();
            foreach (var w in wants.Where(w => !failedPins.Contains(w.Pin)))
            {
                bool enabled = !rules.BlockOnDevice || w.Allowed;
                prev.TryGetValue(w.MemberId, out var p);
                string pin = w.Pin.ToString();
                // Finger indexes present on the device for this member, as read at the start of
                // the pass.
                var got = onDevice.Keys.Where(k => k.Pin == pin).Select(k => k.Fid).ToList();
                bool fingersRemoved = false;
                string? note = null;
                // A blocked member loses only those fingers that have a stored backup, so no
                // sample without a copy is deleted; the member is marked as removed even when
                // nothing was deleted.
                if (needFingers && !enabled && rules.RemoveFingers)
                {
                    var del = got.Where(f => store.ContainsKey((pin, f))).ToList();
                    if (del.Count > 0)
                    {
                        var res = await s.DeleteFingerprintsAsync((int)w.Pin, del.Select(f => (int)f));
                        int deleted = res.ok ? res.data : 0;
                        removed += deleted;
                        // Only when every requested finger was deleted are the local maps cleared;
                        // after a partial delete all fingers stay counted and the note is
                        // recorded.
                        if (deleted == del.Count) foreach (var f in del) { onDevice.Remove((pin, f)); seen.Remove((pin, f)); }
                        else note = "Some fingerprints could not be removed";
                    }
                    fingersRemoved = true;
                }
                else if (needFingers && (rules.FingerSync || p?.FingersRemoved == true))
                    foreach (var kv in store.Values.Where(t => t.Pin == pin))
                    {
                        // A template from a reader of another version is skipped with a note, and
                        // the loop goes on with the member's other fingers.
                        if (!Compatible(fpVersion, kv.FpVersion)) { note = $"Fingerprint from a {kv.FpVersion}.0 device can't go on this {fpVersion}.0 device"; continue; }
                        // A stored template is queued when the device lacks that finger or holds
                        // different data for it.
                        if (!onDevice.TryGetValue((pin, kv.Fid), out var on) || Hash(on.templateData) != Hash(kv.Tmp))
                            toWrite.Add((w.MemberId, kv));
                    }
                // Without a date change the recorded date is carried over unchanged.
                string? validUntil = p?.ValidUntil;
                // An enabled member gets the package end (null meaning no limit), a blocked one
                // yesterday, so the device refuses them; if today is the 10th the date is the 9th.
                // When dates are not used but one was recorded, the else branch clears it on the
                // device and the recorded date goes only after that call succeeds.
                if (validDates && !noValidDate)
                {
                    string? wantText = enabled ? w.ValidUntil?.ToString("yyyy-MM-dd") : today.AddDays(-1).ToString("yyyy-MM-dd");
                    if (wantText != p?.ValidUntil)
                    {
                        // A refused date leaves the recorded one in place and stops dates for the
                        // rest of this pass.
                        if ((await s.SetUserValidityAsync((int)w.Pin, null, (enabled ? w.ValidUntil : today.AddDays(-1))?.ToDateTime(TimeOnly.MinValue))).ok)
                        { validUntil = wantText; dated++; }
                        else noValidDate = true;
                    }
                }
                else if (!validDates && p?.ValidUntil != null && !d.NoValidDate && (await s.SetUserValidityAsync((int)w.Pin, null, null)).ok)
                    validUntil = null;
                // Card and password come from the users read at the start, which the user write
                // above passes back unchanged.
                users.TryGetValue(w.Pin, out var current);
                // Fingers is filled in after the bulk write; a card reported as blank or "0" is
                // recorded as no card.
                outcomes.Add(new Outcome(w.MemberId, enabled, fingersRemoved,
                    0, validUntil, note,
                    faceUsers == null ? null : faceUsers.Contains((int)w.Pin) ? 1 : 0,
                    string.IsNullOrWhiteSpace(current?.cardNumber) || current.cardNumber == "0" ? null : current.cardNumber,
                    !string.IsNullOrEmpty(current?.password)));
            }

            if (toWrite.Count > 0)
            {
                // All queued templates go in one call; the templates named in the response are
                // treated as refused and the rest as written.
                var resp = await s.SetFingerprintsAsync([.. toWrite.Select(x => new FingerprintTemplate { enrollNumber = int.Parse(x.S.Pin), fingerIndex = (int)x.S.Fid, templateData = x.S.Tmp, templateLength = (int)x.S.Size, flag = (int)x.S.Valid })]);
                var refused = DeviceService.Unwrap(resp, "Write fingerprints").Select(t => (t.enrollNumber.ToString(), (long)t.fingerIndex)).ToHashSet();
                // Written templates count as pushed and are added to seen and onDevice, so their
                // hashes are stored and the finger counts include them.
                foreach (var (_, stored) in toWrite)
                    if (!refused.Contains((stored.Pin, stored.Fid))) { pushed++; seen[(stored.Pin, stored.Fid)] = Hash(stored.Tmp); onDevice[(stored.Pin, stored.Fid)] = new() { templateData = stored.Tmp }; }
                if (refused.Count > 0) notes.Add($"{refused.Count} fingerprint(s) refused by the device");
                // A member with any refused template gets their previous FingersRemoved value
                // back, so a member whose fingers were taken off is tried again on the next sync.
                for (int k = 0; k < outcomes.Count; k++)
                    if (toWrite.Any(x => x.MemberId == outcomes[k].MemberId && refused.Contains((x.S.Pin, x.S.Fid))))
                        outcomes[k] = outcomes[k] with { FingersRemoved = prev.TryGetValue(outcomes[k].MemberId, out var p) && p.FingersRemoved, Note = "Some fingerprints could not be put back" };
            }
            // Finger counts are taken from onDevice after deletions and writes, so they show what
            // the device should now hold.
            for (int i = 0; i < outcomes.Count; i++)
            {
                string pin = wants.First(w => w.MemberId == outcomes[i].MemberId).Pin.ToString();
                outcomes[i] = outcomes[i] with { Fingers = onDevice.Keys.Count(k => k.Pin == pin) };
            }
            return true;
        });

        // The seen hashes and the device flag are saved in one transaction once the session is
        // over.
        using (var connection = Db.Open())
        {
            using var tx = connection.BeginTransaction();
            var pins = wants.Where(w => !failedPins.Contains(w.Pin)).Select(w => w.Pin.ToString()).ToHashSet();
            if (needFingers)
            {
                // Seen rows are replaced only for members handled in this pass; members that
                // failed keep their earlier rows.
                foreach (var pin in pins) connection.Execute("DELETE FROM device_fp_seen WHERE device_id=@Id AND pin=@pin", new { d.Id, pin }, tx);
                foreach (var ((pin, fid), hash) in seen.Where(x => pins.Contains(x.Key.Pin)))
                    connection.Execute("INSERT INTO device_fp_seen(device_id, pin, fid, hash) VALUES (@Id, @pin, @fid, @h)", new { d.Id, pin, fid, h = hash }, tx);
            }
            // The flag on the device row makes later passes skip validity dates for this device.
            if (noValidDate)
            {
                connection.Execute("UPDATE devices SET no_valid_date=1 WHERE id=@Id", d, tx);
                notes.Add("device doesn't accept validity dates — blocking by switching off");
                AppLog.Info($"{d.Name}: SetUserValidDate refused — validity dates switched off for this device");
            }
            tx.Commit();
        }
        // Outcomes are saved in a transaction of their own, after the seen rows.
        SaveOutcomes(d.Id, outcomes);
        // The summary always starts with the user-change count and names only the other counters
        // that are non-zero.
        var bits = new List<string> { $"{changed} user change(s)" };
        if (imported > 0) bits.Add($"{imported} fingerprint(s) backed up");
        if (pushed > 0) bits.Add($"{pushed} copied / restored");
        if (removed > 0) bits.Add($"{removed} removed (expired)");
        if (dated > 0) bits.Add($"{dated} validity date(s)");
        if (failedPins.Count > 0) bits.Add($"{failedPins.Count} failed");
        bits.AddRange(notes);
        var msg = string.Join(", ", bits);

        // only a sync that moved samples is logged; an all-quiet tick would only flood the log
        if (imported + pushed + removed > 0) AppLog.Info($"Member device sync {d.Name}: {msg}");
        // The sync counts as successful only when no member's user record failed; the change count
        // adds user writes, fingerprints written and fingerprints removed.
        return new FitCheckins.AccessResult(d.Name, failedPins.Count == 0, changed + pushed + removed, msg, imported);
    }

    /// Same switch per member, over ADMS: queued for the device's next check-in. What the device
    /// itself holds is known only from what it reported; samples are put back from the software's
    /// storage (a member whose sample isn't in the storage gets none).
    public static FitCheckins.AccessResult Adms(Device d, List<Want> wants, FitCheckinRules rules, DateOnly today)
    {
        // Over ADMS the state from the previous sync drives every decision, as the device is not
        // read directly here.
        var prev = Previous(d.Id);
        // Templates are always loaded here, since a member switched back on gets them queued.
        var store = StoredTemplates(wants.Select(w => w.Pin));
        ILookup<string, string> biodata;
        Dictionary<string, AdmsUser> users;
        using (var connection = Db.Open())
        {
            // Ordered by type, number and index, and the lookup keeps that order for each PIN when
            // it is put back.
            biodata = connection.Query<(string Pin, string Data)>(
                    "SELECT pin, data FROM device_biodata ORDER BY type, no, idx")
                .ToLookup(x => x.Pin, x => x.Data);
            // The user list the device last reported over ADMS; a member it never reported has no
            // entry.
            users = connection.Query<AdmsUser>(
                    "SELECT pin, name, privilege, card, password, fp_count, face_count FROM device_users WHERE device_id=@Id", d)
                .ToDictionary(u => u.Pin);
        }
        int queued = 0;
        // Every queued command adds one to queued, which decides the result message.
        void Queue(string cmd, string title)
        {
            AdmsService.Queue(d.Id, cmd, title, "fitness");
            queued++;
        }
        var outcomes = new List<Outcome>();
        foreach (var w in wants)
        {
            bool enabled = !rules.BlockOnDevice || w.Allowed;
            string pin = w.Pin.ToString();
            prev.TryGetValue(w.MemberId, out var p);
            users.TryGetValue(pin, out var have);
            var mine = store.Values.Where(t => t.Pin == pin).ToList();
            // The removal marker carries over from the previous sync, so a blocked member is taken
            // off only once.
            bool fingersRemoved = p?.FingersRemoved ?? false;
            string? validUntil = p?.ValidUntil;
            if (!enabled)
            {
                // switching off: back the samples up, then take the member off the device —
                // exactly once, the marker keeps it to one pass
                if (!fingersRemoved)
                {
                    // The backup queries are queued before the delete, so the device sends its
                    // samples before the member is taken off.
                    Queue("DATA QUERY FINGERTMP PIN=" + pin, "Back up fingerprints of member " + pin);
                    Queue("DATA QUERY BIODATA Type=9\tPIN=" + pin, "Back up face of member " + pin);
                    Queue("DATA DELETE USERINFO PIN=" + pin, "Member " + pin + " blocked — taken off the device (samples kept in the software)");
                    fingersRemoved = true;
                }
                // The recorded date for a blocked member is yesterday, matching the direct sync.
                validUntil = today.AddDays(-1).ToString("yyyy-MM-dd");
            }
            else
            {
                // A date is sent only when blocking on the device with validity dates on;
                // otherwise the user line carries no limit.
                DateOnly? validDay = rules.BlockOnDevice && rules.DeviceValidDate && enabled ? w.ValidUntil : null;
                string? want = validDay?.ToString("yyyy-MM-dd");
                // a member switched back on, new on this device or with a changed end date gets
                // the user line; one switched back on (or new, with fingerprint sync) gets the samples
                bool turnedOn = fingersRemoved || (p != null && !p.Enabled);
                bool createUser = have == null && p == null;
                // The user line is sent when the member comes back, is new, has no previous
                // record, or the wanted date text differs from the recorded one, for example going
                // from a dated end to no limit.
                if (turnedOn || createUser || p == null || want != p.ValidUntil)
                    Queue("DATA UPDATE USERINFO " + AdmsService.UserLineWithValidity(pin, have?.Name ?? w.Name, have?.Privilege ?? 0, have?.Password, have?.Card, validDay),
                        turnedOn ? "Member " + pin + " back on the device, valid until " + (want ?? "no limit") : "Member " + pin + " valid until " + (want ?? "no limit"));
                // Samples go back on when a member is switched back on, or when a member unknown
                // both to the device and to the records is created while fingerprint sync is on.
                if (turnedOn || (createUser && rules.FingerSync))
                {
                    foreach (var t in mine)
                        Queue(AdmsService.FingerLine(pin, t.Fid, t.Size, t.Valid, t.Tmp), $"Put back fingerprint {pin}/{t.Fid}");
                    foreach (var data in biodata[pin]) Queue("DATA UPDATE BIODATA " + data, "Put back face / biometric of " + pin);
                }
                // Once switched on, the removal marker is cleared and the new date text is
                // recorded.
                fingersRemoved = false;
                validUntil = want;
            }
            // The finger count is the one the device reported, or the number of stored templates
            // when the device has not reported the member.
            outcomes.Add(new Outcome(w.MemberId, enabled, fingersRemoved,
                (int)(have?.FpCount ?? mine.Count), validUntil,
                fingersRemoved ? "Off the device until the package is active again (samples kept)" : null,
                have?.FaceCount is long f ? (int)f : null, have?.Card, !string.IsNullOrEmpty(have?.Password)));
        }
        SaveOutcomes(d.Id, outcomes);
        // ADMS always counts as successful, since the commands are only queued; the count is the
        // number of commands queued.
        return new FitCheckins.AccessResult(d.Name, true, queued, queued == 0 ? "Up to date (ADMS)" : $"{queued} command(s) queued — sent when the device checks in", 0);
    }

    public sealed record EnrolRequest(long DeviceId, string? Kind, int? Finger, string? Card, string? PinCode);

    public sealed record EnrolResult(string Device, string Message, long Pin);

    /// Device-side enrolment of the member standing at the device, per kind: Finger starts the
    /// reader and the device enrols the finger (3 scans); Face starts the camera; Card stores the
    /// given number (over ADMS without a number the reader records the next swipe); Pin stores a
    /// PIN code. Direct devices start at once; ADMS takes the command at the device's next
    /// check-in, which is heard within seconds.
    public static async Task<EnrolResult> EnrolAsync(long memberId, EnrolRequest r, string? user)
    {
        if (FitMembers.Member(memberId) == null) throw new FitValidationException("Member not found.", 404);
        var d = Repo.Devices().FirstOrDefault(x => x.Id == r.DeviceId && x.Active)
            ?? throw new FitValidationException("Choose an active device.", 400);
        var kind = r.Kind?.Trim() ?? "";
        // Kind must match exactly after trimming; any other value, including empty, is refused.
        if (kind is not ("Finger" or "Face" or "Card" or "Pin")) throw new FitValidationException("Choose Face, Fingerprint, RFID Card or PIN.", 400);
        var card = r.Card?.Trim();
        // A card number must be at most ten digits and fit a 32-bit unsigned value; 4294967296 has
        // ten digits but is refused as too large.
        if (kind == "Card" && !string.IsNullOrEmpty(card) && (!card.All(char.IsDigit) || card.Length > 10 || !uint.TryParse(card, out _)))
            throw new FitValidationException("RFID card number: digits only (as printed on the card / read by the reader).", 400);
        // Only ADMS can enrol a card without a number, by reading the next swipe; a directly
        // connected device needs the number.
        if (kind == "Card" && string.IsNullOrEmpty(card) && !d.IsAdms)
            throw new FitValidationException("Enter the card number (read it with a USB card reader, or from the card).", 400);
        var code = r.PinCode?.Trim();
        // The PIN code must be one to eight digits.
        if (kind == "Pin" && (string.IsNullOrEmpty(code) || code.Length > 8 || !code.All(char.IsDigit)))
            throw new FitValidationException("PIN code: 1 to 8 digits.", 400);
        // A missing finger index or one outside 0 to 9 falls back to 6.
        int finger = r.Finger is >= 0 and <= 9 ? r.Finger.Value : 6;
        // Plan returns only members with a device PIN, and Single below expects exactly one such
        // entry for this member after AssignPin.
        long pin = FitCheckins.AssignPin(memberId);
        FitCheckinRules rules = FitCheckinRules.Load();
        DateOnly today = DateOnly.FromDateTime(DateTime.Today);
        // identity + access state from the plan (one query for one member)
        var want = Plan(rules, memberId, today).Single();
        // Enrolment goes ahead for a blocked member too; they are put on the device disabled and
        // told so in the reply.
        bool enabled = !rules.BlockOnDevice || want.Allowed;
        var name = want.Name.Length > 24 ? want.Name[..24] : want.Name;
        string blocked = enabled ? "" : " The member is blocked (no active package) — it starts working once a package is active.";

        // ADMS enrolment only queues commands and returns without opening a session.
        if (d.IsAdms)
        {
            // What the device last reported for this PIN, used to keep the existing name,
            // privilege, card and password.
            AdmsUser? have;
            using (var connection = Db.Open())
                have = connection.QueryFirstOrDefault<AdmsUser>(
                    "SELECT pin, name, privilege, card, password, fp_count, face_count FROM device_users WHERE device_id=@Id AND pin=@p",
                    new { d.Id, p = pin.ToString() });
            // identity lines carried on USERINFO (keeps the card across re-enrolment / on/off)
            var keptCard = kind == "Card" && !string.IsNullOrEmpty(card) ? card : have?.Card;
            // A PIN enrolment replaces the password; any other kind keeps the one already
            // reported.
            var keptPw = kind == "Pin" ? code : have?.Password;
            // Without blocking on the device no date is sent; a blocked member gets yesterday; an
            // allowed one gets the package end only when validity dates are on.
            DateOnly? validDay = !rules.BlockOnDevice ? null : !enabled ? today.AddDays(-1) : rules.DeviceValidDate ? want.ValidUntil : null;
            string? validUntil = validDay?.ToString("yyyy-MM-dd");
            // The user line is queued first, so the member exists on the device before the
            // enrolment command below.
            AdmsService.Queue(d.Id, "DATA UPDATE USERINFO " + AdmsService.UserLineWithValidity(
                pin.ToString(), have?.Name ?? name, have?.Privilege ?? 0, keptPw, keptCard, validDay), $"Member {pin}: {kind} from the software", user);
            // The reported user row is updated right away with the card and password just sent; on
            // conflict the name and privilege stay as they were.
            using (var connection = Db.Open())
                connection.Execute("""
                    INSERT INTO device_users(device_id, pin, name, privilege, card, password, updated_at) VALUES (@Id, @p, @name, 0, @newCard, @newPw, @now)
                    ON CONFLICT(device_id, pin) DO UPDATE SET card=@newCard, password=@newPw, updated_at=@now
                    """, new { d.Id, p = pin.ToString(), name = have?.Name ?? name, newCard = keptCard, newPw = keptPw, now = Now() });
            // Finger, face and a swipe-read card queue an enrolment command through ENROLL; a card
            // with a number or a PIN needs only the user line already queued.
            var message = kind switch
            {
                "Finger" => ENROLL($"ENROLL_FP PIN={pin}\tFID={finger}\tRETRY=3\tOVERWRITE=1", "the device asks for the finger (3 times)"),
                "Face" => ENROLL($"ENROLL_BIO TYPE=9\tPIN={pin}\tCardNo=\tRETRY=3\tOVERWRITE=1", "the device asks the member to look at the camera"),
                "Card" => string.IsNullOrEmpty(card)
                    ? ENROLL($"ENROLL_ID PIN={pin}\tRETRY=3", "the device asks for the card to be swiped")
                    : "Card " + card + " sent.",
                _ => "PIN code sent."
            };
            // The outcome row is recorded at once, before the device has run the commands.
            SaveSample(memberId, d.Id, enabled, validUntil, keptCard, !string.IsNullOrEmpty(keptPw));
            AppLog.Info($"Member {pin}: {kind} enrolment on ADMS {d.Name} by {user}");
            return new EnrolResult(d.Name, message + blocked, pin);

            // Queues the enrolment command under the enrolling user and builds the reply that says
            // what the device will ask for.
            string ENROLL(string cmd, string what)
            {
                AdmsService.Queue(d.Id, cmd, $"Enrol {kind.ToLowerInvariant()} for member {pin}", user);
                return $"When {d.Name} next checks in (within seconds) {what}.";
            }
        }

        // Only finger and face enrolment are refused while another is pending; card and PIN go
        // ahead.
        if (IsEnrolling(d.Id) && kind is "Finger" or "Face") throw new FitValidationException(d.Name + " is enrolling someone else — finish that on the device first (or wait 2 minutes).", 400);
        // An unreachable device is refused before any session work.
        if (!await DeviceService.ProbeAsync(d)) throw new FitValidationException(d.Name + " is not reachable — check that it is on and connected.", 400);
        // The same date conditions as the direct sync apply, including the device's refusal flag.
        bool validDates = rules.BlockOnDevice && rules.DeviceValidDate && !d.NoValidDate;
        // An allowed member gets the package end, a blocked one yesterday; the value is sent only
        // when dates are used.
        DateOnly? validDate = enabled ? want.ValidUntil : today.AddDays(-1);
        string? validText = null;
        string? savedCard = null;
        bool hasPin = false;
        // The session's reply is the prompt shown to the user; card, PIN and date results are
        // written to the outer variables for SaveSample.
        string prompt = await DeviceService.RunAsync(d, async s =>
        {
            // existing password/card kept unless this enrolment sets it
            var have = DeviceService.Unwrap(await s.GetUsersAsync(), "Read users").FirstOrDefault(x => x.enrollNumber == pin);
            // A card enrolment stores the given number; otherwise the device's card is kept unless
            // it is blank or "0".
            savedCard = kind == "Card" ? card : string.IsNullOrWhiteSpace(have?.cardNumber) || have.cardNumber == "0" ? null : have.cardNumber;
            var pw = kind == "Pin" ? code! : have?.password ?? "";
            // The member counts as having a PIN whenever a password is left on the device, new or
            // kept.
            hasPin = pw.Length > 0;
            DeviceService.Unwrap(await s.SetUserAsync(new UserEntry { enrollNumber = (int)pin,
                name = string.IsNullOrEmpty(have?.name) ? name : have.name, enabled = enabled,
                password = pw, privilege = have?.privilege ?? 0, cardNumber = savedCard }), "Put the member on the device");
            // The date text is kept only when the device accepts it; otherwise it stays null and
            // SaveSample keeps the recorded date.
            if (validDates) validText = (await s.SetUserValidityAsync((int)pin, null, validDate?.ToDateTime(TimeOnly.MinValue))).ok ? validDate?.ToString("yyyy-MM-dd") : null;
            if (kind is "Finger" or "Face")
            {
                // The enrolment start goes through Unwrap with its own label; a face passes 111 in
                // place of the finger index.
                DeviceService.Unwrap(await s.StartEnrollAsync((int)pin, kind == "Face" ? 111 : finger), kind == "Face" ? "Start face enrolment" : "Start fingerprint enrolment");
                // Marks the device as enrolling for two minutes, so a second finger or face
                // enrolment is refused until the device is cleared or the time runs out.
                Enrolling[d.Id] = DateTime.Now.AddMinutes(2);
                return kind == "Face" ? d.Name + " is waiting for the face — the member looks at the camera." : d.Name + " is waiting for the finger — place it 3 times.";
            }
            return kind == "Card" ? $"Card {card} saved on {d.Name}." : "PIN code saved on " + d.Name + ".";
        });
        // Saved only after the session returns, with the card, PIN flag and date set inside it.
        SaveSample(memberId, d.Id, enabled, validText, savedCard, hasPin);
        AppLog.Info($"Member {pin}: {kind} enrolment on {d.Name} by {user}");
        // Only finger and face replies add that the sample is backed up at the next sync.
        return new EnrolResult(d.Name, prompt + blocked + (kind is "Finger" or "Face" ? " It is backed up at the next sync (Refresh)." : ""), pin);
    }

    /// <summary>
    /// Upserts the enrolment's state for one member and device; a null date keeps the recorded one,
    /// the fingers and faces columns are left alone, and the removal marker and note are cleared.
    /// </summary>
    private static void SaveSample(long memberId, long deviceId, bool enabled, string? validUntil, string? card, bool hasPin)
    {
        using var connection = Db.Open();
        connection.Execute("""
            INSERT INTO fit_device_access(member_id, device_id, enabled, synced_at, valid_until, card, has_pin) VALUES (@memberId, @deviceId, @enabled, @now, @validUntil, @card, @hasPin)
            ON CONFLICT(member_id, device_id) DO UPDATE SET enabled=@enabled, synced_at=@now, valid_until=COALESCE(@validUntil, valid_until), card=@card, has_pin=@hasPin,
                fingers_removed=0, note=NULL  -- enrolling puts the member on the device: a blocked one is backed up and taken off again at the next sync
            """, new { memberId, deviceId, enabled, now = Now(), validUntil, card, hasPin });
    }

    /// One fingerprint kept in the software for a member, with the reader it came from.
    public sealed class MemberFinger
    {
        /// <summary>
        /// Finger index of the stored template, with the reader version and last update as saved
        /// with it.
        /// </summary>
        public long Fid { get; set; }
        public string? FpVersion { get; set; }
        public string? DeviceName { get; set; }
        public string UpdatedAt { get; set; } = "";
    }

    /// <summary>
    /// The LEFT JOIN keeps templates whose device row is gone, giving them a null device name; rows
    /// are ordered by finger index.
    /// </summary>
    public static List<MemberFinger> Fingers(long pin)
    {
        using var connection = Db.Open();
        return connection.Query<MemberFinger>(
            "SELECT t.fid, t.fp_version, d.name AS device_name, t.updated_at FROM device_templates t LEFT JOIN devices d ON d.id = t.device_id " +
            "WHERE t.pin=@p ORDER BY t.fid", new { p = pin.ToString() }).ToList();
    }

    /// Forgets every fingerprint the software keeps for this member: the template rows and the
    /// "already seen" markers (otherwise the next sweep finds these same samples baselined and
    /// never backs them up again). Returns the number of template rows forgotten.
    public static int ForgetFingers(long pin)
    {
        // Both deletes cover every device and run without a transaction; the count returned is
        // that of the second delete only.
        using var connection = Db.Open();
        connection.Execute("DELETE FROM device_fp_seen WHERE pin=@p", new { p = pin.ToString() });
        return connection.Execute("DELETE FROM device_templates WHERE pin=@p", new { p = pin.ToString() });
    }

    /// <summary>
    /// Mirrors one device_users row, what an ADMS device last reported for a PIN; the counts are
    /// null when not reported.
    /// </summary>
    private sealed class AdmsUser
    {
        public string Pin { get; set; } = "";
        public string? Name { get; set; }
        public long Privilege { get; set; }
        public string? Card { get; set; }
        public string? Password { get; set; }
        public long? FpCount { get; set; }
        public long? FaceCount { get; set; }
    }
}
