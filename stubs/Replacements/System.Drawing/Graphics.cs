// Stand-in for System.Drawing's Graphics (GDI+ is Windows-only), built on SkiaSharp: an SKCanvas on a Bitmap.
// Only the members the project calls.
using System.Drawing.Drawing2D;
using SkiaSharp;

namespace System.Drawing;

public sealed class Graphics : IDisposable
{
    private readonly SKCanvas _canvas;

    private Graphics(Image image) => _canvas = new SKCanvas(image.Bmp);

    public static Graphics FromImage(Image image) => new(image);

    public InterpolationMode InterpolationMode { get; set; }

    public void Clear(Color color) => _canvas.Clear(new SKColor(color.R, color.G, color.B, color.A));

    /// <summary>Draws the whole image scaled into the rectangle; bicubic for HighQualityBicubic, else bilinear.</summary>
    public void DrawImage(Image image, int x, int y, int width, int height)
    {
        using var img = SKImage.FromBitmap(image.Bmp);
        var sampling = InterpolationMode == InterpolationMode.HighQualityBicubic
            ? new SKSamplingOptions(SKCubicResampler.Mitchell)
            : new SKSamplingOptions(SKFilterMode.Linear);
        _canvas.DrawImage(img, SKRect.Create(x, y, width, height), sampling);
    }

    public void Dispose()
    {
        _canvas.Flush();
        _canvas.Dispose();
    }
}
