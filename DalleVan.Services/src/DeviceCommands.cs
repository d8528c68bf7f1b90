/*
 * Reads or sets named device options and reports, for each option, what was asked, what the device
 * held before and what it shows after. ZkOptionDevice wraps a DeviceSession as an IOptionDevice
 * and keeps the error code of its most recent call. RunAsync picks the path: ADMS devices get
 * queued commands, while any other device must not be enrolling and must answer a probe before
 * ReadOnAsync or WriteOnAsync runs inside DeviceService.RunAsync. Writes and queued commands are
 * audited; reads are not.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DalleVan.Data;
using DalleVan.Core;
using StandaloneBridge.ComBridge;

namespace DalleVan.Services;

public sealed record DeviceOption(string Name, string Value);
public sealed record OptionResult(string Name, string Wanted, string? Before, string? After, string Status, string Detail);
public sealed record CommandReport(bool Ok, string Message, List<OptionResult> Rows);

public sealed class ZkOptionDevice : IOptionDevice
{
    private readonly DeviceSession _s;
    public ZkOptionDevice(DeviceSession session) => _s = session;
    /// <summary>
    /// Overwritten by every read, write and restart call: 0 on success, and also 0 when a failed
    /// call carries no error code. Callers must copy it before the next call.
    /// </summary>
    public int LastError { get; private set; }

    public async Task<string?> ReadAsync(string name)
    {
        var r = await _s.GetSysOptionAsync(name);
        LastError = r.ok ? 0 : r.errorCode ?? 0;
        return r.ok ? r.data : null;
    }

    public async Task<bool> WriteAsync(string name, string value)
    {
        var r = await _s.SetSysOptionAsync(name, value);
        LastError = r.ok ? 0 : r.errorCode ?? 0;
        return r.ok;
    }

    public Task RefreshAsync() => _s.RefreshAsync();

    public async Task<bool> RestartAsync()
    {
        var r = await _s.RestartAsync();
        LastError = r.ok ? 0 : r.errorCode ?? 0;
        return r.ok;
    }
}

public static class DeviceCommands
{
    public const int MaxOptions = 20;
    /// <summary>
    /// An optional leading "~", a letter, then up to 63 letters, digits or underscores.
    /// "~LockFunOn" matches; "1Lock" and "Lock-On" do not.
    /// </summary>
    private static readonly Regex NamePattern = new(@"^~?[A-Za-z][A-Za-z0-9_]{0,63}$");

    public static readonly IReadOnlyDictionary<string, (string Title, DeviceOption[] Options)> Presets =
        new Dictionary<string, (string, DeviceOption[])>
        {
            ["timelock"] = ("Time Lock Function ON", new[] { new DeviceOption("~LockFunOn", "15") }),
            ["expiry"] = ("Expiry Rule ON", new[] { new DeviceOption("SupportUserValidateDate", "1"), new DeviceOption("UserValidTimeFun", "1") }),
            ["accessoff"] = ("Turn Off Access Control Function", new[] { new DeviceOption("AccessRuleType", "0") }),
        };

    /// Re-enter the super-admin username and password.
    public static AppUser VerifySuper(string username, string password)
    {
        // Only the username "super" (trimmed, in any case) with a non-empty password reaches
        // Authenticate. Any other input gets the same error as a wrong password.
        var u = string.Equals(username?.Trim(), "super", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(password)
            ? AuthService.Authenticate("super", password)
            : null;
        if (u == null || u.Role != "admin")
            throw new FitValidationException("Wrong super username or password.", 400);
        return u;
    }

    /// Pull the "Name=Value" lines out of the textarea. Tolerates a leading
    /// "SET OPTION" or "SET " the user might have typed, and blank lines.
    public static List<DeviceOption> Parse(string? text, bool namesOnly = false)
    {
        var options = new List<DeviceOption>();
        foreach (var raw in (text ?? "").Split('\n'))
        {
            // Strips a leading "set option", "set options" or "set " in any case, so "SET OPTION
            // ~LockFunOn=15" becomes "~LockFunOn=15". Trim also removes the "\r" left behind by
            // Windows line endings.
            var line = Regex.Replace(raw.Trim(), @"^(set\s+options?\s+|set\s+)", "", RegexOptions.IgnoreCase);
            if (line.Length == 0) continue;
            var eq = line.IndexOf('=');
            // Splits at the first "=" only, so "A=b=c" gives name "A" and value "b=c". A line
            // without "=" gets an empty value, which passes only when namesOnly is set.
            var name = (eq < 0 ? line : line[..eq]).Trim();
            var value = eq < 0 ? "" : line[(eq + 1)..].Trim();
            if (!NamePattern.IsMatch(name))
                throw new FitValidationException($"\"{raw.Trim()}\": write one option per line, like ~LockFunOn=15.", 400);
            if (!namesOnly && (value.Length == 0 || value.Length > 128 || value.Any(char.IsControl)))
                throw new FitValidationException($"{name}: give a value after \"=\" (up to 128 characters).", 400);
            options.Add(new DeviceOption(name, value));
        }
        // The count checks run after every line has parsed, so a malformed line is reported before
        // a count error.
        if (options.Count == 0) throw new FitValidationException("Write at least one option, like ~LockFunOn=15.", 400);
        if (options.Count > MaxOptions) throw new FitValidationException($"Up to {MaxOptions} options at a time.", 400);
        return options;
    }

    private static string Shown(IEnumerable<DeviceOption> options) => string.Join(", ", options.Select(o => $"{o.Name}={o.Value}"));

    public static async Task<CommandReport> ReadOnAsync(IOptionDevice dev, IReadOnlyList<DeviceOption> options)
    {
        var rows = new List<OptionResult>();
        foreach (var o in options)
        {
            var v = await dev.ReadAsync(o.Name);
            // A missing value is a warning, not a failure, so a read report is always Ok.
            rows.Add(v == null
                ? new OptionResult(o.Name, null, null, null, "warn", $"The device does not report this option (code {dev.LastError}).")
                : new OptionResult(o.Name, null, v, null, "ok", "Read."));
        }
        return new CommandReport(true, "Current values read; nothing was changed.", rows);
    }

    public static async Task<CommandReport> WriteOnAsync(IOptionDevice dev, IReadOnlyList<DeviceOption> options, bool restart)
    {
        // Read each option's old value just before writing it, so the report
        // can show "was X, now Y".
        var before = new List<string?>();
        var written = new List<(bool ok, int error)>();
        foreach (var o in options)
        {
            // The old value is read just before its own write. If that read fails, Before stays
            // null and the audit shows "?".
            before.Add(await dev.ReadAsync(o.Name));
            var ok = await dev.WriteAsync(o.Name, o.Value);
            // LastError is captured here because the ReadAsync for the next option overwrites it.
            written.Add((ok, ok ? 0 : dev.LastError));
        }

        // Refresh and the reads that follow happen only if at least one write was accepted.
        if (written.Any(w => w.ok)) await dev.RefreshAsync();

        var rows = new List<OptionResult>();
        for (var i = 0; i < options.Count; i++)
        {
            var o = options[i];
            // Compares the trimmed read-back value exactly with the wanted value. A reply of "15 "
            // counts as set, but "015" for "15" gives a warning.
            var after = written[i].ok ? await dev.ReadAsync(o.Name) : null;
            rows.Add(!written[i].ok
                ? new OptionResult(o.Name, o.Value, before[i], null, "fail", $"The device refused it (code {written[i].error}).")
                : after?.Trim() == o.Value
                    ? new OptionResult(o.Name, o.Value, before[i], after, "ok", "Set.")
                    : new OptionResult(o.Name, o.Value, before[i], after, "warn", "Accepted, but the device does not show the new value yet. Check again after a restart."));
        }

        // Warning rows do not count as failures. Report Ok is false only when at least one option
        // was refused.
        var failed = rows.Count(r => r.Status == "fail");
        var message = failed == 0 ? "Command sent."
            : failed == rows.Count ? "The device refused the command."
            : $"Sent, but {failed} option(s) were refused.";
        // No restart is attempted when every write was refused, even if one was requested.
        if (restart && written.Any(w => w.ok))
        {
            var restarted = await dev.RestartAsync();
            message += restarted ? " The device is restarting." : " The device did not restart: switch it off and on.";
        }
        return new CommandReport(failed == 0, message, rows);
    }

    public static async Task<CommandReport> RunAsync(Device d, string title, IReadOnlyList<DeviceOption> options, bool restart, bool readOnly, string? user, string? clientIp)
    {
        if (d.IsAdms)
        {
            // ADMS devices are only sent commands here, so reading values is rejected. The order
            // queued is each SET OPTION, then RELOAD OPTIONS, then the reboot if one was
            // requested.
            if (readOnly) throw new FitValidationException("Reading values works only for devices read on port 4370.", 400);
            foreach (var o in options) AdmsService.Queue(d.Id, $"SET OPTION {o.Name}={o.Value}", title, user);
            AdmsService.Queue(d.Id, "RELOAD OPTIONS", "Reload options", user);
            if (restart) AdmsService.Action(d, "reboot", user, null);
            DeviceAdmin.Audit("Custom Command", d, user, clientIp, $"{title} (ADMS, queued): {Shown(options)}{(restart ? " + restart" : "")}");
            // Every row is "ok" because nothing has reached the device yet. Real outcomes appear
            // only once the device checks in.
            return new CommandReport(true, $"Sent to {d.Name}: it runs the command when it next checks in (Settings → ADMS → Commands shows the result).", options.Select(o => new OptionResult(o.Name, o.Value, null, null, "ok", "Waiting for the device.")).ToList());
        }
        if (FitDeviceSync.IsEnrolling(d.Id)) throw new FitValidationException($"{d.Name} is enrolling someone — finish that on the device first.", 400);
        if (!await DeviceService.ProbeAsync(d))
            throw new FitValidationException($"{d.Name} is not reachable — check that it is on and connected.", 400);
        // DeviceService.RunAsync supplies the live session. The adapter is created per run, so
        // LastError never carries over between runs.
        var report = await DeviceService.RunAsync(d, s =>
        {
            IOptionDevice dev = new ZkOptionDevice(s);
            return readOnly ? ReadOnAsync(dev, options) : WriteOnAsync(dev, options, restart);
        });
        // The audit line lists each option with its status and old value, followed by the overall
        // message.
        if (!readOnly)
            DeviceAdmin.Audit("Custom Command", d, user, clientIp,
                $"{title}: " + string.Join("; ", report.Rows.Select(r => $"{r.Name}={r.Wanted} ({r.Status}, was {r.Before ?? "?"})")) + " — " + report.Message);
        return report;
    }
}
