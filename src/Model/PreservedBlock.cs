namespace WelveTra.Core.Model;

/// <summary>Block-level content we do not parse, kept as its own XML to be put back on save.
/// The block-level counterpart of <see cref="PreservedInline"/>.</summary>
public sealed class PreservedBlock(string kind, string outerXml, bool isVisible) : Block
{
    public string Kind      { get; } = kind;
    public string OuterXml  { get; } = outerXml;
    /// <summary>
    /// Carried as given and put back with the block on save.
    /// </summary>
    public bool IsVisible { get; } = isVisible;
}
