/*
 * Records a file's size and UTC last-write ticks as a value token, compared by record equality to
 * detect changes.
 */
namespace BigConvWorker.Converters;

/// <summary>
/// 파일 크기와 마지막 쓰기 시각(UTC 틱)으로 만든 관측 토큰. 쓰기 시각이 0이면 관측하지 못한 것이다.
/// </summary>
internal readonly record struct FileStamp(long Size, long WriteTicksUtc)
{
    public bool Known => WriteTicksUtc != 0;

    /// <summary>경로의 현재 스탬프. 파일이 없거나 읽을 수 없으면 빈 스탬프를 돌려준다.</summary>
    public static FileStamp Of(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // A missing file and any exception both yield default, whose zero ticks make Known
            // false.
            if (!info.Exists) return default;
            return new FileStamp(info.Length, info.LastWriteTimeUtc.Ticks);
        }
        catch
        {
            return default;
        }
    }
}
