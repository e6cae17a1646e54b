/*
 * Produces Windows Shell output for a file of any type: either a thumbnail image saved as PNG or
 * JPEG, or a text report of shell type names and file-system metadata. Convert checks the input,
 * the page index and the output folder, then chooses the output kind by extension. Each shell call
 * runs through StaHelper.Run while the static _shellLock is held, so only one runs at a time
 * across all instances, and exceptions inside it become RENDER_FAIL. Any other exception becomes
 * INTERNAL_ERROR, and a success reports one page.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace BigConvWorker.Converters;

internal sealed class ShellConverter : IConverter
{
    /// <summary>
    /// Static, so one lock covers every ShellConverter instance in the process.
    /// </summary>
    private static readonly object _shellLock = new();

    public bool Convert(WorkerJobArgs args, out ServerJobResult result)
    {
        if (!File.Exists(args.InputPath))
        {
            result = ServerJobResult.Fail("FILE_NOT_FOUND",
                "입력 파일이 존재하지 않습니다: " + args.InputPath);
            return false;
        }
        try
        {
            string ext = Path.GetExtension(args.OutputPath).ToLowerInvariant();
            // Shell output is one image per file, so PageSeq accepts only index 0; other formats
            // ignore PageIndex.
            if (args.Fmt == WorkerFmt.PageSeq && args.PageIndex != 0)
            {
                result = ServerJobResult.Fail("INVALID_ARG",
                    $"Shell PageSeq 는 PageIndex=0 만 지원 (요청: {args.PageIndex})");
                return false;
            }
            // 출력 디렉터리 보장.
            var outDir = Path.GetDirectoryName(args.OutputPath);
            // An empty directory name means a bare file name, written relative to the current
            // directory, so nothing needs creating.
            if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir))
            {
                try { Directory.CreateDirectory(outDir); }
                catch (Exception ex) { result = ServerJobResult.Fail("IO_FAIL", "출력 디렉토리 생성 실패 (" + outDir + "): " + ex.Message); return false; }
            }
            // Used as both the width and the height of the requested thumbnail.
            int resolution = args.Resolution > 0 ? args.Resolution : ConverterConstants.DefaultResolution;

            if (ext is ".jpg" or ".jpeg" or ".png")
            {
                Exception? shellErr = null;
                bool isPng = ext == ".png";
                // Only PageSeq jobs use the caller's JpegQuality; other jobs use a fixed 90.
                int jpegQ = args.Fmt == WorkerFmt.PageSeq ? args.JpegQuality : 90;
                // Windows Shell COM 스레드 안전 우회
                lock (_shellLock)
                {
                    // Exceptions are caught inside the delegate and passed out through shellErr
                    // instead of being left to StaHelper.Run.
                    StaHelper.Run(() =>
                    {
                        try { CreateFilePreviewImage(args.InputPath, args.OutputPath, resolution, isPng, jpegQ); }
                        catch (Exception ex) { shellErr = ex; }
                    });
                }
                if (shellErr != null)
                {
                    result = ServerJobResult.Fail("RENDER_FAIL", "쉘 썸네일 추출 실패: " + shellErr.Message);
                    return false;
                }
            }
            else if (ext == ".txt")
            {
                Exception? shellErr = null;
                // Windows Shell COM 스레드 안전 우회
                lock (_shellLock)
                {
                    StaHelper.Run(() =>
                    {
                        try { CreateFileInfoText(args.InputPath, args.OutputPath); }
                        catch (Exception ex) { shellErr = ex; }
                    });
                }
                if (shellErr != null)
                {
                    result = ServerJobResult.Fail("RENDER_FAIL", "파일 정보 추출 실패: " + shellErr.Message);
                    return false;
                }
            }
            else
            {
                result = ServerJobResult.Fail("INVALID_ARG",
                    "Shell 변환기 지원하지 않는 출력 형식: " + ext);
                return false;
            }

            // Both the thumbnail and the text report count as one page.
            result = ServerJobResult.Success(1, new[] { args.OutputPath });
            return true;
        }
        catch (Exception ex)
        {
            result = ServerJobResult.Fail("INTERNAL_ERROR",
                "Shell 변환 예외: " + ex.GetType().Name + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Shell 썸네일 추출
    /// </summary>
    private static void CreateFilePreviewImage(string inputFile, string outputFile, int resolution, bool isPng, int jpegQuality)
    {
        // Asks for a real thumbnail only, so GetImage fails rather than returning an icon when the
        // shell has no thumbnail for the file.
        const int SIIGBF_THUMBNAILONLY = 0x08;
        // All three handles start at zero, so the finally block releases only what was actually
        // acquired.
        IntPtr shellItemPtr = IntPtr.Zero;
        IntPtr factoryPtr = IntPtr.Zero;
        IntPtr hBitmap = IntPtr.Zero;
        try
        {
            Guid iidShellItem = ShellNative.IID_IShellItem;
            // Only a zero HRESULT counts as success; any other value, including other success
            // codes, throws with the code shown as eight hex digits.
            int hr = ShellNative.SHCreateItemFromParsingName(inputFile, IntPtr.Zero, ref iidShellItem, out shellItemPtr);
            if (hr != 0 || shellItemPtr == IntPtr.Zero)
                throw new COMException($"ShellItem 생성 실패: 0x{hr:X8}");

            Guid iidFactory = ShellNative.IID_IShellItemImageFactory;
            // QueryInterface adds a reference of its own, which the finally block releases along
            // with the shell item's.
            hr = Marshal.QueryInterface(shellItemPtr, in iidFactory, out factoryPtr);
            if (hr != 0 || factoryPtr == IntPtr.Zero)
                throw new COMException($"ImageFactory 획득 실패: 0x{hr:X8}");

            // The runtime wrapper keeps its own reference, so the raw factoryPtr is still released
            // separately in finally.
            var factory = (ShellNative.IShellItemImageFactory)Marshal.GetObjectForIUnknown(factoryPtr);
            hr = factory.GetImage(new ShellNative.SIZE { cx = resolution, cy = resolution }, SIIGBF_THUMBNAILONLY, out hBitmap);
            if (hr != 0 || hBitmap == IntPtr.Zero)
                throw new InvalidOperationException($"썸네일 추출 실패: 0x{hr:X8}");

            // FromHbitmap copies the pixels into a managed Bitmap, which is why the GDI handle can
            // still be deleted in finally after saving.
            using var bitmap = Image.FromHbitmap(hBitmap);
            if (isPng) bitmap.Save(outputFile, ImageFormat.Png);
            else SaveHighQualityImage(bitmap, outputFile, jpegQuality);
        }
        finally
        {
            // Interfaces are released in reverse order of acquisition, and the GDI bitmap is freed
            // with DeleteObject because it is not managed memory.
            if (factoryPtr != IntPtr.Zero) Marshal.Release(factoryPtr);
            if (shellItemPtr != IntPtr.Zero) Marshal.Release(shellItemPtr);
            if (hBitmap != IntPtr.Zero) ShellNative.DeleteObject(hBitmap);
        }
    }

    /// <summary>
    /// 파일 정보(속성, 크기, 날짜 등)를 텍스트로 추출
    /// </summary>
    private static void CreateFileInfoText(string inputFile, string outputFile)
    {
        const uint FILE_ATTRIBUTE_NORMAL = 0x80;
        const uint SHGFI_DISPLAYNAME = 0x200;
        const uint SHGFI_TYPENAME = 0x400;
        // SHGetFileInfo로 시스템 등록 정보
        var shfi = new ShellNative.SHFILEINFO();
        // With these flags a zero return means failure; the display and type names arrive in shfi.
        IntPtr hSys = ShellNative.SHGetFileInfo(
            inputFile, FILE_ATTRIBUTE_NORMAL,
            ref shfi, (uint)Marshal.SizeOf(shfi),
            SHGFI_TYPENAME | SHGFI_DISPLAYNAME);
        if (hSys == IntPtr.Zero) throw new InvalidOperationException("파일 정보 획득 실패");

        // .NET FileInfo로 상세 정보 (손상된 파일 대비 try-catch 추가)
        FileInfo info;
        try
        {
            // The constructor does not read the file; Length and the time properties below read it
            // later, outside this try, and their errors surface as RENDER_FAIL.
            info = new FileInfo(inputFile);
        }
        catch (Exception ex)
        {
            throw new IOException($"파일 정보를 읽을 수 없습니다: {Path.GetFileName(inputFile)}", ex);
        }

        var sb = new StringBuilder();
        sb.AppendLine($"[파일 정보: {Path.GetFileName(inputFile)}]");
        sb.AppendLine($"경로: {inputFile}");
        sb.AppendLine($"표시 이름: {shfi.szDisplayName}");
        sb.AppendLine($"형식: {shfi.szTypeName}");
        // Shows both the rounded size and the exact byte count: 1,536,000 bytes prints as 1.5 MB
        // (1,536,000 bytes) under an English culture.
        sb.AppendLine($"크기: {FormatFileSize(info.Length)} ({info.Length:N0} 바이트)");
        // Times are local and use a fixed 24-hour pattern.
        sb.AppendLine($"생성: {info.CreationTime:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"수정: {info.LastWriteTime:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"접근: {info.LastAccessTime:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"확장자: {info.Extension}");
        sb.AppendLine($"읽기전용: {info.IsReadOnly}");
        sb.AppendLine($"숨김: {(info.Attributes & FileAttributes.Hidden) != 0}");
        sb.AppendLine($"시스템: {(info.Attributes & FileAttributes.System) != 0}");
        sb.AppendLine($"아카이브: {(info.Attributes & FileAttributes.Archive) != 0}");

        // Encoding.UTF8 writes a byte-order mark at the start of the report.
        File.WriteAllText(outputFile, sb.ToString(), Encoding.UTF8);
    }

    // ---------- 유틸리티 ----------
    
    private static void SaveHighQualityImage(Bitmap bitmap, string filePath, long quality)
    {
        ImageCodecInfo? jpegEncoder = null;
        foreach (var encoder in ImageCodecInfo.GetImageEncoders())
        {
            // The first installed encoder whose MIME type is image/jpeg wins; without one, the
            // default JPEG save below runs with no quality setting.
            if (encoder.MimeType == "image/jpeg") { jpegEncoder = encoder; break; }
        }
        if (jpegEncoder != null)
        {
            var encoderParams = new EncoderParameters(1);
            // Quality is passed as a long, the type the GDI+ quality parameter expects, on a 0 to
            // 100 scale.
            encoderParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
            bitmap.Save(filePath, jpegEncoder, encoderParams);
        }
        else
        {
            bitmap.Save(filePath, ImageFormat.Jpeg);
        }
    }

    private static string FormatFileSize(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        int order = 0;
        decimal len = bytes;
        // Divides by 1024 until the value is under 1024 or the unit is TB: 5,000,000 bytes becomes
        // 4882.8 KB, then 4.8 MB.
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len /= 1024;
        }
        // n1 always prints one decimal and group separators, so 512 bytes shows as 512.0 B and 0
        // bytes as 0.0 B.
        return $"{len:n1} {sizes[order]}";
    }
}
