namespace WelveTra.Core.Model;

/// <summary>A symbol glyph (<c>w:sym</c>): its font and character code, with the run's style and
/// formatting, and its source XML to be written back.</summary>
public sealed class Symbol : Inline
{
    public required string Font { get; init; }
    public required int Code { get; init; }
    public string? StyleId { get; init; }
    public RunFormat Format { get; init; } = RunFormat.Empty;
    /// <summary>
    /// Required, so a symbol always has XML to write back, unlike a picture.
    /// </summary>
    public required string OuterXml { get; init; }
}
