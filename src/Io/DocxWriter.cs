using System.Globalization;
using System.IO.Packaging;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using WelveTra.Core.Model;
using Wordprocessing = DocumentFormat.OpenXml.Wordprocessing;
using CellMerge = WelveTra.Core.Model.CellMerge;
using TableLayout = DocumentFormat.OpenXml.Wordprocessing.TableLayout;
using TableLook = DocumentFormat.OpenXml.Wordprocessing.TableLook;

namespace WelveTra.Core.Io;

/// <summary>
/// Ghi <see cref="TextDocument"/> trở lại thành .docx. Khi lưu bản đã mở, gói gốc (SourcePackage)
/// được dùng làm nền: thân văn bản được ghi lại từ mô hình, còn các phần tử giữ nguyên được dựng lại
/// từ fragment XML gốc.
/// </summary>
public sealed partial class DocxWriter
{
    private readonly MainDocumentPart _main;
    private readonly ThemeFonts _theme;
    private uint _drawingId; // id docPr lớn nhất đã cấp cho hình
    // The part whose blocks are being written, the main part or a header or footer part: new links
    // and pictures get their relationships there.
    private OpenXmlPart _part;

    private DocxWriter(MainDocumentPart main)
    {
        _main = main;
        _part = main;
        _theme = ThemeFonts.From(main);
    }

    /// <summary>Lưu <paramref name="doc"/> ra <paramref name="path"/> bằng ghi tạm + thay nguyên tử.
    /// Chỉ khi ghi thành công mới đồng bộ gói lưu kèm về doc để lưu lần sau đi nhánh seed.</summary>
    public static void Save(TextDocument doc, string path)
    {
        var bytes = Write(doc);
        var full = Path.GetFullPath(path);
        // The temporary file sits beside the target so the final move or replace stays on one
        // volume; the leading dot and random name keep parallel saves from colliding.
        var temp = Path.Combine(Path.GetDirectoryName(full)!, $".{Path.GetFileName(full)}.{Guid.NewGuid():N}.tmp");
        File.WriteAllBytes(temp, bytes);
        try
        {
            // File.Replace needs an existing target, so a first save moves the temporary file
            // instead; where Replace is unsupported, the copy overwrites in place and loses
            // atomicity.
            if (!File.Exists(full))
                File.Move(temp, full);
            else
                try { File.Replace(temp, full, destinationBackupFileName: null); }
                catch (PlatformNotSupportedException) { File.Copy(temp, full, overwrite: true); }
        }
        finally
        {
            // Runs on success and failure, so no temporary file is left behind; after a successful
            // move it no longer exists and nothing is deleted.
            if (File.Exists(temp)) File.Delete(temp);
        }
        // Set only after the file is written, so a failed save leaves the previous seed package in
        // place for the next attempt.
        doc.SourcePackage = bytes;
    }

    /// <summary>
    /// Ghi <paramref name="doc"/> thành mảng byte .docx: dùng gói gốc làm nền nếu có, ngược lại tạo
    /// gói mới kèm phần styles.
    /// </summary>
    public static byte[] Write(TextDocument doc)
    {
        var ms = new MemoryStream();
        if (doc.SourcePackage is { } source)
        {
            // The seed bytes are copied into a writable stream so the original array is never
            // modified when the package is edited.
            ms.Write(source);
            ms.Position = 0;
            using var word = WordprocessingDocument.Open(ms, isEditable: true);
            var main = word.MainDocumentPart ?? throw new InvalidOperationException("Gói gốc không có phần tài liệu chính.");
            new DocxWriter(main).WriteBody(doc);
            word.PackageProperties.Modified = DateTime.UtcNow;
        }
        else
        {
            using var word = WordprocessingDocument.Create(ms, WordprocessingDocumentType.Document);
            var main = word.AddMainDocumentPart();
            main.Document = new Document(new Body());
            WriteStyles(main, doc.Styles);
            new DocxWriter(main).WriteBody(doc);
            word.PackageProperties.Created = word.PackageProperties.Modified = DateTime.UtcNow;
        }
        // ToArray runs after the using block disposes the package, which flushes all parts into
        // the stream; reading earlier would give an incomplete file.
        return ms.ToArray();
    }

