/*
 * Measures the vertical extent of glyph ink inside one normalised box on a rendered page raster.
 * HeightIn maps the box to pixel bounds and flags each pixel as ink. It then marks rows and
 * columns dense enough to be rules. The result is the span from the first to the last non-rule row
 * with ink in a non-rule column, as a fraction of page height.
 */
using BigOcr.Json;
using BigOcr.Table;

namespace BigOcr.Pdf;

// 페이지 위 글씨의 "실제 키" 를 화소에서 잰다. 글자층 줄의 box 는 로마자 기준 줄칸이지 글자의 키가 아니다. 그래서 박스 안에서 칸선을 뺀 잉크의 맨 윗줄과 맨 아랫줄 사이를 글씨의 키로 잰다.
public static class InkScan
{
    // 한 줄(또는 한 열)의 잉크가 칸 폭(또는 높이)의 이 비율 이상을 덮으면 칸선으로 친다.
    public const double RuleFill = 0.8;

    /// <summary>칸 안 잉크의 세로 범위(0~1, 페이지 높이에 대한 비율). 잉크가 폭의 <see cref="RuleFill"/> 이상을 덮는 가로줄과 높이의 <see cref="RuleFill"/> 이상을 덮는 세로줄은 칸선이라 빼고, 남은 화소에서 잉크가 있는 맨 윗줄부터 맨 아랫줄까지를 잰다. 칸이 너무 작거나 잉크가 없으면 null.</summary>
    public static double? HeightIn(PageRaster raster, Box box)
    {
        // Box coordinates are page fractions, and floor and ceiling widen the box to whole pixels:
        // X=0.5 and W=0.01 on a 1000-pixel page cover columns 500 to 509.
        int x0 = Clamp((int)Math.Floor(box.X * raster.Width), 0, raster.Width - 1);
        int x1 = Clamp((int)Math.Ceiling((box.X + box.W) * raster.Width), x0 + 1, raster.Width);
        int y0 = Clamp((int)Math.Floor(box.Y * raster.Height), 0, raster.Height - 1);
        int y1 = Clamp((int)Math.Ceiling((box.Y + box.H) * raster.Height), y0 + 1, raster.Height);
        int w = x1 - x0, h = y1 - y0;
        if (w < 2 || h < 2) return null;

        bool[] ink = new bool[h * w];
        for (int y = 0; y < h; y++)
        {
            int row = (y0 + y) * raster.Stride;
            for (int x = 0; x < w; x++)
            {
                int s = row + (x0 + x) * 4;
                // BGRA 로 쥔다.
                ink[y * w + x] = Png.IsInk(raster.Pixels[s + 2], raster.Pixels[s + 1], raster.Pixels[s], raster.Pixels[s + 3]);
            }
        }

        // 칸선이 아닌 줄·열 — 잉크가 폭(높이)의 RuleFill 미만을 덮는다.
        bool[] rowClear = new bool[h];
        for (int y = 0; y < h; y++)
        {
            int n = 0;
            for (int x = 0; x < w; x++) if (ink[y * w + x]) n++;
            // With w=50, a row counts as clear only below 40 ink pixels; at 40 or more it is a
            // rule and is ignored when finding top and bottom.
            rowClear[y] = n < w * RuleFill;
        }
        bool[] colClear = new bool[w];
        for (int x = 0; x < w; x++)
        {
            int n = 0;
            for (int y = 0; y < h; y++) if (ink[y * w + x]) n++;
            colClear[x] = n < h * RuleFill;
        }

        int top = -1, bottom = -1;
        for (int y = 0; y < h; y++)
        {
            if (!rowClear[y]) continue;
            bool any = false;
            for (int x = 0; x < w && !any; x++) any = colClear[x] && ink[y * w + x];
            if (any)
            {
                if (top < 0) top = y;
                bottom = y;
            }
        }
        if (top < 0) return null;

        // Rule rows lying between top and bottom are still counted, so top=3 and bottom=22 on a
        // 2000-pixel page give 20/2000 = 0.01.
        return (double)(bottom - top + 1) / raster.Height;
    }

    private static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
}
