/*
 * Declares Platform Invoke bindings into four native libraries that cover engine setup, document
 * loading and layout, page rendering, PDF output, and text export, search and hit-testing.
 * Documents are passed as opaque IntPtr handles, and native strings and arrays come back as raw
 * pointers. EngineFeatures reads the engine's feature bitmask once and caches it in a shared
 * static field. LastRenderFlags and any other optional call can test that mask before touching an
 * entry point the loaded library may lack. ErrorCodeToString turns the negative result codes into
 * Korean messages.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace BigConvWorker.Converters;

internal static class BigHwpNative
{
    /// <summary>
    /// Entry points are split across these libraries, so each DllImport must name the library that
    /// actually exports its function.
    /// </summary>
    private const string EngineDll = "bighwp-engine.dll";
    private const string RenderDll = "bighwp-render.dll";
    private const string TextDll = "bighwp-text.dll";
    private const string PdfDll = "bighwp-pdf.dll";

    // 에러 코드 상수
    public const int OK = 0;
    /// <summary>
    /// Failures are negative and success is zero, matching the arms of ErrorCodeToString at the end
    /// of the class.
    /// </summary>
    public const int ERROR_NOT_INIT = -1;
    public const int ERROR_LOAD_FAIL = -2;
    public const int ERROR_ENCRYPTED = -3;
    public const int ERROR_LAYOUT_FAIL = -4;
    public const int ERROR_RENDER_FAIL = -5;
    public const int ERROR_INVALID_ARG = -6;
    public const int ERROR_NO_LAYOUT = -7;
    public const int ERROR_FILE_NOT_FOUND = -8;
    public const int ERROR_PAGE_RANGE = -9;
    public const int ERROR_BUSY = -10;
    public const int ERROR_IO_FAIL = -11;
    public const int ERROR_BUFFER_TOO_SMALL = -13;
    public const int ERROR_NO_RESULTS = -15;
    public const int ERROR_OOM = -24;
    public const int ERROR_CANCELLED = -50;

    // ENGINE FEATURE BITS (VF-1 / VF-2).
    public const uint FEATURE_LAYOUT_STEP = 1u << 0;
    public const uint FEATURE_RENDER_FLAGS = 1u << 1;

    // PAGE FLAGS (VF-1-C).
    public const int PAGE_FLAG_PROVISIONAL = 1 << 0;
    public const int PAGE_FLAG_CHANGED_AT_FINISH = 1 << 1;
    public const int PAGE_FLAG_CHANGED_LATER = 1 << 2;

    // RENDER FLAGS (VF-2) — BigHwp_RenderPageToBuffer 의 LastRenderFlags.
    public const int RENDER_FLAG_PICTURE_DROPPED = 1 << 0;
    public const int RENDER_FLAG_PICTURE_REDUCED = 1 << 1;

    /// <summary>
    /// Private so callers go through EngineFeatures, which catches a missing export and caches the
    /// result.
    /// </summary>
    [DllImport(EngineDll, CallingConvention = CallingConvention.Cdecl)]
    private static extern uint BigHwp_GetEngineFeatures();

    [DllImport(EngineDll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int BigHwp_LayoutBegin(IntPtr doc, float dpi);

    [DllImport(EngineDll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int BigHwp_LayoutStep(IntPtr doc, int maxPages, int budgetMs,
        out int outPagesDone, out int outFinished);

    [DllImport(EngineDll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int BigHwp_GetPageFlags(IntPtr doc, int pageIndex);

    [DllImport(EngineDll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int BigHwp_MarkPageSent(IntPtr doc, int pageIndex);

    [DllImport(EngineDll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int BigHwp_GetChangedPages(IntPtr doc, int sinceSeq, [In, Out] int[] buf,
        int cap, out int outCount, out int outSeq);

    [DllImport(EngineDll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int BigHwp_Init();

    [DllImport(EngineDll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void BigHwp_Shutdown();

    [DllImport(EngineDll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void BigHwp_SetGuiMode(int enabled);

    /// <summary>
    /// Unlike the other path parameters, which are marshalled as UTF-8, this path is passed as a
    /// UTF-16 wide string.
    /// </summary>
    [DllImport(PdfDll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    public static extern int BigHwp_RenderPdf(IntPtr doc,
        [MarshalAs(UnmanagedType.LPWStr)] string outputPathW);

    [DllImport(PdfDll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int BigHwp_Pdf_RegisterAll();

    /// <summary>
    /// The path goes in as UTF-8, and the document handle comes back through outDoc while the int
    /// result carries the status code.
    /// </summary>
    [DllImport(EngineDll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int BigHwp_LoadDocument(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string inputPath,
        out IntPtr outDoc);

    [DllImport(EngineDll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void BigHwp_CloseDocument(IntPtr doc);

    [DllImport(EngineDll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int BigHwp_CalculateFirstPage(IntPtr doc, float dpi);

    [DllImport(EngineDll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int BigHwp_CalculateLayout(IntPtr doc, float dpi);

    [DllImport(EngineDll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int BigHwp_GetPageCount(IntPtr doc);

    [DllImport(EngineDll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int BigHwp_GetPageSize(IntPtr doc, int pageIndex,
        out float outWidth, out float outHeight);

    /// <summary>
    /// Returning IntPtr rather than string stops the marshaller from freeing the native memory
    /// itself; the caller converts the pointer to text.
    /// </summary>
    [DllImport(EngineDll, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr BigHwp_GetLastError(IntPtr doc);

    [DllImport(EngineDll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void BigHwp_ResetCaches();

    [DllImport(EngineDll, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr BigHwp_GetVersion();

    [DllImport(EngineDll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void BigHwp_FreeString(IntPtr str);

    [DllImport(TextDll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int BigHwp_Export_ToText(IntPtr doc,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string outputPath,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string options);

    [DllImport(RenderDll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int BigHwp_RenderPage(IntPtr doc, int pageIndex,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string outputPath,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string format, int quality);

    /// <summary>
    /// Private, and only reached through LastRenderFlags, which first checks FEATURE_RENDER_FLAGS
    /// and catches a missing export.
    /// </summary>
    [DllImport(RenderDll, EntryPoint = "BigHwp_GetLastRenderFlags", CallingConvention = CallingConvention.Cdecl)]
    private static extern int BigHwp_GetLastRenderFlags(IntPtr doc);

    [DllImport(RenderDll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int BigHwp_RenderPageToBuffer(IntPtr doc, int pageIndex,
        IntPtr outBuffer, int bufferSize, out int outWidth, out int outHeight, float scale);

    /// <summary>
    /// -1 means the mask has not been read yet. A long holds every uint value as a non-negative
    /// number, up to 4294967295, so the sentinel can never collide with a real mask.
    /// </summary>
    private static long _engineFeatures = -1;
    public static uint EngineFeatures()
    {
        // Interlocked.Read gives an atomic 64-bit read even on 32-bit processes. Concurrent first
        // calls may each query the engine, and the last Exchange wins.
        long cached = Interlocked.Read(ref _engineFeatures);
        if (cached >= 0) return (uint)cached;
        uint features;
        try
        {
            features = BigHwp_GetEngineFeatures();
        }
        catch (EntryPointNotFoundException)
        {
            // A library without this export is treated as having no features, and that 0 is
            // cached, so every FEATURE test fails and the lookup is not repeated.
            features = 0;
        }
        Interlocked.Exchange(ref _engineFeatures, features);
        return features;
    }

    public static int LastRenderFlags(IntPtr doc)
    {
        // For example, a mask of 1 has no bit 1 set, so 0 is returned without calling into the
        // render library.
        if ((EngineFeatures() & FEATURE_RENDER_FLAGS) == 0) return 0;
        try
        {
            int flags = BigHwp_GetLastRenderFlags(doc);
            // Negative results collapse to 0, so -5 yields 0; a result of 3 reports both
            // RENDER_FLAG_PICTURE_DROPPED and RENDER_FLAG_PICTURE_REDUCED.
            return flags > 0 ? flags : 0;
        }
        catch (EntryPointNotFoundException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Matches come back as a pointer and a count; each element has the SearchResult layout
    /// declared below.
    /// </summary>
    [DllImport(TextDll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int BigHwp_Search(IntPtr doc,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string query,
        int flags,
        out IntPtr outResults, out int outCount);

    [DllImport(TextDll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void BigHwp_FreeSearchResults(IntPtr results);

    [DllImport(TextDll, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr BigHwp_GetTableOfContents(IntPtr doc);

    /// <summary>
    /// Turns a point on a page into a section, paragraph and character triple. ExtractTextMulti and
    /// GetSelectionRectsMulti take two such triples as the start and end of a range.
    /// </summary>
    [DllImport(TextDll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int BigHwp_HitTest(IntPtr doc, int pageIndex, float x, float y,
        out int outSectionIndex, out int outParaIndex, out int outCharIndex);

    [DllImport(TextDll, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr BigHwp_ExtractTextMulti(IntPtr doc,
        int startSectionIndex, int startParaIndex, int startCharIndex,
        int endSectionIndex, int endParaIndex, int endCharIndex);

    [DllImport(TextDll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int BigHwp_GetSelectionRectsMulti(IntPtr doc,
        int startSectionIndex, int startParaIndex, int startCharIndex,
        int endSectionIndex, int endParaIndex, int endCharIndex,
        out IntPtr outRects, out int outCount);

    [DllImport(TextDll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void BigHwp_FreeSelectionRects(IntPtr rects);

    // BigHwp_SearchResult struct (5 ints + 4 floats)
    [StructLayout(LayoutKind.Sequential)]
    public struct SearchResult
    {
        public int pageIndex;
        public int sectionIndex;
        public int paraIndex;
        public int charIndex;
        public int length;
        public float x;
        public float y;
        public float width;
        public float height;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SelectionRect
    {
        public int pageIndex;
        public float x;
        public float y;
        public float width;
        public float height;
    }

    /// <summary>
    /// Each arm matches one named constant. Any other code falls through to the last arm, which
    /// embeds the number, so -99 gives "알 수 없는 오류 (-99)".
    /// </summary>
    public static string ErrorCodeToString(int code) => code switch
    {
        OK => "성공",
        ERROR_NOT_INIT => "초기화 안 됨",
        ERROR_LOAD_FAIL => "로드 실패",
        ERROR_ENCRYPTED => "암호화/DRM 문서",
        ERROR_LAYOUT_FAIL => "레이아웃 실패",
        ERROR_RENDER_FAIL => "렌더링 실패",
        ERROR_INVALID_ARG => "잘못된 인자",
        ERROR_NO_LAYOUT => "레이아웃 미계산",
        ERROR_FILE_NOT_FOUND => "파일 없음",
        ERROR_PAGE_RANGE => "페이지 범위 초과",
        ERROR_BUSY => "처리 중",
        ERROR_IO_FAIL => "I/O 오류",
        ERROR_BUFFER_TOO_SMALL => "버퍼 부족",
        ERROR_NO_RESULTS => "결과 없음",
        ERROR_OOM => "메모리 부족",
        ERROR_CANCELLED => "취소됨",
        _ => $"알 수 없는 오류 ({code})"
    };
}
