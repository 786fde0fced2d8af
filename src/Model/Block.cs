namespace WelveTra.Core.Model;

/// <summary>Body-level content: a paragraph, a table, or something we do not parse and keep
/// as XML.</summary>
public abstract class Block;
