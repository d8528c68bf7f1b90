namespace DalleVan.Core;

/// <summary>Where the program keeps its data: DALLEVAN_DATA, else %ProgramData%\dalleVan on Windows
/// and ~/.local/share/dalleVan elsewhere.</summary>
public static class AppPaths
{
    public static string DataDir => Environment.GetEnvironmentVariable("DALLEVAN_DATA") is { Length: > 0 } d ? d
        : OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "dalleVan")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "dalleVan");

    public static string DatabaseFile => Path.Combine(DataDir, "dallevan.db");
    /// <summary>Printable report pages (report-*.html).</summary>
    public static string PrintDir => Path.Combine(DataDir, "print");
    /// <summary>The web client, served from wwwroot beside the program.</summary>
    public static string WebRoot => Path.Combine(AppContext.BaseDirectory, "wwwroot");

    /// <summary>Creates the data, log and print folders.</summary>
    public static void Ensure()
    {
        Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(Path.Combine(DataDir, "logs"));
        Directory.CreateDirectory(PrintDir);
    }
}
