using System.Security.Cryptography;
using System.Text;
using DalleVan.Core;
using DalleVan.Data;
using DalleVan.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;

namespace DalleVan.Web;

/// <summary>
/// Everything the browser pages need, as JSON.
/// </summary>
public static partial class Api
{
    /// <summary>Text value of a property, or null when it is missing or not a string.</summary>
    internal static string JsonText(System.Text.Json.JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() : null;

    /// <summary>Overlap check, shared by HRM's Add Fiscal Year and Settings' Fiscal Year panel.</summary>
    internal static FiscalYear CheckFiscalYear(FiscalYear f)
    {
        f.Name = Req(f.Name, "Fiscal year name");
        var from = Date(f.FromDate, "From date");
        var to = Date(f.ToDate, "To date");
        if (to <= from)
        {
            throw new ApiException("To date must be after From date.", 400);
        }

        // Ranges count as inclusive on both ends, so sharing even one day is a clash:
        // 2024-01-01..2024-12-31 and 2024-12-31..2025-12-30 overlap. Excluding its own Id lets an
        // edited year keep its dates.
        var clash = Repo.FiscalYears().FirstOrDefault(x => x.Id != f.Id && x.From <= to && x.To >= from);
        if (clash is not null)
        {
            throw new ApiException($"Overlaps {clash.Name} ({clash.FromDate} to {clash.ToDate}).", 400);
        }
        return f;
    }

    /// <summary>Shift validation, shared by HRM's Add Shift and Settings' Devices' Shifts panel.</summary>
    internal static Shift CheckShift(Shift s)
    {
        s.Name = Req(s.Name, "Shift name");
        // Both times are rewritten as HH:mm, so "9:00" and "09:00" compare equal in the check
        // below.
        s.StartTime = Time(s.StartTime, "Start time").ToString("HH:mm");
        s.EndTime = Time(s.EndTime, "End time").ToString("HH:mm");
        // Only identical times are refused; an end earlier than the start is accepted.
        if (s.StartTime == s.EndTime)
        {
            throw new ApiException("Start and end can't be the same.", 400);
        }

        // Out-of-range grace makes every punch read Early/Late, so clamp to a sane four hours.
        s.GraceIn = Math.Clamp(s.GraceIn, 0, 240);
        s.GraceOut = Math.Clamp(s.GraceOut, 0, 240);
        return s;
    }

    /// <summary>Normalizes a holiday's fields and checks the date range. Gender defaults to All.</summary>
    internal static Holiday CheckHoliday(Holiday h)
    {
        h.Name = Req(h.Name, "Holiday name");
        var from = Date(h.Date, "From date");
        // A blank To date makes a one-day holiday.
        var to = string.IsNullOrWhiteSpace(h.ToDate) ? from : Date(h.ToDate, "To date");
        if (to < from)
        {
            throw new ApiException("To date is before From date.", 400);
        }

        // Up to 366 days apart is allowed: 2024-01-01 to 2025-01-01 (366) passes, 2025-01-02 (367)
        // does not.
        if (to.DayNumber - from.DayNumber > 366)
        {
            throw new ApiException("A holiday can't be longer than a year.", 400);
        }

        // ToDate is always filled in storage format, even when it was left blank.
        h.ToDate = Fmt.ToDb(to);
        // A case-insensitive match stores the list's own spelling; anything else becomes All.
        h.Gender = Holiday.Genders.FirstOrDefault(g => g.Equals(h.Gender, StringComparison.OrdinalIgnoreCase)) ?? "All";
        return h;
    }

    /// <summary>Normalizes a leave type's fields; an unknown gender/staff mode falls back to All.</summary>
    internal static LeaveType CheckLeaveType(LeaveType t)
    {
        t.Name = Req(t.Name, "Leave name");
        t.Code = Req(t.Code, "Leave short name");
        // Days per year is clamped to 0–366 rather than rejected.
        t.DaysPerYear = Math.Clamp(t.DaysPerYear, 0, 366);
        t.Gender = t.Gender is "All" || Employee.Genders.Contains(t.Gender) ? t.Gender : "All";
        t.StaffMode = t.StaffMode is "All" || Employee.Modes.Contains(t.StaffMode) ? t.StaffMode : "All";
        return t;
    }

    /// <summary>Leave application validation; returns the normalized row or throws a 400.</summary>
    internal static Leave CheckLeave(Leave l)
    {
        // Parsed only to reject bad dates; the text is kept as entered.
        Date(l.FromDate, "From");
        Date(l.ToDate, "To");
        l.Reason = Opt(l.Reason);
        if (!l.HalfDay)
        {
            // A half part left over from a half-day request is dropped when the request is for
            // whole days.
            l.HalfPart = null;
        }

        // Validate returns a message when the request is refused, or null when it is accepted.
        var problem = LeaveService.Validate(l);
        if (problem is not null)
        {
            throw new ApiException(problem, 400);
        }
        return l;
    }

    /// <summary>ADMS devices have no IP: the switch dials us. SDK devices need IP + port.</summary>
    internal static Device CheckDevice(Device d)
    {
        d.Name = Req(d.Name, "Device name");
        // Any value other than exactly "ADMS" becomes SDK.
        d.Mode = d.Mode == "ADMS" ? "ADMS" : "SDK";
        if (d.Mode == "ADMS")
        {
            d.SerialNumber = Req(d.SerialNumber, "Serial number");
            // Serial numbers must be unique ignoring case; the device being edited is skipped.
            if (Repo.Devices().Any(x => x.Id != d.Id && string.Equals(x.SerialNumber, d.SerialNumber, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ApiException("Another device already has serial number " + d.SerialNumber + ".", 400);
            }
            d.Ip = Opt(d.Ip) ?? "";
            // Port is unused in ADMS mode, so it is always stored as zero.
            d.Port = 0;
        }
        else
        {
            d.Ip = Req(d.Ip, "IP address");
            if (!System.Net.IPAddress.TryParse(d.Ip, out _))
            {
                throw new ApiException("Enter a valid IP address, e.g. 192.168.1.201.", 400);
            }
            if (d.Port < 1 || d.Port > 65535)
            {
                throw new ApiException("Port must be 1–65535.", 400);
            }
            // The serial is cleared here and read from the device itself when it is verified.
            d.SerialNumber = null;
        }

        // The area is checked only when one is set.
        if (d.AreaId is { } area && AdmsService.Areas().All(a => a.Id != area))
        {
            throw new ApiException("That area no longer exists.", 400);
        }
        d.CommPassword = Opt(d.CommPassword);
        return d;
    }

    /// <summary>
    /// Reads the serial number from an SDK device, and refuses to register a
    /// machine whose serial fails the server's check.
    /// </summary>
    internal static async Task VerifyDeviceSerialAsync(Device d)
    {
        if (!d.IsAdms)
        {
            try
            {
                // For SDK devices the serial reported by the machine replaces any stored value;
                // ADMS devices are checked with the serial that was entered.
                d.SerialNumber = (await DeviceService.TestAsync(d)).serialNumber;
            }
            catch (Exception e)
            {
                throw new ApiException(
                    $"Could not connect to the device at {d.Ip}:{d.Port} to read its serial number, so it cannot be added yet.\n\n{e.Message}",
                    400);
            }
        }

        switch (await DeviceSerialCheck.VerifyAsync(d.SerialNumber))
        {
            case SerialCheck.Compatible:
                return;
            case SerialCheck.Unreachable:
                throw new ApiException("The serial number of this device could not be verified because the licence server is not reachable.\n\nPlease check the internet connection and try again.", 400);
            // Every result other than Compatible or Unreachable refuses the device.
            default:
                throw new ApiException("The serial number of this device is not compatible with our database.\n\nPlease contact your distributor. Devices that are not registered with us can be added on a payable basis only.", 400);
        }
    }

    /// <summary>Settings page format: spell out what the device cares about.</summary>
    internal static object DeviceView(Device d)
    {
        // Only whether a password exists is sent, never the password itself.
        return new
        {
            d.Id,
            d.Name,
            d.Ip,
            d.Port,
            d.SerialNumber,
            d.Active,
            d.LastSyncAt,
            d.LastSyncStatus,
            hasPassword = d.CommPassword is not null,
            d.LinkStatus,
            d.LastCheckAt,
            d.LastSeenAt,
            d.LogCount,
            d.Mode,
            d.AreaId,
            d.Firmware,
            d.UserCount,
            d.FpCount,
            d.FaceCount,
            queued = d.IsAdms ? AdmsService.Commands(d.Id, 500).Count(k => k.Status is "Pending" or "Sent") : 0
        };
    }

    internal static Device FindDevice(long id)
    {
        return Found(Repo.Devices().FirstOrDefault(d => d.Id == id), "Device");
    }

    internal static string UserLabel(AppUser u, HttpContext ctx)
    {
        return u.Username + " (signed in: " + ctx.User.Identity?.Name + ")";
    }

    /// <summary>User directory shape; PIN and password hash never leave the server.</summary>
    internal static object UserView(AppUser u)
    {
        return new
        {
            u.Id,
            u.Username,
            u.FullName,
            u.Role,
            u.Active,
            u.MustChange,
            u.EmployeeId,
            photo = Branding.HasPhoto(u.Id),
            super = AuthService.IsSuper(u.Username)
        };
    }

    internal static void GuardSuperUser(AppUser u)
    {
        // Call before any edit or delete of a user.
        if (AuthService.IsSuper(u.Username))
        {
            throw new ApiException("The super login is built into the software: it cannot be changed or removed.", 400);
        }
    }

    public sealed record LoginBody(string Username, string Password, bool Remember);
    public sealed record AdminCreds(string Username, string Password);
    public sealed record DeleteUsersBody(string Username, string Password, List<long> Pins);
    public sealed record CustomCommandBody(string Username, string Password, string Command, string Text, bool Restart, bool ReadOnly);
    public sealed record ChangePasswordBody(string Current, string NewPassword);
}
