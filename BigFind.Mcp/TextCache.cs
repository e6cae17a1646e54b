/*
 * Keeps the extracted text of at most one document between tool calls and answers later pages from
 * it. Absorb takes an answer that was just read from the file, and Store records it together with
 * the file's date and size, the index database's stamps and a permission fingerprint. Later Serve
 * and IsPaging calls go through Live, which drops the entry once any of those differ or it has sat
 * idle too long. Compose cuts a kept or fresh answer to the asked offset and limit, rewriting the
 * paging fields and copying the rest of the JSON unchanged. Every read and write of the single
 * entry happens under one lock.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BigFind.Mcp;

// The extracted text of one document, kept for a short time so that the pages of a
// get_document_text read that follow the first one are answered without reading the file again.
//
// Only one document is kept at a time. The entry is served only while all of these hold:
// - the path is unchanged;
// - the external-access permission is unchanged;
// - BigFind.db's stamps are unchanged;
// - the file's date and size still match;
// - it was used within the last TtlSeconds.
// Only text that the answer says was extracted now, and at most MaxCharsHeld characters, is kept.
sealed class TextCache {
    // Counts of chars are UTF-16 code units, which is the unit of the tool's offset, limit and
    // total_chars.
    public const int DefaultChars = 50_000;
    /// <summary>
    /// Largest limit a request may ask for; TextRequest.Want turns any larger limit into
    /// DefaultChars.
    /// </summary>
    public const int WindowChars = 200_000;
    /// <summary>
    /// Idle limit, counted from LastUsedUtc, which each served page refreshes, so steady paging
    /// keeps the entry alive past this time.
    /// </summary>
    public const int TtlSeconds = 120;
    public const int MaxCharsHeld = 2_000_000;     // 4,000,000 bytes as UTF-16 code units

    /// <summary>
    /// Written into every composed answer that still has more text, next to the recomputed
    /// next_offset.
    /// </summary>
    const string ContinueWith = "call get_document_text again with this path and offset = next_offset";

    /// <summary>
    /// The single kept document; a new Store replaces it and Live sets it to null when it goes
    /// stale.
    /// </summary>
    Entry? _entry;
    readonly object _gate = new();
    /// <summary>
    /// When this is empty, IndexState reports "no-index" and IndexWrittenSince never blocks a
    /// store.
    /// </summary>
    readonly string _indexDbPath;

    public TextCache(ServerSettings settings) {
        _indexDbPath = settings.IndexDbPath;
    }

    /// <summary>
    /// One kept window, with the values that Live compares against the current state.
    /// </summary>
    sealed class Entry {
        public required string PathKey;               // compared ordinally
        public string? AnswerPathKey;                 // the path the answer names, when it differs
        public required string Permission;            // state when stored; served only while unchanged
        public required string IndexState;            // BigFind.db stamps; any change invalidates
        public required long MtimeUtcTicks;
        public required long Size;
        public required long WindowStart;             // character offset, same units as the answer
        public required string WindowText;
        public required long TotalChars;
        /// <summary>
        /// Used as the template that Compose copies, so every field besides the paging ones matches
        /// the first answer.
        /// </summary>
        public required string Payload;               // the answer this window came from
        /// <summary>
        /// StoredUtc gives the age reported in cache_state, while LastUsedUtc drives the idle
        /// limit.
        /// </summary>
        public DateTime StoredUtc;
        public DateTime LastUsedUtc;
        public long WindowEnd => WindowStart + WindowText.Length;
    }

    public void Clear() {
        lock (_gate) _entry = null;
    }

    // Reports whether a live entry exists for this request. The check runs under the same lock
    // and with the same gate that Serve uses.
    public bool IsPaging(TextRequest request, string permission) {
        // Live can drop a stale entry here as a side effect, so this check may clear the cache.
        lock (_gate) return Live(request, permission) != null;
    }

    // Returns the requested window from the kept text. Returns null when no live entry covers
    // the whole window.
    public string? Serve(TextRequest request, string permission) {
        lock (_gate) {
            var entry = Live(request, permission);
            if (entry == null) return null;
            var offset = Clamp(request.At, entry.TotalChars);
            var end = SliceEnd(offset, request.Want, entry.TotalChars);
            // The whole requested range must lie inside the window. Example: window [0, 200,000),
            // total 500,000, request at 150,000 wanting 100,000 gives end 250,000, so this returns
            // null.
            if (offset < entry.WindowStart || end > entry.WindowEnd) return null;
            var now = DateTime.UtcNow;
            entry.LastUsedUtc = now;
            // Rounded to whole seconds, so 1.4 s reads "a moment ago" and 1.6 s reads "2 seconds
            // ago".
            var seconds = (int)Math.Round((now - entry.StoredUtc).TotalSeconds);
            var saving = $"this page came from text this server had already read from the file {(seconds <= 1 ? "a moment ago" : $"{seconds} seconds ago")}; the file was not read again for it. What is kept is dropped after about {TtlSeconds} seconds unused, when another document is read, or when external access is switched off.";
            return Compose(entry.Payload, entry.WindowStart, entry.WindowText, entry.TotalChars, offset, request.Want, saving);
        }
    }

    // Keeps the window that the answer carries, when it can. When it keeps the window, it
    // returns the answer cut to the offset and limit that this call asked for, with a
    // cache_state that says so. An answer that it cannot read is returned unchanged.
    public string Absorb(TextRequest request, string payload, string permission, bool readAhead) {
        // An answer that lacks the text fields or is not JSON passes through untouched.
        if (!TryReadWindow(payload, out var text, out var windowStart, out var total, out var source, out var modified, out var checkedAt, out var answerPath)) return payload;
        // Only text that the answer marks as read from the file now, and no more than MaxCharsHeld
        // chars, is eligible.
        var fresh = source.StartsWith("extracted_now", StringComparison.Ordinal) && text.Length <= MaxCharsHeld;
        if (fresh) fresh = Store(request, payload, permission, text, windowStart, total, modified, checkedAt, answerPath);
        if (!fresh) {
            // The window was not kept. With readAhead the answer can hold more than was asked
            // for, so it is still cut to this call's window.
            if (!readAhead) return payload;
            // Compose caps the end at the window's end, so an oversized read-ahead answer is cut
            // back to this call's range, and its cache_state is left as it came.
            return Compose(payload, windowStart, text, total, Clamp(request.At, total), request.Want, null);
        }
        return Compose(payload, windowStart, text, total, Clamp(request.At, total), request.Want, $"BigFind had no current text of its own for this document (it had not read it yet, or the file changed after it did), so it was read from the file for this call. This server kept that text for a short time (about {TtlSeconds} seconds, one document at a time), so pages that follow this one are normally answered without reading the file again. Nothing was written: BigFind's own cache is filled the next time it indexes this document.");
    }

    // Combines the external-access setting and the per-path grants into one value, so that a
    // change to either drops the kept text. Returns "not-windows" where there is nothing to read.
    public static string PermissionState() {
        if (!OperatingSystem.IsWindows()) return "not-windows";
        return WindowsPermissionState();
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    static string WindowsPermissionState() {
        var sb = new StringBuilder();
        try {
            // A missing key yields "-" for each value, which still gives a stable fingerprint.
            using (var prefs = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\SolnoLor\\BigFind\\Prefs")) {
                sb.Append(prefs?.GetValue("McpEnabled")?.ToString() ?? "-").Append('|');
                sb.Append(prefs?.GetValue("NetworkBlocked")?.ToString() ?? "-").Append('|');
            }
            using var roots = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\SolnoLor\\BigFind\\McpRoots");
            // Names are sorted ordinally, so the order the registry returns them in cannot change
            // the fingerprint.
            if (roots != null) foreach (var name in roots.GetValueNames().OrderBy(n => n, StringComparer.Ordinal)) sb.Append(name).Append('=').Append(roots.GetValue(name)?.ToString()).Append(';');
        } catch (Exception) {
            // A value may be read while it is being written, or something stranger may happen.
            // Fail toward invalidating, so one unreadable sample costs a re-read rather than a
            // stale answer.
            return $"unreadable:{Guid.NewGuid():N}";
        }
        // The joined string is hashed to a 64-digit hex value, so only equality matters when Live
        // compares it.
        return Convert.ToHexString(SHA256.HashData(Encoding.Unicode.GetBytes(sb.ToString())));
    }

    // Keeps the window only when BigFind.db was not written since the answer's checked_at, and
    // the file's modified date still matches the answer's. `answerPath` is the path the answer
    // names. It is kept too, so that a request for either spelling is served.
    bool Store(TextRequest request, string payload, string permission, string text, long windowStart, long total, string modified, string checkedAt, string answerPath) {
        var indexState = IndexState();
        // The stamps are read before this check, so a write that lands after the check still
        // changes them and makes Live drop the entry on the next call.
        if (IndexWrittenSince(checkedAt)) return false;     // BigFind wrote its index meanwhile
        long ticks, size;
        try {
            var info = new FileInfo(request.Path);
            if (!info.Exists) return false;
            ticks = info.LastWriteTimeUtc.Ticks;
            size = info.Length;
            // Compared at whole-second precision through Iso; an empty modified skips the check.
            // The entry still keeps exact ticks for Live.
            if (modified.Length > 0 && !string.Equals(modified, Iso(info.LastWriteTimeUtc), StringComparison.Ordinal)) return false;
        } catch (Exception) {
            return false;
        }
        var now = DateTime.UtcNow;
        lock (_gate) {
            // Storing replaces any entry for another document, which keeps one document at a time.
            var key = Key(request.Path);
            var answerKey = Key(answerPath);
            _entry = new Entry {
                PathKey = key,
                AnswerPathKey = answerKey.Length > 0 && !string.Equals(answerKey, key, StringComparison.Ordinal) ? answerKey : null,
                Permission = permission,
                IndexState = indexState,
                MtimeUtcTicks = ticks, Size = size,
                WindowStart = windowStart, WindowText = text, TotalChars = total,
                Payload = payload,
                StoredUtc = now, LastUsedUtc = now,
            };
        }
        return true;
    }

    /// <summary>
    /// Callers must hold _gate, because this both reads and clears _entry.
    /// </summary>
    Entry? Live(TextRequest request, string permission) {
        var entry = _entry;
        if (entry == null) return null;
        var key = Key(request.Path);
        // Drops the entry when any of these no longer match: the path, the permission, the
        // index's stamps, the idle time, or the file's date and size.
        if (!string.Equals(entry.PathKey, key, StringComparison.Ordinal) &&
            (entry.AnswerPathKey == null || !string.Equals(entry.AnswerPathKey, key, StringComparison.Ordinal)) ||
            !string.Equals(entry.Permission, permission, StringComparison.Ordinal) ||
            !string.Equals(entry.IndexState, IndexState(), StringComparison.Ordinal) ||
            (DateTime.UtcNow - entry.LastUsedUtc).TotalSeconds > TtlSeconds) {
            _entry = null;
            return null;
        }
        try {
            var info = new FileInfo(request.Path);
            // Exact tick and size equality, so any rewrite of the file, even one in the same
            // second, drops the entry.
            if (!info.Exists || info.LastWriteTimeUtc.Ticks != entry.MtimeUtcTicks || info.Length != entry.Size) {
                _entry = null;
                return null;
            }
        } catch (Exception) {
            _entry = null;
            return null;
        }
        return entry;
    }

    // The on-disk index's state, used as a blunt invalidation key. Any change to BigFind.db or
    // its write-ahead log clears the entry. Without an index path the state is "no-index". Only
    // the date and size are read, never the contents.
    string IndexState() {
        // A constant, so with no index path the index never invalidates the entry.
        if (_indexDbPath.Length == 0) return "no-index";
        // The write-ahead log is stamped too, since writes can land there without touching the
        // main file's date.
        return Stamp(_indexDbPath) + "|" + Stamp(_indexDbPath + "-wal");
    }

    static string Stamp(string path) {
        try {
            var info = new FileInfo(path);
            return info.Exists ? $"{info.LastWriteTimeUtc.Ticks}:{info.Length}" : "-";
        } catch (Exception) {
            // A new random value on each failure never equals a stored state, so an unreadable
            // stamp always drops the entry.
            return $"unreadable:{Guid.NewGuid():N}";
        }
    }

    // Reports whether BigFind.db or its WAL file was written at or after the answer's
    // checked_at. A checked_at that cannot be parsed counts as written.
    bool IndexWrittenSince(string checkedAt) {
        if (_indexDbPath.Length == 0) return false;
        // Seconds precision in UTC; a missing or malformed checked_at fails the parse and blocks
        // storing.
        if (!DateTime.TryParseExact(checkedAt, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var when)) return true;
        return WrittenAtOrAfter(_indexDbPath, when) || WrittenAtOrAfter(_indexDbPath + "-wal", when);
    }

    static bool WrittenAtOrAfter(string path, DateTime utc) {
        try {
            var info = new FileInfo(path);
            // At or after: with checked_at 10:00:05 and a log written at 10:00:05.3, this returns
            // true and the window is not kept.
            return info.Exists && info.LastWriteTimeUtc >= utc;
        } catch (Exception) {
            return true;     // unreadable while BigFind writes it: fail toward invalidating
        }
    }

    // Paths are compared as given, ordinally.
    static string Key(string path) => path;

    static string Iso(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    // Reads the fields that a text answer must carry. An answer without them is left uncached.
    static bool TryReadWindow(string payload, out string text, out long windowStart, out long total, out string source, out string modified, out string checkedAt, out string answerPath) {
        text = string.Empty;
        windowStart = 0;
        total = 0;
        source = string.Empty;
        modified = string.Empty;
        checkedAt = string.Empty;
        answerPath = string.Empty;
        try {
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            // verdict must be "text", and offset and total_chars must be integers; source,
            // modified, checked_at and path are optional.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("verdict", out var verdict) || verdict.GetString() != "text" ||
                !root.TryGetProperty("text", out var content) || content.ValueKind != JsonValueKind.String ||
                !root.TryGetProperty("offset", out var offsetValue) || !offsetValue.TryGetInt64(out windowStart) ||
                !root.TryGetProperty("total_chars", out var totalValue) || !totalValue.TryGetInt64(out total)) return false;
            text = content.GetString() ?? string.Empty;
            source = root.TryGetProperty("source", out var sourceValue) ? sourceValue.GetString() ?? string.Empty : string.Empty;
            modified = root.TryGetProperty("modified", out var modifiedValue) ? modifiedValue.GetString() ?? string.Empty : string.Empty;
            checkedAt = root.TryGetProperty("checked_at", out var checkedValue) && checkedValue.ValueKind == JsonValueKind.String ? checkedValue.GetString() ?? string.Empty : string.Empty;
            answerPath = root.TryGetProperty("path", out var pathValue) && pathValue.ValueKind == JsonValueKind.String ? pathValue.GetString() ?? string.Empty : string.Empty;
            return true;
        } catch (JsonException) {
            return false;
        }
    }

    // Returns the answer re-cut to [offset, offset + want) within the window. Every other field
    // is kept as it was, and cache_state is replaced when `notice` is given. A high surrogate is
    // not split from its pair at the cut, unless the cut keeps only that one char.
    static string Compose(string payload, long windowStart, string windowText, long total, long offset, int want, string? notice) {
        var windowEnd = windowStart + windowText.Length;
        var end = SliceEnd(offset, want, total);
        if (end > windowEnd) end = windowEnd;
        // Returns the answer unchanged when the offset lies outside the window, for example offset
        // 300,000 against a window ending at 200,000.
        if (offset < windowStart || end < offset) return payload;
        var start = (int)(offset - windowStart);
        var length = (int)(end - offset);
        // Example: if the last char of a slice of two or more chars is a high surrogate, the slice
        // ends one char early, and next_offset then points at that surrogate so the pair arrives
        // whole in the next page. A one-char slice keeps it, so paging always moves on.
        if (end < total && length > 1 && char.IsHighSurrogate(windowText[start + length - 1])) {
            length--;
            end--;
        }
        var slice = windowText.Substring(start, length);
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream)) {
            using var original = JsonDocument.Parse(payload);
            writer.WriteStartObject();
            // Fields keep their original order; next_offset and continue_with are written only in
            // place of has_more, so an answer without has_more gets neither.
            foreach (var field in original.RootElement.EnumerateObject()) {
                switch (field.Name) {
                    case "offset": writer.WriteNumber("offset", offset); break;
                    case "returned_chars": writer.WriteNumber("returned_chars", end - offset); break;
                    case "has_more":
                        writer.WriteBoolean("has_more", end < total);
                        if (end < total) {
                            writer.WriteNumber("next_offset", end);
                            writer.WriteString("continue_with", ContinueWith);
                        }
                        break;
                    case "cache_state":
                        if (notice == null) field.WriteTo(writer); else writer.WriteString("cache_state", notice);
                        break;
                    case "text": writer.WriteString("text", slice); break;
                    case "next_offset": case "continue_with": break;     // recomputed for this window above
                    default: field.WriteTo(writer); break;
                }
            }
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Example: -5 becomes 0, and 900 with total 600 becomes 600, which later yields an empty slice
    /// with has_more false.
    /// </summary>
    static long Clamp(long offset, long total) => Math.Min(Math.Max(offset, 0), total);
    /// <summary>
    /// Example: offset 50,000, want 50,000, total 70,000 gives 70,000.
    /// </summary>
    static long SliceEnd(long offset, int want, long total) => Math.Min(offset + want, total);
}
