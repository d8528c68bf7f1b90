using DalleVan.Core;
using DalleVan.Services;
using Microsoft.Extensions.Hosting;

namespace DalleVan.Web;

/// <summary>Background loop that runs the Access auto-send, checking every 3 s.</summary>
public sealed class AccessSendService : BackgroundService
{
    static readonly TimeSpan CheckEvery = TimeSpan.FromSeconds(3);
    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            // The empty continuation absorbs Delay's cancellation exception, so shutdown falls
            // through to the check below instead of throwing.
            await Task.Delay(CheckEvery, stop).ContinueWith(_ => { });
            // No send starts once shutdown has been requested.
            if (stop.IsCancellationRequested) break;
            try
            {
                // Skip while the licence is not valid.
                if (!LiteLicense.Evaluate(false).IsValid) continue;
                await AccessAutoSend.RunAsync();
            }
            catch (Exception ex) { AppLog.Error("Access auto send failed", ex); }
        }
    }
}
