/*
 * Builds a smaller TrueType font that keeps only the glyphs reachable from a set of code points,
 * and reads per-glyph sizes, advance widths and vertical ink extents from the same tables. Subset
 * runs SubsetCore, which reads the table directory, picks a Unicode cmap subtable, selects glyphs,
 * adds their composite components, rewrites glyf with a long loca, builds a new cmap and hands
 * every kept table to Assemble. Glyph numbers are never renumbered: unused glyphs stay as
 * zero-length loca entries, so cmap values can be written unchanged. Metrics reads head, hhea,
 * hmtx and cmap once in Open and then answers width and ink queries. Read failures become a null
 * result with a reason, -1, or false.
 */
using System.Text;

namespace BigOcr.Pdf;

/// <summary>
/// 폰트를 필요한 글자에만 줄이는 서브셋터.
/// 구조가 어긋나면 null 과 이유를 돌려줍니다.
/// </summary>
public static class TrueType
{
    /// <summary>
    /// Tables copied to the output, in this order before the final sort; glyf, loca and head are
    /// rebuilt, and any other tag missing from the source is skipped. Tags are exactly four bytes,
    /// which is why "cvt " ends in a space.
    /// </summary>
    static readonly string[] Keep = { "cmap", "glyf", "head", "hhea", "hmtx", "loca", "maxp",
                                        // 한글은 힌팅으로 그리는 폰트가 숱합니다 - 이게 빠지면 글자가 흐려진다.
                                        "cvt ", "fpgm", "prep", "gasp",
                                        "name", "OS/2", "post" };

    /// <summary>
    /// Only these two sfnt versions are accepted by SubsetCore; any other value is rejected with
    /// its hex shown in the reason.
    /// </summary>
    const uint VersionTrueType = 0x00010000;
    const uint TagTrueTypeApple = 0x74727565; // 'true'

    /// <summary>
    /// Returns the subset font, or null with why set. Read-past-end, overflow and invalid-data
    /// exceptions from a malformed font become a reason; other exception types propagate to the
    /// caller.
    /// </summary>
    public static byte[]? Subset(byte[] font, IReadOnlyCollection<int> codepoints, out string? why)
    {
        why = null;
        try { return SubsetCore(font, codepoints, out why); }
        catch (Exception e) when (e is IndexOutOfRangeException or ArgumentOutOfRangeException or OverflowException or InvalidDataException)
        {
            why = "폰트를 읽다가 넘어졌습니다: " + e.Message;
            return null;
        }
    }

    /// <summary>
    /// 글자 하나의 윤곽 데이터가 몇 바이트인지. 읽지 못하면 음수.
    /// </summary>
    public static int GlyphBytesFor(byte[] font, int codepoint)
    {
        // Looks the code point up in the cmap, then measures the glyph as the difference of its
        // loca entry and the next one. Example: short loca entries 10 and 25 give start 20 and end
        // 50, so 30 bytes. An empty glyph such as a space yields 0; missing tables, an unmapped
        // code point or a glyph number out of range yield -1.
        try
        {
            var dir = ReadDirectory(font);
            if (!dir.TryGetValue("head", out var head) || !dir.TryGetValue("maxp", out var maxp)
                || !dir.TryGetValue("loca", out var loca) || !dir.TryGetValue("glyf", out var glyf)
                || !dir.TryGetValue("cmap", out var cmap))
                return -1;

            var lookup = BuildCmapLookup(font, cmap, out _);
            if (lookup is null || !lookup.TryGetValue(codepoint, out var gid)) return -1;

            var numGlyphs = U16(font, maxp.Offset + 4);
            if (gid < 0 || gid >= numGlyphs) return -1;

            int start, end;
            // indexToLocFormat sits at head offset 50; 0 means halved 16-bit offsets, and any
            // other value is read as 32-bit offsets.
            if ((short)U16(font, head.Offset + 50) == 0)
            {
                // Two entries are needed, for this glyph and the next, because a glyph's length is
                // only known from where the following glyph starts.
                if (loca.Length < (gid + 2) * 2) return -1;
                start = U16(font, loca.Offset + gid * 2) * 2;
                end   = U16(font, loca.Offset + (gid + 1) * 2) * 2;
            }
            else
            {
                if (loca.Length < (gid + 2) * 4) return -1;
                start = (int)U32(font, loca.Offset + gid * 4);
                end   = (int)U32(font, loca.Offset + (gid + 1) * 4);
            }
            // Decreasing offsets are clamped to 0 rather than reported as negative.
            return Math.Max(0, end - start);
        }
        catch (Exception e) when (e is IndexOutOfRangeException or ArgumentOutOfRangeException) { return -1; }
    }