    private void WriteBody(TextDocument doc)
    {
        var document = _main.Document ??= new Document();
        var body = document.Body ?? (document.Body = new Body());
        // The body is rebuilt entirely from the model, so any element the model does not hold (as
        // a block or preserved fragment) is dropped here.
        body.RemoveAllChildren();
        // Must run before any block is written, because new pictures take ids counting up from
        // this maximum.
        _drawingId = MaxDrawingId(doc);
        WriteBlocks(doc.Blocks, body);
        // sectPr cuối đứng sau cùng trong thân; header/footer được gắn vào chính nó.
        var section = WriteFinalSection(doc);
        body.Append(section);
        WriteHeaderFooters(doc, section);
        // Runs after headers and footers are written but scans only the main document, so
        // relationships are pruned by what the body and sectPr reference.
        RemoveUnusedRelationships(document);
        document.Save();
        // Numbering is written after the document is saved; it touches a separate part and does
        // not depend on body order.
        NumberingXml.WriteAdded(_main, doc.Numbering);
    }

    private void WriteBlocks(IEnumerable<Block> blocks, OpenXmlCompositeElement parent)
    {
        foreach (var block in blocks)
            switch (block)
            {
                case Model.Paragraph p:
                    parent.Append(WriteParagraph(p));
                    break;
                // A table with no cells in any row is skipped, since a table without a cell row is
                // not valid WordprocessingML.
                case Model.Table t when t.Rows.Any(r => r.Cells.Count > 0):
                    parent.Append(WriteTable(t));
                    break;
                case PreservedBlock pb:
                    parent.Append(ParseFragment<Body>(pb.OuterXml));
                    break;
            }
    }

    /// <summary>
    /// Ghi lại các header/footer đã sửa (khoá dạng "header:loại" hoặc "footer:loại"): thay nội dung
    /// part đang được tham chiếu, hoặc tạo part và tham chiếu mới trong sectPr. Sau đó đặt titlePg
    /// theo <c>DifferentFirstPage</c>.
    /// </summary>
    private void WriteHeaderFooters(TextDocument doc, SectionProperties section)
    {
        foreach (var key in doc.EditedHeaderFooters)
        {
            var parts = key.Split(':', 2);
            if (parts.Length != 2) continue;
            var isHeader = parts[0] == "header";
            var type = parts[1];
            var blocks = (isHeader ? doc.Headers : doc.Footers).TryGetValue(type, out var seeded)
                ? seeded : new List<Block>();

            var kind = new HeaderFooterValues(type);
            var rid = isHeader
                ? section.Elements<HeaderReference>()
                    .FirstOrDefault(r => (r.Type?.InnerText ?? "default") == type)?.Id?.Value
                : section.Elements<FooterReference>()
                    .FirstOrDefault(r => (r.Type?.InnerText ?? "default") == type)?.Id?.Value;
            // An id that resolves to some other part type is treated as missing, and a new part
            // and reference are created.
            if (rid is not null && _main.TryGetPartById(rid, out var part) && part is HeaderPart or FooterPart)
            {
                _part = part;
            }
            else if (isHeader)
            {
                var hp = _main.AddNewPart<HeaderPart>();
                _part = hp;
                var id = _main.GetIdOfPart(hp);
                // Header references are prepended, so they always come before footer references
                // and the other sectPr children.
                section.PrependChild(new HeaderReference { Type = kind, Id = id });
            }
            else
            {
                var fp = _main.AddNewPart<FooterPart>();
                _part = fp;
                var id = _main.GetIdOfPart(fp);
                // Footer references go after the last existing header or footer reference to keep
                // reference elements grouped at the head of sectPr.
                var anchor = section.Elements<HeaderReference>().Cast<OpenXmlElement>()
                    .Concat(section.Elements<FooterReference>()).LastOrDefault();
                var reference = new FooterReference { Type = kind, Id = id };
                if (anchor is null) section.PrependChild(reference);
                else section.InsertAfter(reference, anchor);
            }

            OpenXmlCompositeElement container = isHeader ? new Header() : new Footer();
            WriteBlocks(blocks, container);
            // A header, footer or cell must end with a paragraph; an empty list or one ending in a
            // table gets an empty paragraph appended.
            if (container.LastChild is not Wordprocessing.Paragraph)
                container.Append(new Wordprocessing.Paragraph());
            if (_part is HeaderPart header) header.Header = (Header)container;
            else ((FooterPart)_part).Footer = (Footer)container;
            _part = _main;
        }
        // Passing null removes titlePg, so turning off a different first page clears it from a
        // seeded sectPr.
        OoxmlFormat.Replace(section, doc.DifferentFirstPage ? new TitlePage() : null);
    }

