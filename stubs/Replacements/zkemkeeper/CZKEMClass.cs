// Stands in for the ZKTeco zkemkeeper COM driver (CZKEMClass), which exists only on Windows.
// Each "ip:port" is one plain in-memory device, kept in a static registry so its state outlives a connection:
// users, cards, fingerprint and face templates, attendance logs, clock, options and access-control tables.
// Only the members the project calls are here, with the interop (tlbimp) signatures.
//
// Seeding: when the environment value ZK_DEVICES_DIR names a folder, the first connect to ip:port loads
// <ip>_<port>.json from it (e.g. 127.0.0.1_4370.json). Every field is optional:
//   { "serial": "SIM4370", "commKey": 0, "online": true,
//     "users": [ { "pin": "1001", "name": "Ram", "password": "", "privilege": 0, "enabled": true, "card": "0" } ],
//     "logs":  [ { "pin": "1001", "time": "2025-01-05 09:01:22", "verify": 1, "inOut": 0 } ] }
// A device that is not "online" refuses Connect_Net; a non-zero commKey must match SetCommPassword.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;

namespace zkemkeeper;

public class CZKEMClass
{
    const int NoData = 0, NotConnected = -1, NotFound = -100, BadParam = 4, GroupMissing = -4993;

    sealed class User
    {
        public string Name = "", Password = "", Card = "0";
        public int Privilege, Group = 1;
        public bool Enabled = true, UsesGroupTime = true;
        public string? ValidFrom, ValidTo;
    }
    sealed record Log(string Pin, DateTime At, int Verify, int InOut);

    /// <summary>One device's memory.</summary>
    sealed class Unit
    {
        public string Serial = "", Product = "SIM-TFT", Firmware = "Ver 6.60 (stand-in)";
        public int CommKey, AcFun = 15;
        public bool Online = true, Enabled = true;
        public TimeSpan ClockOffset;
        public readonly Dictionary<string, User> Users = new();
        public readonly Dictionary<(string Pin, int Fid), (int Flag, string Tmp)> Fingers = new();
        public readonly Dictionary<(string Pin, int Idx), string> Faces = new();
        public readonly List<Log> Logs = new();
        public readonly Dictionary<string, string> Options = new() { ["~ZKFPVersion"] = "10", ["FaceFunOn"] = "0" };
        public readonly Dictionary<int, string> Tz = new() { [1] = string.Concat(Enumerable.Repeat("00002359", 7)) };
        public readonly Dictionary<int, int[]> Groups = new() { [1] = [1, 0, 0, 0, 0] };
        public readonly Dictionary<int, int[]> Unlock = Enumerable.Range(1, 10).ToDictionary(i => i, i => i == 1 ? new[] { 1, 0, 0, 0, 0 } : new int[5]);
    }

    sealed record SeedUser(string pin, string? name, string? password, int privilege, bool? enabled, string? card);
    sealed record SeedLog(string pin, string time, int verify, int inOut);
    sealed record Seed(string? serial, int commKey, bool? online, List<SeedUser>? users, List<SeedLog>? logs);

    static readonly ConcurrentDictionary<string, Unit> Units = new();

    Unit? _u;
    int _err, _commKey, _logPos, _userPos;
    string _card = "0", _pendingCard = "0";
    bool _lastUsesGroup = true;

    static Unit Load(string ip, int port)
    {
        var u = new Unit { Serial = $"SIM{port}{ip.Replace(".", "")}" };
        var dir = Environment.GetEnvironmentVariable("ZK_DEVICES_DIR");
        var file = string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, $"{ip}_{port}.json");
        if (file == null || !File.Exists(file)) return u;
        var s = JsonSerializer.Deserialize<Seed>(File.ReadAllText(file), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        if (!string.IsNullOrEmpty(s.serial)) u.Serial = s.serial;
        u.CommKey = s.commKey;
        u.Online = s.online ?? true;
        foreach (var x in s.users ?? [])
            u.Users[x.pin] = new User { Name = x.name ?? "", Password = x.password ?? "", Privilege = x.privilege, Enabled = x.enabled ?? true, Card = x.card ?? "0" };
        foreach (var l in s.logs ?? [])
            u.Logs.Add(new Log(l.pin, DateTime.ParseExact(l.time, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), l.verify, l.inOut));
        return u;
    }

    bool Fail(int code) { _err = code; return false; }
    bool Ok() { _err = 1; return true; }
    bool Up(out Unit u) { u = _u!; return _u != null || Fail(NotConnected); }

    // Connection and errors
    public bool SetCommPassword(int commKey) { _commKey = commKey; return true; }

    public bool Connect_Net(string ip, int port)
    {
        var u = Units.GetOrAdd($"{ip}:{port}", _ => Load(ip, port));
        if (!u.Online || (u.CommKey != 0 && u.CommKey != _commKey)) return Fail(NotConnected);
        _u = u;
        return Ok();
    }

