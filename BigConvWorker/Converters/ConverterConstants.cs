/*
 * Shared fixed values for converters: the default image width, plus timeouts that can be changed
 * at runtime.
 */
namespace BigConvWorker.Converters
{
    // 변환기 공통 고정값.

    public static class ConverterConstants
    {
        public const int DefaultResolution = 1024;

        public static int ConversionTimeoutSeconds { get; set; } = 45;

        public static int CadSendTimeoutSeconds { get; set; } = 180;

        public static int OcrTimeoutSeconds { get; set; } = 120;
    }
}
