/*
 * Wraps one zkemkeeper driver object that ConnectAsync creates and links to the device and
 * DisconnectAsync releases. Every other call goes through Run, which fails with code -1 while no
 * driver object exists. All work, connect and disconnect included, is queued on the one
 * StaDispatcher passed in, so the COM object is only touched inside dispatched work. Bulk reads
 * take two steps: a Read call loads the data into the driver, then a Get loop pulls one record per
 * call until the driver returns false.
 */
using System.Runtime.InteropServices;
using StandaloneBridge.Models;
using zkemkeeper;

namespace StandaloneBridge.ComBridge;

/// <summary>
/// One connection to a ZKTeco device through zkemkeeper's CZKEMClass. Every call runs on the
/// shared STA dispatcher with machine number 1 and comes back as a ZkResult: a refused call
/// carries the driver's last error code, an exception becomes a failure with code 0.
/// </summary>
public sealed class DeviceSession
{
    private const int M = 1;
    private readonly StaDispatcher _sta;
    /// <summary>
    /// Null before ConnectAsync and again after DisconnectAsync; it is read and written only inside
    /// work queued on the dispatcher.
    /// </summary>
    private CZKEMClass? _zk;

    public DeviceSession(StaDispatcher sta) => _sta = sta;

    /// <summary>Runs work on the STA thread against the connected driver.</summary>
    private Task<ZkResult<T>> Run<T>(string what, Func<CZKEMClass, ZkResult<T>> work) => _sta.InvokeAsync(() =>
    {
        // _zk is checked inside the queued work, so a connect or disconnect queued ahead of this
        // call is seen. Code -1 marks not connected, while 0 marks an exception.
        try { return _zk == null ? ZkResult<T>.Failure(what + " failed: not connected", -1) : work(_zk); }
        catch (Exception ex) { return ZkResult<T>.Failure($"{what} failed: {ex.Message}", 0); }
    });

    /// <summary>The failure for a refused call, with the driver's last error code.</summary>
    private static ZkResult<T> Fail<T>(CZKEMClass zk, string what)
    {
        int code = 0;
        // Fail is called right after the refused driver call, so the code it reads is taken before
        // any other driver call runs.
        zk.GetLastError(ref code);
        return ZkResult<T>.Failure(what + " failed", code);
    }

    /// <summary>
    /// Used where a false return can also mean there is no data: a zero code there is taken as an
    /// empty result, not a failure.
    /// </summary>
    private static int LastError(CZKEMClass zk) { int code = 0; zk.GetLastError(ref code); return code; }

    /// <summary>
    /// Turns the driver's bool into success, or into a Fail carrying its error code; what names the
    /// step in the message.
    /// </summary>
    private static ZkResult<bool> Done(CZKEMClass zk, bool ok, string what) => ok ? ZkResult<bool>.Success(true) : Fail<bool>(zk, what);

    public Task<ZkResult<bool>> ConnectAsync(ConnectRequest req) => _sta.InvokeAsync(() =>
    {
        try
        {
            // _zk is set before Connect_Net, so after a refused connect it stays non-null and
            // later Run calls reach the driver instead of the not-connected failure.
            _zk = new CZKEMClass();
            if (!string.IsNullOrEmpty(req.password))
            {
                // A non-numeric password fails before any connect attempt, with code 0; a null or
                // empty one sets no password.
                if (!int.TryParse(req.password, out var key)) return ZkResult<bool>.Failure("Comm password must be numeric", 0);
                _zk.SetCommPassword(key);
            }
            // The failure message names the ip and port that were tried, and carries the driver's
            // code.
            return Done(_zk, _zk.Connect_Net(req.ip, req.port), $"Connect to {req.ip}:{req.port}");
        }
        catch (Exception ex) { return ZkResult<bool>.Failure("Connect failed: " + ex.Message, 0); }
    });

