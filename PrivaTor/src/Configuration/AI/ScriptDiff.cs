using System;
using System.Collections.Generic;

namespace PrivaTor.Configuration.AI;

/// <summary>One line of a script diff.</summary>
public enum ScriptDiffKind
{
    Unchanged,
    Added,
    Removed
}

/// <summary>A single line in a compiled script diff, tagged by whether the AI kept,
/// added, or removed it.</summary>
public class ScriptDiffLine
{
    public ScriptDiffKind Kind { get; set; }
    public string Text { get; set; } = "";
}

/// <summary>
/// Computes a simple line-based diff between two versions of a script, using a
/// classic longest-common-subsequence table. No external dependency required -
/// scripts are at most a few hundred lines, so an O(n^2) table is more than
/// fast enough.
///
/// The aim is a readable before/after view, not a perfect minimal diff.
/// </summary>
public static class ScriptDiff
{
    /// <summary>
    /// Scripts are small, but a generated override can in principle be much
    /// larger. Past this many cells (~4M, ~16MB) the LCS table is skipped and
    /// the whole file is shown as a plain replacement instead of building it.
    /// </summary>
    private const int MaxCells = 4_000_000;

    /// <summary>Diff <paramref name="before"/> against <paramref name="after"/>.</summary>
    public static List<ScriptDiffLine> Compare(string before, string after)
    {
        var oldLines = SplitLines(before);
        var newLines = SplitLines(after);

        // Each side gets one extra row or column for the empty suffix, so 300 and 400 lines need
        // 301 * 401 = 120,701 cells. The cast to long keeps the product from overflowing int
        // before the comparison.
        if ((long)(oldLines.Count + 1) * (newLines.Count + 1) > MaxCells)
            return DescribeAsWholesaleReplacement(oldLines, newLines);

        return WalkTable(BuildLcsTable(oldLines, newLines), oldLines, newLines);
    }

    /// <summary>Count the added and removed lines in a diff.</summary>
    public static void CountChanges(List<ScriptDiffLine> lines, out int added, out int removed)
    {
        added = 0;
        removed = 0;
        foreach (var line in lines)
        {
            // The diff is walked once. Unchanged lines and "..." markers count toward neither
            // total.
            if (line.Kind == ScriptDiffKind.Added) added++;
            else if (line.Kind == ScriptDiffKind.Removed) removed++;
        }
    }

    /// <summary>
    /// Collapse runs of unchanged lines longer than <paramref name="context"/> into a
    /// single "..." marker, so the diff shows only what changed (plus surrounding
    /// context). <paramref name="context"/> unchanged lines are kept on each side of
    /// every change.
    /// </summary>
    public static List<ScriptDiffLine> Condense(List<ScriptDiffLine> lines, int context)
    {
        // First pass: mark every line within context of a change. Ranges that overlap merge, so
        // two changes closer than 2 * context + 1 lines share one unbroken stretch.
        var keep = new bool[lines.Count];
        for (var i = 0; i < lines.Count; i++)
        {
            if (lines[i].Kind == ScriptDiffKind.Unchanged) continue;

            var start = Math.Max(0, i - context);
            var end = Math.Min(lines.Count - 1, i + context);
            for (var j = start; j <= end; j++)
                keep[j] = true;
        }

        var result = new List<ScriptDiffLine>();
        var gapShown = false;
        for (var i = 0; i < lines.Count; i++)
        {
            if (keep[i])
            {
                result.Add(lines[i]);
                // Each run of dropped lines collapses to a single marker. The marker is Unchanged,
                // so CountChanges never counts it.
                gapShown = false;
            }
            else if (!gapShown)
            {
                result.Add(new ScriptDiffLine { Kind = ScriptDiffKind.Unchanged, Text = "   ..." });
                gapShown = true;
            }
        }
        return result;
    }

    private static List<string> SplitLines(string text)
    {
        // CRLF is replaced before a lone CR, so "\r\n" becomes one break and not two. An empty or
        // null script still yields one empty line, and a trailing newline yields a trailing empty
        // line.
        var normalised = (text ?? string.Empty).Replace("\r\n", "\n").Replace("\r", "\n");
        var parts = normalised.Split('\n');
        var list = new List<string>();
        foreach (var item in parts)
            list.Add(item);
        return list;
    }