    static byte[]? SubsetCore(byte[] font, IReadOnlyCollection<int> codepoints, out string? why)
    {
        why = null;
        // 12 bytes is the fixed header that precedes the table records.
        if (font.Length < 12) { why = "폰트가 너무 짧습니다"; return null; }

        uint sfnt = U32(font, 0);
        if (sfnt != VersionTrueType && sfnt != TagTrueTypeApple)
        { why = "TrueType 아웃라인이 아닙니다 (sfnt=0x" + sfnt.ToString("x8") + ")"; return null; }

        // The directory omits records whose offset lies past the file end and shortens lengths
        // that run past it.
        var dir = ReadDirectory(font);

        foreach (var need in new[] { "glyf", "loca", "head", "maxp" })
            if (!dir.ContainsKey(need)) { why = "필수 테이블이 없습니다: " + need; return null; }

        var head = dir["head"];
        var maxp = dir["maxp"];
        // head must reach indexToLocFormat at bytes 50 and 51, and maxp must reach numGlyphs at
        // bytes 4 and 5.
        if (head.Length < 54 || maxp.Length < 6) { why = "head/maxp 가 짧습니다"; return null; }

        int locFormat = (short)U16(font, head.Offset + 50);            // 0=short, 1=long
        int numGlyphs = U16(font, maxp.Offset + 4);
        if (numGlyphs <= 0) { why = "numGlyphs=0"; return null; }

        // ---- 원본 loca: 글리프 i 는 offsets[i] .. offsets[i+1]-1 ---------
        var loca = dir["loca"];
        // loca has one more entry than there are glyphs; the last one marks where the final glyph
        // ends.
        int originalCount = numGlyphs + 1;
        var offsets = new int[originalCount];
        if (locFormat == 0)
        {
            if (loca.Length < originalCount * 2) { why = "loca(short)가 짧습니다"; return null; }
            for (int i = 0; i < originalCount; i++)
                offsets[i] = U16(font, loca.Offset + i * 2) * 2;
        }
        else
        {
            if (loca.Length < originalCount * 4) { why = "loca(long)가 짧습니다"; return null; }
            for (int i = 0; i < originalCount; i++)
                offsets[i] = (int)U32(font, loca.Offset + i * 4);
        }

        // ---- 글리프 선정 ---------------------------------------------------
        if (!dir.ContainsKey("cmap")) { why = "cmap 이 없습니다 - 글자에서 글리프를 찾을 수 없습니다"; return null; }

        var lookup = BuildCmapLookup(font, dir["cmap"], out var cmapWhy);
        if (lookup is null) { why = cmapWhy; return null; }

        // Glyph 0 is kept in every subset so characters the font lacks still draw its fallback
        // box.
        var used = new HashSet<int> { 0 };                  // .notdef
        // Sorted so BuildCmap emits code points in ascending order, which both format 4 segments
        // and format 12 groups require.
        var forMap = new SortedDictionary<int, int>();       // 유니코드 → 글리프 번호
        foreach (int cp in codepoints)
        {
            if (cp < 0 || cp > 0x10FFFF) continue;
            // Glyph 0 is left out of the map because it is already kept and unmapped characters
            // fall to it anyway.
            if (!lookup.TryGetValue(cp, out int gid) || gid <= 0 || gid >= numGlyphs) continue;
            used.Add(gid);
            forMap[cp] = gid;
        }

        // Must run before glyf is rewritten; otherwise a kept composite glyph would point at
        // component glyphs that were emptied.
        AddComposites(font, dir["glyf"], offsets, used, numGlyphs);

        // ---- glyf 재작성 + 새 loca ----------------------------------------
        var source = dir["glyf"];
        var newGlyf = new MemoryStream();
        var newOffsets = new uint[originalCount];

        // Every glyph number gets an entry, and an unused glyph receives the same offset as the
        // next one, i.e. zero length. Example: glyph 0 of 40 bytes, glyph 1 unused, glyph 2 of 18
        // bytes gives offsets 0, 40, 40, then 60 after padding.
        for (int i = 0; i < numGlyphs; i++)
        {
            newOffsets[i] = (uint)newGlyf.Length;
            if (!used.Contains(i)) continue;

            int s = offsets[i], e = offsets[i + 1];
            // Empty glyphs such as a space write nothing and keep a zero-length entry.
            if (e > s)
            {
                if (source.Offset + e > font.Length) { why = "glyf 가 파일 밖을 가리킵니다"; return null; }
                // The padding after each copy keeps every glyph starting on a four-byte boundary.
                newGlyf.Write(font, source.Offset + s, e - s);
                while (newGlyf.Length % 4 != 0) newGlyf.WriteByte(0);
            }
        }
        // The closing entry marks the end of the last glyph, so the final glyph's length can be
        // computed.
        newOffsets[numGlyphs] = (uint)newGlyf.Length;

        // The new loca is always the long format, four bytes per entry, so offsets past 128 KB
        // still fit; head is changed to match just below.
        var locBytes = new byte[originalCount * 4];
        for (int i = 0; i < originalCount; i++) Write32(locBytes, i * 4, newOffsets[i]);

        // ---- head: loca 형식을 long 으로 올리고 체크섬 무효 --------------
        var headBytes = Slice(font, head);
        // indexToLocFormat 1 tells readers the loca entries are 32-bit.
        Write16(headBytes, 50, 1);
        // checkSumAdjustment lives at head offset 8; Assemble does not recompute it, so the output
        // carries 0 there.
        Write32(headBytes, 8, 0);

        // ---- cmap: 글리프 번호는 그대로 두고 쓰는 글자만 담아 다시 작성 ---
        byte[]? fixedCmap = forMap.Count > 0 ? BuildCmap(forMap) : null;

        // ---- 출력 ----------------------------------------------------------
        var tables = new List<(string Tag, byte[] Data)>();
        // When no requested character mapped to a glyph, fixedCmap is null and the original cmap
        // is copied unchanged by the final branch.
        foreach (var tag in Keep)
        {
            if (tag == "glyf")      tables.Add((tag, newGlyf.ToArray()));
            else if (tag == "loca") tables.Add((tag, locBytes));
            else if (tag == "head") tables.Add((tag, headBytes));
            else if (tag == "cmap" && fixedCmap is not null) tables.Add((tag, fixedCmap));
            else if (dir.TryGetValue(tag, out var t)) tables.Add((tag, Slice(font, t)));
        }
        // Ordinal comparison puts uppercase before lowercase, so "OS/2" comes before "cmap".
        tables.Sort((a, b) => string.CompareOrdinal(a.Tag, b.Tag));  // 디렉터리는 태그순

        return Assemble(tables);
    }

