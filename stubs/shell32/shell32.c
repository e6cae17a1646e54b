/*
 * Stand-in for the Windows shell's SHGetFileInfo (shell32), which the worker's ShellConverter
 * calls for a file's display name and type name. Built with gcc as libshell32.so beside the worker.
 * It fills the display name from the path's last part and the type name from its extension
 * ("XYZ 파일", or "파일" without one), and fails (returns 0) when the file does not exist.
 * Shell thumbnails (SHCreateItemFromParsingName, COM) are not here.
 */
#include <stdint.h>
#include <string.h>
#include <sys/stat.h>

typedef uint16_t wchar16;

typedef struct {
    void *hIcon;
    int iIcon;
    uint32_t dwAttributes;
    wchar16 szDisplayName[260];
    wchar16 szTypeName[80];
} SHFILEINFO;

#define SHGFI_DISPLAYNAME 0x200
#define SHGFI_TYPENAME 0x400

/* UTF-16 to UTF-8, for stat(). */
static void to_utf8(const wchar16 *s, char *out, size_t cap)
{
    size_t o = 0;
    for (; *s && o + 4 < cap; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00); s++; }
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = (char)(0xC0 | c >> 6); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[o++] = (char)(0xE0 | c >> 12); out[o++] = (char)(0x80 | (c >> 6 & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else { out[o++] = (char)(0xF0 | c >> 18); out[o++] = (char)(0x80 | (c >> 12 & 0x3F)); out[o++] = (char)(0x80 | (c >> 6 & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[o] = 0;
}

static size_t wlen(const wchar16 *s) { size_t n = 0; while (s[n]) n++; return n; }

uintptr_t SHGetFileInfoW(const wchar16 *path, uint32_t attributes, SHFILEINFO *info, uint32_t size, uint32_t flags)
{
    char utf8[4096];
    struct stat st;
    (void)attributes;
    if (!path || !info || size < sizeof(SHFILEINFO)) return 0;
    to_utf8(path, utf8, sizeof utf8);
    if (stat(utf8, &st) != 0) return 0;
    memset(info, 0, sizeof *info);

    size_t n = wlen(path), start = n;
    while (start > 0 && path[start - 1] != '/' && path[start - 1] != '\\') start--;
    size_t dot = n;
    for (size_t i = n; i > start; i--) if (path[i - 1] == '.') { dot = i - 1; break; }

    if (flags & SHGFI_DISPLAYNAME) {
        size_t k = 0;
        for (size_t i = start; i < n && k < 259; i++) info->szDisplayName[k++] = path[i];
    }
    if (flags & SHGFI_TYPENAME) {
        static const wchar16 file_word[] = { 0xD30C, 0xC77C, 0 }; /* 파일 */
        size_t k = 0;
        if (dot + 1 < n) {
            for (size_t i = dot + 1; i < n && k < 60; i++) {
                wchar16 c = path[i];
                info->szTypeName[k++] = (c >= 'a' && c <= 'z') ? (wchar16)(c - 32) : c;
            }
            info->szTypeName[k++] = ' ';
        }
        for (size_t i = 0; file_word[i] && k < 79; i++) info->szTypeName[k++] = file_word[i];
    }
    return 1;
}

uintptr_t SHGetFileInfo(const wchar16 *path, uint32_t attributes, SHFILEINFO *info, uint32_t size, uint32_t flags)
{
    return SHGetFileInfoW(path, attributes, info, size, flags);
}
