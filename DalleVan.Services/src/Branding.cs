using System.Drawing;
using System.Drawing.Imaging;
using DalleVan.Core;

namespace DalleVan.Services;

/// <summary>
/// The logo, the login-screen banners and the user and staff photos, kept as PNG files under
/// the data folder's branding directory. Every upload must decode as an image, else ArgumentException.
/// </summary>
public static class Branding
{
    /// <summary>The side of a user or staff photo, in pixels.</summary>
    private const int PhotoSize = 320;

    private static string Dir => Path.Combine(AppPaths.DataDir, "branding");
    private static string BannerDir => Path.Combine(Dir, "banners");

    public static string LogoFile => Path.Combine(Dir, "logo.png");
    public static bool HasLogo => File.Exists(LogoFile);
    public static void SetLogo(Stream s) => SavePng(s, LogoFile);
    public static void ClearLogo() => Delete(LogoFile);

    /// <summary>The banners' full paths, oldest first.</summary>
    public static IEnumerable<string> BannerFiles() => Directory.Exists(BannerDir)
        ? Directory.GetFiles(BannerDir, "*.png").OrderBy(File.GetLastWriteTimeUtc).ThenBy(f => f)
        : [];

    public static void AddBanner(Stream s) => SavePng(s, Path.Combine(BannerDir, $"banner-{Guid.NewGuid():N}.png"));

    /// <summary>Deletes a banner by its file name; any directory part is dropped.</summary>
    public static void DeleteBanner(string name) => Delete(Path.Combine(BannerDir, Path.GetFileName(name)));

    /// <summary>A sign-in user's own photo.</summary>
    public static string PhotoFile(long userId) => Path.Combine(Dir, "users", $"user-{userId}.png");
    public static bool HasPhoto(long userId) => File.Exists(PhotoFile(userId));
    public static void SetPhoto(long userId, Stream s) => SaveSquare(s, PhotoFile(userId), PhotoSize);
    public static void ClearPhoto(long userId) => Delete(PhotoFile(userId));

    /// <summary>An employee's portrait.</summary>
    public static string StaffPhotoFile(long employeeId) => Path.Combine(Dir, "staff", $"staff-{employeeId}.png");
    public static bool HasStaffPhoto(long employeeId) => File.Exists(StaffPhotoFile(employeeId));
    public static void SetStaffPhoto(long employeeId, Stream s) => SaveSquare(s, StaffPhotoFile(employeeId), PhotoSize);
    public static void ClearStaffPhoto(long employeeId) => Delete(StaffPhotoFile(employeeId));

    /// <summary>Saves the image as a size × size PNG: upright, scaled to cover and centre-cropped.</summary>
    public static void SaveSquare(Stream s, string file, int size)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        using var img = Load(s);
        using var sq = Square(img, size);
        sq.Save(file, ImageFormat.Png);
    }

    /// <summary>
    /// The image centre-cropped to a square at its shorter side, as PNG bytes and "image/png".
    /// An SVG, which can't be decoded here, comes back as it is; null when the bytes aren't an image.
    /// </summary>
    public static (byte[], string)? SquareOrSame(byte[] raw, string type)
    {
        try
        {
            using var img = Load(new MemoryStream(raw));
            using var sq = Square(img, Math.Min(img.Width, img.Height));
            using var ms = new MemoryStream();
            sq.Save(ms, ImageFormat.Png);
            return (ms.ToArray(), "image/png");
        }
        catch (ArgumentException)
        {
            return type == "image/svg+xml" ? (raw, type) : null;
        }
    }

    /// <summary>Decodes the upload (ArgumentException on a non-image) and applies its EXIF orientation.</summary>
    private static Image Load(Stream s)
    {
        var img = Image.FromStream(s);
        if (img.PropertyIdList.Contains(0x0112))
            img.RotateFlip(img.GetPropertyItem(0x0112)?.Value is { Length: > 0 } v ? v[0] switch
            {
                2 => RotateFlipType.RotateNoneFlipX, 3 => RotateFlipType.Rotate180FlipNone, 4 => RotateFlipType.Rotate180FlipX,
                5 => RotateFlipType.Rotate90FlipX, 6 => RotateFlipType.Rotate90FlipNone, 7 => RotateFlipType.Rotate270FlipX,
                8 => RotateFlipType.Rotate270FlipNone, _ => RotateFlipType.RotateNoneFlipNone,
            } : RotateFlipType.RotateNoneFlipNone);
        return img;
    }

    /// <summary>Scales the image to cover a size × size bitmap and draws it centred, cropping the overflow.</summary>
    private static Bitmap Square(Image img, int size)
    {
        var scale = (double)size / Math.Min(img.Width, img.Height);
        var w = Math.Max(size, (int)Math.Round(img.Width * scale));
        var h = Math.Max(size, (int)Math.Round(img.Height * scale));
        var bmp = new Bitmap(size, size);
        using var g = Graphics.FromImage(bmp);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.DrawImage(img, (size - w) / 2, (size - h) / 2, w, h);
        return bmp;
    }

    private static void SavePng(Stream s, string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        using var img = Load(s);
        img.Save(file, ImageFormat.Png);
    }

    private static void Delete(string file)
    {
        if (File.Exists(file)) File.Delete(file);
    }
}