    /// <summary>
    /// 쓰는 글자만 담은 cmap 을 새로 만듭니다: (3,1) 형식 4, 보조 평면 글자가 있으면 (3,10) 형식 12 도.
    /// </summary>
    static byte[] BuildCmap(SortedDictionary<int, int> map)
    {
        // Only code points up to 0xFFFF can go into format 4; anything higher triggers a format 12
        // subtable as well.
        var bmp = new List<KeyValuePair<int, int>>();
        bool hasSupplementary = false;
        foreach (var kv in map)
        {
            if (kv.Key <= 0xFFFF) bmp.Add(kv);
            else hasSupplementary = true;
        }

        // Format 4 is always built, even with no BMP characters, in which case it holds only the
        // terminating segment.
        var f4 = BuildCmapFormat4(bmp);
        // Format 12 is built from the whole map, BMP characters included, so the (3,10) subtable
        // alone covers every kept character.
        var f12 = hasSupplementary ? BuildCmapFormat12(map) : null;
        int subtables = f12 is null ? 1 : 2;

        // Four header bytes plus an eight-byte encoding record per subtable: 12 bytes for one
        // subtable, 20 for two.
        int directory = 4 + subtables * 8;
        var dir = new byte[directory];
        Write16(dir, 0, 0);
        Write16(dir, 2, subtables);

        Write16(dir, 4, 3);                            // Windows
        Write16(dir, 6, 1);                            // Unicode BMP
        // Subtable offsets are counted from the start of the cmap table, so the first subtable
        // begins right after this directory.
        Write32(dir, 8, (uint)directory);

        if (f12 is not null)
        {
            Write16(dir, 12, 3);
            Write16(dir, 14, 10);                      // Unicode full repertoire
            // The format 12 subtable follows directly after format 4, for example at 20 +
            // f4.Length.
            Write32(dir, 16, (uint)(directory + f4.Length));
        }

        var output = new MemoryStream();
        output.Write(dir, 0, dir.Length);
        output.Write(f4, 0, f4.Length);
        if (f12 is not null) output.Write(f12, 0, f12.Length);
        return output.ToArray();
    }

