using System.Text.Json.Serialization;
using DalleVan.Core;
using DalleVan.Data;
using DalleVan.Services;
using Microsoft.AspNetCore.Authentication.Cookies;

namespace DalleVan.Web;

/// <summary>
/// The server's start: the data folder and database, the one-shot arguments, then the web host with
/// the licence gate always in front of the routes. <c>--urls</c> sets where it listens.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        // The elevated re-launch only registers the ZKTeco driver; its exit code tells the parent how it went.
        if (args.Contains(ZkDriverManager.RegisterArg)) return ZkDriverManager.RegisterElevated() ? 0 : 1;
        Start(args)?.Run();
        return 0;
    }

    /// <summary>Opens and seeds the data, then builds the server; null after <c>--reset-admin</c>, which only resets the admin.</summary>
    public static WebApplication? Start(string[] args)
    {
        AppPaths.Ensure();
        Db.Init(AppPaths.DatabaseFile);
        if (args.Contains("--reset-admin")) { AuthService.ResetAdmin(); return null; }
        Seed();
        if (OperatingSystem.IsWindows()) DataDirSecurity.Lock(AppPaths.DataDir);

        var b = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, WebRootPath = AppPaths.WebRoot });
        // AppLog records the program's own events; ASP.NET's per-request lines only clutter the console.
        b.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        AddServices(b);
        // ADMS devices may push to one more port; a change takes effect on restart.
        if (AdmsSettings.Load().ExtraPort is { } extra)
            b.WebHost.UseUrls($"{b.Configuration["urls"] ?? "http://localhost:5000"};http://*:{extra}");
        var app = b.Build();
        UseFront(app);
        app.UseMiddleware<LicenseGateMiddleware>();
        MapRoutes(app);
        return app;
    }

    /// <summary>
    /// Seeds what the open database may lack and loads its settings: run at start and again after a restore.
    /// </summary>
    public static void Seed()
    {
        AuthService.EnsureDefaultAdmin();
        AppSettings.Current = AppSettings.Load();
        FiscalYears.EnsureDefaults();
        AppSettings.Current.ApplyFormatting();
        FitBilling.EnsureMembershipInvoices();
        FitExpenses.EnsureCommissionExpenses();
    }

    /// <summary>Sign-in schemes, the policies the routes name, JSON enums by name and the background jobs.</summary>
    public static void AddServices(WebApplicationBuilder b)
    {
        b.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
            .AddCookie(o => Json401(o))
            .AddCookie(PortalApi.Scheme, o => { Json401(o); o.Events.OnValidatePrincipal = PortalApi.ValidatePrincipal; });
        b.Services.AddAuthorizationBuilder()
            .AddPolicy("admin", p => p.RequireRole(Roles.Admin))
            .AddPolicy("attendance", p => p.RequireRole(Roles.Attendance))
            .AddPolicy("fitness", p => p.RequireRole(Roles.Fitness))
            .AddPolicy("fitnessDesk", p => p.RequireRole(Roles.FitnessDesk))
            .AddPolicy("fitnessSetup", p => p.RequireRole(Roles.FitnessSetup))
            .AddPolicy("fitnessCash", p => p.RequireRole(Roles.FitnessCash))
            .AddPolicy("fitnessRefund", p => p.RequireRole(Roles.FitnessRefund))
            .AddPolicy("fitnessPayroll", p => p.RequireRole(Roles.FitnessPayroll))
            .AddPolicy("fitnessCoach", p => p.RequireRole(Roles.FitnessCoach))
            .AddPolicy(PortalApi.Policy, p => p.AddAuthenticationSchemes(PortalApi.Scheme).RequireClaim("ehl:member"));
        b.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
        // A body or query value that can't be read throws, so the error handler answers it as { error } too.
        b.Services.Configure<RouteHandlerOptions>(o => o.ThrowOnBadRequest = true);
        b.Services.AddHostedService<AutoSyncService>();
        b.Services.AddHostedService<AccessSendService>();
        b.Services.AddHostedService<LicenseService>();
        b.Services.AddHostedService<UpdateCheckService>();
        b.Services.AddHostedService<FitExpiryService>();
        b.Services.AddHostedService<FitMessagingService>();
    }

    /// <summary>A JSON API: no sign-in page to redirect to, so answer 401 / 403.</summary>
    static void Json401(CookieAuthenticationOptions o)
    {
        o.Events.OnRedirectToLogin = c => { c.Response.StatusCode = 401; return Task.CompletedTask; };
        o.Events.OnRedirectToAccessDenied = c => { c.Response.StatusCode = 403; return Task.CompletedTask; };
    }

    /// <summary>The error handler, the web client's files, then sign-in and the route policies.</summary>
    public static void UseFront(WebApplication app)
    {
        app.Use(async (ctx, next) =>
        {
            try { await next(ctx); }
            catch (Exception ex) when (!ctx.Response.HasStarted)
            {
                var (status, error) = ex switch
                {
                    ApiException a => (a.Status, a.Message),
                    FitValidationException f => (f.Status, f.Message),
                    BadHttpRequestException r => (r.StatusCode, r.Message),
                    InvalidOperationException d => (400, d.Message),
                    _ => (500, "Something went wrong on the server. It has been logged."),
                };
                if (status == 500) AppLog.Error($"{ctx.Request.Method} {ctx.Request.Path} failed", ex);
                ctx.Response.Clear();
                ctx.Response.StatusCode = status;
                await ctx.Response.WriteAsJsonAsync(new { error });
            }
        });
        app.UseDefaultFiles();
        app.UseStaticFiles();
        app.UseAuthentication();
        app.UseAuthorization();
    }

    /// <summary>Every route: the staff API under /api and the member portal under /api/portal.</summary>
    public static void MapRoutes(WebApplication app)
    {
        app.MapApi();
        app.MapPortal();
    }
}
