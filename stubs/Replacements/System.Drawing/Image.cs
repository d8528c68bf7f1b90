// Stand-in for System.Drawing's Image and Bitmap (GDI+ is Windows-only), built on SkiaSharp.
// Only the members the project calls.
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace System.Drawing;

/// <summary>A decoded picture: an SKBitmap plus the EXIF orientation it was stored with.</summary>
public abstract class Image : IDisposable
{
    private const int Orientation = 0x0112;
    internal SKBitmap Bmp;
    private readonly SKEncodedOrigin _origin;

    private protected Image(SKBitmap bmp, SKEncodedOrigin origin) { Bmp = bmp; _origin = origin; }

    public int Width => Bmp.Width;
    public int Height => Bmp.Height;

    /// <summary>Decodes the stream from its current position; bytes that aren't an image throw ArgumentException, as in GDI+.</summary>
    public static Image FromStream(Stream stream)
    {
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        using var data = SKData.CreateCopy(ms.ToArray());
        using var codec = SKCodec.Create(data) ?? throw new ArgumentException("Parameter is not valid.", nameof(stream));
        var bmp = SKBitmap.Decode(codec) ?? throw new ArgumentException("Parameter is not valid.", nameof(stream));
        return new Bitmap(bmp, codec.EncodedOrigin);
    }

    /// <summary>The EXIF tags present: only Orientation, and only when it isn't the default.</summary>
    public int[] PropertyIdList => _origin is SKEncodedOrigin.TopLeft or 0 ? [] : [Orientation];

    /// <summary>The Orientation tag as a little-endian SHORT (its values 1-8 equal SkiaSharp's origins).</summary>
    public PropertyItem GetPropertyItem(int propid) => propid == Orientation && PropertyIdList.Length > 0
        ? new PropertyItem { Id = propid, Value = [(byte)_origin, 0] }
        : throw new ArgumentException("Property cannot be found.", nameof(propid));

    /// <summary>Rotates clockwise, then flips horizontally, as GDI+ does.</summary>
    public void RotateFlip(RotateFlipType type)
    {
        var deg = (int)type % 4 * 90;
        var flip = (int)type >= 4;
        var (w, h) = deg % 180 == 0 ? (Width, Height) : (Height, Width);
        var dst = new SKBitmap(w, h);
        using (var c = new SKCanvas(dst))
        {
            c.Clear(SKColors.Transparent);
            c.Translate(w / 2f, h / 2f);
            if (flip) c.Scale(-1, 1);
            c.RotateDegrees(deg);
            using var img = SKImage.FromBitmap(Bmp);
            c.DrawImage(img, -Width / 2f, -Height / 2f, new SKSamplingOptions(SKFilterMode.Nearest));
        }
        Bmp.Dispose();
        Bmp = dst;
    }

    public void Save(string filename, ImageFormat format)
    {
        using var fs = File.Create(filename);
        Save(fs, format);
    }

    public void Save(Stream stream, ImageFormat format) => Encode(stream, format.Guid, 75);

    /// <summary>Encodes with the codec's format, at the Quality parameter when one is given.</summary>
    public void Save(string filename, ImageCodecInfo encoder, EncoderParameters? encoderParams)
    {
        var q = encoderParams?.Param.FirstOrDefault(p => p?.Encoder.Guid == Imaging.Encoder.Quality.Guid)?.Value ?? 75;
        using var fs = File.Create(filename);
        Encode(fs, encoder.FormatID, (int)Math.Clamp(q, 0, 100));
    }

    private void Encode(Stream stream, Guid format, int quality)
    {
        var f = format == ImageFormat.Jpeg.Guid ? SKEncodedImageFormat.Jpeg
            : format == ImageFormat.Png.Guid ? SKEncodedImageFormat.Png
            : throw new ArgumentException("Only PNG and JPEG are encoded.", nameof(format));
        if (!Bmp.Encode(stream, f, quality)) throw new ExternalException("A generic error occurred in GDI+.");
    }

    public void Dispose() => Bmp.Dispose();
}

/// <summary>A 32-bit ARGB picture, transparent when made blank.</summary>
public sealed class Bitmap : Image
{
    internal Bitmap(SKBitmap bmp, SKEncodedOrigin origin) : base(bmp, origin) { }

    public Bitmap(int width, int height) : base(Blank(width, height), SKEncodedOrigin.TopLeft) { }

    private static SKBitmap Blank(int w, int h)
    {
        var b = new SKBitmap(w, h);
        b.Erase(SKColors.Transparent);
        return b;
    }
}

/// <summary>GDI+ rotate-then-flip kinds (clockwise degrees = value % 4 × 90; values 4-7 flip X).</summary>
public enum RotateFlipType
{
    RotateNoneFlipNone = 0, Rotate90FlipNone = 1, Rotate180FlipNone = 2, Rotate270FlipNone = 3,
    RotateNoneFlipX = 4, Rotate90FlipX = 5, Rotate180FlipX = 6, Rotate270FlipX = 7,
}