    private Wordprocessing.Table WriteTable(Model.Table t)
    {
        var table = new Wordprocessing.Table(t.PropertiesXml != null ? Bare(new TableProperties(t.PropertiesXml)) : NewTableProperties());
        table.Append(new TableGrid(t.GridColumnsTwips.Select(w => new GridColumn
        {
            Width = w.ToString(CultureInfo.InvariantCulture)
        })));
        // Lưới cột đã đổi so với bản gốc: khi đó mọi ô đều ghi lại chiều rộng theo lưới mới.
        bool gridChanged = !t.GridColumnsTwips.SequenceEqual(t.OriginalGridTwips);

        foreach (var row in t.Rows.Where(r => r.Cells.Count > 0))
        {
            var tr = new Wordprocessing.TableRow();
            if (row.ExceptionsXml is { } ex) tr.Append(Bare(new TablePropertyExceptions(ex)));
            if (row.PropertiesXml is { } rp) tr.Append(Bare(new TableRowProperties(rp)));
            // Cells start after gridBefore skipped columns; a negative value is treated as zero.
            int grid = Math.Max(0, row.GridBefore); // cột lưới bắt đầu, sau các ô bỏ trống gridBefore
            foreach (var cell in row.Cells)
            {
                int span = Math.Max(1, cell.GridSpan);
                var props = cell.PropertiesXml != null ? Bare(new TableCellProperties(cell.PropertiesXml)) : new TableCellProperties();
                // Ô seed giữ nguyên gridSpan/vMerge khi giá trị đã khớp với mô hình.
                int seededSpan = props.GridSpan?.Val?.Value ?? 1;
                if (seededSpan != span)
                    props.GridSpan = span > 1 ? new GridSpan { Val = span } : null;
                // Existing vMerge is mapped to 0 = none, 1 = restart, 2 = continue (a missing val
                // means continue) and compared with the model enum, a null merge counting as none;
                // this assumes CellMerge uses the same numbering.
                if ((props.VerticalMerge is { } vm ? vm.Val?.InnerText == "restart" ? 1 : 2 : 0) != (int)(cell.VerticalMerge ?? CellMerge.None))
                    props.VerticalMerge = cell.VerticalMerge switch
                    {
                        CellMerge.Restart => new VerticalMerge { Val = MergedCellValues.Restart },
                        CellMerge.Continue => new VerticalMerge(),
                        _ => null,
                    };
                if (cell.PropertiesXml == null || seededSpan != span || gridChanged)
                {
                    // Width is the sum of the grid columns covered; example: grid 1500,2000,2500
                    // with grid=1 and span=2 gives 4500 twips. Columns past the grid end add
                    // nothing.
                    int width = t.GridColumnsTwips.Skip(grid).Take(span).Sum();
                    props.TableCellWidth = new TableCellWidth
                    {
                        Width = width.ToString(CultureInfo.InvariantCulture),
                        Type = TableWidthUnitValues.Dxa
                    };
                }
                grid += span;
                var tc = new Wordprocessing.TableCell();
                // An empty tcPr is omitted instead of being written as an empty element.
                if (props.HasChildren || props.HasAttributes) tc.Append(props);
                WriteBlocks(cell.Blocks, tc);
                if (tc.LastChild is not Wordprocessing.Paragraph) tc.Append(new Wordprocessing.Paragraph());
                tr.Append(tc);
            }
            table.Append(tr);
        }
        return table;
    }

    /// <summary>Thuộc tính mặc định cho bảng mới: rộng tự động, viền đơn, bố cục cố định.</summary>
    private static TableProperties NewTableProperties() => new(
        new TableWidth { Width = "0", Type = TableWidthUnitValues.Auto },
        new TableBorders(Border<TopBorder>(), Border<LeftBorder>(), Border<BottomBorder>(), Border<RightBorder>(),
            Border<InsideHorizontalBorder>(), Border<InsideVerticalBorder>()),
        new TableLayout { Type = TableLayoutValues.Fixed },
        new TableLook { Val = "04A0" });

