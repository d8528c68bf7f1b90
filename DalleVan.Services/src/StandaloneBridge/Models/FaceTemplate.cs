namespace StandaloneBridge.Models;

/// <summary>One face template (index 50 on most devices) as text.</summary>
public sealed class FaceTemplate
{
    public int enrollNumber { get; set; }
    public int faceIndex { get; set; }
    public string templateData { get; set; } = "";
    public int templateLength { get; set; }
}
