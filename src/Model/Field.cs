namespace WelveTra.Core.Model;

/// <summary>A Word field, by its code. Its result text is "1" unless given.</summary>
public sealed class Field : Inline
{
    public required string Code { get; init; }
    /// <summary>
    /// Code is required, but an empty string still passes.
    /// </summary>
    public string ResultText { get; init; } = "1";
    public RunFormat Format { get; init; } = RunFormat.Empty;
}
