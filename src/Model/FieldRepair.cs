using System.Text.RegularExpressions;

namespace WelveTra.Core.Model;

/// <summary>Removes field pieces that do not pair up: instruction text outside a field still
/// awaiting its instruction, separators and ends without a matching begin, and fields left open
/// at the end of the document.</summary>
public static partial class FieldRepair
{
    [GeneratedRegex("fldCharType=\"(begin|separate|end)\"")]
    private static partial Regex CharType();

    /// <summary>Removes the unpaired instrText runs and fldChar frames from the document and
    /// returns how many it removed.</summary>
    public static int Repair(TextDocument doc)
    {
        // Compares by reference, so two equal-looking pieces are kept or removed separately.
        var unpaired = new HashSet<Inline>(ReferenceEqualityComparer.Instance);
        // One entry per open field, innermost on top; Separated turns true once its separate is seen
        // and later instrText is left out.
        var open = new Stack<(List<Inline> Frame, bool Separated)>();
        // Walks all paragraphs as one stream, so a field may begin in one paragraph and end in
        // another.
        foreach (var inline in BlockTree.Paragraphs(doc.Blocks).SelectMany(p => p.Inlines))
            if (inline is PreservedInline { Kind: "instrText" })
            {
                // Instruction text with no open field, or after the separate, is marked for
                // removal.
                if (open.Count == 0 || open.Peek().Separated) unpaired.Add(inline);
                else open.Peek().Frame.Add(inline);
            }
            else if (inline is PreservedInline { Kind: "fldChar" } frame)
            {
                // A fldChar with no matching type gives an empty string, matches no case and is
                // kept.
                var charType = CharType().Match(frame.OuterXml).Groups[1].Value;
                switch (charType)
                {
                    case "begin":
                        open.Push((new List<Inline> { frame }, false));
                        break;
                    // Only the first separate of a field counts; a second one is removed below.
                    case "separate" when open.Count > 0 && !open.Peek().Separated:
                        var found = open.Pop().Frame;
                        found.Add(frame);
                        open.Push((found, true));
                        break;
                    case "separate":
                        unpaired.Add(frame);
                        break;
                    case "end" when open.Count == 0:
                        unpaired.Add(frame);
                        break;
                    case "end":
                        // A complete field is dropped from tracking and none of its pieces are
                        // removed.
                        open.Pop();
                        break;
                }
            }
        // Fields never closed lose their begin, their instrText and any separate.
        foreach (var found in open) unpaired.UnionWith(found.Frame);
        // With nothing to remove, the paragraphs are left untouched.
        if (unpaired.Count == 0) return 0;
        foreach (var paragraph in BlockTree.Paragraphs(doc.Blocks))
            paragraph.Inlines.RemoveAll(unpaired.Contains);
        // The count is of distinct pieces, so it is also how many inlines were removed.
        return unpaired.Count;
    }
}
