/*
 * Decides whether an object cached from an input path may be reused: Before stamps the path ahead
 * of a load, Opened keeps that stamp only if the file still matches afterwards, and Same later
 * compares the kept stamp with the disk.
 */
namespace BigConvWorker.Converters;

/// <summary>
/// 호스트가 붙잡아 둔 입력 파일이 지금 경로에 있는 파일과 같은지 스탬프(크기·쓰기 시각)로 확인한다.
/// 같지 않으면 캐시된 객체를 쓰지 않고 실제 디스크를 연다.
/// </summary>
internal static class HeldFile
{
    /// <summary>
    /// 이번 워커 수명에서 붙잡은 파일을 캐시 그대로 쓴 적이 있는가. 한 번 true가 되면 다시 false로
    /// 되돌리지 않는다.
    /// </summary>
    public static volatile bool ServedFromHeld;

    /// <summary>로드 직전 경로의 스탬프를 돌려준다.</summary>
    internal static FileStamp Before(string path)
    {
        return FileStamp.Of(path);
    }

    /// <summary>
    /// 로드 뒤 경로의 스탬프가 <paramref name="before"/>와 같으면 그것을, 다르거나 관측하지 못했으면
    /// 빈 스탬프를 돌려준다.
    /// </summary>
    internal static FileStamp Opened(string path, FileStamp before)
    {
        ServerLoop.EmitCacheOpened(path);
        // A file rewritten during the load changes the stamp, so the returned default makes Same
        // reject the cache from then on.
        if (!before.Known || FileStamp.Of(path) != before) return default;
        return before;
    }

    /// <summary>
    /// <paramref name="cachedPath"/>가 <paramref name="path"/>와 같고 현재 스탬프가
    /// <paramref name="cachedStamp"/>와 일치할 때만 true.
    /// </summary>
    public static bool Same(string? cachedPath, FileStamp cachedStamp, string path)
    {
        // The comparison is ordinal, so paths that differ only in letter case count as different.
        if (cachedPath is null || !string.Equals(cachedPath, path, StringComparison.Ordinal)) return false;
        if (!cachedStamp.Known) return false;
        var equal = FileStamp.Of(path) == cachedStamp;
        if (equal) ServedFromHeld = true;       // 진단 표식 — ServedFromHeld의 주석을 본다
        return equal;
    }
}
