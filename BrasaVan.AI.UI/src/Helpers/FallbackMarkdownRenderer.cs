using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using BrasaVan.AI.UI.ViewModels;

namespace BrasaVan.AI.UI.Helpers;

/// <summary>
/// Static markdown → WPF FlowDocument renderer (v0.9.0 Phase 1, compact spacing in v0.9.1).
/// Renders block (headings, paragraphs, lists, blockquotes, code fences, GFM tables,
/// horizontal rules) and inline (bold, italic, inline code) markdown directly onto
/// the supplied <see cref="FlowDocument"/>.
/// v0.9.1: soft rule borders, heading accent dots, zebra tables.
/// </summary>
internal static class FallbackMarkdownRenderer
{
    /// <summary>Clear <paramref name="doc"/> and parse <paramref name="text"/> into it.</summary>
    internal static void Render(FlowDocument doc, string text)
    {
        doc.Blocks.Clear();
        // Null or empty text leaves the document cleared and empty.
        if (string.IsNullOrEmpty(text)) return;

        // Only "\r\n" is normalised. A lone '\r' stays inside its line.
        var lines = text.Replace("\r\n", "\n").Split('\n');
        int i = 0;
        // Each block branch must advance i past at least one line. If a pass leaves i unchanged,
        // the next pass sees i == safety and skips that line, so the loop always ends even if some
        // input matches no branch.
        int safety = -1; // index of the last line a block was started from

        while (i < lines.Length)
        {
            if (i == safety)
            {
                i++; // parser could not consume this line — skip it to guarantee forward progress
                continue;
            }
            safety = i;

            string line = lines[i];

            // ── fenced code block ─────────────────────────────────────
            if (line.TrimStart().StartsWith("```", StringComparison.Ordinal))
            {
                i++;
                var sb = new StringBuilder();
                while (i < lines.Length && !lines[i].TrimStart().StartsWith("```", StringComparison.Ordinal))
                    sb.AppendLine(lines[i++]);
                // An unclosed fence takes every remaining line as code.
                if (i < lines.Length) i++; // skip closing fence
                // TrimEnd removes the newline added by AppendLine after the last line, along with
                // any trailing blank lines.
                doc.Blocks.Add(CreateCodeBlock(sb.ToString().TrimEnd()));
                continue;
            }

            // ── GFM pipe table ────────────────────────────────────────
            if (IsTableStart(lines, i))
            {
                var rows = new List<string> { line };
                // The separator row is not kept. In AddTable, rows[0] is therefore the header and
                // the rest are body rows.
                i += 2; // header row + separator consumed
                // The table ends at the first line that is not a pipe row, including a blank line.
                while (i < lines.Length && IsTableRow(lines[i]))
                    rows.Add(lines[i++]);
                AddTable(doc.Blocks, rows);
                continue;
            }

            // ── heading ───────────────────────────────────────────────
            if (TryHeading(line, out string hText, out int hLevel))
            {
                // A heading that opens the document gets no top margin.
                doc.Blocks.Add(CreateHeading(hText, hLevel, doc.Blocks.Count == 0));
                i++;
                continue;
            }

            // ── horizontal rule (v0.9.1: soft rule colour) ────────────
            if (line == "---" || line == "***" || line == "___")
            {
                doc.Blocks.Add(new BlockUIContainer(new Border
                {
                    Height = 1,
                    Background = MarkdownTheme.RuleBrush,
                    Margin = new Thickness(0, 10, 0, 10),
                }));
                i++;
                continue;
            }

            // ── unordered or ordered list ─────────────────────────────
            if (IsOrderedItem(line, out string _) || IsListItem(line))
            {
                // The list kind is fixed by its first item. A bullet inside an ordered list, or
                // the reverse, ends this list, and the outer loop starts a new one.
                bool ordered = IsOrderedItem(line, out _);
                var list = new List
                {
                    MarkerStyle = ordered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc,
                    Margin = new Thickness(18, 6, 0, 6),
                    Padding = new Thickness(0),
                    // Tight inline bullet/number; keeps the text left edge on the body margin.
                    MarkerOffset = 4,
                };
                while (i < lines.Length)
                {
                    if (lines[i].Trim().Length == 0)
                    {
                        // Blank line ends the block unless another item follows it.
                        int peek = i + 1;
                        while (peek < lines.Length && lines[peek].Trim().Length == 0) peek++;
                        // Blank lines between items of the same kind are skipped. Trailing blanks
                        // are left at i for the outer loop.
                        bool same = peek < lines.Length && (ordered
                            ? IsOrderedItem(lines[peek], out _)
                            : IsListItem(lines[peek]));
                        if (!same) break;
                        i = peek;
                        continue;
                    }
                    string itemText;
                    if (ordered)
                    {
                        // The source number is dropped. Decimal markers renumber from 1, so "3."
                        // then "7." render as 1 and 2.
                        if (!IsOrderedItem(lines[i], out itemText)) break;
                    }
                    else
                    {
                        if (!IsListItem(lines[i])) break;
                        // Substring(2) removes the marker and one space. Leading indentation was
                        // trimmed, so nested items appear flat.
                        itemText = lines[i].TrimStart().Substring(2);
                    }
                    var itemPara = CreateBodyParagraph(new Thickness(0, 3, 0, 3));
                    ParseInlineMarkdown(itemPara.Inlines, itemText);
                    list.ListItems.Add(new ListItem(itemPara));
                    i++;
                }
                doc.Blocks.Add(list);
                continue;
            }

            // ── blockquote ────────────────────────────────────────────
            if (IsBlockquoteLine(line))
            {
                var qp = new Paragraph
                {
                    Margin = new Thickness(0, 6, 0, 6),
                    Padding = new Thickness(12, 2, 0, 2),
                    BorderBrush = MarkdownTheme.RuleBrush,
                    BorderThickness = new Thickness(3, 0, 0, 0),
                    Foreground = MarkdownTheme.MutedBrush,
                    FontStyle = FontStyles.Italic,
                };
                bool first = true;
                // A blank line or a non-'>' line ends the quote. Each quoted line becomes its own
                // visual line.
                while (i < lines.Length && IsBlockquoteLine(lines[i]))
                {
                    if (!first) qp.Inlines.Add(new LineBreak());
                    first = false;
                    ParseInlineMarkdown(qp.Inlines, StripBlockquoteMarker(lines[i]));
                    i++;
                }
                doc.Blocks.Add(qp);
                continue;
            }

            // ── blank line ────────────────────────────────────────────
            if (line.Trim().Length == 0) { i++; continue; }

            // ── paragraph (consecutive non-blank, non-special lines) ──
            var para = CreateBodyParagraph(new Thickness(0, 0, 0, 8));
            bool firstPara = true;

            // The paragraph stops at the start of any other block kind except a rule. Source line
            // breaks are kept as LineBreaks rather than reflowed.
            while (i < lines.Length &&
                   lines[i].Trim().Length > 0 &&
                   !IsListItem(lines[i]) &&
                   !IsOrderedItem(lines[i], out _) &&
                   !IsTableStart(lines, i) &&
                   !TryHeading(lines[i], out _, out _) &&
                   !IsBlockquoteLine(lines[i]) &&
                   !lines[i].TrimStart().StartsWith("```", StringComparison.Ordinal))
            {
                if (!firstPara)
                    para.Inlines.Add(new LineBreak());
                firstPara = false;
                ParseInlineMarkdown(para.Inlines, lines[i]);
                i++;
            }

            doc.Blocks.Add(para);
        }
    }

