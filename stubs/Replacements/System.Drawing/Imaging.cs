// Stand-in for System.Drawing.Imaging (GDI+ is Windows-only), built on SkiaSharp: formats, encoders and
// their parameters, with the GDI+ GUIDs. Only the members the project calls.
namespace System.Drawing.Imaging;

public sealed class ImageFormat(Guid guid)
{
    public Guid Guid { get; } = guid;
    public static ImageFormat Png { get; } = new(new Guid("b96b3caf-0728-11d3-9d7b-0000f81ef32e"));
    public static ImageFormat Jpeg { get; } = new(new Guid("b96b3cae-0728-11d3-9d7b-0000f81ef32e"));
}

/// <summary>An encoder that Image.Save can use: JPEG and PNG.</summary>
public sealed class ImageCodecInfo
{
    public Guid FormatID { get; private init; }

    public static ImageCodecInfo[] GetImageEncoders() =>
    [
        new() { FormatID = ImageFormat.Jpeg.Guid },
        new() { FormatID = ImageFormat.Png.Guid },
    ];
}

public sealed class Encoder(Guid guid)
{
    public Guid Guid { get; } = guid;
    public static readonly Encoder Quality = new(new Guid("1d5be4b5-fa4a-452d-9cdd-5db35105e7eb"));
}

public sealed class EncoderParameter(Encoder encoder, long value)
{
    public Encoder Encoder { get; } = encoder;
    internal long Value { get; } = value;
}

public sealed class EncoderParameters(int count) : IDisposable
{
    public EncoderParameter?[] Param { get; set; } = new EncoderParameter?[count];
    public void Dispose() { }
}

/// <summary>One EXIF tag of an image.</summary>
public sealed class PropertyItem
{
    public int Id { get; set; }
    public byte[]? Value { get; set; }
}
