using System.Net.NetworkInformation;
using DalleVan.Core;
using DalleVan.Data;
using Microsoft.Data.Sqlite;
using Dapper;
using StandaloneBridge.ComBridge;

namespace DalleVan.Services;

/// <summary>Device admin tools and deletion of staff off devices.</summary>
public static class DeviceAdmin
{
    /// <summary>This server's computer name and network card MACs — recorded on every device
    /// change so a report shows which machine made it.</summary>
    public static (string machine, string mac) Machine()
    {
        var mac = "";
        try
        {
            // Each address must be 12 hex characters, so empty or odd-length addresses are
            // dropped. The rest are split into pairs, e.g. "001A2B3C4D5E" becomes
            // "00-1A-2B-3C-4D-5E". Duplicates are removed and at most three cards are listed.
            mac = string.Join(", ", System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                            && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                            && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .Select(n => n.GetPhysicalAddress().ToString()).Where(s => s.Length == 12)
                .Select(s => string.Join("-", Enumerable.Range(0, 6).Select(i => s.Substring(i * 2, 2)))).Distinct().Take(3));
        }
        catch { }
        // When reading the cards throws or no card qualifies, the MAC is recorded as "unknown"
        // rather than left empty.
        return (Environment.MachineName, string.IsNullOrEmpty(mac) ? "unknown" : mac);
    }

    /// <summary>Log one device change so any past event can be traced to who, from which computer and device.</summary>
    public static void Audit(string action, Device d, string user, string clientIp, string detail)
    {
        // The network cards are read again on every audit call, so each row reflects the cards
        // that are up at that moment.
        var (mc, mac) = Machine();
        using var c = Db.Open();
        c.Execute("INSERT INTO device_audit(action, device_id, device_name, by_user, computer, mac, client_ip, detail) VALUES (@action,@Id,@Name,@user,@pc,@mac,@clientIp,@detail)",
            new { action, d.Id, d.Name, user, pc = mc, mac = mac, clientIp, detail });
        AppLog.Info($"AUDIT {action} on {d.Name} by {user} — computer {mc}, MAC {mac}, client {clientIp}: {detail}");
    }

    public sealed record AuditRow(long Id, string At, string Action, string DeviceName, string ByUser,
        string Computer, string Mac, string ClientIp, string Detail);

    /// <summary>Recent device changes — newest first.</summary>
    public static List<AuditRow> AuditLog(int take = 200)
    {
        using var c = Db.Open();
        // The aliases map the snake_case columns onto the record's parameter names so Dapper can
        // bind them.
        return c.Query<AuditRow>("SELECT id, at, action, device_name AS DeviceName, by_user AS ByUser, computer, mac, client_ip AS ClientIp, detail FROM device_audit ORDER BY id DESC LIMIT @take", new { take }).ToList();
    }

    /// <summary>
    /// Clear All Data = first download the device's logs (a full download) then clear users,
    /// fingerprints, faces and logs. Nothing is cleared when the download fails. On an
    /// ADMS device the clear commands are queued for when it next checks in.
    /// </summary>
    public static async Task<string> ClearAllDataAsync(Device d, string user, string clientIp)
    {
        // The ADMS branch only queues commands and downloads nothing here, so the rule that
        // nothing is cleared on a failed download covers only the direct path.
        if (d.IsAdms)
        {
            AdmsService.Action(d, "clear-logs", user);
            AdmsService.Action(d, "clear-data", user);
            Audit("Clear All Data", d, user, clientIp, "ADMS: CLEAR LOG + CLEAR DATA queued");
            return $"Clear commands sent to {d.Name} — it runs them when it next checks in.";
        }
        var sync = await DeviceService.SyncLogsAsync(d, all: true);
        // This throws before any clear command is sent, so a failed download leaves the device
        // untouched.
        if (!sync.Ok)
            throw new FitValidationException($"Log download failed, nothing was cleared. {sync.Message}", 400);
        // Users and samples are cleared before the logs. If this step throws, the logs stay on the
        // device and no audit row is written.
        await DeviceService.RunAsync(d, async s => DeviceService.Unwrap(await s.ClearAllUsersAsync(), "Clear users and samples"));
        await DeviceService.ClearLogsAsync(d);
        Audit("Clear All Data", d, user, clientIp, $"{sync.Downloaded} log(s) downloaded first ({sync.Added} new), then users, samples and logs cleared");
        return $"Downloaded {sync.Downloaded} log(s) ({sync.Added} new), then cleared all data on {d.Name}.";
    }