    public void Disconnect() => _u = null;
    public void GetLastError(ref int code) => code = _err;

    // Device info and clock
    public bool GetSerialNumber(int m, out string serial) { serial = _u?.Serial ?? ""; return Up(out _) && Ok(); }
    public bool GetProductCode(int m, out string code) { code = _u?.Product ?? ""; return Up(out _) && Ok(); }
    public bool GetFirmwareVersion(int m, ref string version) { if (!Up(out var u)) return false; version = u.Firmware; return Ok(); }

    public bool GetDeviceStatus(int m, int status, ref int value)
    {
        if (!Up(out var u)) return false;
        // Codes 7, 8, 9 and 22 give fixed numbers in this stub, where a real device reports its
        // own values.
        int? v = status switch
        {
            2 => u.Users.Count, 3 => u.Fingers.Count, 6 => u.Logs.Count, 21 => u.Faces.Keys.Select(k => k.Pin).Distinct().Count(),
            7 => 3000, 8 => 3000, 9 => 100000, 22 => 400, _ => null,
        };
        if (v == null) return Fail(BadParam);
        value = v.Value;
        return Ok();
    }

    public bool GetDeviceTime(int m, ref int y, ref int mo, ref int d, ref int h, ref int mi, ref int s)
    {
        if (!Up(out var u)) return false;
        var t = DateTime.Now + u.ClockOffset;
        (y, mo, d, h, mi, s) = (t.Year, t.Month, t.Day, t.Hour, t.Minute, t.Second);
        return Ok();
    }

    public bool SetDeviceTime2(int m, int y, int mo, int d, int h, int mi, int s)
    {
        if (!Up(out var u)) return false;
        try { u.ClockOffset = new DateTime(y, mo, d, h, mi, s) - DateTime.Now; } catch (ArgumentOutOfRangeException) { return Fail(BadParam); }
        return Ok();
    }

    // Logs
    public bool ReadGeneralLogData(int m)
    {
        if (!Up(out var u)) return false;
        _logPos = 0;
        return u.Logs.Count > 0 ? Ok() : Fail(NoData);
    }

    public bool SSR_GetGeneralLogData(int m, out string pin, out int verify, out int inOut, out int y, out int mo,
        out int d, out int h, out int mi, out int s, ref int workCode)
    {
        (pin, verify, inOut, y, mo, d, h, mi, s) = ("", 0, 0, 0, 0, 0, 0, 0, 0);
        if (!Up(out var u)) return false;
        if (_logPos >= u.Logs.Count) return Fail(NoData);
        var l = u.Logs[_logPos++];
        (pin, verify, inOut, workCode) = (l.Pin, l.Verify, l.InOut, 0);
        (y, mo, d, h, mi, s) = (l.At.Year, l.At.Month, l.At.Day, l.At.Hour, l.At.Minute, l.At.Second);
        return Ok();
    }

    public bool ClearGLog(int m) { if (!Up(out var u)) return false; u.Logs.Clear(); return Ok(); }

    // Users and cards
    public bool ReadAllUserID(int m) { if (!Up(out _)) return false; _userPos = 0; return Ok(); }

    public bool SSR_GetAllUserInfo(int m, out string pin, out string name, out string pw, out int priv, out bool enabled)
    {
        (pin, name, pw, priv, enabled) = ("", "", "", 0, false);
        if (!Up(out var u)) return false;
        if (_userPos >= u.Users.Count) return Fail(NoData);
        var (p, x) = u.Users.ElementAt(_userPos++);
        (pin, name, pw, priv, enabled, _card) = (p, x.Name, x.Password, x.Privilege, x.Enabled, x.Card);
        return Ok();
    }

    public bool SSR_GetUserInfo(int m, string pin, out string name, out string pw, out int priv, out bool enabled)
    {
        (name, pw, priv, enabled) = ("", "", 0, false);
        if (!Up(out var u)) return false;
        if (!u.Users.TryGetValue(pin, out var x)) return Fail(NotFound);
        (name, pw, priv, enabled, _card) = (x.Name, x.Password, x.Privilege, x.Enabled, x.Card);
        return Ok();
    }

    public bool SSR_SetUserInfo(int m, string pin, string name, string pw, int priv, bool enabled)
    {
        if (!Up(out var u)) return false;
        if (!int.TryParse(pin, out var n) || n <= 0) return Fail(BadParam);
        if (!u.Users.TryGetValue(pin, out var x)) u.Users[pin] = x = new User();
        (x.Name, x.Password, x.Privilege, x.Enabled, x.Card) = (name ?? "", pw ?? "", priv, enabled, _pendingCard);
        return Ok();
    }

