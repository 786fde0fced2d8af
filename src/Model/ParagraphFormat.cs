namespace WelveTra.Core.Model;

/// <summary>Paragraph formatting; each value is null where the paragraph does not state it.
/// Distances are in twips.</summary>
public sealed record ParagraphFormat
{
    /// <summary>
    /// Shared instance; records are immutable, so sharing it is fine.
    /// </summary>
    public static readonly ParagraphFormat Empty = new();

    public ParagraphAlignment? Alignment { get; init; }
    public int? SpacingBeforeTwips { get; init; }
    public int? SpacingAfterTwips { get; init; }
    /// <summary>
    /// Twips for an exact or at-least rule, 240ths of a line for auto.
    /// </summary>
    public int? LineSpacing { get; init; }
    public LineSpacingRule? LineRule { get; init; }
    public int? IndentLeftTwips { get; init; }
    public int? IndentRightTwips { get; init; }
    /// <summary>
    /// Negative for a hanging indent.
    /// </summary>
    public int? FirstLineIndentTwips { get; init; }
    public BorderSet? Borders { get; init; }
    public string? Shading { get; init; }
    public bool? KeepNext { get; init; }
    public bool? KeepLines { get; init; }
    public bool? PageBreakBefore { get; init; }
    public TabSet? Tabs { get; init; }

    /// <summary>This format with <paramref name="top"/>'s values winning wherever it stated one;
    /// borders and tab stops are laid over each other, not replaced.</summary>
    public ParagraphFormat Overlay(ParagraphFormat top) => new()
    {
        Alignment = top.Alignment ?? Alignment,
        SpacingBeforeTwips = top.SpacingBeforeTwips ?? SpacingBeforeTwips,
        SpacingAfterTwips = top.SpacingAfterTwips ?? SpacingAfterTwips,
        LineSpacing = top.LineSpacing ?? LineSpacing,
        LineRule = top.LineRule ?? LineRule,
        IndentLeftTwips = top.IndentLeftTwips ?? IndentLeftTwips,
        IndentRightTwips = top.IndentRightTwips ?? IndentRightTwips,
        FirstLineIndentTwips = top.FirstLineIndentTwips ?? FirstLineIndentTwips,
        Borders = Borders is null ? top.Borders : Borders.Overlay(top.Borders),
        Shading = top.Shading ?? Shading,
        KeepNext = top.KeepNext ?? KeepNext,
        KeepLines = top.KeepLines ?? KeepLines,
        PageBreakBefore = top.PageBreakBefore ?? PageBreakBefore,
        Tabs = Tabs is null || top.Tabs is null ? top.Tabs ?? Tabs : Tabs.Overlay(top.Tabs),
    };
}
