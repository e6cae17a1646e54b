/*
 * Resolves which TrueType file to embed for Korean text. It tries an explicit path first, then the
 * BIGOCR_TTF environment variable, then a fonts folder beside the executable. It returns null when
 * none of these yields an existing file.
 */
namespace BigOcr.Pdf;

/// <summary>글자층 임베드용 한글 TTF 의 위치. 표준 14 폰트(Helvetica·Times)에는 한글 글리프가 없다 — 글자층이 저장은 됐는데 리더에서 ÿÿÿ 로 보이고 텍스트 검색도 안 되게 된다. 글꼴은 명령줄 `--ttf <폰트>`, 환경 변수 BIGOCR_TTF, 도구와 같은 폴더의 `fonts` 순으로 찾는다.</summary>
public static class KoreanFont
{
    /// <summary>배포 폴더에 들이는 파일 이름.</summary>
    public const string BundledName = "NotoSansKR-Regular.ttf";
    /// <summary>도구 폴더 아래의 글꼴 디렉터리.</summary>
    public const string BundledDir = "fonts";
    /// <summary>글꼴을 못 찾았을 때 쓰는 안내 줄.</summary>
    public const string WhyMissing = "한글 TTF 가 번들에 없습니다(fonts\\NotoSansKR-Regular.ttf) — tools\\assets.ps1 로 자산을 들이거나, --ttf <폰트> 로 주거나, BIGOCR_TTF 를 세우십시오. 표준 14 폰트에는 한글 글리프가 없어 글자층이 ÿÿÿ 로 실립니다";

    /// <summary>쓸 글꼴 파일. 명령줄(--ttf)이 환경 변수(BIGOCR_TTF)보다 먼저다, 그 다음이 도구 폴더의 `fonts`. 명시한 경로가 없으면 null.</summary>
    public static string? Find(string? explicitPath = null)
    {
        // A non-empty explicit path that does not exist returns null at once, without falling back
        // to the environment variable or the bundled font.
        if (!string.IsNullOrEmpty(explicitPath)) return File.Exists(explicitPath) ? explicitPath : null;
        string? env = Environment.GetEnvironmentVariable("BIGOCR_TTF");
        if (!string.IsNullOrEmpty(env) && File.Exists(env)) return env;
        return FindBundled();
    }

    /// <summary>도구 폴더의 `fonts` 에 든 글꼴 — 번들 이름의 파일이 먼저이고, 없으면 이름순으로 첫 *.ttf.</summary>
    public static string? FindBundled()
    {
        string dir = Path.Combine(AppContext.BaseDirectory, BundledDir);
        string exact = Path.Combine(dir, BundledName);
        if (File.Exists(exact)) return exact;
        if (!Directory.Exists(dir)) return null;
        // Only the top level of the folder is searched, and the case-insensitive sort makes the
        // pick stable, so Arial.ttf wins over noto.ttf.
        string[] any = Directory.GetFiles(dir, "*.ttf");
        Array.Sort(any, StringComparer.OrdinalIgnoreCase);
        return any.Length > 0 ? any[0] : null;
    }
}
