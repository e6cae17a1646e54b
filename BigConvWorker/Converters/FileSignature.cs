/*
 * Identifies a file's format from its first bytes rather than its name. Detect reads up to 512
 * bytes and tests binary signatures in a fixed order. It opens ZIP-looking files as archives to
 * tell ODF, HWPX and Office Open XML packages apart. It then handles byte-order marks and markup
 * openings, and finally judges plain text by the share of printable bytes. The other helpers turn
 * a detected format into a display name, a bracket tag for error messages, an agreement check
 * against an extension, or a canonical extension, and they classify exceptions as
 * encryption-related by type name and message text.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace BigConvWorker.Converters
{
    // 매직바이트(시그니처) 정밀 식별.

    internal enum DetectedFormat
    {
        /// <summary>
        /// Also returned for a null or empty path, an unreadable file, and content that matches no
        /// rule.
        /// </summary>
        Unknown,
        /// <summary>
        /// Covers files of zero or one byte, which are too short for any signature or text
        /// judgement.
        /// </summary>
        Empty,
        Pdf,
        Ole2,
        Hwpx,
        Docx,
        Xlsx,
        Pptx,
        Odt,
        Ods,
        Odp,
        /// <summary>
        /// A ZIP archive whose mimetype and content-types entries match no known package, or one
        /// that could not be read as an archive.
        /// </summary>
        Zip,
        Jpeg,
        Png,
        Gif,
        Bmp,
        Tiff,
        Rtf,
        Json,
        Xml,
        Html,
        Utf16Text,
        Text,
    }

    internal static class FileSignature
    {
        // 파일의 처음 512바이트를 읽어 매직바이트를 대조하여 형식을 식별합니다.
        public static DetectedFormat Detect(string path)
        {
            if (string.IsNullOrEmpty(path)) return DetectedFormat.Unknown;

            try
            {
                using (var fs = File.OpenRead(path))
                {
                    var buf = new byte[512];
                    // Only the bytes returned by this single read are examined, and every check
                    // guards its length against read.
                    int read = fs.Read(buf, 0, buf.Length);

                    if (read <= 0) return DetectedFormat.Empty;
                    if (read < 2) return DetectedFormat.Empty; // 1바이트 이하 파일은 매직/텍스트 판정 불능

                    // Order matters: the first matching signature wins. The markup and text
                    // fallbacks run only after every binary signature has failed.
                    if (read >= 5 && buf[0] == '%' && buf[1] == 'P' && buf[2] == 'D' && buf[3] == 'F' && buf[4] == '-')
                        return DetectedFormat.Pdf;
                    if (read >= 8 && buf[0] == 0xD0 && buf[1] == 0xCF && buf[2] == 0x11 && buf[3] == 0xE0 &&
                        buf[4] == 0xA1 && buf[5] == 0xB1 && buf[6] == 0x1A && buf[7] == 0xE1)
                        return DetectedFormat.Ole2;
                    // Only the first two bytes and the third byte are tested here. The archive
                    // probe decides the actual format.
                    if (read >= 4 && buf[0] == 'P' && buf[1] == 'K' &&
                        (buf[2] == 0x03 || buf[2] == 0x05 || buf[2] == 0x07))
                    {
                        // Rewinds the stream, which the read above advanced, before handing it to
                        // the archive reader.
                        fs.Position = 0;
                        return ProbeZipContainer(fs);
                    }
                    if (read >= 3 && buf[0] == 0xFF && buf[1] == 0xD8 && buf[2] == 0xFF)
                        return DetectedFormat.Jpeg;
                    if (read >= 8 && buf[0] == 0x89 && buf[1] == 'P' && buf[2] == 'N' && buf[3] == 'G' &&
                        buf[4] == 0x0D && buf[5] == 0x0A && buf[6] == 0x1A && buf[7] == 0x0A)
                        return DetectedFormat.Png;
                    if (read >= 6 && buf[0] == 'G' && buf[1] == 'I' && buf[2] == 'F' && buf[3] == '8' &&
                        (buf[4] == '7' || buf[4] == '9') && buf[5] == 'a')
                        return DetectedFormat.Gif;
                    // Two bytes are enough for this rule, so any file that begins with these two
                    // letters, text included, is classified as BMP.
                    if (read >= 2 && buf[0] == 'B' && buf[1] == 'M')
                        return DetectedFormat.Bmp;
                    if (read >= 4 && ((buf[0] == 'I' && buf[1] == 'I' && buf[2] == 0x2A && buf[3] == 0x00) ||
                                      (buf[0] == 'M' && buf[1] == 'M' && buf[2] == 0x00 && buf[3] == 0x2A)))
                        return DetectedFormat.Tiff;
                    // RTF is tested before the JSON rule because both begin with an opening brace.
                    if (read >= 5 && buf[0] == '{' && buf[1] == '\\' && buf[2] == 'r' && buf[3] == 't' && buf[4] == 'f')
                        return DetectedFormat.Rtf;
                    // Needs at least 8 bytes and a brace followed by a double quote, tab, newline or
                    // space. A brace followed by any other byte goes on to the later checks.
                    if (read >= 8 && buf[0] == '{' && (buf[1] == '"' || buf[1] == '\t' || buf[1] == '\n' || buf[1] == ' '))
                        return DetectedFormat.Json;

                    // BOM 처리(UTF-8 / UTF-16)
                    int offset = 0;
                    // A UTF-8 BOM is skipped by moving offset past it. UTF-16 BOMs return at once
                    // because the byte comparisons below read one byte per character.
                    if (read >= 3 && buf[0] == 0xEF && buf[1] == 0xBB && buf[2] == 0xBF)
                    {
                        offset = 3;
                    }
                    else if (read >= 2 && buf[0] == 0xFF && buf[1] == 0xFE)
                    {
                        // UTF-16 LE BOM
                        return DetectedFormat.Utf16Text;
                    }
                    else if (read >= 2 && buf[0] == 0xFE && buf[1] == 0xFF)
                    {
                        // UTF-16 BE BOM
                        return DetectedFormat.Utf16Text;
                    }

                    // XML / HTML sniff (대소문자 무시)
                    if (StartsWithCI(buf, read, offset, "<?xml"))
                        return DetectedFormat.Xml;
                    // HTML is checked before the generic rule below, which classifies any content
                    // opening with '<' as XML.
                    if (StartsWithCI(buf, read, offset, "<!DOCTYPE html") || StartsWithCI(buf, read, offset, "<html"))
                        return DetectedFormat.Html;
                    if (StartsWithCI(buf, read, offset, "<!--") || (offset < read && buf[offset] == '<'))
                        return DetectedFormat.Xml;

                    // Heuristic: 텍스트 파일 (printable ratio >= 90% and no null bytes)
                    int printable = 0;
                    int total = read - offset;
                    bool hasNull = false;
                    // Scanning stops at the first zero byte, which rules the content out as text.
                    for (int i = offset; i < read; i++)
                    {
                        byte b = buf[i];
                        if (b == 0x00)
                        {
                            hasNull = true;
                            break;
                        }
                        // Every byte from 0x20 up counts as printable, so multibyte UTF-8
                        // sequences count as text. Tab, newline and carriage return are the only
                        // control bytes allowed.
                        if (b >= 0x20 || b == 0x09 || b == 0x0A || b == 0x0D)
                        {
                            printable++;
                        }
                    }

                    // Integer form of a 90 percent threshold. With 100 bytes, 90 printable gives
                    // 900 >= 900 and is text, while 89 printable gives 890 and is not.
                    if (!hasNull && total > 0 && (printable * 10 >= total * 9))
                        return DetectedFormat.Text;

                    return DetectedFormat.Unknown;
                }
            }
            catch
            {
                // Any failure to open or read reports Unknown instead of throwing.
                return DetectedFormat.Unknown;
            }
        }

        private static bool StartsWithCI(byte[] s, int n, int off, string pat)
        {
            // Returns false when the pattern would run past the bytes read.
            if (off + pat.Length > n) return false;
            for (int i = 0; i < pat.Length; i++)
            {
                // Each byte is taken as one character, and only ASCII A to Z is folded to lower
                // case.
                char c = (char)s[off + i];
                char p = pat[i];
                if (c >= 'A' && c <= 'Z') c = (char)(c - 'A' + 'a');
                if (p >= 'A' && p <= 'Z') p = (char)(p - 'A' + 'a');
                if (c != p) return false;
            }
            return true;
        }

        private static DetectedFormat ProbeZipContainer(Stream stream)
        {
            try
            {
                // Read mode needs a seekable stream. With leaveOpen false, disposing the archive
                // also disposes the file stream.
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Read, false))
                {
                    // The mimetype entry identifies ODF and HWPX packages and is checked first.
                    // Its trimmed text must equal a known type, ignoring case.
                    var mimeEntry = archive.GetEntry("mimetype");
                    if (mimeEntry != null)
                    {
                        using (var reader = new StreamReader(mimeEntry.Open(), Encoding.UTF8))
                        {
                            var content = reader.ReadToEnd().Trim();
                            if (content.Equals("application/hwp+zip", StringComparison.OrdinalIgnoreCase) ||
                                content.Equals("application/haansofthwp", StringComparison.OrdinalIgnoreCase))
                                return DetectedFormat.Hwpx;
                            if (content.Equals("application/vnd.oasis.opendocument.text", StringComparison.OrdinalIgnoreCase))
                                return DetectedFormat.Odt;
                            if (content.Equals("application/vnd.oasis.opendocument.spreadsheet", StringComparison.OrdinalIgnoreCase))
                                return DetectedFormat.Ods;
                            if (content.Equals("application/vnd.oasis.opendocument.presentation", StringComparison.OrdinalIgnoreCase))
                                return DetectedFormat.Odp;
                        }
                    }

                    // Office Open XML packages are told apart by substrings of the content-types
                    // document. Word is checked first, then spreadsheet, then presentation, and
                    // the first hit wins.
                    var contentTypes = archive.GetEntry("[Content_Types].xml");
                    if (contentTypes != null)
                    {
                        using (var reader = new StreamReader(contentTypes.Open(), Encoding.UTF8))
                        {
                            var content = reader.ReadToEnd();
                            if (content.Contains("wordprocessingml", StringComparison.OrdinalIgnoreCase))
                                return DetectedFormat.Docx;
                            if (content.Contains("spreadsheetml", StringComparison.OrdinalIgnoreCase))
                                return DetectedFormat.Xlsx;
                            if (content.Contains("presentationml", StringComparison.OrdinalIgnoreCase))
                                return DetectedFormat.Pptx;
                        }
                    }

                    // An archive with neither marker, or one that fails to open or read, is
                    // reported as plain Zip.
                    return DetectedFormat.Zip;
                }
            }
            catch
            {
                return DetectedFormat.Zip;
            }
        }

        // 형식별 표시 이름
        public static string GetDisplayName(DetectedFormat fmt)
        {
            return fmt switch
            {
                DetectedFormat.Pdf => "PDF 파일",
                DetectedFormat.Ole2 => "OLE 파일",
                DetectedFormat.Hwpx => "HWPX 파일",
                DetectedFormat.Docx => "DOCX 파일",
                DetectedFormat.Xlsx => "XLSX 파일",
                DetectedFormat.Pptx => "PPTX 파일",
                DetectedFormat.Odt => "ODT 문서",
                DetectedFormat.Ods => "ODS 스프레드시트",
                DetectedFormat.Odp => "ODP 프레젠테이션",
                DetectedFormat.Zip => "ZIP 파일",
                DetectedFormat.Jpeg => "JPEG 이미지",
                DetectedFormat.Png => "PNG 이미지",
                DetectedFormat.Gif => "GIF 이미지",
                DetectedFormat.Bmp => "BMP 이미지",
                DetectedFormat.Tiff => "TIFF 이미지",
                DetectedFormat.Rtf => "RTF 파일",
                DetectedFormat.Json => "JSON/텍스트 파일",
                DetectedFormat.Xml => "XML 파일",
                DetectedFormat.Html => "HTML 파일",
                DetectedFormat.Utf16Text => "UTF-16 텍스트",
                DetectedFormat.Text => "텍스트 파일",
                DetectedFormat.Empty => "빈 파일",
                _ => "알 수 없는 형식",
            };
        }

        // 오류 메시지에 붙일 짧은 형식 태그 (Unknown이면 빈 문자열)
        public static string GetReasonTag(string path)
        {
            var fmt = Detect(path);
            // Unknown yields an empty string, so callers that wrap the tag in brackets show empty
            // brackets. The file is detected again on every call.
            return fmt == DetectedFormat.Unknown ? string.Empty : GetDisplayName(fmt);
        }

        // 예외가 암호화/권한 보호 문서 때문인지 판별
        public static bool IsEncryptionException(Exception ex)
        {
            // Matches substrings of the exception's own type name or message, ignoring case. Inner
            // exceptions are not examined.
            if (ex == null) return false;
            var typeName = ex.GetType().Name;
            var msg = ex.Message ?? string.Empty;
            if (typeName.Contains("Password", StringComparison.OrdinalIgnoreCase)) return true;
            if (typeName.Contains("Protection", StringComparison.OrdinalIgnoreCase)) return true;
            if (typeName.Contains("Encrypt", StringComparison.OrdinalIgnoreCase)) return true;
            if (msg.Contains("password", StringComparison.OrdinalIgnoreCase)) return true;
            if (msg.Contains("encrypted", StringComparison.OrdinalIgnoreCase)) return true;
            if (msg.Contains("encryption", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // 시그니처 형식이 확장자와 일치하는지 판별 — Unknown은 판단 유보(호출부가 기존 확장자 경로로 처리).
        public static bool MatchesExtension(DetectedFormat fmt, string extLower)
        {
            // Unknown and Zip return true so that callers fall back to the extension. Empty, Json
            // and Utf16Text return false for every extension.
            return fmt switch
            {
                DetectedFormat.Pdf => extLower == ".pdf",
                // OLE2 컨테이너 — hwp(한글), doc/xls/ppt(Office).
                DetectedFormat.Ole2 => extLower == ".hwp" || extLower == ".doc" || extLower == ".xls" || extLower == ".ppt",
                DetectedFormat.Hwpx => extLower == ".hwpx",
                DetectedFormat.Docx => extLower == ".docx",
                DetectedFormat.Xlsx => extLower == ".xlsx",
                DetectedFormat.Pptx => extLower == ".pptx",
                DetectedFormat.Odt => extLower == ".odt",
                DetectedFormat.Ods => extLower == ".ods",
                DetectedFormat.Odp => extLower == ".odp",
                DetectedFormat.Jpeg => extLower == ".jpg" || extLower == ".jpeg",
                DetectedFormat.Png => extLower == ".png",
                DetectedFormat.Gif => extLower == ".gif",
                DetectedFormat.Bmp => extLower == ".bmp",
                DetectedFormat.Tiff => extLower == ".tif" || extLower == ".tiff",
                DetectedFormat.Rtf => extLower == ".rtf",
                DetectedFormat.Xml => extLower == ".xml",
                DetectedFormat.Html => extLower == ".html" || extLower == ".htm",
                DetectedFormat.Text => extLower == ".txt" || extLower == ".log" || extLower == ".csv",
                // 유보 케이스 — 시그니처만으로 형식 판단 불가.
                DetectedFormat.Unknown => true,
                DetectedFormat.Zip => true, // 다른 ZIP 포맷 가능 → 유보
                _ => false,
            };
        }

        // 형식별 대표 확장자 매핑 (그 외는 null)
        public static string? ToVirtualExtension(DetectedFormat fmt)
        {
            // Only the listed document formats have a canonical extension. Ole2, Zip, image,
            // markup and text formats return null.
            return fmt switch
            {
                DetectedFormat.Pdf => ".pdf",
                DetectedFormat.Hwpx => ".hwpx",
                DetectedFormat.Docx => ".docx",
                DetectedFormat.Xlsx => ".xlsx",
                DetectedFormat.Pptx => ".pptx",
                DetectedFormat.Odt => ".odt",
                DetectedFormat.Ods => ".ods",
                DetectedFormat.Odp => ".odp",
                DetectedFormat.Rtf => ".rtf",
                _ => null
            };
        }
    }
}
