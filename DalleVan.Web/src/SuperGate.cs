/*
 * Decides whether typed credentials may run a device command. Supermaster names go to Check, which
 * first demands the server's own computer and then verifies under its own throttle key. Every
 * other name must authenticate with the admin role under a separate "device-admin" throttle. Both
 * paths report failures to the throttle and the log.
 */
using DalleVan.Core;
using DalleVan.Data;
using DalleVan.Services;
using Microsoft.AspNetCore.Http;

namespace DalleVan.Web;

/// <summary>
/// Who may run a command that reaches the devices themselves: the supermaster, or an admin.
/// </summary>
public static class SuperGate
{
    public const string ThrottleKey = "custom-command";

    public static AppUser AdminOrSuper(string username, string password, HttpContext ctx)
    {
        // Super names skip the admin throttle and role check entirely.
        if (AuthService.IsSuper(username)) return Check(username, password, ctx);

        // The lock is checked before authenticating, so a locked caller cannot keep guessing.
        var locked = LoginThrottle.LockedMinutes("device-admin", ctx);
        if (locked > 0) throw new ApiException($"Too many wrong passwords. Try again in {locked} minute(s).", 429);

        // A blank username or empty password never reaches Authenticate and counts as a failure.
        var user = string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password)
            ? null : AuthService.Authenticate(username.Trim(), password);
        // A correct login without the admin role fails with the same message as a wrong password.
        if (user is not { Role: "admin" })
        {
            LoginThrottle.Failed("device-admin", ctx);
            AppLog.Info($"Device command: wrong admin login typed by {ctx.User.Identity?.Name} from {ctx.Connection.RemoteIpAddress}");
            throw new ApiException("Wrong admin or super username or password.", 400);
        }
        LoginThrottle.Succeeded("device-admin", ctx);
        return user;
    }

    /// <summary>The supermaster's login, accepted only on the computer running the server.</summary>
    public static AppUser Check(string? username, string? password, HttpContext ctx)
    {
        // Other computers are refused before the throttle, so those refusals are not counted.
        if (!ServerPc.Is(ctx))
        {
            AppLog.Info($"Device command: super login refused from another computer ({ctx.User.Identity?.Name} from {ctx.Connection.RemoteIpAddress})");
            throw new ApiException(ServerPc.OnlyHere, 403);
        }
        var locked = LoginThrottle.LockedMinutes(ThrottleKey, ctx);
        if (locked > 0) throw new ApiException($"Too many wrong passwords. Try again in {locked} minute(s).", 429);

        try
        {
            var super = DeviceCommands.VerifySuper(username, password);
            LoginThrottle.Succeeded(ThrottleKey, ctx);
            return super;
        }
        catch (FitValidationException)
        {
            // Only FitValidationException counts as a wrong password; other exceptions leave the
            // throttle untouched.
            LoginThrottle.Failed(ThrottleKey, ctx);
            AppLog.Info($"Device command: wrong super login typed by {ctx.User.Identity?.Name} from {ctx.Connection.RemoteIpAddress}");
            throw;
        }
    }
}