    public Task DisconnectAsync() => _sta.InvokeAsync(() =>
    {
        // A second disconnect does nothing, because the first one left _zk null.
        if (_zk == null) return;
        try { _zk.Disconnect(); }
        finally
        {
            // The finally releases the COM object and clears _zk even when Disconnect throws, so
            // the next Run reports not connected.
            if (Marshal.IsComObject(_zk)) Marshal.ReleaseComObject(_zk);
            _zk = null;
        }
    });

    public Task<ZkResult<DeviceInfo>> GetInfoAsync() => Run("Read device info", zk =>
    {
        string fw = "";
        // Only the serial read decides failure; product code and firmware read results are
        // ignored, and a null from them becomes "".
        if (!zk.GetSerialNumber(M, out var serial)) return Fail<DeviceInfo>(zk, "Read serial number");
        zk.GetProductCode(M, out var product);
        zk.GetFirmwareVersion(M, ref fw);
        return ZkResult<DeviceInfo>.Success(new DeviceInfo { serialNumber = serial ?? "", productCode = product ?? "", firmwareVersion = fw ?? "" });
    });

    /// <summary>Counts and capacities, e.g. "3 user(s) of 3000, 5 fingerprint(s) of 3000, 0 face(s), 120 attendance record(s) of 100000".</summary>
    public Task<ZkResult<string>> GetCapacityAsync() => Run("Read device status", zk =>
    {
        // Gives null when the driver refuses a status read, so an unread value can be told apart
        // from zero.
        int? Get(int status) { int v = 0; return zk.GetDeviceStatus(M, status, ref v) ? v : null; }
        var (users, fps, faces, logs) = (Get(2), Get(3), Get(21), Get(6));
        // Users and logs must be read. Fingerprint and face counts show as 0 when unread, and a
        // capacity is left out when unread or not positive: Of(null) and Of(0) give "", Of(3000)
        // gives " of 3000".
        if (users == null || logs == null) return Fail<string>(zk, "Read device status");
        string Of(int? cap) => cap is > 0 ? $" of {cap}" : "";
        return ZkResult<string>.Success(
            $"{users} user(s){Of(Get(8))}, {fps ?? 0} fingerprint(s){Of(Get(7))}, {faces ?? 0} face(s){Of(Get(22))}, {logs} attendance record(s){Of(Get(9))}");
    });

    public Task<ZkResult<List<AttLogEntry>>> GetLogsAsync() => Run("Download logs", zk =>
    {
        var list = new List<AttLogEntry>();
        // A false read with last error 0 is taken as an empty log store and returns an empty list;
        // any other code is a failure.
        if (!zk.ReadGeneralLogData(M))
            return LastError(zk) == 0 ? ZkResult<List<AttLogEntry>>.Success(list) : Fail<List<AttLogEntry>>(zk, "Read logs");
        int work = 0;
        // work goes by ref into every call, and the loop runs until the driver returns false.
        while (zk.SSR_GetGeneralLogData(M, out var pin, out var verify, out var inOut, out var y, out var mo, out var d,
                   out var h, out var mi, out var s, ref work))
        {
            // Non-numeric PINs can't be matched to staff, so they are skipped.
            if (!int.TryParse(pin, out var n)) continue;
            // The parts are copied as the driver gives them; no DateTime is built here, so they
            // are not checked as a date.
            list.Add(new AttLogEntry { enrollNumber = n, verifyMode = verify, inOutMode = inOut, year = y, month = mo, day = d, hour = h, minute = mi, second = s });
        }
        return ZkResult<List<AttLogEntry>>.Success(list);
    });

    public Task<ZkResult<bool>> ClearLogsAsync() => Run("Clear logs", zk =>
    {
        if (!zk.ClearGLog(M)) return Fail<bool>(zk, "Clear logs");
        // RefreshData's result is not checked; the clear alone decides success.
        zk.RefreshData(M);
        return ZkResult<bool>.Success(true);
    });