    internal static T Border<T>() where T : BorderType, new() => new T
    { Val = BorderValues.Single, Size = 4, Space = 0, Color = "auto" };

    /// <summary>sectPr cuối thân: dùng bản seed (vá theo PageSetup) nếu có, ngược lại dựng mới từ PageSetup.</summary>
    private static SectionProperties WriteFinalSection(TextDocument doc)
    {
        if (doc.FinalSectionPropertiesXml is { } xml)
        {
            var s = Bare(new SectionProperties(xml));
            OoxmlFormat.PatchPageSetup(s, OoxmlFormat.ReadPageSetup(s), doc.PageSetup);
            return s;
        }
        var p = doc.PageSetup;
        return new SectionProperties(
            new PageSize
            {
                Width = (uint)p.WidthTwips,
                Height = (uint)p.HeightTwips,
                Orient = p.WidthTwips > p.HeightTwips ? PageOrientationValues.Landscape : null
            },
            new PageMargin
            {
                Top = p.MarginTopTwips,
                Bottom = p.MarginBottomTwips,
                Left = (uint)p.MarginLeftTwips,
                Right = (uint)p.MarginRightTwips,
                Header = (uint)p.HeaderDistanceTwips,
                Footer = (uint)p.FooterDistanceTwips,
                Gutter = 0
            },
            new Columns { Space = "708" },
            new DocGrid { LinePitch = 360 });
    }

    private Wordprocessing.Paragraph WriteParagraph(Model.Paragraph p)
    {
        var props = p.PropertiesXml != null ? Bare(new ParagraphProperties(p.PropertiesXml)) : new ParagraphProperties();
        OoxmlFormat.PatchParagraph(props, OoxmlFormat.ReadParagraph(props), p.Format);
        if (props.ParagraphStyleId?.Val?.Value != p.StyleId)
            props.ParagraphStyleId = p.StyleId is null ? null : new ParagraphStyleId { Val = p.StyleId };
        if (OoxmlFormat.ReadList(props.NumberingProperties) != p.List)
            props.NumberingProperties = p.List is null ? null : new NumberingProperties(
                new NumberingLevelReference { Val = p.List.Level },
                new NumberingId { Val = p.List.NumberingId });
        // Comparison is by serialized XML, so a seeded sectPr is reused only when it matches the
        // model text exactly.
        if (props.SectionProperties?.OuterXml != p.SectionPropertiesXml)
            props.SectionProperties = p.SectionPropertiesXml is { } spx
                ? Bare(new SectionProperties(spx)) : null;

        var para = new Wordprocessing.Paragraph();
        if (props.HasChildren || props.HasAttributes) para.Append(props);

        for (int i = 0; i < p.Inlines.Count;)
        {
            // Các run liền nhau cùng một liên kết được gộp vào một w:hyperlink.
            if (p.Inlines[i] is Model.Run first && first.Link is { } link && CreateHyperlink(link) is { } hl)
            {
                // Runs are grouped while they share the same link object, compared with ==; a new
                // hyperlink element starts when the link changes.
                while (i < p.Inlines.Count && p.Inlines[i] is Model.Run r && r.Link == link)
                {
                    hl.Append(WriteRun(r));
                    ++i;
                }
                para.Append(hl);
            }
            else
            {
                para.Append(WriteInline(p.Inlines[i]));
                ++i;
            }
        }
        return para;
    }

    private IEnumerable<OpenXmlElement> WriteInline(Inline inline) => inline switch
    {
        Model.Run r => new[] { WriteRun(r) },
        Model.Break b => new[]
        {
            new Wordprocessing.Run(new Wordprocessing.Break
            {
                Type = b.Kind switch
                {
                    BreakKind.Page => BreakValues.Page,
                    BreakKind.Column => BreakValues.Column,
                    _ => null
                }
            })
        },
        PreservedInline pi => ParseFragment<Wordprocessing.Paragraph>(pi.OuterXml),
        Field f => WriteField(f),
        Symbol sy => ParseFragment<Wordprocessing.Paragraph>(sy.OuterXml),
        Model.Picture pic when pic.OuterXml != null => ParseFragment<Wordprocessing.Paragraph>(pic.OuterXml),
        Model.Picture pic => new[] { CreatePicture(pic) },
        _ => Array.Empty<OpenXmlElement>()
    };

