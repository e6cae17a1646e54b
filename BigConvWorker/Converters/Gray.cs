/*
 * Converts PNG bytes to a grayscale PNG by having Pixels.Load blend transparency onto white and
 * reduce each pixel to one luminance byte, then encoding the whole frame with Pixels.Encode.
 */
namespace BigConvWorker.Converters;

/// <summary>
/// グレー変換ヘルパー
/// </summary>
internal static class Gray
{
	/// <summary>
	/// PNGバイト列をグレー（BT.601）PNGへ変換する
	/// </summary>
	/// <param name="png">入力PNGの生バイト列</param>
	/// <returns>グレースケールPNGの生バイト列</returns>
	public static byte[] ToGrayPng(byte[] png)
	{
		(var buf, var w, var h) = Pixels.Load(png, gray: true);

		return Pixels.Encode(buf, w, h, 0, 0, w, h, gray: true);
	}
}