    public Task<ZkResult<string>> GetTimeAsync() => Run("Read time", zk =>
    {
        int y = 0, mo = 0, d = 0, h = 0, mi = 0, s = 0;
        // The six parts are zero-padded, so month 9 and minute 5 print as 09 and 05 in yyyy-MM-dd
        // HH:mm:ss.
        if (!zk.GetDeviceTime(M, ref y, ref mo, ref d, ref h, ref mi, ref s)) return Fail<string>(zk, "Read time");
        return ZkResult<string>.Success($"{y:0000}-{mo:00}-{d:00} {h:00}:{mi:00}:{s:00}");
    });

    /// <summary>Sets the device clock to this PC's time.</summary>
    public Task<ZkResult<bool>> SetTimeAsync(TimeRequest req) => Run("Set time", zk =>
    {
        // The time is taken when the work runs on the STA thread, not when the call was queued.
        var t = DateTime.Now;
        return Done(zk, zk.SetDeviceTime2(M, t.Year, t.Month, t.Day, t.Hour, t.Minute, t.Second), "Set time");
    });

    public Task<ZkResult<List<UserEntry>>> GetUsersAsync() => Run("Read users", zk =>
    {
        var list = new List<UserEntry>();
        if (!zk.ReadAllUserID(M))
            return LastError(zk) == 0 ? ZkResult<List<UserEntry>>.Success(list) : Fail<List<UserEntry>>(zk, "Read users");
        // The card number is read in the same pass, right after each user is fetched.
        while (zk.SSR_GetAllUserInfo(M, out var pin, out var name, out var pw, out var priv, out var enabled))
        {
            // Non-numeric PINs are skipped, as in GetLogsAsync.
            if (!int.TryParse(pin, out var n)) continue;
            zk.GetStrCardNumber(out var card);
            list.Add(new UserEntry { enrollNumber = n, name = name ?? "", password = pw, privilege = priv, enabled = enabled, cardNumber = card });
        }
        return ZkResult<List<UserEntry>>.Success(list);
    });

    public Task<ZkResult<bool>> SetUserAsync(UserEntry u) => Run("Write user", zk =>
    {
        // The card is set first and the user written after it; a null, empty or whitespace card is
        // sent as "0".
        zk.SetStrCardNumber(string.IsNullOrWhiteSpace(u.cardNumber) ? "0" : u.cardNumber);
        return Done(zk, zk.SSR_SetUserInfo(M, u.enrollNumber.ToString(), u.name ?? "", u.password ?? "", u.privilege, u.enabled), $"Write user {u.enrollNumber}");
    });

    /// <summary>Removes the user with their fingerprints, and their face.</summary>
    public Task<ZkResult<bool>> DeleteUserAsync(int pin) => Run("Delete user", zk =>
    {
        // Only the enrol-data delete decides success; the face delete's result is ignored, so a
        // user with no face still succeeds.
        if (!zk.SSR_DeleteEnrollData(M, pin.ToString(), 12)) return Fail<bool>(zk, $"Delete user {pin}");
        zk.DelUserFace(M, pin.ToString(), 50);
        return ZkResult<bool>.Success(true);
    });

    /// <summary>Clears users and fingerprint templates; the attendance logs stay.</summary>
    public Task<ZkResult<bool>> ClearAllUsersAsync() => Run("Clear users", zk =>
    {
        // Users are cleared first, then templates: if the user clear fails nothing else runs, and
        // if the template clear fails the users are already gone.
        if (!zk.ClearData(M, 5)) return Fail<bool>(zk, "Clear users");
        if (!zk.ClearData(M, 2)) return Fail<bool>(zk, "Clear templates");
        zk.RefreshData(M);
        return ZkResult<bool>.Success(true);
    });

    public Task<ZkResult<bool>> ClearAdminAsync() => Run("Clear administrators", zk =>
        Done(zk, zk.ClearAdministrators(M), "Clear administrators"));

