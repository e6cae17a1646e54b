/*
 * Opens a PDF in pdfium through a FileStream shared for read, write and delete, so the input file
 * is not held locked while pdfium reads it. Load builds an FPDF_FILEACCESS in unmanaged memory
 * whose GetBlock callback seeks the stream and copies data into pdfium's buffer. The returned
 * reader owns the stream, the delegate and that structure, and must outlive the document. Files
 * over 4 GiB and opens that throw fall back to pdfium's own path loading, with no reader.
 */
using System.Runtime.InteropServices;

namespace BigConvWorker.Converters;

/// <summary>
/// FileStream 기반 FPDF_FILEACCESS. 입력을 읽기·쓰기·삭제 공유로 열어 pdfium이 읽는 동안에도
/// 다른 프로세스가 파일을 잠금 없이 다룰 수 있게 한다.
/// </summary>
internal sealed class PdfFileAccess : IDisposable
{
    private readonly FileStream _stream;
    /// <summary>
    /// The delegate is kept in a field so it is not collected while pdfium holds its function
    /// pointer.
    /// </summary>
    private readonly PdfiumNative.FPDF_GetBlockDelegate _getBlock;
    private readonly nint _native;
    private readonly long _length;
    private bool _disposed;
    private readonly byte[] _buffer = new byte[64 * 1024];

    private PdfFileAccess(FileStream stream)
    {
        _stream = stream;
        _length = stream.Length;
        _getBlock = GetBlock;

        var fa = new PdfiumNative.FPDF_FILEACCESS
        {
            m_FileLen = (uint)_length,
            m_GetBlock = Marshal.GetFunctionPointerForDelegate(_getBlock),
            m_Param = nint.Zero,
        };
        // The structure is copied to unmanaged memory so pdfium gets a fixed address; Dispose
        // frees it.
        _native = Marshal.AllocHGlobal(Marshal.SizeOf<PdfiumNative.FPDF_FILEACCESS>());
        Marshal.StructureToPtr(fa, _native, false);
    }

    /// <summary>
    /// 문서를 열고 문서 핸들을 돌려준다. 성공하면 <paramref name="reader"/>는 문서를 닫을 때까지
    /// 살려 두어야 한다. 4 GiB를 넘거나 공유 열기에 실패하면 경로 로드로 폴백한다.
    /// </summary>
    public static nint Load(string path, out PdfFileAccess? reader)
    {
        reader = null;
        FileStream? fs = null;
        try
        {
            fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            // uint.MaxValue is 4,294,967,295 bytes; larger files cannot be described in the
            // structure, so they go to path loading.
            if (fs.Length > uint.MaxValue)
            {   // FPDF_FILEACCESS 길이는 32비트
                fs.Dispose();
                fs = null;
                return PdfiumNative.FPDF_LoadDocument(path, nint.Zero);
            }
            var a = new PdfFileAccess(fs);
            var doc = PdfiumNative.FPDF_LoadCustomDocument(a._native, nint.Zero);
            if (doc == nint.Zero)
            {
                // When pdfium rejects the document, the reader is disposed here and zero is
                // returned without the path fallback.
                a.Dispose();
                return nint.Zero;
            }
            reader = a;
            return doc;
        }
        catch (Exception ex)
        {
            fs?.Dispose();
            ServerLoop.EmitStderr($"pdfium: 삭제 공유 열기 실패 → 경로 로드로 폴백 ({ex.GetType().Name}: {ex.Message})");
            return PdfiumNative.FPDF_LoadDocument(path, nint.Zero);
        }
    }

    private int GetBlock(nint param, uint position, nint pBuf, uint size)
    {
        try
        {
            if (size == 0) return 1;
            // A zero-size request succeeds at once; requests beyond the recorded length, or made
            // after Dispose, fail with 0.
            if (_disposed || position > (ulong)_length || position + size > (ulong)_length) return 0;
            _stream.Seek(position, SeekOrigin.Begin);
            int remaining = (int)size;
            int written = 0;
            while (remaining > 0)
            {
                // Reads in pieces of up to 64 KiB: a 100 KiB request takes two reads of 64 KiB and
                // 36 KiB, copied to offsets 0 and 65536.
                int read = _stream.Read(_buffer, 0, Math.Min(_buffer.Length, remaining));
                if (read <= 0) return 0;      // 예상보다 일찍 EOF
                Marshal.Copy(_buffer, 0, pBuf + written, read);
                written += read;
                remaining -= read;
            }
            return 1;
        }
        catch { return 0; }
    }

    public void Dispose()
    {
        // Only the first call releases the stream and the unmanaged structure.
        if (_disposed) return;
        _disposed = true;
        try { _stream.Dispose(); } catch { }
        if (_native != nint.Zero) Marshal.FreeHGlobal(_native);
    }
}