    static byte[] BuildCmapFormat4(List<KeyValuePair<int, int>> bmp)
    {
        // One single-character segment per code point plus the mandatory terminating segment.
        int segments = bmp.Count + 1;
        // 14 header bytes and a 2-byte pad, plus four parallel 2-byte arrays per segment. Example:
        // 3 characters give 4 segments and 48 bytes.
        int length = 16 + segments * 8;
        var data = new byte[length];

        int power = 1, log = 0;
        // power ends as the largest power of two not above segments, and log as its base-2
        // exponent. Example: 5 segments give power 4 and log 2, searchRange 8 and rangeShift 10 -
        // 8 = 2.
        while (power * 2 <= segments) { power *= 2; log++; }
        int searchRange = 2 * power;

        Write16(data, 0, 4);
        Write16(data, 2, length);
        Write16(data, 4, 0);
        Write16(data, 6, segments * 2);
        Write16(data, 8, searchRange);
        Write16(data, 10, log);
        Write16(data, 12, segments * 2 - searchRange);

        // The extra 2 in start skips the reserved pad word that follows the endCode array.
        int end = 14, start = end + segments * 2 + 2, delta = start + segments * 2,
            range = delta + segments * 2;

        for (int i = 0; i < bmp.Count; i++)
        {
            int source = bmp[i].Key, target = bmp[i].Value;
            Write16(data, end + i * 2, source);
            Write16(data, start + i * 2, source);
            // The delta is stored modulo 65536 so that (code + delta) & 0xFFFF lands on the glyph.
            // Example: 44032 to glyph 500 stores 22004, and 44032 + 22004 = 66036, which wraps to
            // 500.
            Write16(data, delta + i * 2, (target - source) & 0xFFFF);
            Write16(data, range + i * 2, 0);
        }

        int terminal = bmp.Count;
        Write16(data, end + terminal * 2, 0xFFFF);
        Write16(data, start + terminal * 2, 0xFFFF);
        // A delta of 1 makes 0xFFFF wrap to glyph 0, the required mapping for the terminating
        // segment.
        Write16(data, delta + terminal * 2, 1);
        Write16(data, range + terminal * 2, 0);

        return data;
    }

    static byte[] BuildCmapFormat12(SortedDictionary<int, int> map)
    {
        // One group per character, each with start equal to end, so groups equals the number of
        // mapped characters.
        int groups = map.Count;
        // 16 header bytes (format, reserved, length, language, group count) plus 12 bytes per
        // group.
        int length = 16 + groups * 12;
        var data = new byte[length];

        Write16(data, 0, 12);
        Write16(data, 2, 0);
        Write32(data, 4, (uint)length);
        Write32(data, 8, 0);
        Write32(data, 12, (uint)groups);

        int p = 16;
        foreach (var kv in map)
        {
            Write32(data, p, (uint)kv.Key);
            Write32(data, p + 4, (uint)kv.Key);
            Write32(data, p + 8, (uint)kv.Value);
            p += 12;
        }

        return data;
    }

    // ------------------------------------------------------------------
    // 복합 글리프: 참조하는 조각 글리프도 사용 목록에 넣는다
    // ------------------------------------------------------------------
    static void AddComposites(byte[] font, Table glyf, int[] offsets, HashSet<int> used, int numGlyphs)
    {
        // Breadth-first walk starting from every selected glyph; components are queued too, so
        // composites nested inside composites are followed. used.Add returning false keeps
        // duplicates and cycles from being visited again.
        var queue = new Queue<int>(used);
        while (queue.Count > 0)
        {
            int g = queue.Dequeue();
            if (g < 0 || g + 1 >= offsets.Length) continue;

            int s = offsets[g];
            // Fewer than 10 bytes cannot hold the contour count and bounding box, so such glyphs
            // are treated as empty.
            if (offsets[g + 1] - s < 10) continue;
            int p = glyf.Offset + s;
            if (p + 10 > font.Length) continue;
            // A negative numberOfContours marks a composite; simple glyphs reference no other
            // glyphs.
            if ((short)U16(font, p) >= 0) continue;              // 복합 글리프만 본다

            int q = p + 10;                                       // numberOfContours(2) + bbox(8)
            // The component walk is bounded by the end of the file, not by the end of this glyph.
            while (q + 4 <= font.Length)
            {
                int flags = U16(font, q);
                int comp = U16(font, q + 2);
                q += 4;

                // Component 0 is skipped because glyph 0 is already in the used set.
                if (comp > 0 && comp < numGlyphs && used.Add(comp)) queue.Enqueue(comp);

                // Arguments take two 16-bit words when the flag is set, otherwise two bytes; the
                // transform after them takes 2, 4 or 8 bytes depending on which scale flag is set.
                q += ((flags & 0x0001) != 0) ? 4 : 2;             // ARG_1_AND_2_ARE_WORDS
                if ((flags & 0x0008) != 0) q += 2;                // WE_HAVE_A_SCALE
                else if ((flags & 0x0040) != 0) q += 4;           // X_AND_Y_SCALE
                else if ((flags & 0x0080) != 0) q += 8;           // TWO_BY_TWO
                if ((flags & 0x0020) == 0) break;                 // MORE_COMPONENTS
            }
        }
    }

