/*
 * Scans a string with several regular expressions for capacity-band labels, graded ratings,
 * before/after deltas and number-with-unit quantities, and turns each hit into a Match holding its
 * offset, its length and a deferred factory for a WPF inline element. FindMatches runs every
 * detector over the same string, widens hits to take in surrounding asterisk emphasis, then keeps
 * a non-overlapping set ordered by start. RebaseWidgets then narrows that set to one sub-range and
 * shifts its offsets to be relative to that range. The Build factories run only when called, so
 * matching creates no UI objects; all styling comes from MarkdownTheme.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace BrasaVan.AI.UI.Helpers;

/// <summary>
/// Detects inline custom-UI patterns inside rendered rich-text runs and spans them as
/// <see cref="System.Windows.Documents.InlineUIContainer"/> over the original text
/// (LogicCore spec §13: capacity badge, SSD badge, quantity+unit, delta).
/// Text is never modified — every span is derived from the text itself.
/// </summary>
internal static class InlineWidgetDetector
{
    /// <summary>
    /// Start and Length are offsets into the string given to FindMatches, or range-local after
    /// RebaseWidgets; Build creates a new container on each call from values captured at match
    /// time.
    /// </summary>
    internal readonly record struct Match(int Start, int Length, Func<System.Windows.Documents.InlineUIContainer> Build);

    /// <summary>
    /// Background and foreground colours as hex strings, parsed by MarkdownTheme.BrushFromHex only
    /// when a badge is built.
    /// </summary>
    private readonly record struct BadgeStyle(string Bg, string Fg);

    // 3.10 capacity band badge — palette per LogicCore spec
    // (Underutilised amber #D97706, Optimal green #2D9A63, Overstressed red #EF4444).
    private static readonly Dictionary<string, BadgeStyle> CapacityBandStyles = new(StringComparer.OrdinalIgnoreCase)
    {
        ["underutilised"] = new BadgeStyle("#D97706", "#FFFFFF"),
        ["optimal"] = new BadgeStyle("#2D9A63", "#FFFFFF"),
        ["overstressed"] = new BadgeStyle("#EF4444", "#FFFFFF"),
    };

    /// <summary>
    /// Group 1 is the band word and group 2 a required parenthesised note of 1 to 40 characters
    /// with no nested brackets or newlines, so a bare "Optimal" is not matched; the whole match,
    /// note included, becomes the badge text.
    /// </summary>
    private static readonly Regex CapacityBandRegex = new(
        @"\b(Underutilised|Optimal|Overstressed)\b(\s*\([^()\n]{1,40}\))",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    // BRSA energy-label badge (grade → band colour).
    private static readonly Dictionary<char, BadgeStyle> SsdRatingStyles = new()
    {
        ['A'] = new BadgeStyle("#10B981", "#FFFFFF"),
        ['B'] = new BadgeStyle("#6EE7B7", "#064E3B"),
        ['C'] = new BadgeStyle("#FBBF24", "#1F2937"),
        ['D'] = new BadgeStyle("#F97316", "#FFFFFF"),
        ['E'] = new BadgeStyle("#F87171", "#1F2937"),
        ['F'] = new BadgeStyle("#EF4444", "#FFFFFF"),
    };

    /// <summary>
    /// Case-sensitive: an uppercase grade A to F, a hyphen or dash, then one of the fixed
    /// descriptions, e.g. "B – Very Good".
    /// </summary>
    private static readonly Regex SsdRatingRegex = new(
        @"\b([A-F])\s*[-–—]\s*(Excellent|Very Good|Good|Average|Below Average|Poor)\b",
        RegexOptions.Compiled);

    // Delta "€895 → €893 (−0.2%)" — old value, arrow, new value and a signed percentage in brackets.
    private static readonly Regex DeltaRegex = new(
        @"([€$]?\d[^\s→\-()]*(?:\s[^\s→()]+){0,2})\s*(?:→|-{1,2}>)\s*[~≈]?\s?([€$]?\d[^\s→\-()]*(?:\s[^\s→()]+){0,2})\s*\(([+\-−]\s?\d+(?:\.\d+)?\s?%)\)",
        RegexOptions.Compiled);

    /// <summary>
    /// The lookbehind stops a match from starting inside a number and the lookahead stops the unit
    /// from being the prefix of a longer word; longer units come before their prefixes (kg CO2e
    /// before kg, kWh/yr before kWh) so the longer form wins. Exactly one space must separate
    /// number and unit, e.g. "1,250 kg".
    /// </summary>
    private static readonly Regex QuantityUnitRegex = new(
        @"(?<![\d.,])(\d[\d,]*(?:\.\d+)?)\s(kg CO2e|kg CO₂e|kg|m²|m2|m³|m3|kWh/yr|kWh|EUR/m²|€/m²)(?!\w)",
        RegexOptions.Compiled);

    /// <summary>
    /// The order here does not decide which of two overlapping matches wins; the sort in
    /// FindMatches does.
    /// </summary>
    private static readonly Func<string, List<Match>>[] Detectors =
    [
        FindBadgeMatches,
        FindDeltaMatches,
        FindQuantityUnitMatches,
    ];

    internal static List<Match> FindMatches(string text)
    {
        var candidates = new List<Match>();
        foreach (var detect in Detectors)
            candidates.AddRange(detect(text));

        // Extend surrounding markdown emphasis markers (** or *) into the match,
        // so no stray marker remainders are left around the widget.
        for (var i = 0; i < candidates.Count; i++)
        {
            var m = candidates[i];
            var s = m.Start;
            var e = m.Start + m.Length;
            // Example: in "**Optimal (72%)**" the badge match at start 2, length 13 becomes start
            // 0, length 17; the double pair is tried first so that a lone single-asterisk check
            // does not leave one asterisk behind on each side.
            if (s >= 2 && text[s - 2] == '*' && text[s - 1] == '*' && e + 1 < text.Length
                && text[e] == '*' && text[e + 1] == '*')
            {
                candidates[i] = new Match(s - 2, e + 2 - (s - 2), m.Build);
                continue;
            }

            // A single asterisk is absorbed only when one sits on both sides of the match.
            if (s >= 1 && text[s - 1] == '*' && e < text.Length && text[e] == '*')
                candidates[i] = new Match(s - 1, e + 1 - (s - 1), m.Build);
        }

        // Earliest start first, longer match first on equal starts; a match overlapping
        // an already accepted one is dropped.
        candidates.Sort(static (a, b) => a.Start != b.Start
            ? a.Start.CompareTo(b.Start)
            : b.Length.CompareTo(a.Length));

        var accepted = new List<Match>(candidates.Count);
        // End of the last accepted match; starting at -1 means the first candidate is always
        // accepted.
        var cursor = -1;
        foreach (var m in candidates)
        {
            // A candidate starting exactly at cursor only touches the previous match and is kept.
            // Example: in "1,250 kg → 1,100 kg (−12%)" the delta and the quantity "1,250 kg" both
            // start at 0, the longer delta sorts first, and both quantities are then dropped as
            // overlapping it.
            if (m.Start < cursor) continue;
            accepted.Add(m);
            cursor = m.Start + m.Length;
        }

        return accepted;
    }

    /// <summary>
    /// Keeps only the matches fully covered by <c>[rangeStart, rangeEnd)</c> and rebases them to
    /// range-local offsets.
    /// </summary>
    internal static List<Match> RebaseWidgets(List<Match> widgets, int rangeStart, int rangeEnd)
    {
        var inner = new List<Match>();
        foreach (var w in widgets)
        {
            // A widget that crosses a range boundary is dropped rather than split.
            if (w.Start < rangeStart || w.Start + w.Length > rangeEnd) continue;
            // Example: a match at 30 with length 8 in range [25, 40) becomes start 5, length 8.
            inner.Add(new Match(w.Start - rangeStart, w.Length, w.Build));
        }

        return inner;
    }

    // ── capacity band + SSD badges ─────────────────────────────────────────

    private static List<Match> FindBadgeMatches(string text)
    {
        var matches = new List<Match>();

        foreach (System.Text.RegularExpressions.Match m in CapacityBandRegex.Matches(text))
        {
            // The dictionary and the regex both ignore case, so text such as "OPTIMAL (x)" still
            // finds its style.
            var key = System.Text.RegularExpressions.Regex.Replace(m.Groups[1].Value, @"\s+", "").ToLowerInvariant();
            if (!CapacityBandStyles.TryGetValue(key, out var style)) continue;
            var label = m.Value;
            matches.Add(new Match(m.Index, m.Length, () => CreateBadgeInline(label, style)));
        }

        foreach (System.Text.RegularExpressions.Match m in SsdRatingRegex.Matches(text))
        {
            // The regex admits only uppercase A to F, and all six grades have a style, so this
            // lookup finds one for every match.
            if (!SsdRatingStyles.TryGetValue(char.ToUpperInvariant(m.Groups[1].Value[0]), out var style)) continue;
            var label = m.Value;
            matches.Add(new Match(m.Index, m.Length, () => CreateBadgeInline(label, style)));
        }

        return matches;
    }

    // ── delta + quantityUnit ───────────────────────────────────────────────

    private static List<Match> FindDeltaMatches(string text)
    {
        var matches = new List<Match>();
        foreach (System.Text.RegularExpressions.Match m in DeltaRegex.Matches(text))
        {
            // Trim removes whitespace that the optional trailing words of a value can leave
            // behind.
            var oldVal = m.Groups[1].Value.Trim();
            var newVal = m.Groups[2].Value.Trim();
            var pct = m.Groups[3].Value.Trim();
            // Both the ASCII hyphen and the Unicode minus count as a reduction and a plus does
            // not; e.g. "(−0.2%)" gives pct "−0.2%" and true, "(+3%)" gives false.
            var isReduction = pct.Length > 0 && pct[0] is '-' or '−';
            matches.Add(new Match(m.Index, m.Length, () => CreateDeltaInline(oldVal, newVal, pct, isReduction)));
        }

        return matches;
    }

    private static List<Match> FindQuantityUnitMatches(string text)
    {
        var matches = new List<Match>();
        foreach (System.Text.RegularExpressions.Match m in QuantityUnitRegex.Matches(text))
        {
            // The number keeps its separators as written, e.g. "1,250", since only the text is
            // shown.
            var number = m.Groups[1].Value;
            var unit = m.Groups[2].Value;
            matches.Add(new Match(m.Index, m.Length, () => CreateQuantityInline(number, unit)));
        }

        return matches;
    }

    // ── inline factories (rendering only) ──────────────────────────────────

    private static InlineUIContainer CreateBadgeInline(string label, BadgeStyle style)
    {
        // Rounded pill showing the full matched label in the style's colours.
        var badge = new Border
        {
            Background = MarkdownTheme.BrushFromHex(style.Bg),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(7, 1, 7, 1),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = label,
                FontSize = MarkdownTheme.BodySize,
                FontWeight = FontWeights.SemiBold,
                Foreground = MarkdownTheme.BrushFromHex(style.Fg),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            },
        };
        // Centre baseline alignment keeps the pill vertically centred on the surrounding line of
        // text.
        return new InlineUIContainer(badge) { BaselineAlignment = BaselineAlignment.Center };
    }

    // Number semibold in the text colour / unit small (10.66 muted) — one visual unit.
    private static InlineUIContainer CreateQuantityInline(string number, string unit)
    {
        // Number and unit share one TextBlock so the pair is placed as a single inline element.
        var block = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = MarkdownTheme.BodySize };
        block.Inlines.Add(new Run(number)
        {
            FontWeight = FontWeights.SemiBold,
            Foreground = MarkdownTheme.TextBrush,
        });
        // The leading space puts back the separator the regex consumed between number and unit.
        block.Inlines.Add(new Run(" " + unit)
        {
            FontSize = 10.66,
            Foreground = MarkdownTheme.MutedBrush,
        });
        return new InlineUIContainer(block) { BaselineAlignment = BaselineAlignment.Top };
    }

    // old → new (percent pill), wrapping as one unit.
    private static InlineUIContainer CreateDeltaInline(string oldVal, string newVal, string pct, bool isReduction)
    {
        var block = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = MarkdownTheme.BodySize };
        block.Inlines.Add(new Run(oldVal + " ") { Foreground = MarkdownTheme.MutedBrush });
        // The arrow is always drawn as "→", even when the source text used "->" or "-->".
        block.Inlines.Add(new Run("→ ") { Foreground = MarkdownTheme.MutedBrush });
        block.Inlines.Add(new Run(newVal + " ")
        {
            FontWeight = FontWeights.SemiBold,
            Foreground = MarkdownTheme.TextBrush,
        });
        // The percentage pill is nested inside the outer TextBlock, its background chosen by
        // isReduction.
        block.Inlines.Add(new InlineUIContainer(new Border
        {
            Background = MarkdownTheme.BrushFromHex(isReduction ? "#10B981" : "#EF4444"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(6, 1, 6, 1),
            Child = new TextBlock
            {
                Text = pct,
                FontSize = MarkdownTheme.BodySize,
                FontWeight = FontWeights.SemiBold,
                Foreground = System.Windows.Media.Brushes.White,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            },
        }) { BaselineAlignment = BaselineAlignment.Center });
        return new InlineUIContainer(block) { BaselineAlignment = BaselineAlignment.Top };
    }
}
