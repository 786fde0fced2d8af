namespace WelveTra.Core.Model;

/// <summary>A hyperlink: a web address or an anchor.</summary>
public sealed record Hyperlink(string? Url, string? Anchor);