    // ------------------------------------------------------------------
    // cmap: 형식 12/4 의 유니코드 하위표 중 가장 나은 것을 읽는다
    // (3,10 형식 12 > 3,1 형식 4 > 0,* 형식 12 > 0,* 형식 4)
    // ------------------------------------------------------------------
    static Dictionary<int, int>? BuildCmapLookup(byte[] font, Table cmap, out string? why)
    {
        // Ranks every subtable and decodes only the best one; the returned map never holds glyph
        // 0, so a missing key means the character is not drawn.
        why = null;
        int subCount = U16(font, cmap.Offset + 2);

        int bestAt = -1, bestRank = -1;
        for (int i = 0; i < subCount; i++)
        {
            int rec = cmap.Offset + 4 + i * 8;
            if (rec + 8 > font.Length) break;

            int platform = U16(font, rec);
            int encoding = U16(font, rec + 2);
            // Subtable offsets in the encoding records are counted from the start of cmap.
            int sub = (int)(cmap.Offset + U32(font, rec + 4));

            if (sub + 2 > font.Length) continue;
            int fmt = U16(font, sub);
            int rank = (fmt, platform, encoding) switch
            {
                (12, 3, 10) => 4,
                (4, 3, 1)   => 3,
                (12, 0, _)  => 2,
                (4, 0, _)   => 1,
                _           => -1,
            };
            // Strict comparison keeps the first subtable among equal ranks, and rank -1 formats
            // can never be chosen because bestRank starts at -1.
            if (rank > bestRank) { bestRank = rank; bestAt = sub; }
        }
        if (bestAt < 0) { why = "쓸 수 있는 cmap 하위표가 없습니다 (형식 4/12 만 읽습니다)"; return null; }

        var map = new Dictionary<int, int>();
        int format = U16(font, bestAt);

        if (format == 4)
        {
            // The header stores segCountX2, twice the segment count.
            int segCount = U16(font, bestAt + 6) / 2;
            int end   = bestAt + 14;
            // The extra 2 skips the reserved pad word between the endCode and startCode arrays.
            int start = end + segCount * 2 + 2;
            int delta = start + segCount * 2;
            int range = delta + segCount * 2;

            for (int i = 0; i < segCount; i++)
            {
                int startCode = U16(font, start + i * 2);
                int endCode   = U16(font, end + i * 2);
                int rangeOffset = U16(font, range + i * 2);

                if (endCode < startCode) continue;
                // Stopping at 0xFFFF keeps the terminating segment's code out of the map.
                for (int cp = startCode; cp <= endCode && cp != 0xFFFF; cp++)
                {
                    int gid;
                    if (rangeOffset == 0)
                    {
                        gid = (cp + U16(font, delta + i * 2)) & 0xFFFF;
                    }
                    else
                    {
                        // idRangeOffset is a byte distance measured from its own slot into
                        // glyphIdArray. Example: slot at 100, offset 6, third code of the segment
                        // gives 100 + 6 + 4 = 110.
                        int at = range + i * 2 + rangeOffset + (cp - startCode) * 2;
                        if (at + 2 > font.Length) continue;
                        gid = U16(font, at);
                        // A zero in glyphIdArray means the character is missing, so the delta is
                        // applied only to nonzero entries.
                        if (gid != 0) gid = (gid + U16(font, delta + i * 2)) & 0xFFFF;
                    }
                    if (gid != 0) map[cp] = gid;
                }
            }
        }
        else // 12
        {
            // numGroups is at offset 12, after format, reserved, length and language.
            uint groups = U32(font, bestAt + 12);
            uint next = 0;                                   // 그룹은 오름차순이고 겹치지 않는다
            for (uint g = 0; g < groups; g++)
            {
                int at = bestAt + 16 + (int)g * 12;
                if (at + 12 > font.Length) break;

                uint startCh = U32(font, at);
                uint endCh   = U32(font, at + 4);
                uint startG  = U32(font, at + 8);

                if (endCh < startCh || startCh > 0x10FFFF) continue;
                if (endCh > 0x10FFFF) endCh = 0x10FFFF;
                // Starting at next skips codes already assigned by an earlier group. Example:
                // groups 0x20..0x7E then 0x70..0x80 give the second group only 0x7F and 0x80.
                uint from = Math.Max(startCh, next);
                for (uint cp = from; cp <= endCh; cp++)
                    map[(int)cp] = (int)(startG + (cp - startCh));
                if (endCh + 1 > next) next = endCh + 1;
            }
        }

        return map;
    }