    private IEnumerable<OpenXmlElement> WriteField(Field f)
    {
        Wordprocessing.Run Part(OpenXmlElement child)
        {
            var rPr = new RunProperties();
            // Field runs are patched from an empty format, so only the field's own formatting is
            // written and none is inherited from the source XML.
            OoxmlFormat.PatchRun(rPr, RunFormat.Empty, f.Format);
            // Mọi run của trường (begin, mã, separate, kết quả, end) dùng chung định dạng của trường.
            var run = new Wordprocessing.Run();
            if (rPr.HasChildren) run.Append(rPr);
            run.Append(child);
            return run;
        }
        return new[]
        {
            Part(new FieldChar { FieldCharType = FieldCharValues.Begin }),
            Part(new FieldCode($" {f.Code} ") { Space = SpaceProcessingModeValues.Preserve }),
            Part(new FieldChar { FieldCharType = FieldCharValues.Separate }),
            Part(new Wordprocessing.Text(f.ResultText) { Space = SpaceProcessingModeValues.Preserve }),
            Part(new FieldChar { FieldCharType = FieldCharValues.End })
        };
    }

    private Wordprocessing.Run WriteRun(Model.Run r)
    {
        var props = r.PropertiesXml != null ? Bare(new RunProperties(r.PropertiesXml)) : new RunProperties();
        OoxmlFormat.PatchRun(props, OoxmlFormat.ReadRun(props, _theme), r.Format);
        // rStyle chỉ được thay khi khác mô hình; không có kiểu thì gỡ.
        if (props.RunStyle?.Val?.Value != r.StyleId)
            props.RunStyle = r.StyleId is null ? null : new RunStyle { Val = r.StyleId };

        var run = new Wordprocessing.Run();
        if (props.HasChildren || props.HasAttributes) run.Append(props);
        AppendText(run, r.Text);
        return run;
    }

