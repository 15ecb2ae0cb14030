/*
 * Holds the shared font size, font families and brushes that the markdown rendering helpers read,
 * so body text, headers, code, tables and inline widgets draw from one palette. The opaque brushes
 * are built once as static fields and frozen by the two factory helpers, which makes them
 * read-only and shareable across threads.
 */
using System.Windows;
using System.Windows.Media;

namespace BrasaVan.AI.UI.Helpers;

/// <summary>
/// Shared typography + palette reference for the markdown rendering helpers —
/// centralized so <see cref="MarkdownBlockBuilder"/>, <see cref="MarkdownTableBuilder"/>,
/// and <see cref="InlineWidgetDetector"/> cannot drift apart.
/// </summary>
internal static class MarkdownTheme
{
    // Reading size for body/table/header rows (LogicCore: theme.textSize).
    internal const double BodySize = 13;

    /// <summary>
    /// Builds an opaque brush from byte channels and freezes it.
    /// </summary>
    internal static SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Parses strings such as "#2D9A63" through WPF's ColorConverter, which throws on text it
    /// cannot parse; each call allocates a new frozen brush.
    /// </summary>
    internal static Brush BrushFromHex(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// WPF tries the listed families in order for each character, so emoji and symbols fall through
    /// to the later fonts.
    /// </summary>
    internal static readonly FontFamily BodyFont =
        new("Segoe UI, Segoe UI Emoji, Segoe UI Symbol");

    internal static readonly FontFamily MonoFont =
        new("Cascadia Code, Consolas");

    internal static readonly Brush TextBrush = Frozen(0xE2, 0xE8, 0xF0);
    internal static readonly Brush MutedBrush = Frozen(0x94, 0xA3, 0xB8);
    internal static readonly Brush AccentBrush = Frozen(0x60, 0xA5, 0xFA);
    internal static readonly Brush H1Brush = Frozen(0xF1, 0xF5, 0xF9);
    internal static readonly Brush H2Brush = Frozen(0xE2, 0xE8, 0xF0);
    internal static readonly Brush H3Brush = Frozen(0xCB, 0xD5, 0xE1);
    internal static readonly Brush InlineCodeBrush = Frozen(0x7D, 0xD3, 0xFC);
    internal static readonly Brush CodeBrush = Frozen(0x86, 0xEF, 0xAC);
    internal static readonly Brush RuleBrush = Frozen(0x2D, 0x3F, 0x55);
    internal static readonly Brush GridBrush = Frozen(0x33, 0x41, 0x55);
    internal static readonly Brush HeaderBgBrush = Frozen(0x1A, 0x27, 0x44);
    internal static readonly Brush HeaderRuleBrush = Frozen(0x25, 0x63, 0xEB);
    internal static readonly Brush CodeBgBrush = Frozen(0x13, 0x1E, 0x2E);
    /// <summary>
    /// Alpha 0x0A over white gives a faint light tint, unlike the opaque brushes above.
    /// </summary>
    internal static readonly Brush ZebraBrush = new SolidColorBrush(Color.FromArgb(0x0A, 0xFF, 0xFF, 0xFF));
}