    // ------------------------------------------------------------------
    // 섹션
    // ------------------------------------------------------------------
    readonly record struct Table(int Offset, int Length);

    /// <summary>
    /// Each 16-byte record after the 12-byte header holds tag, checksum, offset and length;
    /// checksums are not verified.
    /// </summary>
    static Dictionary<string, Table> ReadDirectory(byte[] font)
    {
        var map = new Dictionary<string, Table>(StringComparer.Ordinal);
        // numTables is at offset 4 of the header.
        int count = U16(font, 4);
        for (int i = 0; i < count; i++)
        {
            int at = 12 + i * 16;
            if (at + 16 > font.Length) break;

            string tag = Encoding.ASCII.GetString(font, at, 4);
            // Offset and length are read as long so their sum cannot overflow before the bounds
            // checks.
            long offset = U32(font, at + 8);
            long length = U32(font, at + 12);
            if (offset > font.Length) continue;
            if (offset + length > font.Length) length = font.Length - offset;   // 잘린 값은 끝으로 눌러 둠
            // If a tag repeats, the later record replaces the earlier one.
            map[tag] = new Table((int)offset, (int)length);
        }
        return map;
    }

    /// <summary>
    /// Copies the table into its own array so it can be edited or written out without touching the
    /// source font.
    /// </summary>
    static byte[] Slice(byte[] font, Table t)
    {
        var b = new byte[t.Length];
        Array.Copy(font, t.Offset, b, 0, t.Length);
        return b;
    }

    /// <summary>
    /// Writes the header, then each table padded to four bytes, and fills in the directory records
    /// last, once every offset is known.
    /// </summary>
    static byte[] Assemble(List<(string Tag, byte[] Data)> tables)
    {
        int n = tables.Count;
        int dirEnd = 12 + n * 16;

        var ms = new MemoryStream();
        var head = new byte[dirEnd];
        Write32(head, 0, VersionTrueType);                    // 트루타입으로 되돌린다
        Write16(head, 4, n);
        // sr ends as the largest power of two not above the table count, and es as its exponent.
        // Example: 13 tables give sr 8 and es 3, so searchRange 128 and rangeShift 208 - 128 = 80.
        int sr = 1, es = 0; while (sr * 2 <= n) { sr *= 2; es++; }
        Write16(head, 6, sr * 16);
        Write16(head, 8, es);
        Write16(head, 10, n * 16 - sr * 16);
        ms.Write(head, 0, dirEnd);

        int pos = dirEnd;
        var records = new List<(int Index, uint Offset, uint Length, uint Sum)>();

        foreach (var (tag, data) in tables)
        {
            // The checksum is taken over the unpadded data; CheckSum zero-fills a partial last
            // word, which gives the same sum as the padded bytes.
            records.Add((0, (uint)pos, (uint)data.Length, CheckSum(data)));
            ms.Write(data, 0, data.Length);
            pos += data.Length;
            while (pos % 4 != 0) { ms.WriteByte(0); pos++; }
        }

        var bytes = ms.ToArray();
        // records and tables share the same order, so record i describes table i.
        for (int i = 0; i < n; i++)
        {
            int at = 12 + i * 16;
            Array.Copy(Encoding.ASCII.GetBytes(tables[i].Tag), 0, bytes, at, 4);
            Write32(bytes, at + 4, records[i].Sum);
            Write32(bytes, at + 8, records[i].Offset);
            Write32(bytes, at + 12, records[i].Length);
        }
        return bytes;
    }

    /// <summary>
    /// Adds the data as big-endian 32-bit words, with a trailing partial word filled out with
    /// zeros. Example: bytes 00 00 00 01 00 00 00 02 05 sum to 1 + 2 + 0x05000000.
    /// </summary>
    static uint CheckSum(byte[] data)
    {
        uint sum = 0;
        int i = 0;
        for (; i + 4 <= data.Length; i += 4) sum += U32(data, i);
        if (i < data.Length)
        {
            uint last = 0;
            for (int k = 0; k < 4; k++)
                last = (last << 8) | (uint)(i + k < data.Length ? data[i + k] : 0);
            sum += last;
        }
        return sum;
    }

