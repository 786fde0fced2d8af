/*
 * Formats combine through Overlay: each property comes from the top format when it states a value
 * and from this one otherwise, so null means unstated rather than off.
 */
namespace WelveTra.Core.Model;

/// <summary>Character formatting on a run; each value is null where the run does not state it.
/// Colours are <c>RRGGBB</c> in hex.</summary>
public sealed record RunFormat
{
    /// <summary>
    /// Empty states nothing, so overlaying it onto a format gives an equal copy, and overlaying a
    /// format onto it gives that format's values.
    /// </summary>
    public static readonly RunFormat Empty = new();

    /// <summary>
    /// An explicit false survives Overlay, since only null falls through: top Bold false over Bold
    /// true gives false.
    /// </summary>
    public bool? Bold { get; init; }
    public bool? Italic { get; init; }
    public bool? Underline { get; init; }
    public string? UnderlineStyle { get; init; }
    public bool? Strike { get; init; }
    public bool? DoubleStrike { get; init; }
    public bool? Caps { get; init; }
    public bool? SmallCaps { get; init; }
    public bool? Hidden { get; init; }
    public string? FontFamily { get; init; }
    /// <summary>
    /// Size is in half points, so 24 means 12 point.
    /// </summary>
    public int? FontSizeHalfPoints { get; init; }
    public string? Color { get; init; }
    public string? Highlight { get; init; }
    public string? Shading { get; init; }
    public VerticalPosition? VerticalPosition { get; init; }

    /// <summary>This format with <paramref name="top"/>'s values winning wherever it stated one.</summary>
    public RunFormat Overlay(RunFormat top) => new()
    {
        Bold = top.Bold ?? Bold,
        Italic = top.Italic ?? Italic,
        Underline = top.Underline ?? Underline,
        UnderlineStyle = top.UnderlineStyle ?? UnderlineStyle,
        Strike = top.Strike ?? Strike,
        DoubleStrike = top.DoubleStrike ?? DoubleStrike,
        Caps = top.Caps ?? Caps,
        SmallCaps = top.SmallCaps ?? SmallCaps,
        Hidden = top.Hidden ?? Hidden,
        FontFamily = top.FontFamily ?? FontFamily,
        FontSizeHalfPoints = top.FontSizeHalfPoints ?? FontSizeHalfPoints,
        Color = top.Color ?? Color,
        Highlight = top.Highlight ?? Highlight,
        Shading = top.Shading ?? Shading,
        VerticalPosition = top.VerticalPosition ?? VerticalPosition,
    };
}
