// Stand-in for System.Drawing.Drawing2D (GDI+ is Windows-only), built on SkiaSharp: the scaling choice Graphics reads.
namespace System.Drawing.Drawing2D;

public enum InterpolationMode { Default = 0, HighQualityBicubic = 7 }
