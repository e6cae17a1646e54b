/*
 * Decodes PNG bytes into a grid of dark-or-not flags that the rule finder reads. Decode walks the
 * chunks to collect the header fields and the joined IDAT data, and rejects formats it does not
 * handle. It then inflates the data, capped at the size the image needs, undoes each scanline's
 * filter against the previous unfiltered row, and classifies every pixel with IsInk. Load wraps
 * Decode with file reading and turns the listed exception kinds into a null result with a reason
 * in why. Decode reports its own rejections the same way.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace BigOcr.Table;

/// <summary>
/// PNG 조각을 픽셀이 <b>먹</b>인지로만 판단해 푼다.
/// </summary>
/// <remarks>
/// 8비트 회색조·RGB·알파 포함 형식만 읽는다. 팔레트와 인터레이스는 읽지 않는다.
/// </remarks>
public static class Png
{
    /// <summary>
    /// 밝기가 이 값보다 낮으면 먹으로 본다.
    /// </summary>
    public const int InkThreshold = 160;

    /// <summary>불투명에 가깝고 어두운 픽셀인지.</summary>
    public static bool IsInk(int r, int g, int b, int alpha)
        => alpha >= 128 && (r * 299 + g * 587 + b * 114) / 1000 < InkThreshold;

    /// <summary>먹인지 아닌지만 남긴 그림.</summary>
    public sealed class Ink
    {
        /// <summary>
        /// Row-major storage with Width * Height entries: pixel (x, y) sits at y * Width + x.
        /// </summary>
        private readonly bool[] _dark;

        public int Width { get; }
        public int Height { get; }

        internal Ink(int w, int h, bool[] dark)
        {
            Width = w;
            Height = h;
            _dark = dark;
        }

        /// <summary><c>(x, y)</c>이 먹인지.</summary>
        public bool At(int x, int y) => _dark[y * Width + x];

        /// <summary>먹 배열로 그림을 만든다.</summary>
        public static Ink FromDark(int width, int height, bool[] dark)
        {
            // A zero or negative size throws before the length check. dark must hold exactly width
            // * height flags.
            if (width <= 0 || height <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(width));
            }

            if (dark.Length != width * height)
            {
                throw new ArgumentException("점 수가 크기와 안 맞습니다", nameof(dark));
            }

            return new Ink(width, height, dark);
        }
    }

    /// <summary>
    /// PNG 파일을 읽어 그림으로 푼다. 읽지 못하면 <c>null</c>과 까닭을 돌려준다.
    /// </summary>
    public static Ink Load(string path, out string why)
    {
        // Only I/O errors, bad deflate data or unknown filters, index and range errors, and
        // overflow are caught. Any other exception propagates.
        try
        {
            return Decode(File.ReadAllBytes(path), out why);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or IndexOutOfRangeException or ArgumentOutOfRangeException or OverflowException)
        {
            why = $"PNG 을 읽다가 넘어졌다: {ex.Message}";
            return null;
        }
    }

    /// <summary>PNG 바이트를 그림으로 푼다.</summary>
    public static Ink Decode(byte[] png, out string why)
    {
        why = null;
        // 33 bytes is the 8-byte signature plus a complete IHDR chunk (4 length, 4 type, 13 data,
        // 4 checksum). Only the first four signature bytes are compared.
        if (png.Length < 33 || png[0] != 0x89 || png[1] != (byte)'P' || png[2] != (byte)'N' || png[3] != (byte)'G')
        {
            why = "PNG 서명이 아니다";
            return null;
        }

        var width = 0;
        var height = 0;
        var depth = 0;
        var color = 0;
        var interlace = 0;
        var idat = new MemoryStream();

        // Chunks start after the 8-byte signature. Each is a 4-byte big-endian length, a 4-byte
        // type, the body, then a 4-byte checksum.
        var at = 8;
        while (at + 8 <= png.Length)
        {
            var len = (int)U32(png, at);
            var kind = System.Text.Encoding.ASCII.GetString(png, at + 4, 4);
            var body = at + 8;
            // len < 0 catches lengths of 2^31 or more, which turn negative in the int cast.
            if (len < 0 || body + len > png.Length)
            {
                why = $"청크가 파일 밖을 가리킨다: {kind}";
                return null;
            }

            // Other chunk types are skipped. IDAT bodies are appended in file order because the
            // image data may be split across several of them. A repeated IHDR overwrites the
            // earlier fields.
            switch (kind)
            {
                case "IHDR":
                    width = (int)U32(png, body);
                    height = (int)U32(png, body + 4);
                    depth = png[body + 8];
                    color = png[body + 9];
                    interlace = png[body + 12];
                    break;
                case "IDAT":
                    idat.Write(png, body, len);
                    break;
                case "IEND":
                    // Moving at to the end makes the check below leave the loop, so anything after
                    // IEND is ignored.
                    at = png.Length;
                    break;
            }

            if (at >= png.Length)
            {
                break;
            }

            // Steps over the body and its 4-byte checksum to the next chunk's length field.
            at = body + len + 4;
        }

        if (width <= 0 || height <= 0)
        {
            why = "크기를 못 읽었습니다";
            return null;
        }

        if (depth != 8)
        {
            why = $"8비트만 읽습니다 (이 파일은 {depth}비트)";
            return null;
        }

        if (interlace != 0)
        {
            why = "인터레이스(Adam7)는 안 읽습니다";
            return null;
        }

        // Gives samples per pixel for gray, RGB, gray+alpha and RGBA. At 8 bits this is also the
        // byte distance to the left pixel that the filters use.
        var channels = color switch { 0 => 1, 2 => 3, 4 => 2, 6 => 4, _ => 0 };
        if (channels == 0)
        {
            why = color == 3 ? "팔레트 PNG 는 아직 안 읽습니다 (색 유형 3)" : $"모르는 색 유형: {color}";
            return null;
        }

        // Each scanline has one filter-type byte before its samples, so a 1000-pixel RGB row takes
        // 3001 bytes. Comparing against Array.MaxLength / height keeps rowBytes * height within
        // one array.
        var rowBytes = (long)width * channels + 1;
        if (rowBytes > Array.MaxLength / height)
        {
            why = $"그림이 너무 큽니다: {width}x{height}";
            return null;
        }

        var need = rowBytes * height;
        // Inflation stops at need bytes, so any data beyond the image is not kept. A short result
        // is caught just below.
        var raw = Inflate(idat.ToArray(), need, out why);
        if (raw.Length == 0)
        {
            why ??= "IDAT 를 못 풀었습니다";
            return null;
        }

        var stride = width * channels;
        if (raw.Length < need)
        {
            why = $"푼 자료가 짧다: {raw.Length} < {need}";
            return null;
        }

        var dark = new bool[width * height];
        // prev starts as zeros, which the filters use as the row above the first scanline.
        var prev = new byte[stride];
        var cur = new byte[stride];
        var p = 0;
        for (var y = 0; y < height; y++)
        {
            // After a row is classified, the buffers swap. The unfiltered row becomes prev, and
            // the old prev buffer is overwritten by the next copy.
            var filter = raw[p++];
            Array.Copy(raw, p, cur, 0, stride);
            p += stride;
            // Unfilter works in place on cur. For an unknown filter type it throws
            // InvalidDataException, which leaves Decode and is caught only by Load.
            Unfilter(filter, cur, prev, channels);

            for (var x = 0; x < width; x++)
            {
                var pixelAt = x * channels;
                // With alpha, the alpha sample is the last one in the pixel. Without it, alpha is
                // 255, so only brightness decides.
                var alpha = channels is 2 or 4 ? cur[pixelAt + channels - 1] : 255;
                // Gray formats pass their single sample as all three colours. IsInk weights the
                // colours into a brightness: pure red (255, 0, 0) gives 76, which is below 160 and
                // so counts as ink, while white gives 255.
                dark[y * width + x] = channels <= 2
                    ? IsInk(cur[pixelAt], cur[pixelAt], cur[pixelAt], alpha)
                    : IsInk(cur[pixelAt], cur[pixelAt + 1], cur[pixelAt + 2], alpha);
            }

            (prev, cur) = (cur, prev);
        }

        return new Ink(width, height, dark);
    }

    /// <summary>
    /// zlib 머리 2바이트를 건너뛰고 <see cref="DeflateStream"/>으로 푼다. 못 풀면 빈 배열과 까닭을 돌려준다.
    /// </summary>
    private static byte[] Inflate(byte[] zlib, out string why)
        => Inflate(zlib, Array.MaxLength, out why);

    /// <summary>
    /// <see cref="Inflate(byte[], out string)"/>과 같되 풀린 자료를 <paramref name="limit"/> 바이트까지만 받는다.
    /// </summary>
    private static byte[] Inflate(byte[] zlib, long limit, out string why)
    {
        why = null;
        // Fewer than 6 bytes cannot hold the 2-byte header and the 4-byte trailer of a zlib
        // stream.
        if (zlib.Length < 6)
        {
            why = "IDAT 가 너무 짧다";
            return [];
        }

        try
        {
            // Skips the 2-byte zlib header, since DeflateStream reads raw deflate data.
            using var input = new MemoryStream(zlib, 2, zlib.Length - 2);
            using var deflate = new DeflateStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            var buffer = new byte[81920];
            // Each read asks for at most the bytes still allowed, so output never exceeds limit. A
            // read of 0 means the stream ended, and the possibly shorter array is returned for the
            // caller to check.
            while (output.Length < limit)
            {
                var n = deflate.Read(buffer, 0, (int)Math.Min(buffer.Length, limit - output.Length));
                if (n == 0)
                {
                    break;
                }

                output.Write(buffer, 0, n);
            }

            return output.ToArray();
        }
        catch (InvalidDataException ex)
        {
            why = $"deflate 실패: {ex.Message}";
            return [];
        }
    }

    /// <summary>
    /// 한 스캔라인의 PNG 필터를 되돌린다. 왼쪽은 <paramref name="bpp"/> 바이트 앞, 위는 이전 스캔라인이다.
    /// </summary>
    private static void Unfilter(int filter, byte[] cur, byte[] prev, int bpp)
    {
        switch (filter)
        {
            case 0:
                break;
            case 1:
                // Sub adds the byte bpp positions to the left. The first bpp bytes have no left
                // neighbour and stay unchanged. Byte casts wrap modulo 256, as every filter here
                // needs.
                for (var i = bpp; i < cur.Length; i++)
                {
                    cur[i] = (byte)(cur[i] + cur[i - bpp]);
                }

                break;
            case 2:
                for (var i = 0; i < cur.Length; i++)
                {
                    cur[i] = (byte)(cur[i] + prev[i]);
                }

                break;
            case 3:
                for (var i = 0; i < cur.Length; i++)
                {
                    // Average adds the floor of the mean of left and above, with left taken as 0
                    // in the first pixel.
                    var left = i < bpp ? 0 : cur[i - bpp];
                    cur[i] = (byte)(cur[i] + ((left + prev[i]) >> 1));
                }

                break;
            case 4:
                for (var i = 0; i < cur.Length; i++)
                {
                    var left = i < bpp ? 0 : cur[i - bpp];
                    var up = prev[i];
                    var upLeft = i < bpp ? 0 : prev[i - bpp];
                    // Paeth adds whichever of left, above and upper-left is closest to left +
                    // above - upper-left, preferring left, then above, on ties. For left 10, up 20
                    // and upLeft 15, paeth is 15 and the distances are 5, 5 and 0, so upLeft is
                    // picked.
                    var paeth = left + up - upLeft;
                    var da = Math.Abs(paeth - left);
                    var db = Math.Abs(paeth - up);
                    var dc = Math.Abs(paeth - upLeft);
                    var pick = da <= db && da <= dc ? left : db <= dc ? up : upLeft;
                    cur[i] = (byte)(cur[i] + pick);
                }

                break;
            default:
                throw new InvalidDataException($"모르는 스캔라인 필터: {filter}");
        }
    }

    /// <summary>
    /// Reads 4 bytes as a big-endian unsigned value, the byte order PNG uses for its integers.
    /// </summary>
    private static uint U32(byte[] b, int at)
        => (uint)((b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3]);
}
