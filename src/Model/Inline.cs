namespace WelveTra.Core.Model;

/// <summary>Run-level content: text, a field, a break, a symbol, a picture, or something we
/// do not parse and keep as XML.</summary>
public abstract class Inline;
