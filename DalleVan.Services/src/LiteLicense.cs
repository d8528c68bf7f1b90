using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DalleVan.Comms;
using DalleVan.Core;
using DalleVan.Data;

namespace DalleVan.Services;

/// <summary>Inactive: no licence on this PC. Expired: past its end date. Invalid: for another PC,
/// unconfirmed, refused at check-in, or the clock is behind the last check-in.</summary>
public enum LicState { Inactive, Valid, Expired, Invalid }

/// <summary>
/// The licence client. The licence lives in license_* settings rows that are written only when the
/// licence server accepts a key; there is no local trial and nothing is valid without that acceptance.
/// </summary>
public static class LiteLicense
{
    public sealed record Distributor(string Name, string Contact);

    /// <summary>Status is Licensed (the licence carries Payroll), Trial (a server-given trial end not yet
    /// passed) or Expired (everything else, including no valid licence).</summary>
    public sealed record PayrollState(string Status, string? Until, int? DaysLeft, string Message);

    /// <summary>The server's answer to activate, check-in and support refresh.</summary>
    private sealed record Reply(bool Ok, string? Message, string? Client, string? Expires, string[]? Modules,
        string? Type, string? PayrollTrialUntil);

    private static readonly HttpClient Http = new(HttpHandlers.Create()) { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly object Gate = new();
    private static LicenseStatus? _last;
    private static DateTime _lastAt;

    /// <summary>Base URL of the licence server, without a trailing slash.</summary>
    public static string Server => Endpoints.For(AppInfo.Website).License;

    /// <summary>A stable code for this PC (machine name plus the OS machine id, hashed), shown so the
    /// distributor can issue a key for it.</summary>
    public static string PcCode { get; } = MakePcCode();

    public static Distributor DistributorInfo() =>
        new(AppSettings.Current.DistributorName, AppSettings.Current.DistributorContact);

    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Now);

    /// <summary>The stored licence's state. fresh re-reads the rows; otherwise a copy up to a minute old
    /// may be returned.</summary>
    public static LicenseStatus Evaluate(bool fresh = false)
    {
        lock (Gate)
            if (!fresh && _last != null && DateTime.UtcNow - _lastAt < TimeSpan.FromMinutes(1)) return _last;
        var st = Read();
        lock (Gate) { _last = st; _lastAt = DateTime.UtcNow; }
        return st;
    }

    private static LicenseStatus Read()
    {
        static string S(string k) => Repo.Setting("license_" + k);
        if (S("key").Length == 0)
            return new(LicState.Inactive, "No licence is activated on this PC. Enter the licence key from your distributor.",
                null, null, [], null, null);
        var client = S("client");
        var expires = Date(S("expires"));
        var last = Date(S("last_checkin"));
        var refused = S("refused");
        var (state, msg) =
            S("pc") != PcCode ? (LicState.Invalid, "This licence was activated on another PC. Activate it again on this one.")
            : refused.Length > 0 ? (LicState.Invalid, refused)
            : expires is null || last is null ? (LicState.Invalid, "The licence has not been confirmed by the licence server.")
            : last > Today ? (LicState.Invalid, "The PC's date is earlier than the last licence check-in. Correct the date and time.")
            : Today > expires ? (LicState.Expired, $"The licence expired on {expires:yyyy-MM-dd}. Contact your distributor to renew it.")
            : (LicState.Valid, "Licensed to " + client + ".");
        return new(state, msg, client, expires, S("modules").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            last, S("type"));
    }

    /// <summary>True when the licence is valid and carries the module (exact name).</summary>
    public static bool Allows(string module) => Evaluate(false) is { IsValid: true } s && s.Modules.Contains(module);

    public static PayrollState PayrollAccess(bool fresh)
    {
        var st = Evaluate(fresh);
        if (st.IsValid && st.Modules.Contains("Payroll"))
            return new("Licensed", st.Expires?.ToString("yyyy-MM-dd"), null, "Payroll is included in this licence.");
        var until = st.IsValid ? Date(Repo.Setting("license_payroll_trial_until")) : null;
        return until is { } u && u >= Today
            ? new("Trial", u.ToString("yyyy-MM-dd"), u.DayNumber - Today.DayNumber, $"The Payroll trial runs until {u:yyyy-MM-dd}.")
            : new("Expired", until?.ToString("yyyy-MM-dd"), 0, "Payroll needs a subscription plan.");
    }

