/*
 * Loads an image file as a width-scaled Avalonia bitmap and turns it upright using the EXIF
 * orientation of JPEG files. OrientationOf looks only at the extension, so other formats count as
 * 1. GetJpegOrientation walks the JPEG marker segments to the first APP1 segment, and
 * ParseExifOrientation reads tag 0x0112 from that segment's first IFD. Any parsing failure yields
 * 1, which means no rotation.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Velretix.App;

public static class ImageUtil
{
    /// <summary>
    /// Only orientations 3, 6 and 8 are re-rendered, and the scaled source bitmap is disposed after
    /// that. Any other value, mirrored ones included, returns the decoded bitmap unchanged.
    /// </summary>
    public static Bitmap LoadOrientedScaled(string path, int decodeWidth)
    {
        var bmp = DecodeScaled(path, decodeWidth);
        var o = OrientationOf(path);
        switch (o)
        {
            case 3:
            case 6:
            case 8:
                var rot = ApplyOrientation(bmp, o);
                bmp.Dispose();
                return rot;
            default:
                return bmp;
        }
    }

    public static Bitmap DecodeScaled(string path, int decodeWidth)
    {
        using var fs = File.OpenRead(path);
        return Bitmap.DecodeToWidth(fs, decodeWidth,
            BitmapInterpolationMode.HighQuality);
    }

    public static int OrientationOf(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is not ".jpg" and not ".jpeg" ? 1 : GetJpegOrientation(path);
    }

    public static int GetJpegOrientation(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            // A JPEG must open with the start-of-image bytes FF D8.
            if (fs.ReadByte() != 0xFF || fs.ReadByte() != 0xD8) return 1;
            while (fs.Position < fs.Length - 4)
            {
                if (fs.ReadByte() != 0xFF) return 1;
                int m = fs.ReadByte();
                while (m == 0xFF) m = fs.ReadByte();
                // End of image, or start of scan, means no EXIF segment came before the image
                // data.
                if (m == 0xD9 || m == 0xDA) return 1;
                // Restart markers have no length field.
                if (m >= 0xD0 && m <= 0xD7) continue;
                // The big-endian length counts its own two bytes, so a length of 0x0010 leaves 14
                // payload bytes.
                int len = (fs.ReadByte() << 8) | fs.ReadByte();
                if (len < 2) return 1;
                // Only the first APP1 segment is parsed. If it isn't EXIF, the result is 1.
                if (m == 0xE1)
                {
                    var data = new byte[len - 2];
                    if (fs.Read(data, 0, data.Length) < data.Length) return 1;
                    return ParseExifOrientation(data);
                }
                fs.Seek(len - 2, SeekOrigin.Current);
            }
        }
        catch { }
        return 1;
    }

    private static int ParseExifOrientation(byte[] d)
    {
        // An "Exif" header plus two padding bytes comes first, so the TIFF header starts at offset
        // 6.
        if (d.Length < 14 || d[0] != 'E' || d[1] != 'x' || d[2] != 'i' || d[3] != 'f')
            return 1;
        int tb = 6;
        bool le = d[tb] == 'I' && d[tb + 1] == 'I';
        ushort U16(int p) => le
            ? (ushort)(d[p] | (d[p + 1] << 8))
            : (ushort)((d[p] << 8) | d[p + 1]);
        uint U32(int s) => le
            ? (uint)(d[s] | (d[s + 1] << 8) | (d[s + 2] << 16) | (d[s + 3] << 24))
            : (uint)((d[s] << 24) | (d[s + 1] << 16) | (d[s + 2] << 8) | d[s + 3]);
        // 42 is the TIFF magic number.
        if (U16(tb + 2) != 42) return 1;
        // The IFD offset is relative to the TIFF header, so an offset of 8 lands at index 14.
        long ifd = tb + U32(tb + 4);
        if (ifd < 0 || ifd + 2 > d.Length) return 1;
        int n = U16((int)ifd);
        long p = ifd + 2;
        // Each 12-byte entry holds a tag, a type, a count and a value; a SHORT value sits at +8.
        for (int i = 0; i < n && p + 12 <= d.Length; i++, p += 12)
        {
            if (U16((int)p) == 0x0112)
            {
                int v = U16((int)p + 8);
                return v >= 1 && v <= 8 ? v : 1;
            }
        }
        return 1;
    }

    public static Bitmap ApplyOrientation(Bitmap src, int orientation)
    {
        int w = src.PixelSize.Width, h = src.PixelSize.Height;
        // Orientation 3 keeps the dimensions, while 6 and 8 swap them, so 400×300 becomes 300×400.
        var size = orientation == 3 ? new PixelSize(w, h) : new PixelSize(h, w);
        // The translation moves the rotated image back into positive space. For 6, a point (x,y)
        // maps to (-y,x) and then to (h-y,x).
        var t = orientation switch
        {
            3 => Matrix.CreateRotation(Math.PI) * Matrix.CreateTranslation(w, h),
            6 => Matrix.CreateRotation(Math.PI / 2) * Matrix.CreateTranslation(h, 0),
            8 => Matrix.CreateRotation(-Math.PI / 2) * Matrix.CreateTranslation(0, w),
            _ => Matrix.Identity
        };
        var result = new RenderTargetBitmap(size, new Avalonia.Vector(96, 96));
        using (var ctx = result.CreateDrawingContext())
        using (ctx.PushTransform(t))
            ctx.DrawImage(src, new Rect(0, 0, w, h));
        return result;
    }
}
