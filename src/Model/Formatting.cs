namespace WelveTra.Core.Model;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The direct formatting carried by a table region: paragraph and run formatting, plus shading and borders.
/// </summary>
public sealed record TableRegionFormat
{
    /// <summary>
    /// Empty rather than null, so Overlay can merge the paragraph formats of both sides without a
    /// null check.
    /// </summary>
    public ParagraphFormat ParagraphFormat { get; init; } = ParagraphFormat.Empty;

    public RunFormat RunFormat { get; init; } = RunFormat.Empty;

    /// <summary>
    /// Fill colour of the cells in the region, hex sRGB.
    /// </summary>
    public string? Shading { get; init; }

    /// <summary>
    /// Border lines of the cells in the region.
    /// </summary>
    public BorderSet? Borders { get; init; }
    /// <summary>
    /// Returns this overlaid with <paramref name="top"/>: the other wins wherever it says anything.
    /// </summary>
    public TableRegionFormat Overlay(TableRegionFormat? top) => top is null ? this : new TableRegionFormat
    {
        ParagraphFormat = ParagraphFormat.Overlay(top.ParagraphFormat),
        RunFormat = RunFormat.Overlay(top.RunFormat),
        Shading = top.Shading ?? Shading,
        Borders = Borders is null ? top.Borders : Borders.Overlay(top.Borders),
    };

    public static readonly TableRegionFormat Empty = new();
}

/// <summary>
/// What a table style says about a table: its regions and the cell padding it sets. Overlaying lets the top
/// style's cell margins and region formats win wherever they say something.
/// </summary>
public sealed record TableStyleFormat
{
    public static readonly TableStyleFormat Empty = new();

    public CellMargins? CellMargins { get; init; }

    public IReadOnlyDictionary<TableRegion, TableRegionFormat> Regions { get; init; } = new Dictionary<TableRegion, TableRegionFormat>();

    /// <summary>
    /// A region the style never mentions reads as the empty format, so callers can overlay it
    /// without checking first.
    /// </summary>
    public TableRegionFormat Region(TableRegion region) => Regions.GetValueOrDefault(region) ?? TableRegionFormat.Empty;

    public TableStyleFormat Overlay(TableStyleFormat? top)
    {
        if (top is null)
        {
            return this;
        }

        // Copied so that this format's own region map is left unchanged by the merge.
        var regions = new Dictionary<TableRegion, TableRegionFormat>(Regions);
        foreach (var (region, format) in top.Regions)
        {
            // A region both sides name is merged, with the top's settings winning. A region only
            // the top names is taken as it is, and one only this side names keeps its format.
            regions[region] = regions.TryGetValue(region, out var below) ? below.Overlay(format) : format;
        }

        return new TableStyleFormat
        {
            CellMargins = CellMargins is null ? top.CellMargins : CellMargins.Overlay(top.CellMargins),
            Regions = regions,
        };
    }
}

public sealed class StyleSheet
{
    /// <summary>
    /// Style ids are matched case-sensitively, so "Heading1" and "heading1" are different styles.
    /// </summary>
    public Dictionary<string, Style> Styles { get; } = new(StringComparer.Ordinal);

    public string? DefaultParagraphStyleId { get; set; }

    public string? DefaultTableStyleId { get; set; }

    /// <summary>The document defaults every style and run resolves against, seeded from <c>docDefaults</c> (ECMA-376
    /// 17.7.5.5) - the base under every named style's own properties.</summary>
    public RunFormat DefaultRunFormat { get; set; } = RunFormat.Empty;

    public ParagraphFormat DefaultParagraphFormat { get; set; } = ParagraphFormat.Empty;

    /// <summary>
    /// Resolves the run formatting of a run: document defaults, the table style's base, the paragraph style chain,
    /// the character style chain and finally the run's direct formatting.
    /// </summary>
    public RunFormat ResolveRunFormat(string? paragraphStyleId, string? runStyleId, RunFormat direct, RunFormat? tableBase = null)
    {
        // Overlays run from lowest to highest priority, and each later step wins wherever it sets
        // something.
        var run = DefaultRunFormat;
        var paragraphStyle = paragraphStyleId ?? DefaultParagraphStyleId;
        // When the paragraph names or falls back to the default paragraph style, the table base is
        // applied after that style chain instead of before it. The table's formatting then beats
        // the default style but not a named one.
        var usesDefaultStyle = tableBase is not null && paragraphStyle == DefaultParagraphStyleId;
        if (tableBase is not null && !usesDefaultStyle)
        {
            run = run.Overlay(tableBase);
        }

        foreach (var style in Chain(paragraphStyle))
        {
            run = run.Overlay(style.RunFormat);
        }

        // The table's formatting goes below a named paragraph style, but above the default paragraph style.
        if (usesDefaultStyle)
        {
            run = run.Overlay(tableBase);
        }

        // A null or unknown character style id gives an empty chain and adds nothing.
        foreach (var style in Chain(runStyleId))
        {
            run = run.Overlay(style.RunFormat);
        }

        // Direct formatting is applied last, so it wins over every style.
        return run.Overlay(direct);
    }

