using DalleVan.Core;
using DalleVan.Services;

namespace DalleVan.Web;

/// <summary>
/// Background licence / login-ad / broadcast refresher. Every 6 hours it checks the stored
/// licence in, refreshes the login-screen ads and the broadcasts; while the licence is
/// invalid it retries every hour.
/// </summary>
public sealed class LicenseService : Microsoft.Extensions.Hosting.BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        // A cancellation during the start-up delay exits before any check-in is attempted.
        try { await Task.Delay(TimeSpan.FromSeconds(8), stop); } catch (OperationCanceledException) { return; }
        while (!stop.IsCancellationRequested)
        {
            var wait = TimeSpan.FromHours(6);
            try
            {
                // Check-in runs before the evaluation below, so the 1-hour retry reflects the
                // fresh result. If any step throws, the later steps are skipped and the wait stays
                // 6 hours.
                await LiteLicense.CheckInAsync();
                await LoginAds.RefreshAsync();
                await Broadcasts.RefreshAsync();
                // If the licence just lapsed, retry sooner so the gate catches up quickly.
                if (!LiteLicense.Evaluate(true).IsValid) wait = TimeSpan.FromHours(1);
            }
            catch (Exception ex) { AppLog.Error("Licence check-in failed", ex); }
            try { await Task.Delay(wait, stop); } catch (OperationCanceledException) { break; }
        }
    }
}
