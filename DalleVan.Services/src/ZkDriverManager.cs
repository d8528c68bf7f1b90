using System.Diagnostics;
using System.Runtime.InteropServices;
using DalleVan.Core;

namespace DalleVan.Services;

/// <summary>Makes sure the ZKTeco COM driver (zkemkeeper.dll) is registered before connecting.
/// The DLL ships in the app's zkdriver folder. Registering needs admin rights, so when needed we
/// copy the files + regsvr32 in an elevated process (app re-launched with --register-zkdll).</summary>
public static class ZkDriverManager
{
    public const string RegisterArg = "--register-zkdll";

    /// <summary>
    /// Null means not checked yet. Only true is trusted, so after a failure the next call checks
    /// and tries again.
    /// </summary>
    private static bool? _registered;

    private static string BundledDriverDir => Path.Combine(AppContext.BaseDirectory, "zkdriver");
    private static string InstallDir =>
        Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);   // C:\Windows\SysWOW64 (32-bit COM)

    /// <summary>True if the driver is registered (and registers it now, elevating once if needed).</summary>
    public static bool EnsureRegistered()
    {
        if (_registered == true) return true;
        if (IsComRegistered()) return (_registered = true).Value;

        if (IsElevated())
        {
            AppLog.Info("ZKTeco driver not registered — installing it (process is elevated)");
            // Registration is checked again by creating the object, since a zero exit code alone
            // isn't taken as proof.
            _registered = RegisterElevated() && IsComRegistered();
            return _registered.Value;
        }

        AppLog.Info("ZKTeco driver not registered — requesting elevation to install it");
        if (!TryElevateAndRegister())
        {
            AppLog.Error("ZKTeco driver elevation/install failed or was declined", null);
            return false;
        }
        // The elevated process exiting with 0 is not enough; this process checks for itself that
        // the object can now be created.
        _registered = IsComRegistered();
        AppLog.Info(_registered == true ? "ZKTeco driver registered" : "ZKTeco driver still unusable after install");
        return _registered.Value;
    }

    /// <summary>True if the driver object can be created, which only succeeds with the driver registered.</summary>
    private static bool IsComRegistered()
    {
        bool ok = false;
        // The object is created on a dedicated STA thread, so the check does not depend on the
        // caller's thread apartment.
        var t = new Thread(() =>
        {
            // The instance is released straight away; only whether creation succeeds matters.
            try { var o = new zkemkeeper.CZKEMClass(); if (Marshal.IsComObject(o)) Marshal.ReleaseComObject(o); ok = true; }
            catch { ok = false; }
        });
        t.TrySetApartmentState(ApartmentState.STA);
        t.Start();
        t.Join();
        return ok;
    }

    private static bool IsElevated()
    {
        using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
        return new System.Security.Principal.WindowsPrincipal(id)
            .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
    }

    private static bool TryElevateAndRegister()
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = Environment.ProcessPath!,
                Arguments = RegisterArg,
                UseShellExecute = true,        // required for the "runas" verb → UAC prompt
                Verb = "runas",
            };
            using var p = Process.Start(psi);
            if (p is null) return false;
            // This waits at most 60 seconds. A child still running then counts as a failure
            // through HasExited.
            p.WaitForExit(60_000);
            return p.HasExited && p.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223) // user cancelled UAC
        {
            return false;
        }
        catch (Exception ex) { AppLog.Error("Failed to launch elevated ZKTeco driver install", ex); return false; }
    }

    /// <summary>Runs elevated (re-launched process). Copies zkemkeeper files to SysWOW64 and registers.</summary>
    public static bool RegisterElevated()
    {
        try
        {
            if (!Directory.Exists(BundledDriverDir)) { AppLog.Error("ZKTeco driver folder missing: " + BundledDriverDir, null); return false; }
            foreach (var src in Directory.GetFiles(BundledDriverDir, "*.dll"))
            {
                var dst = Path.Combine(InstallDir, Path.GetFileName(src));
                try { File.Copy(src, dst, overwrite: true); }
                catch (IOException ex) when (File.Exists(dst))
                {
                    // Already present and in use — keep the existing copy.
                    AppLog.Info($"ZKTeco driver file in use, keeping existing copy: {dst} ({ex.Message})");
                }
            }
            // /s suppresses regsvr32's dialogs. It registers the copy in the install folder, not
            // the bundled one.
            using var p = Process.Start(new ProcessStartInfo("regsvr32.exe", $"/s \"{Path.Combine(InstallDir, "zkemkeeper.dll")}\"") { UseShellExecute = false, CreateNoWindow = true });
            if (p is null) return false;
            // If regsvr32 is still running after 30 seconds, reading ExitCode throws, and the
            // catch returns false.
            p.WaitForExit(30_000);
            return p.ExitCode == 0;
        }
        catch (Exception ex) { AppLog.Error("Elevated ZKTeco driver registration failed", ex); return false; }
    }
}