    // ================================================================
    // Preset block factories
    // ================================================================

    /// <summary>Body paragraph with the given margin and an optional fixed line height.</summary>
    private static Paragraph CreateBodyParagraph(Thickness margin,
                                                 double? lineHeight = null)
    {
        var p = new Paragraph
        {
            Margin = margin,
            LineStackingStrategy = LineStackingStrategy.MaxHeight,
        };
        if (lineHeight.HasValue) p.LineHeight = lineHeight.Value;
        return p;
    }

    /// <summary>Return true when <paramref name="line"/> starts with one or more
    /// '#' ATX heading markers followed by a space.</summary>
    private static bool TryHeading(string line, out string text, out int level)
    {
        int hashes = 0;
        while (hashes < line.Length && hashes < 6 && line[hashes] == '#') hashes++;
        // At most six leading '#' are counted, and a space must follow them. "#######x", "#x" and
        // "###" are not headings. "# " is a heading with empty text.
        if (hashes == 0 || hashes >= line.Length || line[hashes] != ' ')
        { text = string.Empty; level = 0; return false; }
        text  = line.Substring(hashes + 1);
        level = Math.Min(hashes, 3); // cap at H3
        return true;
    }

    /// <summary>Heading paragraph with tiered typography.</summary>
    private static Paragraph CreateHeading(string text, int level, bool isFirst)
    {
        var p = CreateBodyParagraph(new Thickness(0), lineHeight: 16.90);

        switch (level)
        {
            case 1:
                p.FontSize   = 16.25;
                p.FontWeight = FontWeights.Bold;
                p.Foreground = MarkdownTheme.H1Brush;
                p.BorderBrush = MarkdownTheme.RuleBrush;
                p.BorderThickness = new Thickness(0, 0, 0, 1);
                p.Padding    = new Thickness(0, 0, 0, 4);
                p.Margin     = new Thickness(0, isFirst ? 0 : 14, 0, 6);
                break;
            case 2:
                p.FontSize   = 14.3;
                p.FontWeight = FontWeights.Bold;
                p.Foreground = MarkdownTheme.H2Brush;
                p.Margin     = new Thickness(0, isFirst ? 0 : 12, 0, 5);
                break;
            default: // H3+
                p.FontSize   = 13.0;
                p.FontWeight = FontWeights.SemiBold;
                p.Foreground = MarkdownTheme.H3Brush;
                p.Margin     = new Thickness(0, isFirst ? 0 : 10, 0, 4);
                break;
        }

        // v0.9.1 accent dot for recommendation / finding / risk headings.
        string? dotHex = FindHeadingAccentColor(text);
        if (dotHex is not null)
            p.Inlines.Add(CreateHeadingDot(dotHex));

        // The dot is added before the text so that it is always the first inline.
        ParseInlineMarkdown(p.Inlines, text);
        return p;
    }

