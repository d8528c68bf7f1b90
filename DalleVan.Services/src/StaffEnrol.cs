using System.Collections.Concurrent;
using Dapper;
using DalleVan.Core;
using DalleVan.Data;
using StandaloneBridge.ComBridge;
using StandaloneBridge.Models;

namespace DalleVan.Services;

/// <summary>
/// Putting a staff member on the devices and enrolling a fingerprint, face, RFID card or PIN.
///
/// A classic device is driven directly: the staff member is written to it and the sensor is
/// opened. An ADMS device gets queued commands that it collects when it next checks in.
/// Fingerprint and face are confirmed afterwards by looking at what the device (or, for
/// ADMS, the office database) then holds.
/// </summary>
public static class StaffEnrol
{
    /// <summary>
    /// Enrolments still waiting for confirmation. The baseline is the sample held the moment
    /// the enrolment was started, so the answer is "has that changed?", and the entry goes
    /// when a new sample lands or when the window closes.
    /// </summary>
    static readonly ConcurrentDictionary<string, Pending> Waiting = new();

    /// <summary>
    /// How long a started fingerprint or face enrolment is waited for before it is given up.
    /// </summary>
    static readonly TimeSpan Window = TimeSpan.FromSeconds(150);

    /// <summary>
    /// Baseline is the sample signature read before enrolment; "" means nothing was held.
    /// </summary>
    sealed record Pending(string Baseline, DateTime Started);

    /// <summary>
    /// Writes the staff member to every active device: ADMS devices get a queued upload,
    /// classic devices are probed and written directly. The per-device report is logged
    /// and returned.
    /// </summary>
    public static async Task<string> PushToDevicesAsync(Employee e, string user)
    {
        var report = new List<string>();
        foreach (var d in Repo.Devices().Where(x => x.Active))
        {
            try
            {
                // An ADMS device is not probed. "queued" means the command waits for its next
                // check-in, not that it arrived.
                if (d.IsAdms) { AdmsService.UploadUsers(d, new[] { e }, false, user); report.Add($"{d.Name}: queued"); continue; }
                if (!await DeviceService.ProbeAsync(d)) { report.Add($"{d.Name}: offline"); continue; }
                var (ok, fails) = await DeviceService.UploadEmployeesAsync(d, new[] { e });
                // One employee is sent, so ok > 0 means that employee was written.
                report.Add($"{d.Name}: {(ok > 0 ? "sent" : "failed " + string.Join(";", fails))}");
            }
            catch (Exception x) { report.Add($"{d.Name}: {x.Message}"); }
        }
        // The same joined report is logged and returned.
        AppLog.Info($"Staff {e.Name} ({e.DevicePin}) written to devices by {user} — {string.Join(" | ", report)}");
        return string.Join(" | ", report);
    }