    /// <summary>Limits the user to from..to (whole days); to == null clears the limit.</summary>
    public Task<ZkResult<bool>> SetUserValidityAsync(int pin, DateTime? from, DateTime? to) => Run("Set validity", zk =>
    {
        // With no from, the code's fixed default start is used. Start is the first second of its
        // day and end is the last second of to's day.
        var start = (from ?? new DateTime(2000, 1, 1)).ToString("yyyy-MM-dd 00:00:00");
        var end = to?.ToString("yyyy-MM-dd 23:59:59") ?? "";
        // When to is null the flag is 0 and the end is an empty string; otherwise the flag is 1.
        return Done(zk, zk.SetUserValidDate(M, pin.ToString(), to == null ? 0 : 1, 0, start, end), $"Set validity of {pin}");
    });

    /// <summary>The fingerprints (fingers 0-9) the device holds for these PINs.</summary>
    public Task<ZkResult<List<FingerprintTemplate>>> GetFingerprintsAsync(List<int> pins) => Run("Read fingerprints", zk =>
    {
        var list = new List<FingerprintTemplate>();
        // A false ReadAllTemplate with last error 0 is not a failure, and the per-PIN reads still
        // run.
        if (!zk.ReadAllTemplate(M) && LastError(zk) != 0) return Fail<List<FingerprintTemplate>>(zk, "Read fingerprints");
        // All ten fingers are tried for each PIN, so 3 PINs cost 30 driver calls; fingers with no
        // template or an empty string are left out.
        foreach (var pin in pins)
            for (int fid = 0; fid < 10; fid++)
                if (zk.GetUserTmpExStr(M, pin.ToString(), fid, out var flag, out var tmp, out var len) && !string.IsNullOrEmpty(tmp))
                    list.Add(new FingerprintTemplate { enrollNumber = pin, fingerIndex = fid, templateData = tmp, templateLength = len, flag = flag });
        return ZkResult<List<FingerprintTemplate>>.Success(list);
    });

    /// <summary>Writes the templates and returns the ones the device refused.</summary>
    public Task<ZkResult<List<FingerprintTemplate>>> SetFingerprintsAsync(List<FingerprintTemplate> templates) => Run("Write fingerprints", zk =>
    {
        // Every template is tried and a refusal does not stop the rest. ToList forces all writes
        // to run before RefreshData.
        var refused = templates.Where(t => !zk.SetUserTmpExStr(M, t.enrollNumber.ToString(), t.fingerIndex, t.flag, t.templateData)).ToList();
        // RefreshData runs even when some or all templates were refused, and its result is
        // ignored.
        zk.RefreshData(M);
        return ZkResult<List<FingerprintTemplate>>.Success(refused);
    });

    /// <summary>Deletes the given fingers; data is how many went.</summary>
    public Task<ZkResult<int>> DeleteFingerprintsAsync(int pin, IEnumerable<int> fingers) => Run("Delete fingerprints", zk =>
        ZkResult<int>.Success(fingers.Count(f => zk.SSR_DelUserTmpExt(M, pin.ToString(), f))));

    /// <summary>The PINs among these that have a face (index 50).</summary>
    public Task<ZkResult<HashSet<int>>> GetFaceUsersAsync(List<int> pins) => Run("Read faces", zk =>
    {
        var set = new HashSet<int>();
        foreach (var pin in pins)
        {
            string tmp = ""; int len = 0;
            // A PIN counts only when the read succeeds with a positive length; a refused read just
            // leaves it out.
            if (zk.GetUserFaceStr(M, pin.ToString(), 50, ref tmp, ref len) && len > 0) set.Add(pin);
        }
        return ZkResult<HashSet<int>>.Success(set);
    });

