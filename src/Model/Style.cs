/*
 * Holds one style definition whose values are fixed once object initialization ends; the compiler
 * rejects any construction that omits Id or Type.
 */
namespace WelveTra.Core.Model;

public sealed class Style
{
    public required string Id { get; init; }

    public required StyleType Type { get; init; }

    public string? Name { get; init; }

    public string? BasedOn { get; init; }

    public string? NextStyleId { get; init; }

    /// <summary>
    /// Falls back to ParagraphFormat.Empty, as RunFormat below does to RunFormat.Empty, when an
    /// initializer leaves it out.
    /// </summary>
    public ParagraphFormat ParagraphFormat { get; init; } = ParagraphFormat.Empty;

    public RunFormat RunFormat { get; init; } = RunFormat.Empty;
    
    public ListReference? List { get; init; }

    public int? OutlineLevel { get; init; }

    public bool IsPrimary { get; init; }

    /// <summary>Table style definition, when the style type is table.</summary>
    public TableStyleFormat? Table { get; init; }
}
