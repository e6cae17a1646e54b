/*
 * Checks a directory's top-level .json files, or one given file, and prints an OK or FAIL line for
 * each, every violation with its rule text from ReadJsonLint.Rules, and a closing summary. Collect
 * builds the file list: null when the path does not exist, empty when a directory holds no .json.
 * Run turns that list into exit codes: 2 when there is nothing to check, 1 when any file has
 * violations, 0 otherwise. The writers default to the console, so callers can capture output.
 */
namespace BigOcr.Json;

public static class LintRunner
{
    public const int ExitClean = 0;
    public const int ExitViolation = 1;
    public const int ExitNothing = 2;

    /// <summary>
    /// maxErrors is passed unchanged to ReadJsonLint.CheckFile for each file; quiet hides only OK
    /// lines, and failures still print.
    /// </summary>
    public static int Run(string target, bool quiet = false, int maxErrors = 50, TextWriter? stdout = null, TextWriter? stderr = null)
    {
        var o = stdout ?? Console.Out;
        var e = stderr ?? Console.Error;
        var files = Collect(target);
        if (files is null)
        {
            e.WriteLine($"no such path: {target}");
            return ExitNothing;
        }

        if (files.Count == 0)
        {
            e.WriteLine($"no .json under: {target}");
            return ExitNothing;
        }

        var bad = 0;
        var total = 0;
        foreach (var path in files)
        {
            var vs = ReadJsonLint.CheckFile(path, maxErrors);
            if (vs.Count == 0)
            {
                if (!quiet)
                {
                    o.WriteLine($"OK    {path}");
                }

                continue;
            }

            bad++;
            total += vs.Count;
            o.WriteLine($"FAIL  {path}");
            foreach (var violation in vs)
            {
                o.WriteLine($"      [{violation.Rule}] {violation.Where}: {violation.Detail}");
                if (ReadJsonLint.Rules.TryGetValue(violation.Rule, out var what))
                {
                    o.WriteLine($"           rule: {what}");
                }
            }
        }

        o.WriteLine();
        // Clean is files minus failing files, e.g. 5 files with 2 failing print "5 file(s)
        // checked, 3 clean, 2 with violations".
        o.WriteLine($"{files.Count} file(s) checked, {files.Count - bad} clean, {bad} with violations ({total} violation(s) total)");
        if (bad == 0)
        {
            return ExitClean;
        }

        o.WriteLine("spec: " + ReadJsonLint.SpecPath);
        return ExitViolation;
    }

    public static IReadOnlyList<string>? Collect(string target)
    {
        if (Directory.Exists(target))
        {
            // Subdirectories are not searched, and the suffix test ignores case, so ".JSON" also
            // counts; ordinal sorting keeps the order the same under any culture.
            var list = Directory.EnumerateFiles(target).Where(f => f.EndsWith(".json", StringComparison.OrdinalIgnoreCase)).ToList();
            list.Sort(StringComparer.Ordinal);
            return list;
        }

        // A file given directly is checked whatever its extension.
        return File.Exists(target) ? [target] : null;
    }
}