    /// <summary>
    /// Putting a staff member on a machine. The fingerprint or face is taken on the device
    /// itself; a card or PIN is written with the user record.
    /// </summary>
    public static async Task<EnrolResult> StartAsync(long employeeId, EnrolRequest r, string user)
    {
        // An unknown staff id or device id throws 404 before the request itself is validated.
        var e = Staff(employeeId);
        var d = Dev(r.DeviceId);
        string kind = r.Kind;
        if (kind is not ("Finger" or "Face" or "Card" or "Pin"))
            throw new FitValidationException("Choose Face, Fingerprint, RFID Card or PIN.", 400);
        string? card = r.Card?.Trim();
        // Up to 10 digits that also fit a uint. "4294967295" passes, while "4294967296" is
        // rejected by the parse.
        if (kind == "Card" && !string.IsNullOrEmpty(card))
            if (!card.All(char.IsDigit) || card.Length > 10 || !uint.TryParse(card, out _))
                throw new FitValidationException("RFID card number: digits only.", 400);
        // An empty card is allowed only on ADMS, where the device reads the card itself. A classic
        // device needs the number typed in.
        if (kind == "Card" && string.IsNullOrEmpty(card) && !d.IsAdms)
            throw new FitValidationException("Enter the card number (read it with a USB card reader, or from the card).", 400);
        // A PIN is a credential the device checks against the user table, so it is written as typed.
        string? code = r.PinCode?.Trim();
        if (kind == "Pin")
        {
            if (string.IsNullOrEmpty(code) || code.Length > 8 || !code.All(char.IsDigit))
                throw new FitValidationException("PIN code: 1 to 8 digits.", 400);
        }
        // A missing finger, or one outside 0–9, falls back to 6. AllFingers uses the same 0–9
        // range.
        int finger = r.Finger is >= 0 and <= 9 ? r.Finger.Value : 6;       // a right index
        long pin = e.DevicePin;
        // Names longer than 24 characters are cut to their first 24.
        string name = Short(e.Name);                                       // 24: the device name field

        // ADMS: the command is queued and the machine asks for it with its next data. The
        // answer arrives the same way, so the "is it new?" test is made against what the
        // office database held before the request went out.
        if (d.IsAdms)
        {
            AdmsRow? cur0;
            using (var cn0 = Db.Open())
                cur0 = cn0.QueryFirstOrDefault<AdmsRow>(
                    "SELECT card, password, face_count AS FaceCount, name, privilege FROM device_users WHERE device_id=@Id AND pin=@p", new { d.Id, p = pin.ToString() });
            // The data command carries the validity every other route to the user table
            // carries, so a card/PIN without a fingerprint cannot lapse either.
            string? newCard = kind == "Card" && !string.IsNullOrEmpty(card) ? card : cur0?.Card;
            // An unchanged card or password is carried over from the stored row, so the queued
            // USERINFO line does not blank it.
            string? newPw = kind == "Pin" ? code : cur0?.Password;
            // The baseline is read before anything is queued or upserted, because the upsert below
            // changes card and password in the same table.
            string before = AdmsSig(d.Id, pin, kind, finger);
            AdmsService.Queue(d.Id,
                "DATA UPDATE USERINFO " + AdmsService.UserLineWithValidity(pin.ToString(), name, cur0?.Privilege ?? 0, newPw, newCard, null),
                $"Staff {pin}: {kind} from the software", user);
            // The local row mirrors the queued user line straight away. Templates and face_count
            // are left as they are, so the Finger/Face baseline keeps its meaning.
            using (var cn = Db.Open())
                cn.Execute("INSERT INTO device_users(device_id, pin, name, privilege, card, password, updated_at) VALUES (@Id, @p, @name, 0, @newCard, @newPw, @now)\n" +
                           "ON CONFLICT(device_id, pin) DO UPDATE SET name=@name, card=@newCard, password=@newPw, updated_at=@now",
                    new { d.Id, p = pin.ToString(), name, newCard, newPw, now = Fmt.ToDb(DateTime.Now) });
            switch (kind)
            {
                case "Finger":
                    AdmsService.Queue(d.Id, $"ENROLL_FP PIN={pin}\tFID={finger}\tRETRY=3\tOVERWRITE=1", $"Enrol fingerprint for staff {pin}", user);
                    break;
                case "Face":
                    // That 9 is the machine's own face slot kind (not a fingerprint, not a
                    // duress face, not a palm), so take it as set.
                    AdmsService.Queue(d.Id, $"ENROLL_BIO TYPE=9\tPIN={pin}\tCardNo=\tRETRY=3\tOVERWRITE=1", $"Enrol face for staff {pin}", user);
                    break;
                case "Card":
                    if (!string.IsNullOrEmpty(card))
                        return new EnrolResult(d.Name, $"Card {card} sent to {d.Name}.", pin, false);   // carried in the user record above — nothing more to ask of the device
                    AdmsService.Queue(d.Id, $"ENROLL_ID PIN={pin}\tRETRY=3", $"Enrol card for staff {pin}", user);
                    break;
                default:
                    return new EnrolResult(d.Name, "PIN code sent to " + d.Name + ".", pin, false);
            }
            // Any earlier pending entry under the same key is replaced, which moves the baseline
            // and restarts the window.
            Waiting[Key(d.Id, pin, kind, finger)] = new Pending(before, DateTime.Now);
            AppLog.Info($"Staff {pin}: {kind} enrolment on ADMS {d.Name} by {user}");
            return new EnrolResult(d.Name, kind == "Face"
                ? $"When {d.Name} next checks in (within seconds) the device asks to look at the camera."
                : kind == "Card"
                    ? $"When {d.Name} next checks in (within seconds) the device asks for the card to be swiped."
                    : $"When {d.Name} next checks in (within seconds) the device asks for the finger (3 times).", pin, true);
        }

        // The background poll scans every active device about six seconds apart — left
        // running it would ask the same machine about a staff id at the same moment and
        // swap a pass away under one of them.
        if (FitDeviceSync.IsEnrolling(d.Id) && kind is "Finger" or "Face")
            throw new FitValidationException(d.Name + " is enrolling someone else — finish that on the device first (or wait 2 minutes).", 400);
        if (!await DeviceService.ProbeAsync(d))
            throw new FitValidationException(d.Name + " is not reachable — check that it is on and connected.", 400);
        string sig = "";
        string msg = await DeviceService.RunAsync(d, async s =>
        {
            // A sample the device already holds would confirm "enrolled" at once, so the
            // state held *before* enrolment is the baseline and the confirmation is that the
            // state has *changed* to a non-empty value.
            var all = DeviceService.Unwrap(await s.GetUsersAsync(), "Read users");
            var cur = all.FirstOrDefault(x => x.enrollNumber == pin);
            // A card of "0" or blank counts as no card, so an existing real card is kept on a
            // Finger/Face/PIN enrolment and never replaced by "0".
            string? card2 = kind == "Card" ? card :
                string.IsNullOrWhiteSpace(cur?.cardNumber) || cur.cardNumber == "0" ? null : cur.cardNumber;
            string pw2 = kind == "Pin" ? code! : cur?.password ?? "";
            // The user is written before the samples are probed, so the record exists when
            // enrolment starts. The existing privilege is kept.
            DeviceService.Unwrap(await s.SetUserAsync(new UserEntry
            {
                enrollNumber = (int)pin, name = name, enabled = true, password = pw2,
                privilege = cur?.privilege ?? 0, cardNumber = card2
            }), "Put the staff on the device");
            if (kind is "Finger" or "Face")
            {
                var had = DeviceService.Unwrap(await s.ProbeSamplesAsync((int)pin,
                    kind == "Finger" ? new[] { finger } : Array.Empty<int>()), "Read current sample");
                sig = Sig(kind, finger, had);
                // 111 is the number the device scans a face into.
                DeviceService.Unwrap(await s.StartEnrollAsync((int)pin, kind == "Face" ? 111 : finger),
                    kind == "Face" ? "Start face enrolment" : "Start fingerprint enrolment");
                // The mark is set only after StartEnrollAsync succeeded. StatusAsync clears it on
                // "done" or on timeout.
                FitDeviceSync.MarkEnrolling(d.Id, true);
                return kind == "Face"
                    ? d.Name + " is waiting for the face — look at the camera."
                    : d.Name + " is waiting for the finger — place it 3 times.";
            }
            return kind == "Card"
                ? $"Card {card} saved on {d.Name}."
                : "PIN code saved on " + d.Name + ".";
        });
        bool waiting = kind is "Finger" or "Face";
        // Only fingerprint and face get a pending entry. Card and PIN are finished once the user
        // record is written, and sig stays "" for them.
        if (waiting) Waiting[Key(d.Id, pin, kind, finger)] = new Pending(sig, DateTime.Now);
        AppLog.Info($"Staff {pin}: {kind} enrolment on {d.Name} by {user}");
        return new EnrolResult(d.Name, msg, pin, waiting);
    }