    /// <summary>
    /// Resolves the paragraph formatting of a paragraph: document defaults, the table style's base, the paragraph
    /// style chain and finally the paragraph's direct formatting.
    /// </summary>
    public ParagraphFormat ResolveParagraphFormat(string? paragraphStyleId, ParagraphFormat direct, ParagraphFormat? tableBase = null)
    {
        var result = DefaultParagraphFormat;
        var paragraphStyle = paragraphStyleId ?? DefaultParagraphStyleId;
        var usesDefaultStyle = tableBase is not null && paragraphStyle == DefaultParagraphStyleId;
        if (tableBase is not null && !usesDefaultStyle)
        {
            result = result.Overlay(tableBase);
        }

        foreach (var style in Chain(paragraphStyle))
        {
            result = result.Overlay(style.ParagraphFormat);
        }

        if (usesDefaultStyle)
        {
            result = result.Overlay(tableBase);
        }

        return result.Overlay(direct);
    }

    /// <summary>
    /// The table style a table's step is taken from: every style the id chain reaches that is a table style, later ones shadowing earlier ones,
    /// each of its regional overrides collected per region.
    /// </summary>
    public TableStyleFormat ResolveTableStyle(string? tableStyleId)
    {
        var result = TableStyleFormat.Empty;
        // Without an id the document's default table style is used. If that is null too, the
        // result stays empty.
        foreach (var style in Chain(tableStyleId ?? DefaultTableStyleId))
        {
            // Styles of other types in the base chain are skipped, so they add nothing to the
            // table.
            if (style.Type != StyleType.Table)
            {
                continue;
            }

            // A table style's own run and paragraph formatting is its whole-table step; the style's regions overlay it.
            var whole = new TableRegionFormat { ParagraphFormat = style.ParagraphFormat, RunFormat = style.RunFormat };
            // Each table style's whole-table step goes in before its regions. That style's own
            // WholeTable region then overrides its plain run and paragraph formatting, and a
            // derived style overrides its base.
            result = result.Overlay(new TableStyleFormat { Regions = new Dictionary<TableRegion, TableRegionFormat> { [TableRegion.WholeTable] = whole } });
            result = result.Overlay(style.Table);
        }

        return result;
    }

    /// <summary>
    /// Outline level of a style: the nearest that names one in its base chain, taken first from the style's own
    /// outline level, then from a "heading N" style name.
    /// </summary>
    public int? OutlineLevel(string? paragraphStyleId)
    {
        // Chain lists the root style first, so it is reversed to look at the paragraph's own style
        // before its bases. The first level found wins.
        foreach (var style in this.Chain(paragraphStyleId ?? this.DefaultParagraphStyleId).AsEnumerable().Reverse())
        {
            if (style.OutlineLevel is { } level)
            {
                return level;
            }

            // The name is checked case-insensitively, and the number is read after the eight
            // characters of "heading ". "heading 3" gives level 2, and numbers outside 1..9 are
            // ignored.
            if (style.Name is not null && style.Name.StartsWith("heading ", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(style.Name.AsSpan(8), out var heading) && heading is >= 1 and <= 9)
            {
                return heading - 1;
            }
        }

        return null;
    }

    /// <summary>
    /// The list a paragraph belongs to, carried by the nearest style of its chain's own (17.9.28).
    /// </summary>
    public ListReference? ResolveList(string? paragraphStyleId) =>
        this.Chain(paragraphStyleId ?? this.DefaultParagraphStyleId).LastOrDefault(s => s.List is not null)?.List;

    /// <summary>
    /// Returns the style and its BasedOn ancestors, root first and the given style last. A null or
    /// unknown id gives an empty list, and an unknown BasedOn ends the chain there.
    /// </summary>
    private List<Style> Chain(string? styleId)
    {
        var chain = new List<Style>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // The seen set stops a BasedOn loop: reaching a style already visited ends the walk
        // instead of repeating forever.
        while (styleId is not null && seen.Add(styleId) && this.Styles.TryGetValue(styleId, out var style))
        {
            chain.Add(style);
            styleId = style.BasedOn;
        }

        // Root first, so overlaying in list order lets a derived style win over its base.
        chain.Reverse();
        return chain;
    }
}

/// <summary>
/// The glyph each of a symbol font's character codes serves in place of the code, for runs naming one (17.3.2.26): the faces
/// reserve the range 0xF000..0xF0FF, and a code in them answers to the low byte - <c>wingdings</c> 0xF0FC is at code 0xFC.
/// Ligatures the renderer would join are emitted on their own, so the table answers a single character.
/// </summary>
public static class SymbolFonts
{
    private static readonly Dictionary<int, string> Symbol = Table(
        Run(32, " !∀#∃%&∋()∗+,−./0123456789:;<=>?≅ΑΒΧΔΕΦΓΗΙϑΚΛΜΝΟΠΘΡΣΤΥςΩΞΨΖ[∴]⊥_‾αβχδεφγηιϕκλμνοπθρστυϖωξψζ{|}∼"),
        Run(0xA0, "€ϒ′≤⁄∞ƒ♣♦♥♠↔←↑→↓°±″≥×∝∂•÷≠≡≈…⏐⎯↵ℵℑℜ℘⊗⊕∅∩∪⊃⊇⊄⊂⊆∈∉∠∇®©™∏√⋅¬∧∨⇔⇐⇑⇒⇓◊〈®©™∑"),
        Run(0xF1, "〉∫"));

