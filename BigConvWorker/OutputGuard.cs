/*
 * Records which output files exist before a conversion and, after a failure, deletes only the
 * files created or modified since then. Take builds the snapshot from the job arguments, covering
 * the whole output folder for the multi-image and tile formats or a single file otherwise. It must
 * run before the conversion, because anything present at that moment counts as preexisting.
 * DeleteCreated compares current files against the snapshot by length and UTC last-write time.
 * WarnJsonPath uses the same folder-or-file choice.
 */
namespace BigConvWorker;

/// <summary>
/// 불완전한 결과물 격리 — Worker 한 번의 변환에서 실패했을 때 쓴다.
///
/// <para>변환 전에 출력 파일(또는 출력폴더의 파일들)의 길이·수정시각을 스냅숏으로 잡아 두고,
/// 변환이 실패하면 그 뒤에 새로 생겼거나 바뀐 파일만 지운다. 호출 전부터 있던
/// 바뀌지 않은 파일은 남긴다.
/// </para>
/// </summary>
internal sealed class OutputGuard
{
    private readonly string _path;
    private readonly bool _folder;
    private readonly bool _existed;
    /// <summary>
    /// Keys are full paths compared case-insensitively, so entries match the FileInfo.FullName
    /// values enumerated later regardless of letter case.
    /// </summary>
    private readonly Dictionary<string, (long len, DateTime mtime)> _before =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Subfolders that were there before the conversion; cleanup leaves them.</summary>
    private readonly HashSet<string> _dirsBefore = new(StringComparer.OrdinalIgnoreCase);

    private OutputGuard(string path, bool folder)
    {
        _path = path;
        _folder = folder;
        if (folder)
        {
            // In folder mode, _existed decides whether DeleteCreated may remove the output folder
            // itself.
            _existed = Directory.Exists(path);
            if (_existed)
            {
                foreach (var f in new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories))
                    _before[f.FullName] = (f.Length, f.LastWriteTimeUtc);
                _dirsBefore.UnionWith(Directory.EnumerateDirectories(path, "*", SearchOption.AllDirectories));
            }
        }
        else
        {
            var fi = new FileInfo(path);
            _existed = fi.Exists;
            if (_existed) _before[fi.FullName] = (fi.Length, fi.LastWriteTimeUtc);
        }
    }

    /// <summary>출력폴더를 쓰는 프로토콜(JPG_MULTI/타일)이면 폴더, 아니면 출력 파일을 스냅숏한다.
    /// 출력 경로가 없거나 스냅숏에 실패하면 null.</summary>
    public static OutputGuard Take(WorkerJobArgs args)
    {
        if (string.IsNullOrEmpty(args.OutputPath)) return null;
        try
        {
            bool folder = args.Fmt == WorkerFmt.JpgMulti || args.Fmt == WorkerFmt.Tiles;
            // The full path makes the stored keys comparable with later enumeration. Any
            // exception, such as an invalid path or an unreadable folder, yields null, and the
            // caller then proceeds without a guard.
            return new OutputGuard(Path.GetFullPath(args.OutputPath), folder);
        }
        catch { return null; }
    }

    /// <summary>실패한 Convert가 남긴 완결 불명 산출물을 지운다. 지운 개수를 돌려준다.</summary>
    public int DeleteCreated()
    {
        int removed = 0;
        try
        {
            if (!_folder)
            {
                var fi = new FileInfo(_path);
                // A preexisting file is removed only if it differs. For example, a file that was
                // 1000 bytes before and 0 bytes after the failure is deleted.
                if (fi.Exists && Changed(fi)) { fi.Delete(); removed++; }
                return removed;
            }

            if (!Directory.Exists(_path)) return 0;
            foreach (var f in new DirectoryInfo(_path).EnumerateFiles("*", SearchOption.AllDirectories))
            {
                if (!Changed(f)) continue;
                // Each file gets its own try, so one file that cannot be deleted does not stop the
                // rest.
                try { f.Delete(); removed++; } catch { }
            }
            // 비우게 된 하위폴더 정리(깊은 순). 호출 전부터 있던 하위폴더와 출력폴더는 남긴다.
            var dirs = new List<string>(Directory.EnumerateDirectories(_path, "*", SearchOption.AllDirectories));
            // Sorting by path length, longest first, visits children before parents (out\a\b
            // before out\a), so a parent emptied by its children's removal is removed too.
            dirs.Sort((a, b) => b.Length.CompareTo(a.Length));
            foreach (var d in dirs)
                if (!_dirsBefore.Contains(d) && !Directory.EnumerateFileSystemEntries(d).Any())
                    try { Directory.Delete(d); } catch { }
            // The root folder is removed only when Take found no folder there.
            if (!_existed && !Directory.EnumerateFileSystemEntries(_path).Any())
                try { Directory.Delete(_path); } catch { }
        }
        catch { /* 정리 실패가 변환 오류를 덮으면 안 된다 */ }
        return removed;
    }

    /// <summary>이번 Convert로 생겼거나(새 파일) 바뀐(길이·수정시각) 파일만이다.</summary>
    private bool Changed(FileInfo f) =>
        !_before.TryGetValue(f.FullName, out var prev) ||
        prev.len != f.Length || prev.mtime != f.LastWriteTimeUtc;

    /// <summary>불완전 지도(.warn.json) 경로 — 폴더 프로토콜은 출력폴더 안의 <c>warn.json</c>,
    /// 단일 파일 프로토콜은 <c>경로.warn.json</c>이다.</summary>
    public static string WarnJsonPath(WorkerJobArgs args)
    {
        // This is the same format test Take uses to choose folder mode.
        if (!(args.Fmt == WorkerFmt.JpgMulti || args.Fmt == WorkerFmt.Tiles))
            return args.OutputPath + ".warn.json";
        return Path.Combine(args.OutputPath, "warn.json");
    }
}