    /// <summary>
    /// Big-endian and unsigned; callers cast to short for signed fields such as indexToLocFormat
    /// and bounding box values.
    /// </summary>
    static int U16(byte[] b, int at) => (b[at] << 8) | b[at + 1];

    static uint U32(byte[] b, int at)
        => ((uint)b[at] << 24) | ((uint)b[at + 1] << 16) | ((uint)b[at + 2] << 8) | b[at + 3];

    /// <summary>
    /// Writes only the low 16 bits of v, big-endian.
    /// </summary>
    static void Write16(byte[] b, int at, int v)
    {
        b[at] = (byte)(v >> 8);
        b[at + 1] = (byte)v;
    }

    static void Write32(byte[] b, int at, uint v)
    {
        b[at] = (byte)(v >> 24);
        b[at + 1] = (byte)(v >> 16);
        b[at + 2] = (byte)(v >> 8);
        b[at + 3] = (byte)v;
    }

    // ------------------------------------------------------------------
    // 글자 너비와 잉크 범위 측정
    // ------------------------------------------------------------------
    public sealed class Metrics
    {
        readonly Dictionary<int, int> _cmap;            // 유니코드 → 글리프 번호
        /// <summary>
        /// Advance widths from the hmtx long metrics, indexed by glyph number.
        /// </summary>
        readonly int[] _advance;
        /// <summary>
        /// Glyphs numbered past the hmtx entries share the last advance width.
        /// </summary>
        readonly int _lastAdvance;
        readonly byte[]? _font;        // 글리프 윤곽을 읽을 때만
        /// <summary>
        /// Only meaningful when _font is set; Open leaves them default when loca, glyf or maxp is
        /// missing.
        /// </summary>
        readonly Table _loca, _glyf;
        readonly int _locFmt, _numGlyphs;
        public int UnitsPerEm { get; }

        private Metrics(Dictionary<int, int> cmap, int[] advance, int lastAdvance, int unitsPerEm,
                        byte[]? font, Table loca, Table glyf, int locFmt, int numGlyphs)
        {
            _cmap = cmap; _advance = advance; _lastAdvance = lastAdvance;
            UnitsPerEm = unitsPerEm;
            _font = font; _loca = loca; _glyf = glyf; _locFmt = locFmt; _numGlyphs = numGlyphs;
        }

        /// <summary>
        /// Returns null when head, hhea, hmtx or cmap is missing or short, unitsPerEm is zero, hmtx
        /// is smaller than the metric count, no cmap subtable is usable, or a read runs past the
        /// array.
        /// </summary>
        public static Metrics? Open(byte[] font)
        {
            try
            {
                var dir = ReadDirectory(font);
                if (!dir.TryGetValue("head", out var head) || !dir.TryGetValue("hhea", out var hhea) ||
                    !dir.TryGetValue("hmtx", out var hmtx) || !dir.TryGetValue("cmap", out var cmapTable))
                    return null;
                // hhea must reach numberOfHMetrics at bytes 34 and 35; head must reach
                // indexToLocFormat at byte 50.
                if (head.Length < 54 || hhea.Length < 36) return null;

                int unitsPerEm = U16(font, head.Offset + 18);
                if (unitsPerEm <= 0) return null;

                int hmtxCount = U16(font, hhea.Offset + 34);
                if (hmtxCount <= 0 || hmtx.Length < hmtxCount * 4) return null;

                var advance = new int[hmtxCount];
                // Each long metric is four bytes, advance then left side bearing; only the advance
                // is read.
                for (int i = 0; i < hmtxCount; i++) advance[i] = U16(font, hmtx.Offset + i * 4);

                var map = BuildCmapLookup(font, cmapTable, out _);
                if (map is null) return null;

                // 잉크 범위는 글리프 테이블이 있을 때만 읽는다 - 너비만 쓰는 호출자는 윤곽을 안 봐도 된다.
                Table loca = default, glyf = default;
                int locFmt = 0, numGlyphs = 0; bool outlines = false;
                // Without all three outline tables _font stays null, and InkEm then returns false
                // while widths still work.
                if (dir.TryGetValue("loca", out var l0) && dir.TryGetValue("glyf", out var g0)
                    && dir.TryGetValue("maxp", out var maxp) && maxp.Length >= 6)
                {
                    outlines = true; loca = l0; glyf = g0;
                    locFmt = (short)U16(font, head.Offset + 50);
                    numGlyphs = U16(font, maxp.Offset + 4);
                }
                // advance holds at least one entry here, because a metric count of zero was
                // rejected above.
                return new Metrics(map, advance, advance[hmtxCount - 1], unitsPerEm,
                                   outlines ? font : null, loca, glyf, locFmt, numGlyphs);
            }
            catch (Exception e) when (e is IndexOutOfRangeException or ArgumentOutOfRangeException)
            { return null; }
        }