    /// <summary>Recommendation / risk headings prefixed with an accent dot. Keyword-based
    /// (not LLM-dependent): recommend, next step, quick win, what would you like
    /// pick green; observation, finding, summary, overview pick blue; risk, warning,
    /// overstress, critical pick red; safety picks amber. First match wins.</summary>
    private static readonly (string Hint, string Hex)[] HeadingAccents =
    {
        ("recommend", "#10B981"),
        ("next step", "#10B981"),
        ("quick win", "#10B981"),
        ("what would you like to do", "#10B981"),
        ("observation", "#60A5FA"),
        ("finding",     "#60A5FA"),
        ("summary",     "#60A5FA"),
        ("overview",    "#60A5FA"),
        ("risk",       "#EF4444"),
        ("warning",    "#EF4444"),
        ("overstress", "#EF4444"),
        ("critical",   "#EF4444"),
        ("safety",     "#F59E0B"),
    };

    private static string? FindHeadingAccentColor(string headingText)
    {
        // Matching is a case-insensitive substring test in array order. "Risk Summary" gets blue,
        // because "summary" is listed before "risk". "Findings" matches "finding".
        string lower = headingText.ToLowerInvariant();
        foreach (var (hint, hex) in HeadingAccents)
            if (lower.IndexOf(hint, StringComparison.Ordinal) >= 0)
                return hex;
        return null;
    }

