// Stands in for the outside servers the project calls: the vendor's cloud (Cloud.cs), the "Custom" SMS
// gateway (Sms.cs) and an SMTP server (Mail.cs). Listens on 127.0.0.1 only and prints what it receives.
namespace StandIns;

public static class Program
{
    public static void Main(string[] args) => Create(args).Run();

    /// <summary>The stand-in web app on 127.0.0.1 (--port, default 5080; 0 picks a free one), with the SMTP
    /// server (--smtp-port, default 2525; 0 leaves it off) started beside it.</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls($"http://127.0.0.1:{builder.Configuration.GetValue("port", 5080)}");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.Use(async (ctx, next) =>
        {
            ctx.Request.EnableBuffering();
            var body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
            ctx.Request.Body.Position = 0;
            Console.WriteLine($"[http] {ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} {body}".TrimEnd());
            await next(ctx);
        });
        Cloud.Map(app);
        Sms.Map(app);
        if (builder.Configuration.GetValue("smtp-port", 2525) is var smtp and > 0) Mail.Start(app, smtp);
        return app;
    }
}
