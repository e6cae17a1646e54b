/*
 * Flattens a read document into plain text, walking pages then lines in order and skipping empty
 * lines, while EveryLineAppearsIn walks the same lines to confirm each appears in a given text.
 */
using System;
using System.Text;
using System.Text.Json;
using BigOcr.Json;

namespace BigOcr.Txt;

public static class Ocr2Txt
{
    public const string LineJoin = "\n";

    public static string FromJson(ReadDoc doc)
    {
        var sb = new StringBuilder();

        foreach (var page in doc.Pages)
        {
            foreach (var line in page.Lines)
            {
                if (line.Text.Length == 0) continue;
                // The separator goes only before the second and later kept lines, so the lines
                // "a", "" and "b" give "a\nb" with no trailing break.
                if (sb.Length > 0) sb.Append(LineJoin);
                sb.Append(line.Text);
            }
        }

        return sb.ToString();
    }

    public static string FromFile(string jsonPath) => FromJson(ReadJson.Load(jsonPath));

    /// <summary>
    /// Sanity check: every layout line's text should appear in the .txt output.
    /// </summary>
    public static bool EveryLineAppearsIn(ReadDoc doc, string plainText, out string? missing)
    {
        foreach (var page in doc.Pages)
        {
            foreach (var line in page.Lines)
            {
                if (line.Text.Length == 0) continue;
                // This is an ordinal, case-sensitive substring match, so where and in what order a
                // line appears are not checked.
                if (!plainText.Contains(line.Text, StringComparison.Ordinal))
                {
                    missing = line.Text;
                    return false;
                }
            }
        }

        missing = null;
        return true;
    }
}
