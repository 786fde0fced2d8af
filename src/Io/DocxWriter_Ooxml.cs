using System.IO.Packaging;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using WelveTra.Core.Model;
using Wordprocessing = DocumentFormat.OpenXml.Wordprocessing;

namespace WelveTra.Core.Io;

// Trợ giúp ghi OOXML cho DocxWriter: khai báo namespace, styles và fragment XML.
public sealed partial class DocxWriter
{
    private const string RelationshipsNamespace =
        "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    /// <summary>Prefix mà fragment khai báo lại trên phần tử gốc; được gỡ để dùng khai báo của part.</summary>
    private static readonly string[] RootPrefixes = ["w", "r"];
    /// <summary>Khai báo namespace cho fragment hình mới dựng trong <c>CreatePicture</c>.</summary>
    private const string PictureNamespaces =
        "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" " +
        "xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\" " +
        "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" " +
        "xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\" " +
        "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"";

    /// <summary>
    /// Yields the raw XML of every preserved element or seeded picture in the tree, nested ones
    /// included, so callers can scan ids in content that is not modeled.
    /// </summary>
    internal static IEnumerable<string> LiveXml(IEnumerable<Block> blocks)
    {
        foreach (var block in BlockTree.Descendants(blocks))
        {
            if (block is PreservedBlock pb) { yield return pb.OuterXml; continue; }
            if (block is not Model.Paragraph p) continue;
            foreach (var inline in p.Inlines)
                if (inline is PreservedInline pi) yield return pi.OuterXml;
                else if (inline is Model.Picture { OuterXml: { } xml }) yield return xml;
        }
    }

    private static void WriteStyles(MainDocumentPart main, StyleSheet sheet)
    {
        // Mặc định toàn văn bản: định dạng run/đoạn mặc định và ngôn ngữ.
        var defRpr = new RunPropertiesBaseStyle();
        OoxmlFormat.PatchRun(defRpr, RunFormat.Empty, sheet.DefaultRunFormat);
        // Language defaults are added only in newly created packages; a seeded package keeps its
        // own styles part untouched.
        OoxmlFormat.Add(defRpr, new Languages { Val = "vi-VN", EastAsia = "en-US", Bidi = "ar-SA" });
        var defPpr = new ParagraphPropertiesBaseStyle();
        OoxmlFormat.PatchParagraph(defPpr, ParagraphFormat.Empty, sheet.DefaultParagraphFormat);
        Styles styles = new(new DocDefaults(
            new RunPropertiesDefault(defRpr),
            new ParagraphPropertiesDefault(defPpr)
        ));

        foreach (var style in sheet.Styles.Values)
        {
            var s = new Wordprocessing.Style { StyleId = style.Id };
            s.Type = style.Type switch
            {
                StyleType.Character => StyleValues.Character,
                StyleType.Table => StyleValues.Table,
                StyleType.Numbering => StyleValues.Numbering,
                _ => StyleValues.Paragraph
            };
            // Only the style matching DefaultParagraphStyleId gets w:default; false is written as
            // absent, not as "0".
            s.Default = style.Id == sheet.DefaultParagraphStyleId ? true : null;
            s.Append(new StyleName { Val = style.Name ?? style.Id });
            if (style.BasedOn is { } basedOn) s.Append(new BasedOn { Val = basedOn });
            if (style.NextStyleId is { } next) s.Append(new NextParagraphStyle { Val = next });
            if (style.IsPrimary) s.Append(new PrimaryStyle());

            var ppr = new StyleParagraphProperties();
            OoxmlFormat.PatchParagraph(ppr, ParagraphFormat.Empty, style.ParagraphFormat);
            if (style.OutlineLevel is { } outline)
            {
                // A style with an outline level also keeps its paragraph with the next one, so a
                // heading does not end up alone at the bottom of a page.
                OoxmlFormat.Add(ppr, new KeepNext());
                OoxmlFormat.Add(ppr, new OutlineLevel { Val = outline });
            }
            if (ppr.HasChildren) s.Append(ppr);
            var rpr = new StyleRunProperties();
            OoxmlFormat.PatchRun(rpr, RunFormat.Empty, style.RunFormat);
            if (rpr.HasChildren) s.Append(rpr);
            styles.Append(s);
        }
        main.AddNewPart<StyleDefinitionsPart>().Styles = styles;
        styles.Save();
    }

    /// <summary>Dựng các phần tử từ fragment XML bằng cách gán InnerXml cho một phần tử chứa, rồi tách
    /// chúng ra khỏi phần tử chứa đó.</summary>
    private static List<OpenXmlElement> ParseFragment<TContainer>(string xml) where TContainer : OpenXmlCompositeElement, new()
    {
        // Setting InnerXml on a typed container parses the children as that container's schema
        // types, such as runs inside a paragraph or blocks inside a body.
        var holder = new TContainer { InnerXml = xml };
        var list = holder.ChildElements.ToList();
        // Each child is detached so it can be appended under a new parent; an element that still
        // has a parent cannot be appended elsewhere.
        foreach (var child in list) Bare(child).Remove();
        return list;
    }

    /// <summary>Gỡ các khai báo lại prefix gốc (w, r) trên phần tử để dùng khai báo của part.</summary>
    private static T Bare<T>(T el) where T : OpenXmlElement
    {
        foreach (var prefix in RootPrefixes)
            if (el.NamespaceDeclarations.Any(d => d.Key == prefix))
                el.RemoveNamespaceDeclaration(prefix);
        return el;
    }
}