    /// <summary>
    /// One answer to "has it come yet?" for an enrolment that was started.
    /// </summary>
    public static async Task<EnrolStatus> StatusAsync(long employeeId, long deviceId, string kind, int finger)
    {
        var e = Staff(employeeId);
        var d = Dev(deviceId);
        long pin = e.DevicePin;
        string key = Key(d.Id, pin, kind, finger);
        // Finding no entry is reported as "timeout". The entry is removed on "done" and on expiry,
        // so any later call for the same enrolment also ends up here.
        if (!Waiting.TryGetValue(key, out var p)) return new EnrolStatus("timeout", "Enrolment is not running.");
        string cur;
        if (d.IsAdms)
        {
            // ADMS stages the enrolled sample into the office database when the device posts
            // it, so the office database is the answer here, exactly as the classic path
            // reads the device.
            cur = AdmsSig(d.Id, pin, kind, finger);
        }
        else
        try
        {
            // A failed read returns "waiting" before the window check below, so the entry stays
            // and the window is not tested while the device fails to answer.
            var sp = await DeviceService.RunAsync(d, async s =>
                DeviceService.Unwrap(await s.ProbeSamplesAsync((int)pin,
                    kind == "Finger" ? new[] { finger } : Array.Empty<int>()), "Read sample"));
            cur = Sig(kind, finger, sp);
        }
        catch (Exception x) { return new EnrolStatus("waiting", "Waiting for the device… (" + x.Message + ")"); }
        // Only a non-empty value that differs from the baseline counts. A sample removed from the
        // device gives "" and keeps the wait going, while a replaced template counts even if the
        // slot was filled before.
        if (cur.Length > 0 && cur != p.Baseline)
        {
            Waiting.TryRemove(key, out _);
            FitDeviceSync.MarkEnrolling(d.Id, false);
            // Spread it onward — a finger taken here is part of the group now.
            AreaSync.AfterEnrol(d);
            return new EnrolStatus("done", kind == "Face"
                ? "Face detected and saved on the device."
                : "Fingerprint detected and saved on the device.");
        }
        // Window is 150 s. An enrolment started at 10:00:00 and still unchanged at 10:02:31 is
        // dropped and the device's enrolling mark is cleared.
        if (DateTime.Now - p.Started > Window)
        {
            Waiting.TryRemove(key, out _);
            FitDeviceSync.MarkEnrolling(d.Id, false);
            return new EnrolStatus("timeout", "No new sample was detected. Start the enrolment again, or enrol on the device itself.");
        }
        // Seconds since the start, truncated: 42.9 s shows as "(42s)".
        int sec = (int)(DateTime.Now - p.Started).TotalSeconds;
        return new EnrolStatus("waiting", kind == "Face"
            ? $"Waiting for the face on {d.Name}… ({sec}s)"
            : $"Waiting for the finger on {d.Name}… ({sec}s)");
    }

