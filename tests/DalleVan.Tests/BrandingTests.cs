/*
 * Checks that Branding.SetStaffPhoto stores a readable image as a 320×320 PNG under
 * StaffPhotoFile(id), and that non-image input throws ArgumentException and leaves no photo.
 */
using System.Drawing;
using System.Drawing.Imaging;
using DalleVan.Services;
using Xunit;

namespace DalleVan.Tests;

public class BrandingTests
{
    [Fact]
    public void StaffPhotoIsStoredAsASquarePng()
    {
        // The 64×32 source is not square, so a 320×320 result shows the photo was resized to a
        // square, not saved as given.
        using var src = new Bitmap(64, 32);
        using (var g = Graphics.FromImage(src)) g.Clear(Color.Red);
        using var ms = new MemoryStream();
        src.Save(ms, ImageFormat.Png);
        // Save leaves the stream at its end, so it is rewound for SetStaffPhoto to read from the
        // start.
        ms.Position = 0;

        Branding.SetStaffPhoto(7, ms);

        var bytes = File.ReadAllBytes(Branding.StaffPhotoFile(7));
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, bytes[..4]);
        using var saved = Image.FromStream(new MemoryStream(bytes));
        Assert.Equal(320, saved.Width);
        Assert.Equal(320, saved.Height);
    }

    [Fact]
    public void NonImageIsRefused()
    {
        Assert.Throws<ArgumentException>(() => Branding.SetStaffPhoto(8, new MemoryStream("not a picture"u8.ToArray())));
        Assert.False(Branding.HasStaffPhoto(8));
    }
}