    /// <summary>An 8 px filled dot rendered inline at the start of a heading,
    /// coloured per recommendation/risk semantics.</summary>
    private static InlineUIContainer CreateHeadingDot(string hex)
    {
        var dot = new Ellipse
        {
            Width = 8,
            Height = 8,
            Fill = MarkdownTheme.BrushFromHex(hex),
            Margin = new Thickness(0, 0, 8, 2),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var container = new InlineUIContainer(dot)
        {
            BaselineAlignment = BaselineAlignment.Center,
        };
        return container;
    }

    private static bool IsListItem(string line)
    {
        string t = line.TrimStart();
        return t.StartsWith("- ", StringComparison.Ordinal) ||
               t.StartsWith("* ", StringComparison.Ordinal);
    }

    private static bool IsBlockquoteLine(string line)
    {
        string t = line.TrimStart();
        return t.StartsWith("> ", StringComparison.Ordinal) || t == ">";
    }

    private static string StripBlockquoteMarker(string line)
    {
        string t = line.TrimStart();
        // ">" alone gives an empty line. "> x" gives "x". ">x" never reaches here, because
        // IsBlockquoteLine rejects it.
        return t == ">" ? string.Empty : t.Substring(2);
    }

    /// <summary>True when the line is a "1. item" / "1) item" list entry; the
    /// remainder is returned through <paramref name="content"/>.</summary>
    private static bool IsOrderedItem(string line, out string content)
    {
        content = string.Empty;
        string t = line.TrimStart();
        int digits = 0;
        while (digits < t.Length && char.IsDigit(t[digits])) digits++;
        // At least one digit plus a marker and a following character are required. "1." fails, "1.
        // " passes with empty content, and "12) foo" yields "foo".
        if (digits == 0 || digits + 1 >= t.Length) return false;
        if (t[digits] != '.' && t[digits] != ')') return false;
        if (t[digits + 1] != ' ') return false;
        content = t.Substring(digits + 2);
        return true;
    }

    /// <summary>True for a GFM pipe-table row (starts with '|' and has content).</summary>
    private static bool IsTableRow(string line)
    {
        string t = line.Trim();
        // A lone "|" is not a row. A closing pipe is optional.
        return t.StartsWith("|", StringComparison.Ordinal) && t.Length > 1;
    }

    /// <summary>True at index <paramref name="idx"/> when that line starts a GFM
    /// table: a pipe row whose next line is a separator row.</summary>
    private static bool IsTableStart(string[] lines, int idx)
    {
        // The bounds check comes before reading the next line, so a pipe row on the last line is
        // never a table start.
        return IsTableRow(lines[idx]) &&
               idx + 1 < lines.Length &&
               IsTableSeparator(lines[idx + 1]);
    }

    /// <summary>True for the header/body separator row: cells made of dashes with
    /// optional leading/trailing alignment colons.</summary>
    private static bool IsTableSeparator(string line)
    {
        var cells = SplitTableRow(line);
        if (cells.Count == 0) return false;
        foreach (string raw in cells)
        {
            // Colons are removed wherever they appear, and each cell must still contain at least
            // one dash. So ":---:", "---:" and "-:-" all pass, while an empty cell fails the whole
            // row.
            string c = raw.Replace(":", string.Empty).Trim();
            if (c.Length == 0) return false;
            foreach (char ch in c)
                if (ch != '-') return false;
        }
        return true;
    }

    /// <summary>Split one pipe-table row into trimmed cells, dropping the
    /// leading/trailing pipes.</summary>
    private static List<string> SplitTableRow(string line)
    {
        string t = line.Trim();
        if (t.StartsWith("|", StringComparison.Ordinal)) t = t.Substring(1);
        if (t.EndsWith("|", StringComparison.Ordinal)) t = t.Substring(0, t.Length - 1);
        // Every '|' is a cell boundary, including one inside backticks.
        string[] parts = t.Split('|');
        var cells = new List<string>(parts.Length);
        foreach (string p in parts) cells.Add(p.Trim());
        return cells;
    }

    /// <summary>Add one pipe-table block: a bold upper-case header row with an
    /// underline rule, zebra-striped body rows, light grid borders.</summary>
    private static void AddTable(BlockCollection blocks, List<string> rows)
    {
        var cells = new List<List<string>>(rows.Count);
        int cols = 0;
        foreach (string line in rows)
        {
            var r = SplitTableRow(line);
            if (r.Count > cols) cols = r.Count;
            cells.Add(r);
        }
        var table = new Table
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 12, 0, 12),
        };
        for (int c = 0; c < cols; c++) table.Columns.Add(new TableColumn());
        var group = new TableRowGroup();
        table.RowGroups.Add(group);
        for (int r = 0; r < cells.Count; r++)
        {
            bool header = r == 0;
            var row = new TableRow();
            if (header) row.Background = MarkdownTheme.HeaderBgBrush;
            else if (r % 2 == 0) row.Background = MarkdownTheme.ZebraBrush; // every second body row
            for (int c = 0; c < cols; c++)
            {
                var cellPara = CreateBodyParagraph(new Thickness(0), 18.85);
                // Rows shorter than the widest row are padded with empty cells, so every row has
                // cols cells.
                string txt = c < cells[r].Count ? cells[r][c] : string.Empty;
                if (header)
                {
                    // v0.9.1: upper-case muted header.
                    cellPara.FontWeight = FontWeights.SemiBold;
                    cellPara.FontSize = 11.05;
                    cellPara.Foreground = MarkdownTheme.MutedBrush;
                    // Header text is upper-cased raw and not parsed for inline markdown.
                    // "**Load**" shows as "**LOAD**".
                    cellPara.Inlines.Add(new Run(txt.ToUpperInvariant()));
                }
                else
                {
                    if (c == 0) cellPara.FontWeight = FontWeights.Medium;
                    ParseInlineMarkdown(cellPara.Inlines, txt);
                }
                var cell = new TableCell(cellPara)
                {
                    Padding = new Thickness(13, 7, 13, 7),
                    // v0.9.1: thicker rule under header, lighter vertical grid below.
                    BorderBrush = header
                        ? (Brush)MarkdownTheme.HeaderRuleBrush
                        : (Brush)MarkdownTheme.GridBrush,
                    BorderThickness = header
                        ? new Thickness(0, 0, 0, 2)
                        : new Thickness(1, 0, c == cols - 1 ? 1 : 0, 1),
                };
                row.Cells.Add(cell);
            }
            group.Rows.Add(row);
        }
        blocks.Add(table);
    }

    /// <summary>Monospace code block: code ink on code background, soft border,
    /// generous padding.</summary>
    private static Block CreateCodeBlock(string code)
    {
        var p = new Paragraph(new Run(code))
        {
            FontFamily = MarkdownTheme.MonoFont,
            FontSize = 11.96,
            Foreground = MarkdownTheme.CodeBrush,
            Background = MarkdownTheme.CodeBgBrush,
            BorderBrush = MarkdownTheme.RuleBrush,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 8, 0, 8),
            LineHeight = 19.50,
        };
        return p;
    }

    /// <summary>Routes the original text through <see cref="InlineWidgetDetector.FindMatches"/>
    /// (one canonical scan) and hands the resulting <see cref="InlineWidgetDetector.Match"/>es
    /// to the re-entrant <see cref="ParseInlineMarkdownScan"/>.</summary>
    private static void ParseInlineMarkdown(InlineCollection target, string text)
    {
        var widgets = InlineWidgetDetector.FindMatches(text);
        ParseInlineMarkdownScan(target, text, widgets);
    }

    /// <summary>Re-entrant scanner: bold / italic / inline-code spans, with recognized
    /// inline widgets (carried in <paramref name="widgets"/>, which are offsets into THIS
    /// <paramref name="text"/>) emitted atomically. When the scan recurses into a
    /// bold/italic span, the widget matches are rebased into the recursed substring's
    /// own coordinates first, so a widget inside emphasis stays atomic.</summary>
    private static void ParseInlineMarkdownScan(InlineCollection target, string text,
                                                List<InlineWidgetDetector.Match> widgets)
    {
        var sb = new StringBuilder();
        int i = 0;

        void Flush()
        {
            if (sb.Length > 0)
            {
                target.Add(new Run(sb.ToString()));
                sb.Clear();
            }
        }

        while (i < text.Length)
        {
            // 1) Atomic inline widget starting at this position.
            var widget = widgets.Find(w => w.Start == i);
            // Widgets are checked before emphasis and code, so '*' or '`' inside a widget's text
            // never opens a span. A match with a null Build counts as no widget here.
            if (widget.Build != null)
            {
                Flush();
                target.Add(widget.Build());
                // widget.Length must be positive. With zero, i would not move and the same match
                // would be found on every pass.
                i += widget.Length;
                continue;
            }

            // 2) Bold **…**
            if (i + 1 < text.Length && text[i] == '*' && text[i + 1] == '*')
            {
                int end = text.IndexOf("**", i + 2, StringComparison.Ordinal);
                if (end >= 0)
                {
                    Flush();
                    var bold = new Span { FontWeight = FontWeights.SemiBold };
                    // The inner text is scanned again with widgets rebased to its own offsets. For
                    // example, "**x**" at i = 0 scans "x" with offsets shifted by 2.
                    ParseInlineMarkdownScan(bold.Inlines, text.Substring(i + 2, end - (i + 2)),
                        InlineWidgetDetector.RebaseWidgets(widgets, i + 2, end));
                    target.Add(bold);
                    i = end + 2;
                    continue;
                }
                // An unclosed "**" emits only the first '*' as text. The second '*' is then tried
                // as an italic opener on the next pass.
                sb.Append(text[i++]);
                continue;
            }

            // 3) Italic *…* (single asterisks not already part of bold)
            if (text[i] == '*')
            {
                // The first later '*' closes the italic, even when it begins a "**". So "*a **b**"
                // italicises "a " and leaves the rest to be scanned after it.
                int end = text.IndexOf('*', i + 1);
                if (end >= 0)
                {
                    Flush();
                    var italic = new Span { FontStyle = FontStyles.Italic };
                    ParseInlineMarkdownScan(italic.Inlines, text.Substring(i + 1, end - (i + 1)),
                        InlineWidgetDetector.RebaseWidgets(widgets, i + 1, end));
                    target.Add(italic);
                    i = end + 1;
                    continue;
                }
                sb.Append(text[i++]);
                continue;
            }

            // 4) Inline code `…`
            if (text[i] == '`')
            {
                int end = text.IndexOf('`', i + 1);
                if (end >= 0)
                {
                    Flush();
                    // Backtick content is taken literally. Emphasis markers and widgets inside it
                    // are not scanned, because i jumps past the closing backtick.
                    target.Add(new Run(text.Substring(i + 1, end - i - 1))
                    {
                        FontFamily = MarkdownTheme.MonoFont,
                        FontSize = 11.7,
                        Foreground = MarkdownTheme.InlineCodeBrush,
                        Background = MarkdownTheme.CodeBgBrush,
                    });
                    i = end + 1;
                    continue;
                }
                sb.Append(text[i++]);
                continue;
            }

            // 5) plain character
            sb.Append(text[i]);
            i++;
        }

        // Any plain text left after the last span is emitted here.
        Flush();
    }
}