    /// <summary>
    /// Clear Log = first download the device's logs (a full download), then clear the logs
    /// on the device. Nothing is cleared when the download fails.
    /// </summary>
    public static async Task<string> ClearLogsOnlyAsync(Device d, string user, string clientIp)
    {
        if (d.IsAdms)
        {
            AdmsService.Action(d, "clear-logs", user);
            Audit("Clear Log", d, user, clientIp, "ADMS: CLEAR LOG queued");
            return $"Clear-log command sent to {d.Name} — it runs it when it next checks in.";
        }
        var sync = await DeviceService.SyncLogsAsync(d, all: true);
        if (!sync.Ok)
            throw new FitValidationException($"Log download failed, nothing was cleared. {sync.Message}", 400);
        await DeviceService.ClearLogsAsync(d);
        Audit("Clear Log", d, user, clientIp, $"{sync.Downloaded} log(s) downloaded first ({sync.Added} new), then logs cleared");
        return $"Downloaded {sync.Downloaded} log(s) ({sync.Added} new), then cleared the logs on {d.Name}.";
    }

    /// <summary>Users currently on a device (pin, name), for the delete screen.</summary>
    public static async Task<List<(long pin, string name)>> UsersAsync(Device d)
    {
        if (d.IsAdms)
            return AdmsService.Users(d.Id).Select(u => (long.TryParse(u.Pin, out var p) ? p : 0L, u.Name ?? ""))
                .Where(x => x.Item1 > 0).ToList();
        var us = await DeviceService.GetUsersAsync(d);
        // A user listed more than once appears once, with the first entry's name. A null name
        // becomes "".
        return us.GroupBy(u => u.enrollNumber).Select(g => ((long)g.Key, g.First().name ?? "")).ToList();
    }

    /// <summary>
    /// Download Sample = pull users + fingerprints + faces off a device into the local database.
    /// ADMS devices are not read directly, so on those we ask the device to send its
    /// users and fingerprints instead.
    /// </summary>
    public static async Task<string> DownloadSampleAsync(Device d, string user, string clientIp)
    {
        if (d.IsAdms)
        {
            AdmsService.Action(d, "users", user);
            Audit("Download Sample", d, user, clientIp, "ADMS: asked the device to send users and fingerprints");
            return $"Asked {d.Name} to send its users and samples — they arrive within a minute (Settings → ADMS → Device Users).";
        }
        // The reachability check comes first so an offline device gives a 400 before a session is
        // opened.
        if (!await DeviceService.ProbeAsync(d)) throw new FitValidationException($"{d.Name} is not reachable.", 400);
        var (fps, faces, nUsers) = await DeviceService.RunAsync(d, async s =>
        {
            var us = DeviceService.Unwrap(await s.GetUsersAsync(), "Read users");
            var pins = us.Select(u => u.enrollNumber).Distinct().ToList();
            var fp = pins.Count == 0 ? new List<StandaloneBridge.Models.FingerprintTemplate>() : DeviceService.Unwrap(await s.GetFingerprintsAsync(pins), "Read fingerprints");
            // Which users have a face first, then only their templates.
            var withFace = pins.Count == 0 ? new HashSet<int>() : DeviceService.Unwrap(await s.GetFaceUsersAsync(pins), "Read faces");
            var fc = new List<StandaloneBridge.Models.FaceTemplate>();
            // Index 50 is tried before 0, and the first non-empty template wins, so at most one
            // face is saved per user.
            foreach (var pin in withFace)
                foreach (var idx in new[] { 50, 0 })
                {
                    var r = await s.GetFaceAsync(pin, idx);
                    if (r.ok && r.data != null && r.data.templateLength > 0) { fc.Add(r.data); break; }
                }
            return (fp, fc, us.Count);
        });
        using (var c = Db.Open())
        {
            // One local timestamp covers the whole batch.
            var now = Fmt.ToDb(DateTime.Now);
            // The upsert is keyed on (pin, fid). Re-downloading, even from another device,
            // overwrites that finger, and device_id keeps only the last source. Rows for pins not
            // on this device are kept.
            foreach (var f in fps)
                c.Execute("INSERT INTO device_templates(pin, fid, size, valid, tmp, device_id, updated_at) VALUES (@pin, @fid, @size, @valid, @tmp, @dev, @now)\n" +
                          "ON CONFLICT(pin, fid) DO UPDATE SET size=@size, valid=@valid, tmp=@tmp, device_id=@dev, updated_at=@now",
                    new { pin = f.enrollNumber.ToString(), fid = f.fingerIndex, size = f.templateLength, valid = f.flag, tmp = f.templateData, dev = d.Id, now });
            foreach (var f in faces)
                c.Execute("INSERT INTO sample_faces(pin, idx, size, data, device_id, updated_at) VALUES (@pin, @idx, @size, @data, @dev, @now)\n" +
                          "ON CONFLICT(pin, idx) DO UPDATE SET size=@size, data=@data, device_id=@dev, updated_at=@now",
                    new { pin = f.enrollNumber.ToString(), idx = f.faceIndex, size = f.templateLength, data = f.templateData, dev = d.Id, now });
        }
        Audit("Download Sample", d, user, clientIp, $"{nUsers} user(s): {fps.Count} fingerprint(s), {faces.Count} face(s) saved");
        return $"Saved {fps.Count} fingerprint(s) and {faces.Count} face(s) of {nUsers} user(s) from {d.Name}.";
    }