    public bool GetStrCardNumber(out string card) { card = _card; return true; }
    public bool SetStrCardNumber(string card) { _pendingCard = string.IsNullOrEmpty(card) ? "0" : card; return true; }

    public bool SSR_DeleteEnrollData(int m, string pin, int backup)
    {
        if (!Up(out var u)) return false;
        if (!u.Users.ContainsKey(pin)) return Fail(NotFound);
        void Fingers(Func<int, bool> which) { foreach (var k in u.Fingers.Keys.Where(k => k.Pin == pin && which(k.Fid)).ToList()) u.Fingers.Remove(k); }
        switch (backup)
        {
            case >= 0 and <= 9: if (!u.Fingers.Remove((pin, backup))) return Fail(NotFound); break;
            case 10: u.Users[pin].Password = ""; break;
            case 11: Fingers(_ => true); break;
            case 12 or 13:
                Fingers(_ => true); u.Users.Remove(pin);
                if (backup == 13) foreach (var k in u.Faces.Keys.Where(k => k.Pin == pin).ToList()) u.Faces.Remove(k);
                break;
            default: return Fail(BadParam);
        }
        return Ok();
    }

    public bool ClearData(int m, int flag)
    {
        if (!Up(out var u)) return false;
        switch (flag)
        {
            case 1: u.Logs.Clear(); break;
            case 2: u.Fingers.Clear(); break;
            case 5: u.Users.Clear(); u.Fingers.Clear(); u.Faces.Clear(); break;
            default: return Fail(BadParam);
        }
        return Ok();
    }

    public bool ClearAdministrators(int m)
    {
        if (!Up(out var u)) return false;
        foreach (var x in u.Users.Values) x.Privilege = 0;
        return Ok();
    }

    public bool SetUserValidDate(int m, string pin, int expires, int validCount, string start, string end)
    {
        if (!Up(out var u)) return false;
        if (!u.Users.TryGetValue(pin, out var x)) return Fail(NotFound);
        (x.ValidFrom, x.ValidTo) = expires == 0 ? (null, null) : (start, end);
        return Ok();
    }

    // Fingerprints
    public bool ReadAllTemplate(int m) => Up(out _) && Ok();

    public bool GetUserTmpExStr(int m, string pin, int fid, out int flag, out string tmp, out int len)
    {
        (flag, tmp, len) = (0, "", 0);
        if (!Up(out var u)) return false;
        if (!u.Fingers.TryGetValue((pin, fid), out var f)) return Fail(NotFound);
        (flag, tmp, len) = (f.Flag, f.Tmp, f.Tmp.Length);
        return Ok();
    }

    public bool SetUserTmpExStr(int m, string pin, int fid, int flag, string tmp)
    {
        if (!Up(out var u)) return false;
        if (fid is < 0 or > 9 || string.IsNullOrEmpty(tmp)) return Fail(BadParam);
        if (!u.Users.ContainsKey(pin)) return Fail(NotFound);
        u.Fingers[(pin, fid)] = (flag, tmp);
        return Ok();
    }

    public bool SSR_DelUserTmpExt(int m, string pin, int fid)
    {
        if (!Up(out var u)) return false;
        return u.Fingers.Remove((pin, fid)) ? Ok() : Fail(NotFound);
    }

    // Faces
    public bool GetUserFaceStr(int m, string pin, int idx, ref string tmp, ref int len)
    {
        if (!Up(out var u)) return false;
        if (!u.Faces.TryGetValue((pin, idx), out var f)) { len = 0; return Fail(NotFound); }
        (tmp, len) = (f, f.Length);
        return Ok();
    }

    public bool SetUserFaceStr(int m, string pin, int idx, string tmp, int len)
    {
        if (!Up(out var u)) return false;
        if (string.IsNullOrEmpty(tmp)) return Fail(BadParam);
        if (!u.Users.ContainsKey(pin)) return Fail(NotFound);
        u.Faces[(pin, idx)] = tmp;
        return Ok();
    }

    public bool DelUserFace(int m, string pin, int idx)
    {
        if (!Up(out var u)) return false;
        return u.Faces.Remove((pin, idx)) ? Ok() : Fail(NotFound);
    }

    // Enrolment and device control: enrolment finishes at once with a fresh random template.
    public bool CancelOperation() => Up(out _) && Ok();

    public bool StartEnrollEx(string pin, int idx, int flag)
    {
        if (!Up(out var u)) return false;
        var tmp = Convert.ToBase64String(Guid.NewGuid().ToByteArray().Concat(Guid.NewGuid().ToByteArray()).ToArray());
        if (idx == 111) u.Faces[(pin, 50)] = tmp;
        else if (idx is >= 0 and <= 9) u.Fingers[(pin, idx)] = (flag, tmp);
        else return Fail(BadParam);
        return Ok();
    }