    public Task<ZkResult<FaceTemplate>> GetFaceAsync(int pin, int idx) => Run("Read face", zk =>
    {
        string tmp = ""; int len = 0;
        // A read that succeeds with length 0 also goes through Fail, so it reports whatever code
        // the driver last set.
        if (!zk.GetUserFaceStr(M, pin.ToString(), idx, ref tmp, ref len) || len <= 0) return Fail<FaceTemplate>(zk, $"Read face of {pin}");
        return ZkResult<FaceTemplate>.Success(new FaceTemplate { enrollNumber = pin, faceIndex = idx, templateData = tmp, templateLength = len });
    });

    /// <summary>
    /// The length sent is the string's character count.
    /// </summary>
    public Task<ZkResult<bool>> SetFaceAsync(int pin, int idx, string data) => Run("Write face", zk =>
        Done(zk, zk.SetUserFaceStr(M, pin.ToString(), idx, data, data.Length), $"Write face of {pin}"));

    /// <summary>What the device holds for one PIN: user, card, the asked fingers and the face.</summary>
    public Task<ZkResult<SampleProbe>> ProbeSamplesAsync(int pin, int[] fingers) => Run("Read samples", zk =>
    {
        var p = new SampleProbe();
        var id = pin.ToString();
        // Each part of the probe is filled on its own, so fingers and face are still read when the
        // user is missing.
        if (zk.SSR_GetUserInfo(M, id, out var name, out var pw, out _, out _))
        {
            p.UserExists = true; p.Name = name ?? ""; p.Password = pw ?? "";
            zk.GetStrCardNumber(out var card);
            p.Card = card ?? "";
        }
        // Only asked fingers with a non-empty template go into Fingers, keyed by finger index.
        foreach (var f in fingers)
            if (zk.GetUserTmpExStr(M, id, f, out _, out var tmp, out _) && !string.IsNullOrEmpty(tmp)) p.Fingers[f] = tmp;
        string face = ""; int len = 0;
        // FaceSig holds the face string itself, or "" when the read is refused.
        p.FaceSig = zk.GetUserFaceStr(M, id, 50, ref face, ref len) ? face ?? "" : "";
        return ZkResult<SampleProbe>.Success(p);
    });

    /// <summary>Starts enrolment on the device: a finger 0-9, or 111 for the face.</summary>
    public Task<ZkResult<bool>> StartEnrollAsync(int pin, int index) => Run("Start enrolment", zk =>
    {
        // Any operation in progress is cancelled first; for a finger its old template is deleted
        // before enrolling, but for 111 nothing is deleted.
        zk.CancelOperation();
        if (index != 111) zk.SSR_DelUserTmpExt(M, pin.ToString(), index);
        // Only StartEnrollEx decides success; the results of the cancel, the delete and
        // StartIdentify are ignored.
        if (!zk.StartEnrollEx(pin.ToString(), index, 1)) return Fail<bool>(zk, "Start enrolment");
        zk.StartIdentify();
        return ZkResult<bool>.Success(true);
    });

    public Task<ZkResult<bool>> EnableAsync(bool enabled) => Run("Enable device", zk =>
        Done(zk, zk.EnableDevice(M, enabled), enabled ? "Enable device" : "Disable device"));

    public Task<ZkResult<bool>> RefreshAsync() => Run("Refresh", zk => Done(zk, zk.RefreshData(M), "Refresh"));

    public Task<ZkResult<bool>> RestartAsync() => Run("Restart", zk => Done(zk, zk.RestartDevice(M), "Restart"));

    /// <summary>
    /// A null option value comes back as "".
    /// </summary>
    public Task<ZkResult<string>> GetSysOptionAsync(string name) => Run("Read option", zk =>
        zk.GetSysOption(M, name, out var v) ? ZkResult<string>.Success(v ?? "") : Fail<string>(zk, $"Read option {name}"));

    public Task<ZkResult<bool>> SetSysOptionAsync(string name, string value) => Run("Write option", zk =>
        Done(zk, zk.SetSysOption(M, name, value), $"Write option {name}"));

