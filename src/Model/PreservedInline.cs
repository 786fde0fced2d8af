namespace WelveTra.Core.Model;

/// <summary>Run-level content that we do not parse, kept as its own XML to be put back on save.</summary>
public sealed class PreservedInline(string kind, string outerXml, bool isVisible) : Inline
{
    /// <summary>What it is, such as "fldChar" or "instrText".</summary>
    public string Kind     { get; } = kind;
    /// <summary>
    /// Written back as it is, so it must stay well-formed XML on its own.
    /// </summary>
    public string OuterXml { get; } = outerXml;

    /// <summary>Whether the piece carries text of its own.</summary>
    public bool IsVisible { get; } = isVisible;
}
