namespace Velretix.Core
{
    public static class JpegSize
    {
        /// <summary>
        /// Reads a JPEG's pixel size from its frame header (an SOFn marker). False when the file
        /// is not a JPEG or has no frame header before the scan data.
        /// </summary>
        public static bool TryRead(string path, out int width, out int height)
        {
            width = height = 0;
            try
            {
                using var fs = File.OpenRead(path);
                if (fs.ReadByte() != 0xFF || fs.ReadByte() != 0xD8) return false;
                while (true)
                {
                    int b = fs.ReadByte();
                    if (b != 0xFF) return false;
                    int m = fs.ReadByte();
                    while (m == 0xFF) m = fs.ReadByte();
                    if (m < 0 || m == 0xD9 || m == 0xDA) return false;
                    if (m >= 0xD0 && m <= 0xD7) continue;
                    int len = (fs.ReadByte() << 8) | fs.ReadByte();
                    // SOF0..SOF15 except DHT (C4), JPG (C8) and DAC (CC): precision, height, width.
                    if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                    {
                        fs.ReadByte();
                        height = (fs.ReadByte() << 8) | fs.ReadByte();
                        width = (fs.ReadByte() << 8) | fs.ReadByte();
                        return width > 0 && height > 0;
                    }
                    if (len < 2) return false;
                    fs.Seek(len - 2, SeekOrigin.Current);
                }
            }
            catch (IOException) { return false; }
        }
    }
}