    /// <summary>Chuyển chuỗi thành phần tử con của run: tab, xuống dòng, gạch nối không ngắt và gạch nối
    /// mềm là phần tử riêng theo OOXML; ký tự không hợp lệ trong XML bị bỏ.</summary>
    private static void AppendText(Wordprocessing.Run run, string text)
    {
        var sb = new StringBuilder();
        void Flush()
        {
            if (sb.Length == 0) return;
            run.Append(new Wordprocessing.Text(sb.ToString()) { Space = SpaceProcessingModeValues.Preserve });
            sb.Clear();
        }
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            switch (c)
            {
                case '\r': continue;            // bỏ; xuống dòng do '\n' đảm nhận
                case '\t': Flush(); run.Append(new TabChar()); break;
                case '\n': Flush(); run.Append(new Wordprocessing.Break()); break;
                // This case matches the non-breaking hyphen character (U+2011), which OOXML stores
                // as its own element and not as text.
                case '‑': Flush(); run.Append(new NoBreakHyphen()); break;
                case '\u00AD': Flush(); run.Append(new SoftHyphen()); break;
                case '\v' or '\f': break;       // VT/FF không hợp lệ trong XML: bỏ
                default:
                    // Giữ nguyên cặp surrogate hợp lệ; bỏ surrogate lẻ và ký tự điều khiển không hợp lệ trong XML.
                    if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])) { sb.Append(c).Append(text[++i]); }
                    else if (XmlConvert.IsXmlChar(c)) sb.Append(c);
                    break;
            }
        }
        Flush();
    }

    private Wordprocessing.Hyperlink? CreateHyperlink(Model.Hyperlink link)
    {
        var h = new Wordprocessing.Hyperlink();
        if (link.Url is { } url)
        {
            // A URL that is not a valid URI yields no relationship; if there is no anchor either,
            // the run is written without a hyperlink wrapper.
            if (!Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out var uri)) return null;
            // An existing relationship with the same URL text is reused, so repeated links do not
            // add duplicate relationships.
            var rel = _part.HyperlinkRelationships.FirstOrDefault(existing => existing.Uri.OriginalString == url)
                      ?? _part.AddHyperlinkRelationship(uri, isExternal: true);
            h.Id = rel.Id;
        }
        if (link.Anchor is { } anchor) h.Anchor = anchor;
        return h.Id is null && h.Anchor is null ? null : h;
    }

    /// <summary>Gỡ các rel hyperlink và part hình không còn được thân văn bản tham chiếu.</summary>
    private void RemoveUnusedRelationships(Document document)
    {
        // Every attribute in the relationships namespace counts as used (r:id, r:embed and so on),
        // including those in preserved fragments.
        var used = document.Descendants()
            .SelectMany(e => e.GetAttributes())
            .Where(a => a.NamespaceUri == RelationshipsNamespace)
            .Select(a => a.Value)
            .ToHashSet(StringComparer.Ordinal);
        foreach (var r in _main.HyperlinkRelationships.Where(r => !used.Contains(r.Id)).ToList())
            _main.DeleteReferenceRelationship(r);
        // Part hình không còn được tham chiếu cũng bị xoá.
        foreach (var img in _main.ImageParts.ToList())
            if (!used.Contains(_main.GetIdOfPart(img))) _main.DeletePart(img);
    }

    /// <summary>Hình mới thêm: tạo part hình riêng rồi dựng run chứa drawing canh dòng tham chiếu tới part đó;
    /// id của docPr lấy tiếp sau id lớn nhất đã có.</summary>
    private OpenXmlElement CreatePicture(Model.Picture picture)
    {
        var image = _part.AddNewPart<ImagePart>(picture.ContentType, null);
        using (var ms = new MemoryStream(picture.Data)) image.FeedData(ms);
        var rid = _part.GetIdOfPart(image);
        var id = ++_drawingId;
        // The name is escaped because it is placed inside an XML attribute in the fragment below.
        var name = SecurityElement.Escape(picture.Name ?? $"Hình {id}");
        // Sizes are clamped to at least 1 EMU, so a zero or negative size still gives a valid
        // extent.
        long cx = Math.Max(1L, picture.WidthEmu);
        long cy = Math.Max(1L, picture.HeightEmu);
        return ParseFragment<Wordprocessing.Paragraph>($"<w:r {PictureNamespaces}><w:drawing>" +
            $"<wp:inline distT=\"0\" distB=\"0\" distL=\"0\" distR=\"0\"><wp:extent cx=\"{cx}\" cy=\"{cy}\"/>" +
            "<wp:effectExtent l=\"0\" t=\"0\" r=\"0\" b=\"0\"/>" +
            $"<wp:docPr id=\"{id}\" name=\"{name}\"/>" +
            "<wp:cNvGraphicFramePr><a:graphicFrameLocks noChangeAspect=\"1\"/></wp:cNvGraphicFramePr>" +
            "<a:graphic><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\">" +
            $"<pic:pic><pic:nvPicPr><pic:cNvPr id=\"0\" name=\"{name}\"/><pic:cNvPicPr/></pic:nvPicPr>" +
            $"<pic:blipFill><a:blip r:embed=\"{rid}\"/><a:stretch><a:fillRect/></a:stretch></pic:blipFill>" +
            $"<pic:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"{cx}\" cy=\"{cy}\"/></a:xfrm>" +
            "<a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></pic:spPr></pic:pic>" +
            "</a:graphicData></a:graphic></wp:inline></w:drawing></w:r>")[0];
    }

    /// <summary>Id docPr lớn nhất đang có trong thân, header và footer, để hình mới nhận id không trùng.</summary>
    private uint MaxDrawingId(TextDocument doc)
    {
        var hf = _main.HeaderParts.Select(h => h.Header?.OuterXml ?? "")
            .Concat(_main.FooterParts.Select(f => f.Footer?.OuterXml ?? ""));
        uint max = 0;
        // `\sid=` chỉ khớp thuộc tính id đứng riêng trong thẻ docPr, kể cả khi các thuộc tính nằm trên nhiều dòng.
        foreach (var xml in LiveXml(doc.Blocks).Concat(hf))
            foreach (Match m in DrawingId().Matches(xml))
                if (uint.TryParse(m.Groups[1].Value, out var v) && v > max) max = v;
        return max;
    }

    /// <summary>
    /// Only decimal ids are captured; a value too large for uint fails TryParse and is ignored.
    /// </summary>
    [GeneratedRegex("docPr\\b[^>]*?\\sid=\"(\\d+)\"")]
    private static partial Regex DrawingId();
}
