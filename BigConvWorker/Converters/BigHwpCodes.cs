/*
 * Named forms of BigHwpNative's engine constants, as BigHwpConverter reads them: the feature
 * bits, the page-flag groups and the result codes it tests.
 */
namespace BigConvWorker.Converters;

internal enum EngineFeature : uint
{
    LayoutStep = BigHwpNative.FEATURE_LAYOUT_STEP,
    RenderFlags = BigHwpNative.FEATURE_RENDER_FLAGS,
}

[Flags]
internal enum PageFlags
{
    Provisional = BigHwpNative.PAGE_FLAG_PROVISIONAL,
    ChangedAtFinish = BigHwpNative.PAGE_FLAG_CHANGED_AT_FINISH,
    ChangedLater = BigHwpNative.PAGE_FLAG_CHANGED_LATER,
    /// <summary>쪽이 아직 마무리되지 않았다는 표지.</summary>
    ResultFlags = Provisional,
    /// <summary>배치가 끝나며, 또는 그 뒤에 바뀌었다는 표지.</summary>
    OutcomeFlags = ChangedAtFinish | ChangedLater,
}

internal enum HwpError
{
    InvalidParam = BigHwpNative.ERROR_INVALID_ARG,
    BufferTooSmall = BigHwpNative.ERROR_BUFFER_TOO_SMALL,
    NotFound = BigHwpNative.ERROR_NO_RESULTS,
    TooLarge = BigHwpNative.ERROR_OOM,
}