        /// <summary>이 글자를 이 폰트가 실제로 그리는지 — 너비가 있어도 .notdef일 수 있다.</summary>
        public bool HasGlyph(int codepoint)
            => _cmap.TryGetValue(codepoint, out int g) && g > 0;

        public double AdvanceEm(int codepoint)
        {
            // An unmapped character contributes zero width. Example: an advance of 1024 with 2048
            // units per em gives 0.5.
            if (!_cmap.TryGetValue(codepoint, out int g)) return 0;
            // Glyph numbers beyond the hmtx entries use the shared last advance, as the hmtx
            // layout specifies.
            int w = g >= 0 && g < _advance.Length ? _advance[g] : _lastAdvance;
            return w / (double)UnitsPerEm;
        }

        /// <summary>텍스트의 윗끝·아래끝(em, 베이스라인 위가 +). 그리는 글자가 없으면 false.</summary>
        public bool InkEm(string text, out double topEm, out double bottomEm)
        {
            // The result spans all drawable characters: top is the highest yMax and bottom the
            // lowest yMin across their glyph boxes.
            topEm = bottomEm = 0;
            if (_font is null) return false;

            int top = int.MinValue, bottom = int.MaxValue;
            foreach (int cp in Codepoints(text))
            {
                // Unmapped characters, the fallback glyph and glyph numbers past maxp are ignored.
                if (!_cmap.TryGetValue(cp, out int gid) || gid <= 0 || gid >= _numGlyphs) continue;
                if (!GlyphBox(gid, out int yMin, out int yMax)) continue;
                if (yMax > top) top = yMax;
                if (yMin < bottom) bottom = yMin;
            }
            // False when no glyph had a usable box, or when the combined extent is flat. Example:
            // yMax 1600 and yMin -400 at 2000 units per em give 0.8 and -0.2.
            if (top == int.MinValue || top <= bottom) return false;

            topEm = top / (double)UnitsPerEm;
            bottomEm = bottom / (double)UnitsPerEm;
            return true;
        }

        // 글리프 상자의 yMin/yMax 를 읽는다. 읽지 못하거나 빈 글리프면 false.
        private bool GlyphBox(int gid, out int yMin, out int yMax)
        {
            yMin = yMax = 0;
            try
            {
                int start, end;
                if (_locFmt == 0)
                {
                    // Both this glyph's loca entry and the next are needed to find where the glyph
                    // ends.
                    if (_loca.Length < (gid + 2) * 2) return false;
                    start = U16(_font!, _loca.Offset + gid * 2) * 2;
                    end   = U16(_font!, _loca.Offset + (gid + 1) * 2) * 2;
                }
                else
                {
                    if (_loca.Length < (gid + 2) * 4) return false;
                    start = (int)U32(_font!, _loca.Offset + gid * 4);
                    end   = (int)U32(_font!, _loca.Offset + (gid + 1) * 4);
                }
                // Glyphs too short for the ten-byte header, or starting past the end of glyf, have
                // no box to read.
                if (end - start < 10 || start + 10 > _glyf.Length) return false;   // 빈 글리프(스페이스 등)

                yMin = (short)U16(_font!, _glyf.Offset + start + 4);   // numberOfContours(2) + xMin(2) 다음
                yMax = (short)U16(_font!, _glyf.Offset + start + 8);
                // A box with no height counts as unreadable.
                return yMax > yMin;
            }
            catch (Exception e) when (e is IndexOutOfRangeException or ArgumentOutOfRangeException) { return false; }
        }

        /// <summary>
        /// Joins each valid surrogate pair into one code point; an unpaired surrogate is yielded as
        /// its own value and normally finds no glyph.
        /// </summary>
        private static IEnumerable<int> Codepoints(string text)
        {
            for (int i = 0; i < text.Length; i++)
                if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                { yield return char.ConvertToUtf32(text[i], text[i + 1]); i++; }
                else yield return text[i];
        }

        /// <summary>
        /// Pairs surrogates the same way as Codepoints and sums AdvanceEm, so characters missing
        /// from the cmap add nothing to the width.
        /// </summary>
        public double WidthEm(string text)
        {
            double w = 0;
            for (int i = 0; i < text.Length; i++)
                if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                { w += AdvanceEm(char.ConvertToUtf32(text[i], text[i + 1])); i++; }
                else w += AdvanceEm(text[i]);
            return w;
        }
    }
}