    private static readonly Dictionary<int, string> Wingdings = Table(
        Run(0x21, "✏✂✁"), Run(0x28, "☎✆✉"), Run(0x36, "⌛⌨"), Run(0x3E, "✇✍"),
        Run(0x45, "☜☞☝☟"), Run(0x51, "✈☼"), Run(0x58, "✠✡☪☯ॐ☸♈♉♊♋♌♍♎♏♐♑♒♓"),
        Run(0x6C, "●❍■□"), Run(0x71, "❑❒⬧⧫◆❖⬥⌧"), Run(0x9E, "·•▪○"),
        Run(0xA4, "◉◎"), Run(0xA7, "▪◻"), Run(0xAA, "✦★"), Run(0xEF, "⇦⇨⇧⇩"), Run(0xFB, "✗✓☒☑"),
        [new(0x41, "✌"), new(0x4A, "☺"), new(0x4C, "☹"), new(0x4E, "☠"), new(0x54, "❄"),
        new(0x56, "✞"), new(0x7A, "⌘"), new(0xD8, "➢"), new(0xE8, "➔")]);

    private static readonly Dictionary<int, string> Wingdings2 = Table(
        Run(0x4F, "✗✓☒☑☒☒"),
        [new(0x9E, "·"), new(0x9F, "•"), new(0xA3, "☐")]);

    public static string? ToUnicode(string? font, int code)
    {
        // Symbol fonts are often addressed through the private-use range 0xF000..0xF0FF; fold such codes onto the font's own.
        if (code is >= 0xF000 and <= 0xF0FF)
        {
            code -= 0xF000;
        }

        // An unrecognised font, or a code missing from the font's table, gives null.
        return TableFor(font) is { } table && table.TryGetValue(code, out var glyph) ? glyph : null;
    }

    public static bool IsSymbolFont(string? font) => TableFor(font) is not null;

    /// <summary>
    /// Font names are matched after trimming and lower-casing, so " Wingdings " finds the same
    /// table. A null font finds none.
    /// </summary>
    private static Dictionary<int, string>? TableFor(string? font) => font?.Trim().ToLowerInvariant() switch
    {
        "symbol" => Symbol,
        "wingdings" => Wingdings,
        "wingdings 2" => Wingdings2,
        _ => null,
    };

    // Numbers each character of the string consecutively, starting at the given code.
    private static IEnumerable<KeyValuePair<int, string>> Run(int start, string chars)
    {
        var i = start;
        // Each rune takes one code, so a character outside the Basic Multilingual Plane still
        // advances the code by only one.
        foreach (var character in chars.EnumerateRunes())
        {
            yield return new(i++, character.ToString());
        }
    }

    private static Dictionary<int, string> Table(params IEnumerable<KeyValuePair<int, string>>[] parts)
    {
        var table = new Dictionary<int, string>();
        foreach (var part in parts)
        {
            foreach (var (code, glyph) in part)
            {
                // A code set by a later part overwrites the same code set by an earlier part.
                table[code] = glyph;
            }
        }

        return table;
    }
}
