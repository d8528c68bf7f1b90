using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using DalleVan.Core;

namespace DalleVan.Services;

public static class DeviceSerialCheck
{
    /// Shown when the device is not in the server's list.
    public const string NotCompatibleMessage =
        "The serial number of this device is not compatible with our database.\n\nPlease contact your distributor. Devices that are not registered with us can be added on a payable basis only.";

    /// Kept separate from NotCompatibleMessage: an unverifiable device must
    /// not read as one that is known to be unsupported.
    public const string UnreachableMessage =
        "The serial number of this device could not be verified because the licence server is not reachable.\n\nPlease check the internet connection and try again.";

    /// <summary>
    /// One shared client. When the 12-second timeout hits, it surfaces as TaskCanceledException,
    /// which is reported as Unreachable.
    /// </summary>
    private static readonly HttpClient Http = new(HttpHandlers.Create()) { Timeout = TimeSpan.FromSeconds(12) };

    /// Asks the licence server. A device is Compatible only when the server
    /// says so plainly; an empty serial or any other answer is NotRegistered.
    /// A failed request, a timeout or an unreadable reply counts as Unreachable.
    public static async Task<SerialCheck> VerifyAsync(string serialNumber)
    {
        var sn = (serialNumber ?? "").Trim();
        // No request is made for an empty serial.
        if (sn.Length == 0) return SerialCheck.NotRegistered;
        try
        {
            using var resp = await Http.GetAsync(LiteLicense.Server + "/api/serial-verify?sn=" + Uri.EscapeDataString(sn));
            // A non-success status is treated as an outage, not as a verdict on the device.
            if (!resp.IsSuccessStatusCode) return SerialCheck.Unreachable;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            // Only the JSON literal true counts. A string "true", a 1 or a missing property gives
            // NotRegistered.
            return doc.RootElement.TryGetProperty("compatible", out var c) && c.ValueKind == JsonValueKind.True
                ? SerialCheck.Compatible
                : SerialCheck.NotRegistered;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Only these three exception types are turned into Unreachable; any other exception
            // propagates.
            AppLog.Info("Device serial check not possible: " + ex.Message);
            return SerialCheck.Unreachable;
        }
    }
}