    /// <summary>Upload Sample = write the working staff with their saved fingerprints + faces to a device.</summary>
    public static async Task<string> UploadSampleAsync(Device d, string user, string clientIp)
    {
        var staff = Repo.Employees(activeOnly: true);        // Working staff only
        if (d.IsAdms)
        {
            // ADMS: the device takes the queued commands when it next checks in.
            AdmsService.UploadUsers(d, staff, withFingerprints: true, user: user);
            Audit("Upload Sample", d, user, clientIp, $"ADMS: {staff.Count} staff queued with their saved fingerprints");
            return $"Sent {staff.Count} staff with their saved fingerprints to {d.Name} — it takes them when it next checks in.";
        }
        if (!await DeviceService.ProbeAsync(d)) throw new FitValidationException($"{d.Name} is not reachable.", 400);
        List<(string pin, int fid, int size, int valid, string tmp)> fps;
        List<(string pin, int idx, int size, string data)> faces;
        using (var c = Db.Open())
        {
            // SQLite returns integers as long, so they are narrowed to int for the device models.
            fps = c.Query<(string pin, long fid, long size, long valid, string tmp)>("SELECT pin, fid, size, valid, tmp FROM device_templates")
                .Select(x => (x.pin, (int)x.fid, (int)x.size, (int)x.valid, x.tmp)).ToList();
            faces = c.Query<(string pin, long idx, long size, string data)>("SELECT pin, idx, size, data FROM sample_faces")
                .Select(x => (x.pin, (int)x.idx, (int)x.size, x.data)).ToList();
        }
        // The key is the pin as text to match the stored pin column. Two working staff with the
        // same DevicePin make ToDictionary throw.
        var names = staff.ToDictionary(e => e.DevicePin.ToString(), e => e);   // samples only travel WITH their staff member
        fps = fps.Where(f => names.ContainsKey(f.pin)).ToList();
        faces = faces.Where(f => names.ContainsKey(f.pin)).ToList();
        // This stops with a 400 before the device is touched when there is nothing to send.
        if (fps.Count + faces.Count == 0) throw new FitValidationException("No saved samples for the working staff — use Download Sample from a device first.", 400);
        int nf = 0, nface = 0;
        await DeviceService.RunAsync(d, async s =>
        {
            var onDevice = await DeviceService.UsersByPinAsync(s);
            // Every user record is written before any template, with one write per pin however
            // many templates it has.
            foreach (var pin in fps.Select(f => f.pin).Concat(faces.Select(f => f.pin)).Distinct())
            {
                // The lookup cannot miss, because both lists were filtered to keys of names.
                var e = names[pin];
                // Write each staff member over their record on the device.
                await s.SetUserAsync(DeviceService.StaffEntry(e, onDevice.GetValueOrDefault(e.DevicePin)));
            }
            var templates = fps.Select(f => new StandaloneBridge.Models.FingerprintTemplate
                { enrollNumber = int.Parse(f.pin), fingerIndex = f.fid, templateData = f.tmp, templateLength = f.size, flag = f.valid }).ToList();
            // The returned list is counted as unwritten, e.g. 10 sent with 2 returned gives nf =
            // 8.
            if (templates.Count > 0) { nf = templates.Count - DeviceService.Unwrap(await s.SetFingerprintsAsync(templates), "Write fingerprints").Count; }
            // A failed face write is only left out of the count, not reported.
            foreach (var f in faces) if ((await s.SetFaceAsync(int.Parse(f.pin), f.idx, f.data)).ok) nface++;
            return true;
        });
        Audit("Upload Sample", d, user, clientIp, $"{nf} fingerprint(s), {nface} face(s) written");
        return $"Wrote {nf} fingerprint(s) and {nface} face(s) to {d.Name}.";
    }