    /// <summary>What the device holds for the part being taken — the baseline a change is measured from.</summary>
    static string Sig(string kind, int finger, SampleProbe p) => kind switch
    {
        "Finger" => p.Fingers.TryGetValue(finger, out var f) ? f : "",
        "Face"   => p.FaceSig,
        "Card"   => p.Card,
        _        => p.Password,
    };

    /// <summary>What the office database holds for the part being taken — the same baseline a classic device is measured from, read where a classic device would have been asked.</summary>
    static string AdmsSig(long deviceId, long pin, string kind, int finger)
    {
        using var cn = Db.Open();
        return kind switch
        {
            "Finger" => cn.QueryFirstOrDefault<string>(
                "SELECT tmp FROM device_templates WHERE device_id=@deviceId AND pin=@p AND fid=@finger",
                new { deviceId, p = pin.ToString(), finger }) ?? "",
            // The count says a face is held; the posted face data says which, so a face taken
            // over a stored one still counts as new.
            "Face" => (cn.QueryFirstOrDefault<long?>(
                "SELECT face_count FROM device_users WHERE device_id=@deviceId AND pin=@p",
                new { deviceId, p = pin.ToString() }) is > 0 and var faces ? faces.ToString() : "")
                + cn.QueryFirstOrDefault<string>(
                "SELECT group_concat(data, '|') FROM device_biodata WHERE device_id=@deviceId AND pin=@p AND type IN (2, 9)",
                new { deviceId, p = pin.ToString() }),
            "Card" => cn.QueryFirstOrDefault<string>(
                "SELECT card FROM device_users WHERE device_id=@deviceId AND pin=@p",
                new { deviceId, p = pin.ToString() }) ?? "",
            _      => cn.QueryFirstOrDefault<string>(
                "SELECT password FROM device_users WHERE device_id=@deviceId AND pin=@p",
                new { deviceId, p = pin.ToString() }) ?? "",
        };
    }

    sealed class AdmsRow
    {
        public string? Card { get; set; }
        public string? Password { get; set; }
        public long? FaceCount { get; set; }
        public string? Name { get; set; }
        public long? Privilege { get; set; }
    }

    /// <summary>
    /// The finger number is part of the key only for "Finger": device 3, pin 1005 gives
    /// "3|1005|Finger|6" but "3|1005|Face|0".
    /// </summary>
    static string Key(long deviceId, long pin, string kind, int finger) => $"{deviceId}|{pin}|{kind}|{(kind == "Finger" ? finger : 0)}";

