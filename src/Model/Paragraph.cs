/*
 * A paragraph holds its format, optional style, list reference and raw section and property XML
 * beside an ordered, mutable list of inlines, which Text flattens into one string.
 */
using System.Text;

namespace WelveTra.Core.Model;

public sealed class Paragraph : Block
{
    public ParagraphFormat Format { get; set; } = ParagraphFormat.Empty;
    public string? StyleId { get; set; }
    public ListReference? List { get; set; }
    public List<Inline> Inlines { get; } = [];
    public string? SectionPropertiesXml { get; set; }
    public string? PropertiesXml { get; set; }

    /// <summary>The text of all the runs, in order; breaks as newlines.</summary>
    public string Text
    {
        get
        {
            var text = new StringBuilder();
            foreach (var inline in Inlines)
                switch (inline)
                {
                    case Run r:   text.Append(r.Text); break;
                    // Only runs and breaks add text; every other inline, such as a field or
                    // picture, adds nothing.
                    case Break _: text.Append('\n');   break;
                }
            return text.ToString();
        }
    }
}
