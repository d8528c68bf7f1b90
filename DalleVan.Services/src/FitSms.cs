/*
 * Sends SMS through a configured gateway, with a queue table as the hand-off. Each producer
 * (welcome, receipt, daily automation, bulk campaign) calls Queue to insert a row.
 * ProcessQueueAsync later reads up to 200 Queued rows, calls SendAsync for each one and writes the
 * outcome back. Config reads all settings as one stored JSON value on every call, so a saved
 * change applies to the next run without a restart. RunDaily is meant to be called repeatedly and
 * acts at most once per calendar day, at or after SendHour. Failed rows stay Failed until Retry
 * puts them back in the queue.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Timers;
using Dapper;
using Microsoft.Data.Sqlite;
using DalleVan.Core;
using DalleVan.Data;

namespace DalleVan.Services;

/// <summary>
/// Built-in SMS module for RalbevikFIT (no second app to install): a Nepali
/// bulk-SMS gateway — Sparrow SMS, Aakash SMS, or any "custom" gateway whose
/// address uses {to}/{from}/{token}/{text} — plus automatic messages (welcome,
/// payment receipt, dues reminder, birthday), message templates, phone
/// validation, sending hours and a full send log. Messages are queued first
/// and sent by a background pump, with 3 attempts each.
/// </summary>
public static class FitSms
{
    /// <summary>
    /// Shared by every gateway call. A request that runs past 20 seconds throws, and SendAsync's
    /// catch records it as an ordinary failed attempt.
    /// </summary>
    private static readonly HttpClient Http = new(HttpHandlers.Create()) { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Used only by RunDaily, so two overlapping calls cannot both pass the once-per-day check
    /// before the day's marker is written.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// The accepted provider names. SaveConfig rejects any other name, and the screen receives this
    /// list through PublicConfig.
    /// </summary>
    public static readonly string[] Providers = ["None", "DryRun", "Sparrow", "Aakash", "Custom"];
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);

    public static FitSmsConfig Config()
    {
        // Settings are read fresh on each call, so callers always see the last saved values. A
        // blank or malformed value gives a default config rather than an error.
        var json = Repo.Setting("fit_sms_config", "");
        try
        {
            return !string.IsNullOrWhiteSpace(json)
                ? (JsonSerializer.Deserialize<FitSmsConfig>(json) ?? new())
                : new FitSmsConfig();
        }
        catch (JsonException)
        {
            return new FitSmsConfig();
        }
    }

    /// <summary>Config with the token redacted — for the screen.</summary>
    public static object PublicConfig()
    {
        var c = Config();
        var hasToken = !string.IsNullOrEmpty(c.Token);
        // Only the last four characters are shown, so a token ending in abcd appears as …abcd. A
        // token of four characters or fewer still reports hasToken but gives no mask.
        string? masked = c.Token is { Length: > 4 } t ? "…" + t[^4..] : null;
        // c is a freshly deserialized instance, so clearing its token changes only what is
        // returned, not the stored setting.
        c.Token = null;
        return new { config = c, hasToken, mask = masked, providers = Providers };
    }

    public static object SaveConfig(FitSmsConfig c)
    {
        if (!Providers.Contains(c.Provider)) throw new FitValidationException("Unknown SMS provider.");
        if (!TimeOnly.TryParseExact(c.QuietFrom, "HH:mm", out _) ||
            !TimeOnly.TryParseExact(c.QuietTo, "HH:mm", out _))
            throw new FitValidationException("Sending hours must be HH:mm.");
        if (c.Provider == "Custom")
        {
            // Only {to} is enforced here. A POST gateway takes its form body from the part after
            // '?', so {text} is not checked.
            if (string.IsNullOrWhiteSpace(c.CustomUrl) || !c.CustomUrl.Contains("{to}") || !c.CustomUrl.StartsWith("http"))
                throw new FitValidationException("The custom gateway URL must start with http and contain {to} (and {text} for GET).");
        }
        foreach (var (tpl, label) in new[] { (c.Welcome, "welcome"), (c.Receipt, "receipt"), (c.Dues, "dues"), (c.Birthday, "birthday") })
            if (string.IsNullOrWhiteSpace(tpl)) throw new FitValidationException($"The {label} message can't be empty.");

        var current = Config();
        // The screen never receives the token, so a blank token on save means "unchanged". This
        // means a token can be replaced this way but not cleared.
        if (string.IsNullOrWhiteSpace(c.Token)) c.Token = current.Token; // keep the saved one
        // Out-of-range numbers are clamped rather than rejected: a SendHour of 30 is stored as 23,
        // and a DuesEveryDays of 0 as 1. Any method other than POST is stored as GET.
        c.SendHour = Math.Clamp(c.SendHour, 0, 23);
        c.DuesEveryDays = Math.Clamp(c.DuesEveryDays, 1, 60);
        c.CustomMethod = c.CustomMethod == "POST" ? "POST" : "GET";
        Repo.SetSetting("fit_sms_config", JsonSerializer.Serialize(c));
        AppLog.Info($"SMS settings saved (provider {c.Provider})");
        return PublicConfig();
    }

    /// <summary>Nepali mobile: 10 digits starting 98/97/96, or 977-98… → 10 digits.</summary>
    public static string? NormalizePhone(string? phone)
    {
        // Non-digits are dropped first, so spaces, dashes and a leading + are tolerated. A
        // 13-digit number starting 977 loses that prefix before the 10-digit check.
        var digits = new string((phone ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length == 13 && digits.StartsWith("977")) digits = digits[3..];
        return digits.Length == 10 && digits[0] == '9' && new[] { '8', '7', '6' }.Contains(digits[1])
            ? digits : null;
    }

    /// <summary>How many SMS credits/segments a message will use (160 chars GSM, 70 Unicode).</summary>
    public static int Parts(string text)
    {
        // Any character above 127 switches the whole message to Unicode limits, so a single
        // Devanagari letter cuts the one-part budget from 160 characters to 70.
        var unicode = text.Any(ch => ch > 127);
        var single = unicode ? 70 : 160;
        // Longer texts are split into 153- or 67-character parts: 200 plain characters give
        // ceil(200/153) = 2 parts, and 100 Unicode characters give ceil(100/67) = 2.
        var perPart = unicode ? 67 : 153;
        return text.Length <= single ? 1 : (int)Math.Ceiling(text.Length / (double)perPart);
    }

    /// <summary>Fills {name}-style placeholders; {company}/{phone} come from the
    /// business details. A phone placeholder with no number collapses cleanly.</summary>
    public static string Fill(string template, Dictionary<string, string?> values)
    {
        var s = AppSettings.Current;
        // With no business phone set, the placeholder and any whitespace before it are removed, so
        // "Call {phone}" becomes "Call" rather than keeping a trailing space.
        if (string.IsNullOrWhiteSpace(s.CompanyPhone)) template = Regex.Replace(template, @"\s*\{phone\}", "");
        // Business placeholders are filled before the caller's values, so a caller key named
        // company or phone never takes effect.
        template = template.Replace("{company}", s.CompanyName).Replace("{phone}", s.CompanyPhone);
        // Placeholders with no matching key stay in the text as typed, and null values become
        // empty.
        foreach (var (k, v) in values) template = template.Replace("{" + k + "}", v ?? "");
        return template.Trim();
    }

    // ---------- queue ----------

    /// <summary>Adds a message to the outbox. Returns false (and stores it as
    /// Invalid) when the number isn't a usable Nepali mobile; duplicates for the
    /// same automation key are ignored.</summary>
    public static bool Queue(long? memberId, string? phone, string text, string kind,
        string? refKind = null, string? refId = null, string? user = null)
    {
        // An unusable number still gets a row, stored as typed, so the log shows what was wrong.
        var num = NormalizePhone(phone);
        using var c = Db.Open();
        // n is 0 when INSERT OR IGNORE skipped the row because of a conflicting constraint; an
        // Invalid row is kept for the log but isn't queued.
        var n = c.Execute(
            """
            INSERT OR IGNORE INTO fit_sms(member_id, phone, text, kind, ref_kind, ref_id, status, parts, created_by, response)
            VALUES (@memberId, @phone, @text, @kind, @refKind, @refId, @status, @parts, @user, @resp)
            """,
            new
            {
                memberId, phone = num ?? phone ?? "", text, kind, refKind, refId,
                status = num is null ? "Invalid" : "Queued", parts = Parts(text), user,
                resp = num is null ? "Not a Nepali mobile number" : null,
            });
        // True only when a new row went in as Queued. Invalid rows and ignored duplicates both
        // return false, and RunDaily uses that result to decide whether to count a message and
        // close its reminder.
        return n > 0 && num is not null;
    }

    public static List<FitSmsRow> List(string? from, string? to, string? status = null)
    {
        using var c = Db.Open();
        // Rows come newest first, capped at 3000. The to date is inclusive because it is compared
        // against the start of the following day.
        return c.Query<FitSmsRow>(
            """
            SELECT s.*, m.name AS member_name, m.member_no FROM fit_sms s LEFT JOIN fit_members m ON m.id = s.member_id
            WHERE (@from IS NULL OR s.created_at >= @from) AND (@to IS NULL OR s.created_at < @toEnd) AND (@status IS NULL OR s.status = @status)
            ORDER BY s.id DESC LIMIT 3000
            """,
            new { from, to, toEnd = to is null ? null : DateOnly.Parse(to).AddDays(1).ToString("yyyy-MM-dd"), status }).ToList();
    }

    public static int Retry(List<long> ids)
    {
        using var c = Db.Open();
        // Only Failed rows are re-queued, with attempts reset so they get a full new set of tries.
        // Ids in any other state are left untouched and not counted.
        return c.Execute("UPDATE fit_sms SET status='Queued', attempts=0, response=NULL WHERE id IN @ids AND status IN ('Failed')", new { ids });
    }

    public static int Cancel(List<long> ids)
    {
        using var c = Db.Open();
        // Only rows still waiting are removed; sent, failed and invalid rows stay in the log.
        return c.Execute("DELETE FROM fit_sms WHERE id IN @ids AND status='Queued'", new { ids });
    }

    // ---------- gateways ----------

    private static bool InSendingHours(FitSmsConfig cfg, DateTime now)
    {
        var t = TimeOnly.FromDateTime(now);
        var from = TimeOnly.ParseExact(cfg.QuietFrom, "HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        var to = TimeOnly.ParseExact(cfg.QuietTo, "HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        // QuietFrom to QuietTo is the window in which sending is allowed, both ends inclusive.
        // When From is later than To, the window crosses midnight: 20:00 to 07:00 allows 21:30 and
        // 06:00 but not 12:00.
        return from <= to ? t >= from && t <= to : t >= from || t <= to;
    }

    /// <summary>Sends up to 200 queued messages. Runs on the background pump.</summary>
    public static async Task<(int sent, int failed)> ProcessQueueAsync(bool ignoreHours = false)
    {
        var cfg = Config();
        // With provider None the queue is left untouched, so messages wait rather than fail.
        // ignoreHours skips only the window check.
        if (cfg.Provider == "None") return (0, 0);
        if (!ignoreHours && !InSendingHours(cfg, DateTime.Now)) return (0, 0);

        List<FitSmsRow> batch;
        using (var c = Db.Open())
            batch = c.Query<FitSmsRow>("SELECT * FROM fit_sms WHERE status='Queued' ORDER BY id LIMIT 200").ToList();

        var sent = 0; var failed = 0;
        foreach (var m in batch)
        {
            bool ok;
            string body;
            // DryRun never contacts a gateway but still consumes the row, marking it DryRun
            // instead of Sent.
            if (cfg.Provider == "DryRun") { ok = true; body = "Dry run — not sent"; }
            else (ok, body) = await SendAsync(cfg, m.Phone, m.Text);

            // A fresh connection per message records each result as soon as it is known, without
            // holding a connection open across the network awaits.
            using var c = Db.Open();
            if (ok)
            {
                c.Execute("UPDATE fit_sms SET status=@st, attempts=attempts+1, response=@resp, sent_at=datetime('now','localtime') WHERE id=@Id",
                    new { st = cfg.Provider == "DryRun" ? "DryRun" : "Sent", resp = body, m.Id });
                sent++;
            }
            else
            {
                // SQLite evaluates attempts+1 in the CASE against the old value, so a row on its
                // third failure (attempts 2 → 3) becomes Failed. Earlier failures stay Queued for
                // a later run.
                c.Execute("UPDATE fit_sms SET attempts=attempts+1, response=@resp, status=CASE WHEN attempts+1 >= 3 THEN 'Failed' ELSE 'Queued' END WHERE id=@Id",
                    new { resp = body, m.Id });
                failed++;
            }
        }
        if (sent + failed > 0) AppLog.Info($"SMS: {sent} sent, {failed} failed ({cfg.Provider})");
        return (sent, failed);
    }

    /// <summary>Sends one message through the configured gateway.</summary>
    public static async Task<(bool ok, string info)> SendAsync(FitSmsConfig cfg, string to, string text)
    {
        try
        {
            switch (cfg.Provider)
            {
                case "Sparrow":
                {
                    var res = await Http.PostAsync("https://api.sparrowsms.com/v2/sms/", new FormUrlEncodedContent(
                        new Dictionary<string, string> { ["token"] = cfg.Token ?? "", ["from"] = cfg.From ?? "", ["to"] = to, ["text"] = text }));
                    var body = await res.Content.ReadAsStringAsync();
                    // Success needs both an HTTP success status and a response_code of 200 in the
                    // body. The code is matched as text, with or without a space after the colon.
                    return (res.IsSuccessStatusCode && body.Contains("\"response_code\"") && (body.Contains("\"response_code\":200") || body.Contains("\"response_code\": 200")), Short(body, res));
                }
                case "Aakash":
                {
                    var res = await Http.PostAsync("https://sms.aakashsms.com/sms/v3/send", new FormUrlEncodedContent(
                        new Dictionary<string, string> { ["auth_token"] = cfg.Token ?? "", ["to"] = to, ["text"] = text }));
                    var body = await res.Content.ReadAsStringAsync();
                    // Aakash success is an error flag of false in the body, matched as text in
                    // both spacings.
                    return (res.IsSuccessStatusCode && (body.Contains("\"error\":false") || body.Contains("\"error\": false")), Short(body, res));
                }
                case "Custom":
                {
                    // Each value is URL-escaped before substitution. {text} is filled later
                    // because where it goes depends on the method.
                    var url = cfg.CustomUrl!.Replace("{to}", Esc(to)).Replace("{token}", Esc(cfg.Token ?? "")).Replace("{from}", Esc(cfg.From ?? ""));
                    HttpResponseMessage res;
                    if (cfg.CustomMethod == "POST")
                    {
                        // For POST, the part before the first '?' is the target and everything
                        // after it becomes the form body, with {text} filled there.
                        var q = url.Split('?', 2);
                        var body = (q.Length > 1 ? q[1] : "").Replace("{text}", Esc(text));
                        res = await Http.PostAsync(q[0], new StringContent(body, Encoding.UTF8, "application/x-www-form-urlencoded"));
                    }
                    else res = await Http.GetAsync(url.Replace("{text}", Esc(text)));
                    var body2 = await res.Content.ReadAsStringAsync();
                    // A custom gateway counts as sent on any HTTP success status; its body is kept
                    // for the log but not inspected.
                    return (res.IsSuccessStatusCode, Short(body2, res));
                }
                default: return (false, "No SMS gateway set up");
            }
        }
        catch (Exception e)
        {
            // Timeouts and network errors become an ordinary failure, so one bad send does not
            // stop the rest of the batch.
            return (false, "Couldn't reach the gateway: " + e.Message);
        }
    }

    /// <summary>
    /// The stored response is capped at 300 characters of body, prefixed with the numeric HTTP
    /// status.
    /// </summary>
    private static string Short(string body, HttpResponseMessage res)
        => $"HTTP {(int)res.StatusCode}: {(body.Length > 300 ? body[..300] : body)}";

    internal static string Esc(string s) => Uri.EscapeDataString(s);

    /// <summary>SMS credit balance, where the gateway exposes one.</summary>
    public static async Task<string> BalanceAsync()
    {
        var cfg = Config();
        // Only Sparrow is queried for a balance here; other providers get an explanatory text
        // instead of a figure.
        if (cfg.Provider != "Sparrow") return cfg.Provider == "DryRun" ? "Dry run — no credit used" : "Not available for this provider — check its website";
        try
        {
            var body = await Http.GetStringAsync("https://api.sparrowsms.com/v2/credit/?token=" + Uri.EscapeDataString(cfg.Token ?? ""));
            using var doc = JsonDocument.Parse(body);
            // If the reply has no credits_available field, the raw body is returned so the user
            // sees the gateway's own message.
            return doc.RootElement.TryGetProperty("credits_available", out var v) ? $"{v} credits available" : body;
        }
        catch (Exception e) { return "Couldn't read the balance: " + e.Message; }
    }

    // ---------- automatic messages ----------

    /// <summary>Daily automation: renewal reminders, dues reminders and birthday
    /// wishes. Runs once per day on the background pump, after the morning hour.
    /// Returns how many messages it queued.</summary>
    public static int RunDaily(DateTime now)
    {
        lock (Gate) // never queue a day's batch twice, even if called twice
        {
        var cfg = Config();
        var day = DateOnly.FromDateTime(now).ToString("yyyy-MM-dd");
        // Returns 0 when the provider is None, before SendHour, or once the stored marker equals
        // today. This lets the pump call the method as often as it likes.
        if (cfg.Provider == "None" || now.Hour < cfg.SendHour || Repo.Setting("fit_sms_last_auto", "") == day) return 0;

        var queued = 0;
        using var c = Db.Open();
        // renewal reminders due today (skip ones already done by hand)
        if (cfg.AutoRenewal)
            foreach (var r in FitExpiry.Reminders("Pending").Where(r => r.DueDate == day))
                if (Queue(r.MemberId, r.Phone, r.Message, "Renewal reminder", "rem", r.Id.ToString(), "system"))
                {
                    queued++;
                    // The reminder is closed only when Queue queued the message, so skipped
                    // duplicates and unusable numbers leave the reminder to the desk.
                    c.Execute("UPDATE fit_reminders SET status='Done', channel='SMS (auto)', done_by='system', done_at=datetime('now','localtime') WHERE id=@Id", r);
                }

        if (cfg.AutoDues)
        {
            // Dates are yyyy-MM-dd strings, so ordinal comparison orders them by date; an invoice
            // due today does not count as overdue yet.
            foreach (var inv in FitBilling.Invoices().Where(i => i.State is "Unpaid" or "Partial" && string.CompareOrdinal(i.DueDate, day) < 0))
            {
                // Dues rows carry the ref_id "invoiceId:day", so this prefix match finds every
                // dues message ever queued for the invoice, whatever its status.
                var last = c.ExecuteScalar<string?>("SELECT MAX(created_at) FROM fit_sms WHERE ref_kind='dues' AND ref_id LIKE @p", new { p = $"{inv.Id}:%" });
                // With DuesEveryDays at 7, a reminder created three days ago skips this invoice,
                // while one created eight days ago lets a new one through.
                if (last is not null && (now - DateTime.Parse(last)).TotalDays < cfg.DuesEveryDays) continue;
                var text = Fill(cfg.Dues, new Dictionary<string, string?>
                {
                    ["name"] = inv.MemberName, ["memberno"] = inv.MemberNo, ["due"] = Fmt.Amount(inv.Balance),
                    ["date"] = Fmt.Date(DateOnly.Parse(inv.DueDate)), ["bill"] = inv.InvoiceNo,
                });
                // The day in the ref_id keeps each day's reminder distinct from earlier ones for
                // the same invoice.
                if (Queue(inv.MemberId, inv.MemberPhone, text, "Dues reminder", "dues", $"{inv.Id}:{day}", "system")) queued++;
            }
        }

        if (cfg.AutoBirthday)
        {
            var md = now.ToString("MM-dd");
            // substr(dob, 6, 5) takes the MM-dd part of a yyyy-MM-dd date and compares it with
            // today's month and day.
            foreach (var m in c.Query<FitMember>("SELECT * FROM fit_members WHERE active=1 AND dob IS NOT NULL AND substr(dob, 6, 5) = @md", new { md }))
            {
                var text = Fill(cfg.Birthday, new Dictionary<string, string?> { ["name"] = m.Name, ["memberno"] = m.MemberNo });
                // The ref_id includes the year, so repeated runs within one year produce the same
                // automation key for a member.
                if (Queue(m.Id, m.Phone, text, "Birthday", "bday", $"{m.Id}:{now.Year}", "system")) queued++;
            }
        }

        // The marker is written only after all three steps, so an exception partway through leaves
        // the day unmarked and a later call runs it again.
        Repo.SetSetting("fit_sms_last_auto", day);
        if (queued > 0) AppLog.Info($"SMS automation queued {queued} message(s) for {day}");
        return queued;
        }
    }

    /// <summary>Welcome message when a new member joins (called after create).</summary>
    public static void OnNewMember(FitMember m)
    {
        var cfg = Config();
        // Nothing is queued when the provider is None or the welcome automation is off. A missing
        // or unusable phone still leaves an Invalid log row.
        if (cfg.Provider == "None" || !cfg.AutoWelcome) return;
        var text = Fill(cfg.Welcome, new Dictionary<string, string?> { ["name"] = m.Name, ["memberno"] = m.MemberNo });
        Queue(m.Id, m.Phone, text, "Welcome", "welcome", m.Id.ToString(), "system");
    }

    /// <summary>Receipt message for a recorded payment.</summary>
    public static void OnPayment(FitPayment p, string? phone)
    {
        var cfg = Config();
        if (cfg.Provider == "None" || !cfg.AutoReceipt) return;
        var text = Fill(cfg.Receipt, new Dictionary<string, string?>
        {
            ["name"] = p.MemberName, ["memberno"] = p.MemberNo, ["amount"] = Fmt.Amount(p.Amount), ["receipt"] = p.ReceiptNo,
            ["date"] = Fmt.Date(DateOnly.Parse(p.Date)),
        });
        // The payment id is the automation key, giving one receipt message per payment.
        Queue(p.MemberId, phone, text, "Payment receipt", "receipt", p.Id.ToString(), "system");
    }

    // ---------- bulk campaign ----------

    public sealed record BulkTarget(long Id, string Name, string MemberNo, string? Phone, string Status);

    /// <summary>Queues one message per matching active member (preview returns
    /// counts only). Name/MemberNo personalise the text.</summary>
    public static object Bulk(FitBulkRequest r, IEnumerable<BulkTarget> members, string user)
    {
        if (string.IsNullOrWhiteSpace(r.Text)) throw new FitValidationException("Write the message.");
        // A missing or empty MemberIds or Statuses list means no filter on that field, so a
        // request with neither targets every member passed in.
        var targets = members.Where(m => (r.MemberIds is { Count: > 0 } ? r.MemberIds.Contains(m.Id) : true)
                                         && (r.Statuses is { Count: > 0 } ? r.Statuses.Contains(m.Status) : true)).ToList();
        var reachable = targets.Where(m => NormalizePhone(m.Phone) != null).ToList();
        // Credits are counted on each member's personalised text, so a long name can push a
        // message into a second part.
        var credits = reachable.Sum(m => Parts(Fill(r.Text, new Dictionary<string, string?> { ["name"] = m.Name, ["memberno"] = m.MemberNo })));
        // Preview returns before the provider check, so the counts are available even with no
        // gateway set up.
        if (r.Preview) return new { total = targets.Count, reachable = reachable.Count, unreachable = targets.Count - reachable.Count, credits };

        if (Config().Provider == "None") throw new FitValidationException("Set up the SMS gateway first (Messages → Gateway).");
        if (reachable.Count == 0) throw new FitValidationException("None of the chosen members has a valid mobile number.");
        // Queue's result is not checked, so the reported queued count equals the number of
        // reachable members, including any rows Queue ignored.
        foreach (var m in reachable)
            Queue(m.Id, m.Phone, Fill(r.Text, new Dictionary<string, string?> { ["name"] = m.Name, ["memberno"] = m.MemberNo }), "Bulk", null, null, user);
        AppLog.Info($"Bulk SMS queued to {reachable.Count} member(s) by {user}");
        return new { total = targets.Count, reachable = reachable.Count, unreachable = targets.Count - reachable.Count, credits, queued = reachable.Count };
    }
}