    /// <summary>Sends the key to the licence server; stores the licence only when the server accepts it.</summary>
    public static async Task<LicenseStatus> ActivateAsync(string key)
    {
        key = (key ?? "").Trim();
        if (key.Length == 0) throw new LicenseException("Enter the licence key.");
        var r = await AskAsync("/api/activate", key)
                ?? throw new LicenseException("The licence server could not be reached. Check the internet connection and try again.");
        if (!Accepted(r)) throw new LicenseException(Refusal(r));
        Store(key, r);
        return Evaluate(true);
    }

    /// <summary>Confirms the stored licence with the server, sending the company details. Accepted: the
    /// stored fields are renewed. Refused: the licence is marked refused. Unreachable: nothing changes.
    /// True when the licence is valid after an answer.</summary>
    public static async Task<bool> CheckInAsync()
    {
        var key = Repo.Setting("license_key");
        if (key.Length == 0) return false;
        var r = await AskAsync("/api/checkin", key);
        if (r is null) return false;
        if (Accepted(r)) Store(key, r);
        else Repo.SetSetting("license_refused", Refusal(r));
        return Evaluate(true).IsValid;
    }

    /// <summary>Re-checks this PC's support renewal; true only when the server accepts.</summary>
    public static async Task<bool> RefreshSupportAsync()
    {
        var key = Repo.Setting("license_key");
        if (key.Length == 0 || await AskAsync("/api/support", key) is not { } r || !Accepted(r)) return false;
        Store(key, r);
        return Evaluate(true).IsValid;
    }

    /// <summary>Posts to the licence server; null when it can't be reached or its answer can't be read.
    /// A reply under a non-success status counts as a refusal.</summary>
    private static async Task<Reply?> AskAsync(string path, string key)
    {
        var s = AppSettings.Current;
        try
        {
            using var resp = await Http.PostAsJsonAsync(Server + path, new
            {
                key, pc = PcCode, version = typeof(LiteLicense).Assembly.GetName().Version?.ToString(3),
                company = s.CompanyName, address = s.CompanyAddress, phone = s.CompanyPhone, email = s.CompanyEmail,
            });
            var r = await resp.Content.ReadFromJsonAsync<Reply>();
            return r is null || resp.IsSuccessStatusCode ? r : r with { Ok = false };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            AppLog.Info("Licence server not reachable: " + ex.Message);
            return null;
        }
    }

    private static bool Accepted(Reply r) => r.Ok && Date(r.Expires) != null;

    private static string Refusal(Reply r) =>
        string.IsNullOrWhiteSpace(r.Message) ? "The licence server refused this licence." : r.Message;

    private static void Store(string key, Reply r)
    {
        Repo.SetSetting("license_key", key);
        Repo.SetSetting("license_pc", PcCode);
        Repo.SetSetting("license_client", r.Client ?? "");
        Repo.SetSetting("license_expires", r.Expires!);
        Repo.SetSetting("license_modules", string.Join(",", r.Modules ?? []));
        Repo.SetSetting("license_type", r.Type ?? "");
        Repo.SetSetting("license_payroll_trial_until", r.PayrollTrialUntil ?? "");
        Repo.SetSetting("license_last_checkin", Today.ToString("yyyy-MM-dd"));
        Repo.SetSetting("license_refused", "");
    }

    private static DateOnly? Date(string? s) =>
        DateOnly.TryParseExact(s, "yyyy-MM-dd", out var d) ? d : null;

    private static string MakePcCode()
    {
        var id = "";
        try
        {
            id = OperatingSystem.IsWindows()
                ? Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", "") as string ?? ""
                : File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : "";
        }
        catch (Exception) { }
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant() + "|" + id)));
        return string.Join("-", hex[..16].Chunk(4).Select(c => new string(c)));
    }
}
