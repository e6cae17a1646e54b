/*
 * Walks JPEG marker segments from just after the start-of-image marker up to start-of-scan. Pixel
 * size comes from the first frame header. Dots per inch come from a JFIF APP0 segment, but only if
 * that segment appears before the frame header.
 */
namespace BigOcr.Pdf;

/// <summary>JPEG(JFIF) 머리 읽기 — SOF 의 치수와 JFIF 의 밀도를 꺼낸다(UNITS=0 비율이면 밀도가 아니라서 96dpi 로 친다).</summary>
public static class Jpeg
{
    /// <summary>JFIF 의 밀도가 실리지 않은 JPEG 는 96dpi 로 친다.</summary>
    public const double DefaultDpi = 96;

    public static bool TryReadHeader(byte[] jpeg, out int width, out int height, out double dpiX, out double dpiY)
    {
        width = height = 0;
        dpiX = dpiY = DefaultDpi;
        if (jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8) return false;

        int p = 2;
        while (p + 4 <= jpeg.Length)
        {
            if (jpeg[p] != 0xFF) { p++; continue; }
            byte marker = jpeg[p + 1];
            p += 2;
            // These markers stand alone with no length field, so scanning moves straight on to the
            // next marker.
            if (marker is >= 0xD0 and <= 0xD9 or 0x01) continue; // RSTn·SOI·EOI·TEM
            if (marker == 0xDA || p + 2 > jpeg.Length) break; // SOS — 머리는 여기까지
            // The big-endian length counts its own two bytes, so the payload starts at p+2 and
            // holds len-2 bytes, and p += len lands on the next marker.
            int len = jpeg[p] << 8 | jpeg[p + 1];
            if (len < 2 || p + len > jpeg.Length) break;
            int s = p + 2, n = len - 2;

            if (marker == 0xE0 && n >= 12 && jpeg[s] == 0x4A && jpeg[s + 1] == 0x46 && jpeg[s + 2] == 0x49 && jpeg[s + 3] == 0x46
                && jpeg[s + 7] is 1 or 2)
            {
                int xd = jpeg[s + 8] << 8 | jpeg[s + 9], yd = jpeg[s + 10] << 8 | jpeg[s + 11];
                if (xd > 0 && yd > 0)
                {
                    // Units 2 are dots per centimetre scaled by 2.54, so 118 becomes 299.72 dpi;
                    // units 0 or a zero density keep the 96 default.
                    if (jpeg[s + 7] == 1) { dpiX = xd; dpiY = yd; }               // UNITS=1
                    else { dpiX = xd * 2.54; dpiY = yd * 2.54; }                  // UNITS=2(cm)
                }
            }

            // SOFn(0xC0~0xCF, DHT·JPG·DAC = 0xC4·0xC8·0xCC 제외) — 진행형·계층형도 같다.
            if (marker is >= 0xC0 and <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC && n >= 5)
            {
                // The frame header payload starts with sample precision, followed by a 16-bit
                // height and then a 16-bit width.
                height = jpeg[s + 1] << 8 | jpeg[s + 2];
                width = jpeg[s + 3] << 8 | jpeg[s + 4];
                if (width > 0 && height > 0) return true;
            }

            p += len;
        }
        return width > 0 && height > 0;
    }
}
