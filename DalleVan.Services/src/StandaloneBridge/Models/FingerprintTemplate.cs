/*
 * A plain data holder for one fingerprint template; it does no checking of its own.
 */
namespace StandaloneBridge.Models;

/// <summary>One fingerprint template (finger 0-9) as text.</summary>
public sealed class FingerprintTemplate
{
    public int enrollNumber { get; set; }
    public int fingerIndex { get; set; }
    /// <summary>
    /// Starts as an empty string, never null, so readers need no null check.
    /// </summary>
    public string templateData { get; set; } = "";
    public int templateLength { get; set; }
    public int flag { get; set; }
}
