/*
 * Carries one job's outcome, built through Success or Fail, plus warning counts and examples
 * merged per key in ordinal key order.
 */
namespace BigConvWorker.Converters;

/// <summary>
/// 변환 결과의 단일 귀결점.
/// </summary>
public sealed class ServerJobResult
{
    public bool Ok { get; set; }
    public int Pages { get; set; }
    public string? Layout { get; set; }
    public int RenderFlags { get; set; }

    /// <summary>경고 키별 건수.</summary>
    public SortedDictionary<string, int> Warnings { get; } = new(StringComparer.Ordinal);
    /// <summary>경고 키별 예시 목록.</summary>
    public SortedDictionary<string, List<string>> WarnDetails { get; } = new(StringComparer.Ordinal);
    public void AddWarn(string key, int count, IEnumerable<string>? details = null)
    {
        // Zero or negative counts are dropped, and any details passed with them are ignored too.
        if (count <= 0) return;
        // Counts accumulate: AddWarn("x", 2) followed by AddWarn("x", 3) leaves Warnings["x"] at
        // 5.
        Warnings[key] = Warnings.TryGetValue(key, out var c) ? c + count : count;
        if (details is null) return;
        if (!WarnDetails.TryGetValue(key, out var list)) WarnDetails[key] = list = new();
        list.AddRange(details);
    }
    /// <summary>이 변환을 워커 교체용 job 수 집계에 넣는가. 기본 true.</summary>
    public bool CountsTowardRetire { get; set; } = true;

    public List<string> OutputPaths { get; set; } = new();

    public static ServerJobResult Fail(string code, string message)
        => new() { Ok = false, ErrorCode = code, ErrorMessage = message };

    public static ServerJobResult Success(int pages, IEnumerable<string> outputs)
        => new() { Ok = true, Pages = pages, OutputPaths = new List<string>(outputs) };

    // 실패 귀결
    public string ErrorCode { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
}
