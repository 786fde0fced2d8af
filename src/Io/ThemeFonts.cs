using DocumentFormat.OpenXml.Packaging;

namespace WelveTra.Core.Io;

/// <summary>
/// The document theme's font scheme, used to resolve the theme-font pointers of run fonts (minorHAnsi, majorEastAsia,
/// ...). Without this, a document whose default run font is a major/minor pointer reads back as no font at all.
/// </summary>
internal sealed record ThemeFonts(string? Major, string? Minor)
{
    /// <summary>
    /// Resolving against None always yields null, because both names are null.
    /// </summary>
    public static readonly ThemeFonts None = new(null, null);

    public static ThemeFonts From(MainDocumentPart main)
    {
        var scheme = main.ThemePart?.Theme?.ThemeElements?.FontScheme;
        return new ThemeFonts(scheme?.MajorFont?.LatinFont?.Typeface?.Value, scheme?.MinorFont?.LatinFont?.Typeface?.Value);
    }

    /// <summary>
    /// Only the major/minor prefix matters, so minorHAnsi and minorEastAsia both resolve to the
    /// Latin minor typeface; any other value yields null.
    /// </summary>
    public string? Resolve(string? themeFont) => themeFont switch
    {
        null => null,
        _ when themeFont.StartsWith("major", StringComparison.Ordinal) => Major,
        _ when themeFont.StartsWith("minor", StringComparison.Ordinal) => Minor,
        _ => null,
    };
}
