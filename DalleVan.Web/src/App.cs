/*
 * Locks a Windows data folder to SYSTEM and Administrators, and runs two hosted loops for the
 * fitness features. Lock leaves the folder alone when its ACL is already protected and limited to
 * those two accounts. Otherwise it replaces the ACL and then walks every item below it, logging
 * failures rather than throwing. Each service waits briefly after start, then repeats its work
 * until cancelled, skipping it while fitness is disabled in the current settings.
 */
using DalleVan.Core;
using DalleVan.Data;
using DalleVan.Services;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DalleVan.Web;

/// <summary>Locks down the data folder so only SYSTEM and Administrators can read or change it.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class DataDirSecurity
{
    private static readonly SecurityIdentifier SystemSid = new(WellKnownSidType.LocalSystemSid, null);
    private static readonly SecurityIdentifier AdminsSid = new(WellKnownSidType.BuiltinAdministratorsSid, null);

    public static void Lock(string dir)
    {
        try
        {
            var info = new DirectoryInfo(dir);
            var current = info.GetAccessControl();
            // Both checks must pass to skip the rewrite; for example, an Allow rule for another
            // account makes OnlyAdmins false, so the ACL is rebuilt.
            if (current.AreAccessRulesProtected && OnlyAdmins(current))
                return;

            var sec = new DirectorySecurity();
            sec.SetOwner(AdminsSid);
            // Blocks inheritance from the parent and drops inherited rules instead of copying
            // them, so only the two rules added below remain.
            sec.SetAccessRuleProtection(true, false);
            // ContainerInherit with ObjectInherit lets this rule flow to subfolders and files.
            sec.AddAccessRule(new FileSystemAccessRule(
                SystemSid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            sec.AddAccessRule(new FileSystemAccessRule(
                AdminsSid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            info.SetAccessControl(sec);

            // Recursive walk; the try inside the loop keeps one failing item from stopping the
            // rest.
            foreach (var item in info.EnumerateFileSystemInfos("*", SearchOption.AllDirectories))
            {
                try
                {
                    if (item is DirectoryInfo d)
                    {
                        var s = new DirectorySecurity();
                        s.SetOwner(AdminsSid);
                        // Marks the item as not protected, so the inheritable rules set on the
                        // folder can reach it.
                        s.SetAccessRuleProtection(false, false);
                        d.SetAccessControl(s);
                    }
                    else if (item is FileInfo f)
                    {
                        var s = new FileSecurity();
                        s.SetOwner(AdminsSid);
                        s.SetAccessRuleProtection(false, false);
                        f.SetAccessControl(s);
                    }
                }
                catch (Exception ex) { AppLog.Error("Could not secure " + item.FullName, ex); }
            }
            AppLog.Info("Data folder locked to SYSTEM + Administrators: " + dir);
        }
        catch (Exception ex) { AppLog.Error("Could not lock the data folder " + dir, ex); }
    }

    private static bool OnlyAdmins(DirectorySecurity sec)
    {
        // Counts both explicit and inherited rules, translated to SIDs so Equals can compare them
        // with the well-known SIDs. Deny rules pass because they only restrict access, and an
        // empty rule set returns true.
        return sec.GetAccessRules(true, true, typeof(SecurityIdentifier))
            .Cast<FileSystemAccessRule>()
            .All(r => r.AccessControlType == AccessControlType.Deny || r.IdentityReference.Equals(SystemSid) || r.IdentityReference.Equals(AdminsSid));
    }
}

/// <summary>Once an hour: runs the fitness membership expiry, processes check-in punches and
/// re-syncs card access.</summary>
public sealed class FitExpiryService : Microsoft.Extensions.Hosting.BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        // Cancellation during the startup delay returns before the first run.
        try { await Task.Delay(TimeSpan.FromSeconds(15), stop); } catch (OperationCanceledException) { return; }
        while (!stop.IsCancellationRequested)
        {
            try
            {
                if (AppSettings.Current.FitnessEnabled)
                {
                    // Today's local date is passed; punches and card sync follow in the same
                    // cycle.
                    FitExpiry.Run(DateOnly.FromDateTime(DateTime.Today));
                    FitCheckins.ProcessPunches();
                    // Re-push access to every member's card each cycle; skipped when no device is active.
                    if (Repo.Devices().Any(d => d.Active)) await FitCheckins.SyncAccessAsync();
                }
            }
            catch (Exception ex) { AppLog.Error("Fitness expiry job failed", ex); }
            // The hourly wait ends the loop on shutdown instead of throwing.
            try { await Task.Delay(TimeSpan.FromHours(1), stop); } catch (OperationCanceledException) { break; }
        }
    }
}

/// <summary>Every two minutes: the daily SMS schedule and queued SMS, then the daily marketing
/// schedule and queued email.</summary>
public sealed class FitMessagingService : Microsoft.Extensions.Hosting.BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        try { await Task.Delay(TimeSpan.FromSeconds(20), stop); } catch (OperationCanceledException) { return; }
        while (!stop.IsCancellationRequested)
        {
            try
            {
                if (AppSettings.Current.FitnessEnabled)
                {
                    // One try block covers all four steps, so an exception in the SMS steps skips
                    // marketing for that cycle, and any failure is logged as the SMS sender.
                    FitSms.RunDaily(DateTime.Now);
                    await FitSms.ProcessQueueAsync();
                    Services.FitMarketing.RunDaily(DateTime.Now);
                    await Services.FitMarketing.ProcessEmailAsync();
                }
            }
            catch (Exception ex) { AppLog.Error("SMS sender failed", ex); }
            // Runs again two minutes after the previous cycle finishes, not on a fixed clock.
            try { await Task.Delay(TimeSpan.FromMinutes(2), stop); } catch (OperationCanceledException) { break; }
        }
    }
}
