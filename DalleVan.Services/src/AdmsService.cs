using System.Globalization;
using Dapper;
using DalleVan.Core;
using DalleVan.Data;

namespace DalleVan.Services;

/// <summary>
/// Talks to ADMS devices, which call us — we never call them. The device asks
/// "GET OPTION FROM" for settings and a queue of commands, uploads its logs raw,
/// and we answer each request with either "OK" or one command. So a device can
/// only be reached the moment it is asking.
/// </summary>
public static class AdmsService
{
    // The schema's datetimes are local time with no offset - a device has no way
    // to know what time it is, so it sends its own clock and we store it as it
    // stands. One format everywhere keeps SQLite's string comparisons working.
    private static string Now() => Fmt.ToDb(DateTime.Now);
    private static string ZkTime(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    public static AdmsSettings SaveSettings(AdmsSettings s)
    {
        // An extra port of null means only the main port; 0 is rejected.
        if (s.ExtraPort is { } p && (p < 1 || p > 65535)) throw new FitValidationException("The extra port must be 1 – 65535 (empty = only the main port).");
        // The range −720 to 840 minutes covers UTC−12 to UTC+14.
        if (s.TimeZone is < -720 or > 840) throw new FitValidationException("Time zone must be in minutes from UTC (Nepal = 345).");
        Repo.SetSetting("adms_enabled", s.Enabled ? "1" : "0");
        Repo.SetSetting("adms_auto_register", s.AutoRegister ? "1" : "0");
        Repo.SetSetting("adms_port", s.ExtraPort is { } e ? e.ToString() : "");
        Repo.SetSetting("adms_timezone", s.TimeZone.ToString());
        AppLog.Info($"ADMS settings saved (enabled {s.Enabled}, auto-register {s.AutoRegister}, extra port {s.ExtraPort})");
        // Settings are re-read so the caller sees exactly what was stored.
        return AdmsSettings.Load();
    }

    // ---- one request, one table -----------------------------------------
    /// <summary>
    /// Finds the device a request came from, creating it if it is new —
    /// but NEVER for a device that isn't one of ours.
    ///
    /// The serial number comes straight off the wire, and without this check anyone on the
    /// network could send any string as a serial number and get a row added to the
    /// Devices page. So a number we've never heard of is referred to the licence server
    /// before it becomes a device.
    /// </summary>
    public static async Task<Device?> TouchAsync(string sn, string ip, string? firmware = null)
    {
        bool known;
        using (var c = Db.Open())
            known = c.ExecuteScalar<long>("SELECT COUNT(*) FROM devices WHERE serial_number=@sn COLLATE NOCASE", new { sn }) > 0;
        // An unknown number goes to the licence server, and the answer is kept so a device
        // asking every minute doesn't cost a call each time.
        if (!known && await VerifySerialCachedAsync(sn) != SerialCheck.Compatible) return null;
        return Touch(sn, ip, firmware, allowNew: true);
    }

    private static async Task<SerialCheck> VerifySerialCachedAsync(string sn)
    {
        // Cached holds the expiry time, not the time it was stored.
        if (SerialCache.TryGetValue(sn, out var hit) && hit.Cached > DateTime.Now) return hit.Check;
        var check = await DeviceSerialCheck.VerifyAsync(sn);
        // A definite answer is kept longer than "couldn't reach the licence server": a device with
        // no licence backend would otherwise cost one outbound call a minute, forever.
        var keep = check switch { SerialCheck.Compatible => TimeSpan.FromHours(1), SerialCheck.NotRegistered => TimeSpan.FromMinutes(15), _ => TimeSpan.FromMinutes(2) };
        // Compatible is kept one hour, NotRegistered fifteen minutes, anything else two minutes. A
        // later answer replaces the earlier one.
        SerialCache[sn] = (check, DateTime.Now + keep);
        if (check != SerialCheck.Compatible)
            AppLog.Info($"ADMS: device {sn} " + (check == SerialCheck.NotRegistered
                ? "refused — serial number is not registered on the licence server" : "refused for now — licence server not reachable to verify its serial number"));
        return check;
    }

    private static Device? Touch(string sn, string ip, string? firmware, bool allowNew)
    {
        Device? d;
        long newId;
        // Gate makes the select-then-insert for one serial a single step among requests in this
        // process, so two first requests from a new device add one row.
        lock (Gate) using (var c = Db.Open())
        {
            d = c.QueryFirstOrDefault<Device>("SELECT * FROM devices WHERE serial_number=@sn COLLATE NOCASE", new { sn });
            if (d is null)
            {
                if (!allowNew) return null;                       // never seen a push from it, not one of ours
                var auto = AdmsSettings.Load().AutoRegister;
                newId = c.ExecuteScalar<long>(@"INSERT INTO devices(name, ip, port, active, mode, serial_number, last_sync_status)
VALUES (@name, @ip, 0, @active, 'ADMS', @sn, @status) RETURNING id",
                    new { name = "Device " + sn, ip, active = auto ? 1 : 0, sn,
                          status = auto ? "Connected automatically (ADMS)" : "Waiting for approval — tick Active to accept it" });
                AppLog.Info($"ADMS: new device {sn} from {ip} ({(auto ? "added" : "waiting for approval")})");
                // Read back after the insert so the columns the INSERT leaves to the schema are
                // filled in.
                d = c.QueryFirst<Device>("SELECT * FROM devices WHERE id=@id", new { id = newId });
            }
            else if (!d.IsAdms) return d;                   // a Realtime/SDK device hitting this port ignores what we answer
            // COALESCE keeps the stored firmware when the request carries none.
            c.Execute(@"UPDATE devices SET ip=@ip, last_seen_at=@now, link_status='Online', last_check_at=@now,
    firmware=COALESCE(@firmware, firmware) WHERE id=@Id",
                new { ip, now = Now(), firmware, d.Id });
        }
        // An unapproved device is remembered but not served until the operator ticks Active.
        return d.Active ? d : null;
    }

    /// <summary>
    /// The device stops pushing the moment it loses the network — still saying Online
    /// two days later would be wrong. One UPDATE; nothing here writes attendance rows.
    /// </summary>
    public static void MarkStale()
    {
        using var c = Db.Open();
        // Two minutes without a request marks a device Offline. Inactive devices and non-ADMS
        // devices are left alone.
        c.Execute(@"UPDATE devices SET link_status='Offline', last_check_at=@now
WHERE mode='ADMS' AND active=1 AND (last_seen_at IS NULL OR last_seen_at < @cut)",
            new { now = Now(), cut = Fmt.ToDb(DateTime.Now.AddMinutes(-2)) });
    }

    // ---- talking to the device ------------------------------------------
    public static string Handshake(Device d)
    {
        // Queue cleanup happens first, so the commands fetched after this handshake are already
        // deduplicated and requeued.
        DedupePending(d.Id);
        var s = AdmsSettings.Load();
        // A missing stamp is sent as "None". The trailing empty entry makes the reply end in CRLF.
        const string crlf = "\r\n";
        // "ATTLOGStamp" tells the device where we left off, so a reconnect after
        // downtime resumes where it stopped and a fresh device sends its whole log.
        var lines = new[]
        {
            $"GET OPTION FROM: {d.SerialNumber}",
            "ATTLOGStamp=" + (string.IsNullOrEmpty(d.AdmsStamp) ? "None" : d.AdmsStamp),
            "OPERLOGStamp=0", "BIODATAStamp=0", "ATTPHOTOStamp=0", "IDCARDStamp=0", "ERRORLOGStamp=0",
            "ErrorDelay=60", "Delay=5", $"TimeZone={s.TimeZone}",
            "transTimes=00:00;14:05", "TransInterval=1", "TransFlag=1111000000",
            "Realtime=1", "Encrypt=None", "ServerVer=2.4.1", "PushProtVer=2.4.1",
            "SupportPing=1", $"Date={DateTime.UtcNow:R}", ""
        };
        return string.Join(crlf, lines);
    }

    /// <summary>
    /// What the device's next command request gets back — "OK" when nothing is queued,
    /// so an idle poll is one cheap response. The command stays "Sent" until the device
    /// reports "Return" on /iclock/devicecmd; a lost POST must not lose the command.
    /// </summary>
    public static string NextCommand(Device d)
    {
        using var c = Db.Open();
        // Lowest id first, one command per poll, so commands run in the order they were queued.
        var next = c.QueryFirstOrDefault<DeviceCommand>(
            "SELECT * FROM device_commands WHERE device_id=@Id AND status='Pending' ORDER BY id LIMIT 1", d);
        if (next is null) return "OK";
        // The command is marked Sent before the device has it. If no Return arrives within ten
        // minutes, DedupePending puts it back to Pending and it is served again.
        c.Execute("UPDATE device_commands SET status='Sent', sent_at=@now WHERE id=@Id", new { now = Now(), next.Id });
        // The id goes out as "C:id:" and comes back as ID= or CmdID= on devicecmd.
        return $"C:{next.Id}:{next.Command}";
    }

    /// <summary>Body of a /iclock/devicecmd POST: "ID=13&Return=0&CMD=DATA" per line.</summary>
    public static void CommandResults(Device d, string body)
    {
        using var c = Db.Open();
        // Removing \r lets CRLF and LF bodies split the same way.
        foreach (var line in body.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = KeyValues(line, '&');
            if (!(kv.TryGetValue("ID", out var id) || kv.TryGetValue("CmdID", out id))) continue;
            if (!long.TryParse(id, out var cmdId)) continue;
            int? ret = kv.TryGetValue("Return", out var r) && int.TryParse(r, out var rv) ? rv : null;
            // device_id is in the WHERE, so a device can only close its own commands. A negative
            // Return means Failed; zero, positive or missing means Done. The stored result is cut
            // to 500 characters.
            c.Execute("UPDATE device_commands SET status=@st, return_code=@ret, result=@res, done_at=@now WHERE id=@id AND device_id=@dev",
                new { st = ret is not null && ret < 0 ? "Failed" : "Done", ret, res = Trim(line, 500), now = Now(), id = cmdId, dev = d.Id });
        }
        // Device counts can arrive inside a command result, not only in an INFO push.
        if (body.Contains("UserCount") || body.Contains("FPCount")) SaveInfo(c, d, body);
    }

    /// <summary>Body of a /iclock/cdata POST: punches, users, fingerprints and faces, one per line.</summary>
    public static string Data(Device d, string table, string? stamp, string body)
    {
        var lines = body.Replace("\r", "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        int logs = 0, added = 0, users = 0, fps = 0;
        using var c = Db.Open();

        var punches = new List<Punch>();
        foreach (var line in lines)
        {
            var up = line.ToUpperInvariant();
            // "USER" also matches "USERPIC", and line[4..] drops just those four letters. The test
            // order matters: USER and FP come before the fall-through to ATTLOG.
            if (up.StartsWith("USER"))                          // "USER USER_PIN=…" and the "USERPIC." variant
            {
                var kv = KeyValues(line[4..].Trim(), '\t');
                SaveUser(c, d, kv); users++;
                if (kv.ContainsKey("Expires") || kv.ContainsKey("EndDatetime") || kv.ContainsKey("Disable"))
                    AppLog.Info($"ADMS {d.SerialNumber} user {kv.GetValueOrDefault("PIN")}: " +
                        string.Join(" ", kv.Where(x => x.Key is not ("Name" or "Passwd")).Select(x => x.Key + "=" + x.Value)));
            }
            else if (up.StartsWith("FP"))                        // "FP PIN=…" / "FPTMP PIN=…"
            {
                if (SaveTemplate(c, d, KeyValues(line.StartsWith("FP ") ? line[3..] : up.StartsWith("FPTMP ") ? line[6..] : line, '\t'))) fps++;
            }
            else if (up.StartsWith("BIODATA") || up.StartsWith("BIOPHOTO"))
            {
                var rest = line[(line.IndexOf(' ') + 1)..];
                SaveFace(c, d, KeyValues(rest, '\t'), rest, isBiodata: up.StartsWith("BIODATA"));
            }
            else if (line.StartsWith('~') || up.StartsWith("OPLOG") || up.StartsWith("CARD")) continue;
            else
            {
                // Any line not claimed above is tried as a punch; a line that doesn't parse is
                // dropped silently.
                var p = ParseAttlog(line);
                if (p is null) continue;
                p.DeviceId = d.Id;
                punches.Add(p);
            }
        }
        if (punches.Count > 0)
        {
            logs = punches.Count;
            // logs counts parsed lines and added is what InsertPunches returns. The status and log
            // report the second as new.
            added = Repo.InsertPunches(punches);
            // The stamp is saved only when it is non-empty and not "9999"; otherwise COALESCE
            // keeps the old one. It only moves when this push held parsed punches, so the next
            // handshake resumes from the last batch that was stored.
            c.Execute(@"UPDATE devices SET log_count = log_count + @added, adms_stamp = COALESCE(@stamp, adms_stamp),
    last_sync_at=@now, last_sync_status=@status WHERE id=@Id",
                new { added, stamp = stamp is { Length: > 0 } and not "9999" ? stamp : null, now = Now(),
                      status = $"OK — {logs} log(s) pushed, {added} new (ADMS)", d.Id });
            AppLog.Info($"ADMS {d.SerialNumber}: {logs} log(s), {added} new");
        }
        // "INFO" comes back as '~Name=…' pairs instead of a table.
        if (lines.Any(l => l.StartsWith('~'))) SaveInfo(c, d, body);
        if (users > 0) AppLog.Info($"ADMS {d.SerialNumber}: {users} user row(s), {fps} fingerprint(s)");
        // Answer with what the device expects per table.
        return string.Equals(table, "ATTLOG", StringComparison.OrdinalIgnoreCase) ? $"OK: {logs}" : "OK";
    }

    /// <summary>"ATTLOG 30&#9;2026-07-13 09:01:22&#9;0&#9;15…" → one punch. Tab-separated, fixed order.</summary>
    public static Punch? ParseAttlog(string line)
    {
        // "ATTLOG\t" is seven characters; a line without that prefix is parsed as it stands.
        var body = line.StartsWith("ATTLOG\t", StringComparison.OrdinalIgnoreCase) ? line[7..] : line;
        var f = body.Split('\t');
        // The PIN must be numeric and there must be at least a PIN and a time.
        if (f.Length < 2 || !long.TryParse(f[0].Trim(), out var pin)) return null;
        if (!DateTime.TryParseExact(f[1].Trim(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)) return null;
        // Field order is pin, time, in/out, verify. "30\t…\t0\t15" gives pin 30, InOutMode 0 and
        // VerifyMode 15. A missing or non-numeric field becomes null.
        return new Punch
        {
            DevicePin = pin, PunchTime = Fmt.ToDb(dt), Source = "device",
            VerifyMode = f.Length > 3 && int.TryParse(f[3], out var vm) ? vm : null,
            InOutMode = f.Length > 2 && int.TryParse(f[2], out var io) ? io : null,
        };
    }

    /// <summary>Keep every device's own notion of one area's people in step with its siblings.</summary>
    private static void SaveUser(System.Data.IDbConnection c, Device d, Dictionary<string, string> kv)
    {
        if (!kv.TryGetValue("PIN", out var pin) || pin.Length == 0) return;
        var u = new
        {
            dev = d.Id, pin, name = kv.GetValueOrDefault("Name"),
            pri = int.TryParse(kv.GetValueOrDefault("Pri"), out var pv) ? pv : 0,
            card = kv.GetValueOrDefault("Card") is { Length: > 0 } and not "0" ? kv["Card"] : null,
            pw = kv.GetValueOrDefault("Passwd"),
            fp = int.TryParse(kv.GetValueOrDefault("FPCount"), out var fpc) ? fpc : (int?)null,
            face = int.TryParse(kv.GetValueOrDefault("FaceCount"), out var fac) ? fac : (int?)null,
            now = Now()
        };
        c.Execute(@"INSERT INTO device_users(device_id, pin, name, privilege, card, password, fp_count, face_count, updated_at)
VALUES (@dev, @pin, @name, @pri, @card, @pw, @fp, @face, @now)
ON CONFLICT(device_id, pin) DO UPDATE SET name=@name, privilege=@pri, card=@card, password=@pw,
    fp_count=COALESCE(@fp, fp_count), face_count=COALESCE(@face, face_count), updated_at=@now", u);

        // Area sync: the same person on every device of the area.
        foreach (var sib in AreaSiblings(c, d))
        {
            // Only when the user actually changed — a device re-sends its whole user
            // list on some events, and unconditional queuing multiplied commands x devices.
            var row = c.Query<(string name, long pri, string? card, string? pw)>(
                "SELECT name, privilege, card, password FROM device_users WHERE device_id=@sid AND pin=@pin",
                new { sid = sib.Id, pin }).ToList();
            // No row on the sibling (Count 0) counts as a change. Otherwise only name, privilege,
            // card and password are compared, so a change in finger or face counts alone queues
            // nothing.
            if (row.Count != 1 || row[0].name != u.name || row[0].pri != u.pri || row[0].card != u.card || row[0].pw != u.pw)
            {
                Queue(c, sib.Id, "DATA UPDATE USERINFO " + UserLine(pin, u.name, u.pri, u.pw, u.card), $"Copy user {pin} from {d.Name}", "area sync");
                // The sibling's row is written as soon as the command is queued, before the device
                // confirms it. The next full resend then compares equal and queues nothing.
                c.Execute(@"INSERT INTO device_users(device_id, pin, name, privilege, card, password, updated_at)
VALUES (@sid, @pin, @name, @pri, @card, @pw, @now)
ON CONFLICT(device_id, pin) DO UPDATE SET name=@name, privilege=@pri, card=@card, password=@pw, updated_at=@now",
                    new { sid = sib.Id, u.pin, u.name, u.pri, u.card, u.pw, u.now });
            }
        }
    }

    /// <summary>
    /// A live-enrolled face: "BIODATA Pin=48 No=0 Index=3 Type=9 Tmp=&lt;base64&gt;" or
    /// "BIOPHOTO PIN=48 Type=2 Size=…". PIN and Tmp arrive in the same line, so nothing waits.
    /// </summary>
    private static void SaveFace(System.Data.IDbConnection c, Device d, Dictionary<string, string> kv, string raw, bool isBiodata)
    {
        var pin = kv.GetValueOrDefault("Pin") ?? kv.GetValueOrDefault("PIN");
        // A face line with no Pin/PIN is ignored entirely.
        if (string.IsNullOrEmpty(pin)) return;
        // BIODATA carries the usable face data; BIOPHOTO only an image.
        if (isBiodata && kv.TryGetValue("Tmp", out var tmp) && tmp.Length > 0 && int.TryParse(kv.GetValueOrDefault("Type"), out var type))
            c.Execute(@"INSERT INTO device_biodata(pin, type, no, idx, data, device_id, updated_at)
VALUES (@pin, @type, @no, @idx, @raw, @Id, @now)
ON CONFLICT(pin, type, no, idx) DO UPDATE SET data=@raw, device_id=@Id, updated_at=@now",
                new { pin, type, no = int.TryParse(kv.GetValueOrDefault("No"), out var n) ? n : 0,
                      idx = int.TryParse(kv.GetValueOrDefault("Index"), out var x) ? x : 0, raw, d.Id, now = Now() });
        // Only Type 2 or 9 marks a face as enrolled. MAX keeps a higher count already stored and
        // never lowers it.
        if (kv.GetValueOrDefault("Type") is not ("2" or "9"))
            return;                                                          // a photo is no reason to claim a face is enrolled
        c.Execute(@"INSERT INTO device_users(device_id, pin, face_count, updated_at) VALUES (@Id, @pin, 1, @now)
ON CONFLICT(device_id, pin) DO UPDATE SET face_count = MAX(COALESCE(face_count, 0), 1), updated_at=@now",
            new { d.Id, pin, now = Now() });
    }

    private static bool SaveTemplate(System.Data.IDbConnection c, Device d, Dictionary<string, string> kv)
    {
        var pin = kv.GetValueOrDefault("PIN") ?? kv.GetValueOrDefault("FP PIN");
        if (string.IsNullOrEmpty(pin) || !kv.TryGetValue("TMP", out var tmp) || tmp.Length == 0) return false;
        // Defaults apply when a field is missing or unreadable: FID 0, Size 0, Valid 1.
        var fid = int.TryParse(kv.GetValueOrDefault("FID"), out var f) ? f : 0;
        var size = int.TryParse(kv.GetValueOrDefault("Size"), out var s) ? s : 0;
        var valid = int.TryParse(kv.GetValueOrDefault("Valid"), out var v) ? v : 1;
        // A device re-sends its whole fingerprint set on every (re)connect — without this
        // check, every push re-queued a copy to every sibling device.
        if (c.ExecuteScalar<string?>("SELECT tmp FROM device_templates WHERE pin=@pin AND fid=@fid", new { pin, fid }) == tmp) return false;
        c.Execute(@"INSERT INTO device_templates(pin, fid, size, valid, tmp, device_id, updated_at)
VALUES (@pin, @fid, @size, @valid, @tmp, @dev, @now)
ON CONFLICT(pin, fid) DO UPDATE SET size=@size, valid=@valid, tmp=@tmp, device_id=@dev, updated_at=@now",
            new { pin, fid, size, valid, tmp, dev = d.Id, now = Now() });

        // Area sync: a fingerprint enrolled anywhere is queued to every sibling once.
        foreach (var sib in AreaSiblings(c, d))
            Queue(c, sib.Id, FingerLine(pin, fid, size, valid, tmp), $"Copy fingerprint {pin}/{fid} from {d.Name}", "area sync");
        return true;
    }

    private static List<Device> AreaSiblings(System.Data.IDbConnection c, Device d)
    {
        // No area, an unknown area, or auto_sync other than 1 all give no siblings. ExecuteScalar
        // returns 0 when there is no row.
        if (d.AreaId is not { } area) return new List<Device>();
        if (c.ExecuteScalar<int>("SELECT auto_sync FROM areas WHERE id=@area", new { area }) != 1) return new List<Device>();
        // Siblings are only other active ADMS devices, never the sender itself.
        return c.Query<Device>("SELECT * FROM devices WHERE area_id=@area AND id<>@Id AND active=1 AND mode='ADMS'",
            new { area, d.Id }).ToList();
    }

    /// <summary>"INFO" answers "~DeviceName=…,UserCount=…,FWVersion=…" lines on this port.</summary>
    private static void SaveInfo(System.Data.IDbConnection c, Device d, string body)
    {
        var info = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Splitting on newline, comma and '&' reads both "~A=1,B=2" and "A=1&B=2".
        foreach (var line in body.Replace("\r", "").Split('\n', ',', '&'))
        {
            var t = line.Trim().TrimStart('~');
            var i = t.IndexOf('=');
            if (i > 0) info[t[..i].Trim()] = t[(i + 1)..].Trim();
        }

        int? N(string k) => info.TryGetValue(k, out var v) && int.TryParse(v, out var n) ? n : null;
        // A missing or non-numeric count leaves the stored value alone.
        c.Execute(@"UPDATE devices SET user_count=COALESCE(@u, user_count), fp_count=COALESCE(@f, fp_count),
    face_count=COALESCE(@fc, face_count), firmware=COALESCE(@fw, firmware) WHERE id=@Id",
            new { u = N("UserCount"), f = N("FPCount"), fc = N("FaceCount"), fw = info.GetValueOrDefault("FWVersion") ?? info.GetValueOrDefault("FirmVer"), d.Id });
    }

    // ---- commands queue -------------------------------------------------
    private static long Queue(System.Data.IDbConnection c, long deviceId, string command, string title, string user) =>
        c.ExecuteScalar<long>("INSERT INTO device_commands(device_id, command, title, created_by) VALUES (@deviceId, @command, @title, @user) RETURNING id",
            new { deviceId, command, title, user });

    /// <summary>Queue one command for one ADMS device.</summary>
    public static long Queue(long deviceId, string command, string title, string user)
    {
        var d = AdmsDevice(deviceId);
        if (string.IsNullOrWhiteSpace(command)) throw new FitValidationException("The command is empty.");
        using var c = Db.Open();
        return Queue(c, d.Id, command.Trim(), title, user);
    }

    /// <summary>Active ADMS devices a command goes to — one of them, or every one in an area.</summary>
    public static List<Device> Targets(long? deviceId, long? areaId)
    {
        // A device id wins over an area, and a single device is not checked for Active.
        if (deviceId is { } id) return [AdmsDevice(id)];
        if (areaId is { } area)
        {
            var l = Repo.Devices().Where(d => d.IsAdms && d.Active && d.AreaId == area).ToList();
            if (l.Count == 0) throw new FitValidationException("No active ADMS device is in that area.");
            return l;
        }
        throw new FitValidationException("Choose a device or an area.");
    }

    private static Device AdmsDevice(long id)
    {
        var d = Repo.Devices().FirstOrDefault(x => x.Id == id) ?? throw new FitValidationException("Device not found.", 404);
        if (!d.IsAdms) throw new FitValidationException($"{d.Name} is a 4370 (SDK) device — this works only for ADMS devices.");
        return d;
    }

    /// <summary>
    /// Management actions for an ADMS device, queued as the device's own ADMS commands.
    /// </summary>
    public static int Action(Device d, string action, string user, string? arg = null)
    {
        using var c = Db.Open();
        int n = 0;
        void Q(string cmd, string title) { Queue(c, d.Id, cmd, title, user); n++; }
        // ADMS devices read these as local time.
        switch (action)
        {
            case "all-logs":                              // resend everything: a new destination, or a device out of step
                // With the stamp cleared, the next handshake sends "None" and the device starts
                // its log from the beginning.
                c.Execute("UPDATE devices SET adms_stamp=NULL WHERE id=@Id", d);
                Q("RELOAD OPTIONS", "Reload options (resend all logs)");
                // EndTime is one day ahead, so punches from a device clock running fast still fall
                // inside the range.
                Q("DATA QUERY ATTLOG StartTime=2000-01-01 00:00:00\tEndTime=" + ZkTime(DateTime.Now.AddDays(1)), "Download all logs");
                break;
            case "users":
                Q("CHECK", "Read device info");
                Q("DATA QUERY USERINFO", "Download users");
                Q("RELOAD OPTIONS", "Resend fingerprints");
                break;
            case "info":
                Q("CHECK", "Read device info");
                Q("INFO", "Device information");
                break;
            case "time": Q("SETTIME " + ZkTime(DateTime.Now), "Set clock to server time"); break;
            case "reboot": Q("REBOOT", "Restart device"); break;
            case "unlock": Q("AC_UNLOCK", "Open door"); break;
            case "clear-logs": Q("CLEAR LOG", "Clear attendance logs on device"); break;
            case "clear-data": Q("CLEAR DATA", "Clear ALL data on device"); break;        // also in AdmsService.RiskyCommands
            case "enroll-fp":                             // runs on the device, not here: the scanner is at THAT reader
            {
                // The arg is "pin:fid". "48:3" enrolls FID 3 for 48, while "48:12" or "48" uses
                // FID 0. Only 0 to 9 is kept.
                var x = (arg ?? "").Split(':');
                if (!long.TryParse(x[0], out var pin)) throw new FitValidationException("Enter the Device ID to enroll.");
                var fid = x.Length > 1 && int.TryParse(x[1], out var f) && f is >= 0 and <= 9 ? f : 0;
                Q($"ENROLL_FP PIN={pin}\tFID={fid}\tRETRY=3\tOVERWRITE=1", $"Enroll fingerprint {fid} for {pin} (on the device)");
                break;
            }
            case "delete-user":
                if (!long.TryParse(arg, out var p)) throw new FitValidationException("Enter the Device ID to delete.");
                Q($"DATA DELETE USERINFO PIN={p}", $"Delete user {p}");
                // The local row goes at once, before the device confirms the delete.
                c.Execute("DELETE FROM device_users WHERE device_id=@Id AND pin=@p", new { d.Id, p = p.ToString() });
                break;
            default: throw new FitValidationException($"Unknown action.");
        }
        AppLog.Info($"ADMS {d.Name}: '{action}' queued ({n} command(s)) by {user}");
        return n;
    }

    /// <summary>
    /// Upload staff + fingerprints to an ADMS device — there is no SDK call, so the
    /// device is told "DATA UPDATE USERINFO …" and pulls them in. One command per person.
    /// </summary>
    public static int UploadUsers(Device d, IEnumerable<Employee> staff, bool withFingerprints, string user)
    {
        using var c = Db.Open();
        int n = 0;
        // All templates from every device are loaded once and grouped by PIN. A PIN with none
        // yields an empty group.
        var templates = withFingerprints
            ? c.Query<(string pin, long fid, long size, long valid, string tmp)>("SELECT pin, fid, size, valid, tmp FROM device_templates").ToLookup(t => t.pin)
            : null;
        foreach (var e in staff)
        {
            var pin = e.DevicePin.ToString();
            // Without a row for this device, the tuple defaults to privilege 0 with no password or
            // card.
            var u = c.QueryFirstOrDefault<(long pri, string? pw, string? card)>(
                "SELECT privilege, password, card FROM device_users WHERE device_id=@Id AND pin=@pin", new { d.Id, pin });
            Queue(c, d.Id, "DATA UPDATE USERINFO " + UserLine(pin, e.Name, u.pri, u.pw, u.card), $"Upload {e.Name} ({pin})", user);
            n++;
            if (templates is not null)
                foreach (var t in templates[pin])
                {
                    Queue(c, d.Id, $"DATA UPDATE FINGERTMP PIN={pin}\tFID={t.fid}\tSize={t.size}\tValid={t.valid}\tTMP={t.tmp}", $"Upload fingerprint {pin}/{t.fid}", user);
                    n++;
                }
        }
        AppLog.Info($"ADMS {d.Name}: {n} upload command(s) queued by {user}");
        return n;
    }

    /// <summary>"PIN=30	Name=…	Pri=0	Passwd=	Card=	…" — the part after "DATA UPDATE USERINFO ".</summary>
    private static string UserLine(string pin, string name, long pri, string? pw, string? card) =>
        $"PIN={pin}\tName={Clean(name)}\tPri={pri}\tPasswd={pw ?? ""}\tCard={card ?? ""}\tGrp=1\tTZ=0000000000000000\tVerify=0";

    /// <summary>Like UserLine, but the person stops working after a date (inclusive).</summary>
    public static string UserLineWithValidity(string pin, string name, long pri, string? pw, string? card, DateOnly? validUntil) =>
        UserLine(pin, name, pri, pw, card) + (validUntil is { } d
            ? $"\tExpires=1\tStartDatetime=2000-01-01 00:00:00\tEndDatetime={d:yyyy-MM-dd} 23:59:00"
            : "\tExpires=0\tStartDatetime=2000-01-01 00:00:00\tEndDatetime=2099-12-31 23:59:00");

    /// <summary>"DATA UPDATE FINGERTMP PIN=30	FID=1	Size=…	Valid=1	TMP=…" — the template is device-made, pass it through.</summary>
    public static string FingerLine(string pin, long fid, long size, long valid, string tmp) =>
        $"DATA UPDATE FINGERTMP PIN={pin}\tFID={fid}\tSize={size}\tValid={valid}\tTMP={tmp}";

    private static string Clean(string s)
    {
        // Tabs and line breaks would split the tab-separated command line. Names are cut to 24
        // characters, and null becomes empty.
        var t = (s ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " ").Trim();
        return t.Length <= 24 ? t : t[..24];
    }

    // ---- reads ----------------------------------------------------------
    public static List<DeviceCommand> Commands(long? deviceId, int limit = 300)
    {
        using var c = Db.Open();
        return c.Query<DeviceCommand>(@"SELECT k.*, d.name AS device_name FROM device_commands k JOIN devices d ON d.id = k.device_id
WHERE (@deviceId IS NULL OR k.device_id=@deviceId) ORDER BY k.id DESC LIMIT @limit", new { deviceId, limit }).ToList();
    }

    /// <summary>Cancel a command that has not reached the device yet.</summary>
    public static int CancelPending(long? deviceId, long? commandId)
    {
        using var c = Db.Open();
        // With both ids null, every pending command on every device is cancelled. Only Pending
        // rows change.
        return c.Execute(@"UPDATE device_commands SET status='Cancelled', done_at=@now
WHERE status='Pending' AND (@deviceId IS NULL OR device_id=@deviceId) AND (@commandId IS NULL OR id=@commandId)",
            new { deviceId, commandId, now = Now() });
    }

    /// <summary>
    /// Collapses duplicate pending commands, then puts back in the queue what was sent
    /// ten minutes ago and never answered. Checked from the handshake, so it needs no
    /// timer of its own.
    /// </summary>
    private static void DedupePending(long deviceId)
    {
        // For each identical command text, only the lowest pending id survives.
        using var c = Db.Open();
        // The same command queued more than once while still waiting — keep the first.
        c.Execute(@"UPDATE device_commands SET status='Cancelled', result='duplicate' WHERE device_id=@deviceId AND status='Pending'
  AND id NOT IN (SELECT MIN(id) FROM device_commands WHERE device_id=@deviceId AND status='Pending' GROUP BY command)", new { deviceId });
        // This runs after the dedupe. A command put back here that matches one already pending is
        // therefore only collapsed at the next handshake.
        c.Execute("UPDATE device_commands SET status='Pending' WHERE device_id=@deviceId AND status='Sent' AND sent_at < @cut",
            new { deviceId, cut = Fmt.ToDb(DateTime.Now.AddMinutes(-10)) });
    }

    public static List<DeviceUser> Users(long? deviceId)
    {
        using var c = Db.Open();
        var pins = Repo.EmployeePins();
        // CAST sorts PINs by number, so 9 comes before 10.
        var all = c.Query<DeviceUser>(@"SELECT u.*, d.name AS device_name FROM device_users u JOIN devices d ON d.id = u.device_id
WHERE (@deviceId IS NULL OR u.device_id=@deviceId) ORDER BY d.name, CAST(u.pin AS INTEGER)", new { deviceId }).ToList();
        foreach (var u in all) u.IsStaff = long.TryParse(u.Pin, out var p) && pins.Contains(p);
        return all;
    }

    /// <summary>Create staff from device users that aren't staff yet — same rule as the SDK import.</summary>
    public static int ImportUsers(long? deviceId)
    {
        // One employee per PIN, even when it sits on several devices. The name comes from the
        // first row in device-name order.
        var missing = Users(deviceId).Where(u => !u.IsStaff && long.TryParse(u.Pin, out _))
                                     .GroupBy(u => long.Parse(u.Pin)).Select(g => g.First()).ToList();
        // New staff go to the first department listed, or none when there are none.
        var dept = Repo.Departments().FirstOrDefault();
        foreach (var u in missing)
            Repo.Save(new Employee { DevicePin = long.Parse(u.Pin), Name = string.IsNullOrWhiteSpace(u.Name) ? "User " + u.Pin : u.Name.Trim(), DepartmentId = dept?.Id, Active = true });
        return missing.Count;
    }

    // ---- areas ----------------------------------------------------------
    public static List<Area> Areas()
    {
        using var c = Db.Open();
        return c.Query<Area>("SELECT a.*, (SELECT COUNT(*) FROM devices d WHERE d.area_id = a.id) AS devices FROM areas a ORDER BY a.name COLLATE NOCASE").ToList();
    }

    public static Area SaveArea(long id, Area a)
    {
        var name = a.Name?.Trim() is { Length: > 0 } n ? n : throw new FitValidationException("Area name is required.");
        using var c = Db.Open();
        if (c.ExecuteScalar<int>("SELECT COUNT(*) FROM areas WHERE name=@name AND id<>@id", new { name, id }) > 0)
            throw new FitValidationException($"Area \"{name}\" already exists.");
        if (id == 0)
            id = c.ExecuteScalar<long>("INSERT INTO areas(name, auto_sync, notes) VALUES (@name, @AutoSync, @Notes) RETURNING id",
                new { name, a.AutoSync, a.Notes });
        else
            c.Execute("UPDATE areas SET name=@name, auto_sync=@AutoSync, notes=@Notes WHERE id=@id",
                new { id, name, a.AutoSync, a.Notes });
        return Areas().First(x => x.Id == id);
    }

    public static void DeleteArea(long id)
    {
        using var c = Db.Open();
        // Devices are detached first so none keeps pointing at a deleted area.
        c.Execute("UPDATE devices SET area_id=NULL WHERE area_id=@id", new { id });
        c.Execute("DELETE FROM areas WHERE id=@id", new { id });
    }

    /// <summary>
    /// One-off: queue every person and fingerprint of a device's area onto it, in case
    /// the device missed live events.
    /// </summary>
    public static int SyncAreaTo(Device d, string user)
    {
        if (d.AreaId is not { } area) return 0;
        using var c = Db.Open();
        int n = 0;
        // GROUP BY pin keeps one row per PIN across the area's other devices. Passwords are not
        // copied; null is sent as an empty Passwd.
        var users = c.Query<DeviceUser>(
            "SELECT u.* FROM device_users u JOIN devices x ON x.id = u.device_id\nWHERE x.area_id=@area AND x.id<>@Id GROUP BY u.pin",
            new { area, d.Id }).ToList();
        foreach (var u in users)
        {
            Queue(c, d.Id, "DATA UPDATE USERINFO " + UserLine(u.Pin, u.Name, u.Privilege, null, u.Card), $"Area copy {u.Pin}", user);
            n++;
            // Templates are matched by PIN alone, whichever device sent them.
            foreach (var t in c.Query<(long fid, long size, long valid, string tmp)>("SELECT fid, size, valid, tmp FROM device_templates WHERE pin=@Pin", u))
            {
                Queue(c, d.Id, $"DATA UPDATE FINGERTMP PIN={u.Pin}\tFID={t.fid}\tSize={t.size}\tValid={t.valid}\tTMP={t.tmp}",
                    $"Area copy fingerprint {u.Pin}/{t.fid}", user);
                n++;
            }
        }
        return n;
    }

    private static Dictionary<string, string> KeyValues(string line, char sep)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The line is split on sep when it occurs, otherwise on spaces. "PIN=48 Type=9" read with
        // '\t' gives PIN and Type.
        foreach (var part in line.Split(line.Contains(sep) ? sep : ' '))
        {
            var i = part.IndexOf('=');
            // An entry without '=', or with nothing before it, is skipped. A repeated key keeps
            // its last value.
            if (i > 0) d[part[..i].Trim()] = part[(i + 1)..].Trim();
        }
        return d;
    }

    private static string Trim(string s, int max) => s.Length <= max ? s : s[..max];

    private static readonly object Gate = new();

    /// <summary>
    /// These are the command texts treated as risky; "CLEAR DATA" and "CLEAR LOG" are also sent by
    /// Action.
    /// </summary>
    public static readonly string[] RiskyCommands = ["CLEAR DATA", "CLEAR LOG", "CLEAR ALL USERINFO"];

    /// <summary>
    /// Answers from the licence server, remembered per serial number. A device in the field asks
    /// for commands once a minute — without this, an unknown device is worth one
    /// outbound call a minute, all day. Gate is a private lock; this is read without it.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (SerialCheck Check, DateTime Cached)> SerialCache = new(StringComparer.OrdinalIgnoreCase);
}