    /// <summary>
    /// What every active machine is holding for this staff member. A machine that does not
    /// answer says so by name and still gets a row of its own, with every sample empty.
    /// </summary>
    public static async Task<List<DeviceSamples>> SamplesAsync(long employeeId)
    {
        var e = Staff(employeeId);
        long pin = e.DevicePin;
        var list = new List<DeviceSamples>();
        foreach (var d in Repo.Devices().Where(x => x.Active))
        {
            // An ADMS machine is not asked: its answers are read out of the office database,
            // where the data it posts is staged.
            if (d.IsAdms)
            {
                using var cn0 = Db.Open();
                var r = cn0.QueryFirstOrDefault<AdmsRow>(
                    "SELECT card, password, face_count AS FaceCount, name FROM device_users WHERE device_id=@Id AND pin=@p",
                    new { d.Id, p = pin.ToString() });
                // Fingers come back in fid order, matching the ordered keys on the classic path.
                var prints = cn0.Query<long>(
                    "SELECT fid FROM device_templates WHERE device_id=@Id AND pin=@p ORDER BY fid",
                    new { d.Id, p = pin.ToString() }).Select(x => (int)x).ToList();
                // An ADMS row takes Online from the stored link status and never carries an error,
                // because nothing is asked of the machine.
                list.Add(new DeviceSamples(d.Id, d.Name, d.SerialNumber, d.Ip, d.Mode,
                    d.LinkStatus == "Online", null, r != null,   // a user row for this machine means it holds the pin
                    prints, r?.FaceCount is > 0,
                    string.IsNullOrWhiteSpace(r?.Card) || r.Card == "0" ? null : r.Card,
                    !string.IsNullOrEmpty(r?.Password)));
                continue;
            }
            try
            {
                // A device that cannot be reached still gets a row, with every sample empty and
                // the reason in Error.
                if (!await DeviceService.ProbeAsync(d)) { list.Add(new DeviceSamples(d.Id, d.Name, d.SerialNumber, d.Ip, d.Mode, false, "Not reachable", false, new(), false, null, false)); continue; }
                var sp = await DeviceService.RunAsync(d, async s =>
                    DeviceService.Unwrap(await s.ProbeSamplesAsync((int)pin, AllFingers), "Read samples"));
                // Unlike the ADMS branch, a card of "0" is not cleared here. Only an empty card
                // becomes null.
                list.Add(new DeviceSamples(d.Id, d.Name, d.SerialNumber, d.Ip, d.Mode, true, null, sp.UserExists,
                    sp.Fingers.Keys.OrderBy(x => x).ToList(), sp.FaceSig.Length > 0,
                    sp.Card.Length > 0 ? sp.Card : null, sp.Password.Length > 0));
            }
            catch (Exception x) { list.Add(new DeviceSamples(d.Id, d.Name, d.SerialNumber, d.Ip, d.Mode, false, x.Message, false, new(), false, null, false)); }
        }
        return list;
    }

    /// <summary>
    /// Every finger slot, so the sample list shows each finger held.
    /// </summary>
    static readonly int[] AllFingers = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 };

    public sealed record EnrolRequest(long DeviceId, string Kind, int? Finger, string? Card, string? PinCode);
    public sealed record EnrolResult(string Device, string Message, long Pin, bool Live);
    public sealed record EnrolStatus(string State, string Message);

    /// <summary>What one device holds for one staff member, and what that is not — measured, never assumed.</summary>
    public sealed record DeviceSamples(long DeviceId, string Name, string Serial, string Ip, string Mode,
        bool Online, string? Error, bool UserOnDevice, List<int> Fingers, bool Face, string? Card, bool Pin);

    /// <summary>
    /// The active devices a staff member can be enrolled on.
    /// </summary>
    public static IEnumerable<object> DeviceList()
        => Repo.Devices().Where(d => d.Active)
            .Select(d => new { d.Id, d.Name, d.SerialNumber, d.Ip, d.Port, d.Mode, d.LinkStatus }).ToList();

    /// <summary>Device name fields hold 24 characters — an empty one is not the same as none at all.</summary>
    private static string Short(string name) => name.Length <= 24 ? name : name[..24];

    private static Employee Staff(long id)
        => Repo.Employees().FirstOrDefault(e => e.Id == id) ?? throw new FitValidationException("Staff not found.", 404);

    private static Device Dev(long id)
        => Repo.Devices().FirstOrDefault(d => d.Id == id) ?? throw new FitValidationException("Device not found.", 404);
}