    public bool StartIdentify() => Up(out _) && Ok();
    /// <summary>
    /// Only the flag changes here and nothing reads it; the real SDK stops the device taking
    /// punches while it is disabled.
    /// </summary>
    public bool EnableDevice(int m, bool enabled) { if (!Up(out var u)) return false; u.Enabled = enabled; return Ok(); }
    public bool RefreshData(int m) => Up(out _) && Ok();
    /// <summary>
    /// This returns true and changes nothing in this stub; the real SDK reboots the device.
    /// </summary>
    public bool RestartDevice(int m) => Up(out _) && Ok();

    // Options
    public bool GetSysOption(int m, string name, out string value)
    {
        value = "";
        if (!Up(out var u)) return false;
        if (!u.Options.TryGetValue(name, out var v)) return Fail(NotFound);
        value = v;
        return Ok();
    }

    public bool SetSysOption(int m, string name, string value)
    {
        if (!Up(out var u)) return false;
        if (string.IsNullOrWhiteSpace(name)) return Fail(BadParam);
        u.Options[name] = value;
        return Ok();
    }

    // Access control
    public bool GetACFun(ref int value) { if (!Up(out var u)) return false; value = u.AcFun; return Ok(); }

    public bool GetTZInfo(int m, int slot, ref string tz)
    {
        if (!Up(out var u)) return false;
        if (slot is < 1 or > 50) return Fail(BadParam);
        tz = u.Tz.GetValueOrDefault(slot, new string('0', 56));
        return Ok();
    }

    public bool SetTZInfo(int m, int slot, string tz)
    {
        if (!Up(out var u)) return false;
        if (slot is < 1 or > 50 || tz is not { Length: 56 } || !tz.All(char.IsDigit)) return Fail(BadParam);
        u.Tz[slot] = tz;
        return Ok();
    }

    public bool SSR_GetGroupTZ(int m, int group, ref int tz1, ref int tz2, ref int tz3, ref int holiday, ref int verifyStyle)
    {
        if (!Up(out var u)) return false;
        if (!u.Groups.TryGetValue(group, out var g)) return Fail(GroupMissing);
        (tz1, tz2, tz3, holiday, verifyStyle) = (g[0], g[1], g[2], g[3], g[4]);
        return Ok();
    }

    public bool SSR_SetGroupTZ(int m, int group, int tz1, int tz2, int tz3, int holiday, int verifyStyle)
    {
        if (!Up(out var u)) return false;
        if (group is < 1 or > 99 || new[] { tz1, tz2, tz3 }.Any(t => t is < 0 or > 50)) return Fail(BadParam);
        u.Groups[group] = [tz1, tz2, tz3, holiday, verifyStyle];
        return Ok();
    }

    public bool SSR_GetUnLockGroup(int m, int comb, ref int g1, ref int g2, ref int g3, ref int g4, ref int g5)
    {
        if (!Up(out var u)) return false;
        if (!u.Unlock.TryGetValue(comb, out var c)) return Fail(BadParam);
        (g1, g2, g3, g4, g5) = (c[0], c[1], c[2], c[3], c[4]);
        return Ok();
    }

    public bool SSR_SetUnLockGroup(int m, int comb, int g1, int g2, int g3, int g4, int g5)
    {
        if (!Up(out var u)) return false;
        if (!u.Unlock.ContainsKey(comb)) return Fail(BadParam);
        u.Unlock[comb] = [g1, g2, g3, g4, g5];
        return Ok();
    }

    public bool GetUserGroup(int m, int pin, ref int group)
    {
        if (!Up(out var u)) return false;
        if (!u.Users.TryGetValue(pin.ToString(), out var x)) return Fail(NotFound);
        group = x.Group;
        return Ok();
    }

    public bool SetUserGroup(int m, int pin, int group)
    {
        if (!Up(out var u)) return false;
        if (!u.Users.TryGetValue(pin.ToString(), out var x)) return Fail(NotFound);
        if (!u.Groups.ContainsKey(group)) return Fail(GroupMissing);
        x.Group = group;
        return Ok();
    }

    /// <summary>The user's time zones as "tz1:tz2:tz3"; with group time they are the group's.</summary>
    public bool GetUserTZStr(int m, int pin, ref string tzs)
    {
        if (!Up(out var u)) return false;
        if (!u.Users.TryGetValue(pin.ToString(), out var x)) return Fail(NotFound);
        var g = u.Groups.GetValueOrDefault(x.Group, new int[5]);
        tzs = $"{g[0]}:{g[1]}:{g[2]}";
        _lastUsesGroup = x.UsesGroupTime;
        return Ok();
    }

    /// <summary>Whether the user last read by GetUserTZStr uses its group's time zones.</summary>
    public bool UseGroupTimeZone() => _lastUsesGroup;
}
