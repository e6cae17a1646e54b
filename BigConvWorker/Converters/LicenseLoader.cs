/*
 * Activates the GemBox and Aspose.CAD licences at most once per process, and only while
 * WorkerAuth.Authorized is true, using a flag that is checked before and again inside a lock. Each
 * library takes its key from an environment variable first and otherwise from WorkerAuth.Unseal. A
 * missing key leaves that library in evaluation mode, and a failed activation is logged without
 * stopping the other one.
 */
using System.Text;

namespace BigConvWorker.Converters;

/// <summary>
/// 라이센스 전역 활성화. GemBox와 Aspose.CAD를 처음 쓰는 경로 어디서든 호출하면 된다
/// (프로세스에 한 번만 실행됨).
///
/// 키 출처: `BIGCONV_GEMBOX_LICENSE`(원 값)와 `BIGCONV_ASPOSE_LICENSE_FILE`(라이센스 파일 경로)
/// 환경변수를 우선하고, 없으면 워커에 봉인된 키를 쓴다.
/// </summary>
internal static class LicenseLoader
{
    private static readonly object _lock = new();
    private static bool _loaded;

    /// <summary>
    /// 인증된 워커에서만 두 라이센스를 활성화한다. 각 활성화의 실패는 기록만 하고 넘어간다.
    /// </summary>
    public static void EnsureLoaded()
    {
        // This is the unlocked fast path; an unauthorized call returns without setting _loaded, so
        // a later call tries again.
        if (_loaded) return;
        if (!WorkerAuth.Authorized) return;
        lock (_lock)
        {
            if (_loaded) return;
            try { ActivateGemBox(); }
            catch (Exception ex) { ServerLoop.EmitStderr($"license: GemBox 활성화 실패: {ex.Message}"); }
            try { ActivateAsposeCad(); }
            catch (Exception ex) { ServerLoop.EmitStderr($"license: Aspose.CAD 활성화 실패: {ex.Message}"); }
            // The flag is set even when an activation failed, so failures are not retried within
            // this process.
            _loaded = true;
        }
    }

    private static void ActivateGemBox()
    {
        var lic = Environment.GetEnvironmentVariable("BIGCONV_GEMBOX_LICENSE");
        if (string.IsNullOrEmpty(lic))
        {   // 봉인된 키
            var bytes = WorkerAuth.Unseal("BigConv.L1");
            if (bytes is not null)
            {
                lic = Encoding.UTF8.GetString(bytes).Trim();
                // The unsealed bytes are cleared once the string is built.
                Array.Clear(bytes);
            }
        }
        if (string.IsNullOrEmpty(lic))
        {
            ServerLoop.EmitStderr("license: GemBox 키 없음 — 평가판으로 동작");
            return;
        }
        // One key string is applied to all three GemBox components.
        GemBox.Document.ComponentInfo.SetLicense(lic);
        GemBox.Spreadsheet.SpreadsheetInfo.SetLicense(lic);
        GemBox.Presentation.ComponentInfo.SetLicense(lic);
        ServerLoop.EmitStderr("license: GemBox 라이센스 설정 완료");
    }

    private static void ActivateAsposeCad()
    {
        var path = Environment.GetEnvironmentVariable("BIGCONV_ASPOSE_LICENSE_FILE");
        // A path that is set but names no existing file falls through to the sealed key.
        if (!string.IsNullOrEmpty(path) && File.Exists(path))
        {
            // 환경변수로 지정한 파일 경로를 우선한다.
            try
            {
                new Aspose.CAD.License().SetLicense(path);
                ServerLoop.EmitStderr("license: Aspose.CAD 라이센스 설정 완료 (환경변수)");
            }
            catch (Exception ex)
            {
                ServerLoop.EmitStderr($"license: Aspose.CAD 라이센스 설정 중 오류 (환경변수): {ex.Message}");
            }
            // Returns even when the file activation threw, so the sealed key is not tried in that
            // case.
            return;
        }
        var sealedBytes = WorkerAuth.Unseal("BigConv.L2");                  // 봉인된 키
        if (sealedBytes is null)
        {
            ServerLoop.EmitStderr("license: Aspose.CAD 라이센스 없음 — 평가판으로 동작");
            return;
        }
        try
        {
            using var ms = new MemoryStream(sealedBytes, writable: false);
            new Aspose.CAD.License().SetLicense(ms);
            ServerLoop.EmitStderr("license: Aspose.CAD 라이센스 설정 완료 (내장)");
        }
        catch (Exception ex)
        {
            ServerLoop.EmitStderr($"license: Aspose.CAD 라이센스 설정 중 오류 (내장): {ex.Message}");
        }
        finally
        {
            // The sealed bytes are cleared whether or not SetLicense succeeded.
            Array.Clear(sealedBytes);
        }
    }
}