    /// <summary>
    /// Emit the old script in full as removed, then the new script in full as
    /// added. Used only when the two are too large for the LCS table.
    /// </summary>
    private static List<ScriptDiffLine> DescribeAsWholesaleReplacement(
        List<string> oldLines, List<string> newLines)
    {
        var result = new List<ScriptDiffLine>();
        foreach (var line in oldLines)
            result.Add(new ScriptDiffLine { Kind = ScriptDiffKind.Removed, Text = line });
        foreach (var line in newLines)
            result.Add(new ScriptDiffLine { Kind = ScriptDiffKind.Added, Text = line });
        return result;
    }

    // The LCS (longest common subsequence) table. lengths[i, j] is the length
    // of the longest common subsequence of oldLines[i..] and newLines[j..].
    private static int[,] BuildLcsTable(List<string> oldLines, List<string> newLines)
    {
        var lengths = new int[oldLines.Count + 1, newLines.Count + 1];
        for (var i = oldLines.Count - 1; i >= 0; i--)
        {
            for (var j = newLines.Count - 1; j >= 0; j--)
            {
                var oldLine = oldLines[i];
                var newLine = newLines[j];
                if (string.Equals(oldLine, newLine, StringComparison.Ordinal))
                {
                    // Cells are filled from the bottom-right, so [i + 1, j + 1], [i + 1, j] and
                    // [i, j + 1] are always filled before [i, j] reads them. The extra last row
                    // and column stay zero because an empty suffix has no common lines.
                    lengths[i, j] = lengths[i + 1, j + 1] + 1;
                }
                else
                {
                    var builtOnOld = lengths[i + 1, j];
                    var builtOnNew = lengths[i, j + 1];
                    lengths[i, j] = Math.Max(builtOnOld, builtOnNew);
                }
            }
        }
        return lengths;
    }

    // Walk the table forward to emit the diff in file order: matching lines
    // are unchanged, the longer side is kept and the shorter side's lines are
    // marked added/removed.
    private static List<ScriptDiffLine> WalkTable(
        int[,] lengths, List<string> oldLines, List<string> newLines)
    {
        var result = new List<ScriptDiffLine>();
        var oldIndex = 0;
        var newIndex = 0;

        while (oldIndex < oldLines.Count && newIndex < newLines.Count)
        {
            var oldLine = oldLines[oldIndex];
            var newLine = newLines[newIndex];
            var bothSame = string.Equals(oldLine, newLine, StringComparison.Ordinal);

            if (bothSame)
            {
                result.Add(new ScriptDiffLine { Kind = ScriptDiffKind.Unchanged, Text = oldLine });
                oldIndex++;
                newIndex++;
                continue;
            }

            // Ties go to removal, so where either choice keeps the subsequence length, the old
            // line is emitted as removed before the new one is emitted as added. A changed line
            // therefore shows as a removed line followed by an added line.
            var keepsOldLine = lengths[oldIndex + 1, newIndex] >= lengths[oldIndex, newIndex + 1];
            if (keepsOldLine)
            {
                result.Add(new ScriptDiffLine { Kind = ScriptDiffKind.Removed, Text = oldLine });
                oldIndex++;
            }
            else
            {
                result.Add(new ScriptDiffLine { Kind = ScriptDiffKind.Added, Text = newLine });
                newIndex++;
            }
        }

        // Once one side runs out, the leftover lines of the other side can match nothing. They are
        // emitted in order, old lines as removed and new lines as added.
        while (oldIndex < oldLines.Count)
        {
            result.Add(new ScriptDiffLine { Kind = ScriptDiffKind.Removed, Text = oldLines[oldIndex] });
            oldIndex++;
        }
        while (newIndex < newLines.Count)
        {
            result.Add(new ScriptDiffLine { Kind = ScriptDiffKind.Added, Text = newLines[newIndex] });
            newIndex++;
        }

        return result;
    }
}