    /// <summary>
    /// A device PIN's status in the local database: working, inactive, member or unassigned,
    /// with the person holding it.
    /// </summary>
    public static Func<long, (string status, string owner)> PinStatus()
    {
        var staff = Repo.Employees(activeOnly: false).GroupBy(e => e.DevicePin)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(e => e.Active).First());
        Dictionary<long, (string Name, bool Active)> members;            // non-staff users with a device PIN
        using (var c = Db.Open())
            members = c.Query<(long DevicePin, string Name, long Active)>("SELECT device_pin, name, active FROM fit_members WHERE device_pin IS NOT NULL")
                       .ToDictionary(m => m.DevicePin, m => (m.Name, m.Active != 0));
        // The returned function works on the data loaded at this moment, not on later changes.
        return pin =>
        {
            // Staff are checked before members, so a pin held by both reports the staff member.
            if (staff.TryGetValue(pin, out var e)) return (e.Active ? "working" : "inactive", e.Name);
            if (members.TryGetValue(pin, out var m)) return (m.Active ? "member" : "inactive", m.Name);
            return ("unassigned", null);
        };
    }

    /// <summary>
    /// Working staff and active members may never be deleted off a device; only inactive or
    /// unassigned PINs may. The pins are re-checked in the database HERE, not just on the lists
    /// the browser sent, so the rule cannot be bypassed by sending the request directly.
    /// </summary>
    public static void RequireDeletable(IEnumerable<long> pins)
    {
        var status = PinStatus();
        // Inactive staff, inactive members and unassigned pins pass; only "working" and "member"
        // block.
        var blocked = pins.Distinct().Select(p => (pin: p, s: status(p)))
            .Where(x => x.s.status is "working" or "member")
            .ToList();
        if (blocked.Count == 0) return;
        throw new FitValidationException(
            "Working staff cannot be deleted from a device: " +
            string.Join(", ", blocked.Take(8).Select(x => $"{x.s.owner} (ID {x.pin})")) +
            (blocked.Count > 8 ? $" and {blocked.Count - 8} more" : "") +
            ". Set them Not working first.", 400);
    }

    /// <summary>
    /// Auto clean: called when an employee's status is set to Not working. The person is removed
    /// from every active device. Returns one line per device so the save screens show what was removed.
    /// </summary>
    public static async Task<List<Removal>> RemoveStaffAsync(Employee e, string user, string clientIp)
    {
        if (e.Active) throw new FitValidationException($"{e.Name} is still Working — set the status to Not working and save first.", 400);
        // This can still block an inactive employee when the same pin belongs to an active
        // employee or an active member.
        RequireDeletable(new[] { e.DevicePin });                 // defends the automatic path too
        var active = Repo.Devices().Where(d => d.Active).ToList();
        // With no active device this throws and nothing is removed or audited.
        if (active.Count == 0) throw new FitValidationException("There is no active device.", 400);
        var results = new List<Removal>();
        var who = $"{e.Name} (ID {e.DevicePin}) set Not working";
        // RemoveFromAsync never throws, so one failing device does not stop the others, and every
        // device gets an audit row.
        foreach (var d in active)
        {
            var (ok, msg) = await RemoveFromAsync(d, e.DevicePin, user);
            Audit("Delete Users", d, user, clientIp, who + ": " + (ok ? msg : "NOT deleted — " + msg));
            results.Add(new Removal(d.Name, ok, msg));
        }
        return results;
    }

    public sealed record Removal(string Device, bool Ok, string Message);

    private static async Task<(bool ok, string msg)> RemoveFromAsync(Device d, long pin, string user)
    {
        // Any exception becomes (false, message).
        try
        {
            if (d.IsAdms)
            {
                AdmsService.Action(d, "delete-user", user, pin.ToString());
                // Queuing counts as success even though the device has not run the delete yet.
                return (true, "Delete command sent; the device runs it when it next checks in.");
            }
            // A device that is enrolling is skipped and reported as not removed.
            if (FitDeviceSync.IsEnrolling(d.Id)) return (false, "The device is enrolling someone.");
            if (!await DeviceService.ProbeAsync(d)) return (false, "The device is not reachable.");
            // A pin already absent counts as success without a delete call.
            if ((await DeviceService.GetUsersAsync(d)).All(u => u.enrollNumber != pin))
                return (true, "Was not on this device.");
            var (_, errs) = await DeviceService.DeleteUsersAsync(d, new[] { pin });
            return errs.Count == 0 ? (true, "Deleted.") : (false, string.Join("; ", errs));
        }
        catch (Exception x) { return (false, x.Message); }
    }

    /// <summary>Delete users off a device: removes the user record, fingerprints and face.</summary>
    public static async Task<string> DeleteUsersAsync(Device d, List<long> pins, string user, string clientIp)
    {
        // Duplicates are removed before the empty check and the counts.
        pins = pins.Distinct().ToList();
        if (pins.Count == 0) throw new FitValidationException("Tick the users to delete.", 400);
        RequireDeletable(pins);          // working staff may never be deleted — even via a direct request
        // The audit detail lists at most 40 pins, e.g. 45 pins give the first 40 followed by ",…".
        var list = string.Join(",", pins.Take(40)) + (pins.Count > 40 ? ",…" : "");
        if (d.IsAdms)
        {
            // One queued command is sent per pin.
            foreach (var pin in pins) AdmsService.Action(d, "delete-user", user, pin.ToString());
            Audit("Delete Users", d, user, clientIp, $"ADMS: {pins.Count} user(s) queued [{list}]");
            return $"Delete command for {pins.Count} user(s) sent to {d.Name}.";
        }
        var (done, fails) = await DeviceService.DeleteUsersAsync(d, pins);
        // At most five failure messages are recorded, in the audit row and in the reply.
        Audit("Delete Users", d, user, clientIp, $"{done} of {pins.Count} user(s) deleted [{list}]{(fails.Count > 0 ? " — failed: " + string.Join("; ", fails.Take(5)) : "")}");
        return $"Deleted {done} of {pins.Count} user(s) from {d.Name}." + (fails.Count > 0 ? " Failed: " + string.Join("; ", fails.Take(5)) : "");
    }

    /// <summary>Clear Admin = none of the device's users is a device administrator any more (port-4370 devices).</summary>
    public static async Task<string> ClearAdminAsync(Device d, string user, string clientIp)
    {
        // ADMS devices are refused outright, since this command goes only to devices read on port
        // 4370.
        if (d.IsAdms) throw new FitValidationException($"{d.Name} is an ADMS device — Clear Admin works only for devices read on port 4370.", 400);
        if (!await DeviceService.ProbeAsync(d)) throw new FitValidationException($"{d.Name} is not reachable.", 400);
        await DeviceService.RunAsync(d, async s => DeviceService.Unwrap(await s.ClearAdminAsync(), "Clear administrators"));
        Audit("Clear Admin", d, user, clientIp, "Device administrators set back to normal users");
        return $"Administrators cleared on {d.Name} — anyone can open its menu now.";
    }
}
