/*
 * Writes a Deep Zoom pyramid from PNG bytes: an XML .dzi descriptor beside a name_files folder
 * with one subfolder per level. The image is decoded once, tiled at the top level, then halved by
 * Half so each lower level is cut from the previous level's buffer. The returned total counts the
 * descriptor plus every tile's encoded bytes.
 */
using System;
using System.IO;
using System.Text;

namespace BigConvWorker.Converters;

/// <summary>
/// Deep Zoom ライター
/// </summary>
internal static class DeepZoom
{
	/// <summary>
	/// PNG（またはグレーPNG）をDeep Zoomタイルディレクトリへ書き出す
	/// </summary>
	/// <param name="png">入力PNGの生バイト列</param>
	/// <param name="dir">出力先ルートディレクトリ</param>
	/// <param name="name">タイル基礎名（拡張子なし）</param>
	/// <param name="tileSize">タイルサイズ</param>
	/// <param name="gray">グレースケール出力かどうか</param>
	/// <returns>書き出したファイルの総バイト数（.dzi含む）</returns>
	public static long Write(byte[] png, string dir, string name, int tileSize, bool gray)
	{
		// PNG をピクセルバッファ（3ch または 1ch）へ展開する
		(var buf, var w, var h) = Pixels.Load(png, gray);
		var ch = gray ? 1 : 3;

		// 最大レベルを log2 で計算する
		var maxLevel = (int)Math.Ceiling(Math.Log2(Math.Max(w, h)));

		var filesDir = Path.Combine(dir, name + "_files");

		long written = 0;

		// .dzi を XML で書き出す
		var dzi = Path.Combine(dir, name + ".dzi");

		var dziXml =
			"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n"
			+ $"<Image xmlns=\"http://schemas.microsoft.com/deepzoom/2008\" TileSize=\"{tileSize}\" Overlap=\"0\" Format=\"png\">"
			+ $"<Size Width=\"{w}\" Height=\"{h}\"/></Image>\n";

		File.WriteAllText(dzi, dziXml, new UTF8Encoding(false));

		// The file length counts the UTF-8 bytes actually on disk, which carry no BOM.
		written += new FileInfo(dzi).Length;

		for (var level = maxLevel; level >= 0; level--)
		{
			var levelDir = Path.Combine(filesDir, level.ToString());

			Directory.CreateDirectory(levelDir);

			var cols = (w + tileSize - 1) / tileSize;
			var rows = (h + tileSize - 1) / tileSize;

			for (var j = 0; j < rows; j++)
			{
				for (var i = 0; i < cols; i++)
				{
					var x = i * tileSize;
					var y = j * tileSize;

					// Edge tiles are clipped to what remains: 1000 wide with 256-pixel tiles gives
					// 4 columns, the last 1000 - 768 = 232 wide.
					var tw = Math.Min(tileSize, w - x);
					var th = Math.Min(tileSize, h - y);

					// タイルを PNG バイト列へエンコードする
					var data = Pixels.Encode(buf, w, h, x, y, tw, th, gray);

					File.WriteAllBytes(Path.Combine(levelDir, $"{i}_{j}.png"), data);
					written += data.Length;
				}
			}

			// 次レベルへ 2x2 平均で縮小する
			if (level > 0)
			{
				(buf, w, h) = Half(buf, w, h, ch);
			}
		}

		return written;
	}

	/// <summary>
	/// 2x2 平均による縮小
	/// </summary>
	/// <param name="src">入力バッファ</param>
	/// <param name="w">入力の幅</param>
	/// <param name="h">入力の高さ</param>
	/// <param name="ch">チャネル数（1または3）</param>
	/// <returns>縮小後の（バッファ, 幅, 高さ）</returns>
	private static (byte[] buf, int w, int h) Half(byte[] src, int w, int h, int ch)
	{
		// Odd sizes round up, so 5 becomes 3; the clamped x1 and y1 below then average the last
		// edge pixel with itself.
		var nw = (w + 1) / 2;
		var nh = (h + 1) / 2;

		var dst = new byte[nw * nh * ch];

		for (var y = 0; y < nh; y++)
		{
			var y0 = y * 2;
			var y1 = Math.Min(y0 + 1, h - 1);

			for (var x = 0; x < nw; x++)
			{
				var x0 = x * 2;
				var x1 = Math.Min(x0 + 1, w - 1);

				for (var k = 0; k < ch; k++)
				{
					int s =
						src[(y0 * w + x0) * ch + k]
						+ src[(y0 * w + x1) * ch + k]
						+ src[(y1 * w + x0) * ch + k]
						+ src[(y1 * w + x1) * ch + k];

					// Adding 2 before dividing rounds to nearest: a sum of 7 gives 2, not 1.
					dst[(y * nw + x) * ch + k] = (byte)((s + 2) / 4);
				}
			}
		}

		return (dst, nw, nh);
	}
}
