/*
 * A text run whose settable text defaults to empty, with optional style, link, properties XML and
 * field code.
 */
namespace WelveTra.Core.Model;

public sealed class Run : Inline
{
    public string Text { get; set; } = "";
    public RunFormat Format { get; set; } = RunFormat.Empty;
    public string? StyleId { get; set; }
    public Hyperlink? Link { get; set; }
    public string? PropertiesXml { get; set; }
    public string? FieldCode { get; set; }
}
