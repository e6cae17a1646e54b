/*
 * Moves images between PNG bytes and flat row-major pixel buffers with no row padding, holding
 * either blue, green, red bytes per pixel or one luminance byte. Load builds such a buffer; ToJpeg
 * and Encode rebuild bitmaps from one, so the gray flag given to Load must match the one they
 * receive. Transparency is removed on load by blending onto white.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace BigConvWorker.Converters;

/// <summary>
/// PNG↔ピクセルバッファ変換ヘルパー
/// </summary>
internal static class Pixels
{
	/// <summary>
	/// PNGバイト列をピクセルバッファ（BGR順または1ch）へ展開する
	/// </summary>
	/// <param name="png">入力PNGの生バイト列</param>
	/// <param name="gray">グレースケールへ変換するかどうか</param>
	/// <returns>（ピクセル配列, 幅, 高さ）のタプル</returns>
	public static (byte[] buf, int w, int h) Load(byte[] png, bool gray)
	{
		using var ms = new MemoryStream(png);
		using var bmp = new Bitmap(ms);

		var w = bmp.Width;
		var h = bmp.Height;
		var ch = gray ? 1 : 3;

		// Requesting 32bpp ARGB makes GDI+ convert any source format, so each pixel reads as B, G,
		// R, A bytes.
		var data = bmp.LockBits(
			new Rectangle(0, 0, w, h),
			ImageLockMode.ReadOnly,
			PixelFormat.Format32bppArgb);

		var buf = new byte[w * h * ch];

		try
		{
			var row = new byte[w * 4];

			for (var y = 0; y < h; y++)
			{
				// Rows are copied one at a time because Stride can exceed w * 4.
				Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);

				for (var x = 0; x < w; x++)
				{
					var b = (int)row[x * 4];
					var g = (int)row[x * 4 + 1];
					var r = (int)row[x * 4 + 2];
					var a = (int)row[x * 4 + 3];

					// 白背景へアルファ合成する
					if (a < 255)
					{
						// At alpha 128 a zero channel becomes (0 + 255 * 127) / 255 = 127; at
						// alpha 0 every channel becomes 255.
						b = (b * a + 255 * (255 - a)) / 255;
						g = (g * a + 255 * (255 - a)) / 255;
						r = (r * a + 255 * (255 - a)) / 255;
					}

					// BT.601 weights sum to 1000 and +500 rounds; pure red 255 gives (76245 + 500)
					// / 1000 = 76.
					if (gray)
					{
						// ITU-R BT.601 の係数で輝度を求める
						buf[y * w + x] = (byte)((r * 299 + g * 587 + b * 114 + 500) / 1000);
					}
					else
					{
						var i = (y * w + x) * 3;

						buf[i] = (byte)b;
						buf[i + 1] = (byte)g;
						buf[i + 2] = (byte)r;
					}
				}
			}
		}
		finally
		{
			bmp.UnlockBits(data);
		}

		return (buf, w, h);
	}

	/// <summary>
	/// PNGバイト列をJPEGバイト列へ変換する
	/// </summary>
	/// <param name="png">入力PNGの生バイト列</param>
	/// <param name="gray">グレースケールかどうか</param>
	/// <param name="quality">JPEG 品質（1-100）</param>
	/// <returns>JPEGの生バイト列</returns>
	public static byte[] ToJpeg(byte[] png, bool gray, long quality)
	{
		(var buf, var w, var h) = Load(png, gray);

		using var src = new Bitmap(w, h, PixelFormat.Format24bppRgb);

		var data = src.LockBits(
			new Rectangle(0, 0, w, h),
			ImageLockMode.WriteOnly,
			PixelFormat.Format24bppRgb);

		try
		{
			var row = new byte[w * 3];

			for (var y = 0; y < h; y++)
			{
				if (gray)
				{
					for (var x = 0; x < w; x++)
					{
						// The luminance byte fills all three channels of the 24bpp row.
						row[x * 3] = row[x * 3 + 1] = row[x * 3 + 2] = buf[y * w + x];
					}
				}
				else
				{
					// GDI+ lays 24bpp RGB out as blue, green, red, matching the buffer, so color
					// rows copy straight across.
					Buffer.BlockCopy(buf, y * w * 3, row, 0, w * 3);
				}

				Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
			}
		}
		finally
		{
			src.UnlockBits(data);
		}

		var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

		using var p = new EncoderParameters(1);

		p.Param[0] = new EncoderParameter(Encoder.Quality, quality);

		using var ms = new MemoryStream();

		src.Save(ms, codec, p);

		return ms.ToArray();
	}

	/// <summary>
	/// ピクセルバッファの一部を PNG バイト列にエンコードする（タイル書き出し用）
	/// </summary>
	/// <param name="buf">ピクセルバッファ</param>
	/// <param name="w">バッファの幅</param>
	/// <param name="h">バッファの高さ</param>
	/// <param name="x">切り出し元の左上 x</param>
	/// <param name="y">切り出し元の左上 y</param>
	/// <param name="tw">切り出し幅</param>
	/// <param name="th">切り出し高さ</param>
	/// <param name="gray">グレースケールかどうか</param>
	/// <returns>PNGの生バイト列</returns>
	public static byte[] Encode(byte[] buf, int w, int h, int x, int y, int tw, int th, bool gray)
	{
		var ch = gray ? 1 : 3;

		// Gray tiles use an 8-bit indexed format whose palette maps each byte to that gray level.
		using var bmp = new Bitmap(tw, th, gray ? PixelFormat.Format8bppIndexed : PixelFormat.Format24bppRgb);

		if (gray)
		{
			// Palette returns a copy, so it is edited and then assigned back.
			var pal = bmp.Palette;

			for (var i = 0; i < 256; i++)
			{
				pal.Entries[i] = Color.FromArgb(i, i, i);
			}

			bmp.Palette = pal;
		}

		var data = bmp.LockBits(
			new Rectangle(0, 0, tw, th),
			ImageLockMode.WriteOnly,
			bmp.PixelFormat);

		try
		{
			for (var j = 0; j < th; j++)
			{
				// With w = 1000, ch = 3 and a tile at x = 256, row j = 1 starts at (1000 + 256) *
				// 3 = 3768.
				Marshal.Copy(buf, ((y + j) * w + x) * ch, data.Scan0 + j * data.Stride, tw * ch);
			}
		}
		finally
		{
			bmp.UnlockBits(data);
		}

		using var ms = new MemoryStream();

		bmp.Save(ms, ImageFormat.Png);

		return ms.ToArray();
	}
}