    /// <summary>The access-control function level; 0 means none.</summary>
    public Task<ZkResult<int>> GetAccessFunctionAsync() => Run("Read access function", zk =>
    {
        int v = 0;
        return zk.GetACFun(ref v) ? ZkResult<int>.Success(v) : Fail<int>(zk, "Read access function");
    });

    public Task<ZkResult<string>> GetTimeZoneAsync(int slot) => Run("Read time zone", zk =>
    {
        string tz = "";
        return zk.GetTZInfo(M, slot, ref tz) ? ZkResult<string>.Success(tz ?? "") : Fail<string>(zk, $"Read time zone {slot}");
    });

    public Task<ZkResult<bool>> SetTimeZoneAsync(int slot, string tz) => Run("Write time zone", zk =>
        Done(zk, zk.SetTZInfo(M, slot, tz), $"Write time zone {slot}"));

    public Task<ZkResult<GroupTimeZones>> GetGroupTimeZonesAsync(int group) => Run("Read group", zk =>
    {
        int a = 0, b = 0, c = 0, hol = 0, vs = 0;
        if (!zk.SSR_GetGroupTZ(M, group, ref a, ref b, ref c, ref hol, ref vs)) return Fail<GroupTimeZones>(zk, $"Read group {group}");
        return ZkResult<GroupTimeZones>.Success(new GroupTimeZones { tz1 = a, tz2 = b, tz3 = c, validHoliday = hol, verifyStyle = vs });
    });

    public Task<ZkResult<bool>> SetGroupTimeZonesAsync(int group, GroupTimeZones g) => Run("Write group", zk =>
        Done(zk, zk.SSR_SetGroupTZ(M, group, g.tz1, g.tz2, g.tz3, g.validHoliday, g.verifyStyle), $"Write group {group}"));

    public Task<ZkResult<int[]>> GetUnlockCombinationAsync(int combination) => Run("Read combination", zk =>
    {
        int a = 0, b = 0, c = 0, d = 0, e = 0;
        if (!zk.SSR_GetUnLockGroup(M, combination, ref a, ref b, ref c, ref d, ref e)) return Fail<int[]>(zk, $"Read combination {combination}");
        return ZkResult<int[]>.Success([a, b, c, d, e]);
    });

    public Task<ZkResult<bool>> SetUnlockCombinationAsync(int combination, int[] groups) => Run("Write combination", zk =>
    {
        // Missing slots are padded with 0 and entries past the fifth are ignored, so [3, 4] sends
        // 3, 4, 0, 0, 0.
        int G(int i) => i < groups.Length ? groups[i] : 0;
        return Done(zk, zk.SSR_SetUnLockGroup(M, combination, G(0), G(1), G(2), G(3), G(4)), $"Write combination {combination}");
    });

    /// <summary>The user's group and whether they use its time zones; fails when the user is not on the device.</summary>
    public Task<ZkResult<UserAccess>> GetUserAccessAsync(int pin) => Run("Read user access", zk =>
    {
        // The user lookup runs first, so an absent PIN fails with this message rather than as a
        // failed group read.
        if (!zk.SSR_GetUserInfo(M, pin.ToString(), out _, out _, out _, out _)) return Fail<UserAccess>(zk, $"User {pin} not found on the device");
        int group = 0; string tzs = "";
        if (!zk.GetUserGroup(M, pin, ref group)) return Fail<UserAccess>(zk, $"Read group of {pin}");
        // UseGroupTimeZone is asked only after GetUserTZStr succeeds; when that read is refused,
        // usesGroupTime stays null.
        bool? usesGroup = zk.GetUserTZStr(M, pin, ref tzs) ? zk.UseGroupTimeZone() : null;
        return ZkResult<UserAccess>.Success(new UserAccess { groupNo = group, usesGroupTime = usesGroup });
    });

    public Task<ZkResult<bool>> SetUserGroupAsync(int pin, int group) => Run("Write user group", zk =>
        Done(zk, zk.SetUserGroup(M, pin, group), $"Move {pin} to group {group}"));
}
