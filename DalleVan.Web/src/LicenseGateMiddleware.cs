using DalleVan.Data;
using DalleVan.Services;

namespace DalleVan.Web;

/// <summary>
/// The commercial gate. When no valid licence is recorded the API answers 402 with the
/// licence state, so the shell can show the Licence page where a key can be applied.
/// The licence endpoints and the session / branding / settings endpoints stay open so
/// that page works.
/// </summary>
public sealed class LicenseGateMiddleware(RequestDelegate next)
{
    // Endpoints always reachable, licensed or not — sign-in, the licence screen itself,
    // session checks, branding (login screen), settings (tax year / fiscal start).
    private static readonly string[] Open =
        ["/api/auth/", "/api/public/", "/api/license/", "/api/me", "/api/branding", "/api/settings", "/api/updates"];

    // Endpoints that only exist when the Attendance module is enabled.
    private static readonly string[] AttendanceOnly =
        ["/api/leaves", "/api/leave-types", "/api/holidays", "/api/shifts", "/api/punches",
         "/api/reports", "/api/overtime", "/api/ledger", "/api/daily", "/api/analytics", "/api/fiscal-years"];

    public async Task InvokeAsync(HttpContext ctx)
    {
        var path = ctx.Request.Path.Value ?? "";
        // Non-API paths always pass so the shell itself can load. Open entries match as
        // case-insensitive prefixes.
        if (!path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase)
            || Open.Any(o => path.StartsWith(o, StringComparison.OrdinalIgnoreCase)))
        {
            await next(ctx);
            return;
        }
        // Lookups always pass: the client reads the plan's feature flags out of them at
        // boot and switches menus accordingly, so they have to answer even unlicensed.
        if (ctx.Request.Method == "GET" && path.StartsWith("/api/lookups", StringComparison.OrdinalIgnoreCase))
        {
            await next(ctx);
            return;
        }

        // Licence validity is checked before the module and Payroll checks, so an unlicensed call
        // always gets 402, never 403.
        var st = LiteLicense.Evaluate(false);
        if (!st.IsValid)
        {
            ctx.Response.StatusCode = 402;
            // The licence state rides along so the client can render the Licence page from this
            // one response.
            await ctx.Response.WriteAsJsonAsync(new { error = st.Message, license = LicenseView.Of(st) });
            return;
        }

        // Commercial-module gate: modules the licence doesn't carry are refused here
        // server-side rather than only by hiding menus. 403, distinct from licence errors.
        if (!st.Modules.Contains("Attendance") && AttendanceOnly.Any(o => path.StartsWith(o, StringComparison.OrdinalIgnoreCase)))
        {
            ctx.Response.StatusCode = 403;
            await ctx.Response.WriteAsJsonAsync(new { error = "The Attendance module isn't included in this licence." });
            return;
        }

        // Once the Payroll trial has expired the Payroll API refuses; `payroll/access` is
        // carved out so the shell can still render the locked Payroll view. `trial_window`
        // lets the Payroll pages tell this rejection apart from the licence-gate 402.
        if (path.StartsWith("/api/payroll", StringComparison.OrdinalIgnoreCase)
            && !path.StartsWith("/api/payroll/access", StringComparison.OrdinalIgnoreCase))
        {
            // This runs only once the licence and module gates have passed. Only the "Expired"
            // status blocks; every other status falls through to the endpoint.
            var pa = LiteLicense.PayrollAccess(true);
            if (pa.Status == "Expired")
            {
                ctx.Response.StatusCode = 403;
                await ctx.Response.WriteAsJsonAsync(new
                {
                    error = "Your Payroll trial has ended. A subscription plan is needed to keep using Payroll.",
                    trial_window = "payroll-trial-ended", payroll = pa,
                });
                return;
            }
        }

        await next(ctx);
    }
}
