/*
 * Builds a small Word package from XML text and checks what DocxReader makes of it: styles and
 * table style regions, list labels, inline splitting, tracked changes, hyperlinks, fields,
 * pictures, tables, preserved elements and the final section. A second test edits the read
 * document, writes it with DocxWriter, validates it and reads it back for comparison; a third
 * checks that bytes which are not a Word document are refused. Package is also used by the example
 * program's test.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using WelveTra.Core.Io;
using WelveTra.Core.Model;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace WelveTra.Core.Tests.Io;

public class DocxReaderTests
{
    /// <summary>
    /// Declared on each root element, since each part is parsed from a string fragment using the w
    /// and r prefixes.
    /// </summary>
    private const string Namespaces = "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" " +
        "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"";

    /// <summary>
    /// A theme-font default run format of size 22, a default primary Normal style, a Heading1 based
    /// on Normal with list numId 1 and outline level 0, a Strong character style, and a default
    /// Grid table style with a firstRow condition.
    /// </summary>
    private const string Styles =
        "<w:docDefaults><w:rPrDefault><w:rPr><w:rFonts w:asciiTheme=\"minorHAnsi\"/><w:sz w:val=\"22\"/></w:rPr></w:rPrDefault></w:docDefaults>" +
        "<w:style w:type=\"paragraph\" w:default=\"1\" w:styleId=\"Normal\"><w:name w:val=\"Normal\"/><w:qFormat/></w:style>" +
        "<w:style w:type=\"paragraph\" w:styleId=\"Heading1\"><w:name w:val=\"heading 1\"/><w:basedOn w:val=\"Normal\"/><w:next w:val=\"Normal\"/>" +
        "<w:pPr><w:numPr><w:numId w:val=\"1\"/></w:numPr><w:outlineLvl w:val=\"0\"/></w:pPr><w:rPr><w:b/></w:rPr></w:style>" +
        "<w:style w:type=\"character\" w:styleId=\"Strong\"><w:name w:val=\"Strong\"/><w:rPr><w:b/></w:rPr></w:style>" +
        "<w:style w:type=\"table\" w:default=\"1\" w:styleId=\"Grid\"><w:name w:val=\"Grid\"/><w:tblPr><w:tblBorders><w:top w:val=\"single\" w:sz=\"8\"/>" +
        "<w:insideH w:val=\"nil\"/></w:tblBorders><w:tblCellMar><w:left w:w=\"60\" w:type=\"dxa\"/></w:tblCellMar></w:tblPr>" +
        "<w:tcPr><w:shd w:val=\"clear\" w:fill=\"EEEEEE\"/></w:tcPr><w:tblStylePr w:type=\"firstRow\"><w:rPr><w:b/></w:rPr>" +
        "<w:tcPr><w:tcBorders><w:bottom w:val=\"double\" w:sz=\"12\"/></w:tcBorders><w:shd w:val=\"clear\" w:fill=\"000000\"/></w:tcPr></w:tblStylePr></w:style>";

    /// <summary>
    /// One abstract numbering with a decimal level "%1." and a lowerLetter level "%1.%2)", used by
    /// num 1.
    /// </summary>
    private const string Numbering =
        "<w:abstractNum w:abstractNumId=\"0\"><w:lvl w:ilvl=\"0\"><w:start w:val=\"1\"/><w:numFmt w:val=\"decimal\"/><w:lvlText w:val=\"%1.\"/></w:lvl>" +
        "<w:lvl w:ilvl=\"1\"><w:start w:val=\"1\"/><w:numFmt w:val=\"lowerLetter\"/><w:lvlText w:val=\"%1.%2)\"/></w:lvl></w:abstractNum>" +
        "<w:num w:numId=\"1\"><w:abstractNumId w:val=\"0\"/></w:num>";

    /// <summary>
    /// An inline drawing of 200 by 100 EMU named Chart whose blip embeds rIdImage, the id Package
    /// gives its image part.
    /// </summary>
    private const string Picture =
        "<w:r><w:drawing><wp:inline xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\"><wp:extent cx=\"200\" cy=\"100\"/>" +
        "<wp:docPr id=\"1\" name=\"Chart\"/><a:graphic xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\">" +
        "<a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"><pic:pic xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\">" +
        "<pic:nvPicPr><pic:cNvPr id=\"0\" name=\"Chart\"/><pic:cNvPicPr/></pic:nvPicPr><pic:blipFill><a:blip r:embed=\"rIdImage\"/><a:stretch><a:fillRect/></a:stretch></pic:blipFill>" +
        "<pic:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"200\" cy=\"100\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></pic:spPr>" +
        "</pic:pic></a:graphicData></a:graphic></wp:inline></w:drawing></w:r>";

    /// <summary>
    /// A heading; a level-1 list item mixing text, tab, breaks, a symbol, an insertion, a deletion,
    /// a bookmark and two hyperlinks; a PAGE field with one end too many and a picture; a table
    /// with a vertical merge and a nested table; an sdt; and a final sectPr with a first-page
    /// header and titlePg.
    /// </summary>
    private const string Body =
        "<w:p><w:pPr><w:pStyle w:val=\"Heading1\"/></w:pPr><w:r><w:t>Title</w:t></w:r></w:p>" +
        "<w:p><w:pPr><w:numPr><w:ilvl w:val=\"1\"/><w:numId w:val=\"1\"/></w:numPr><w:jc w:val=\"center\"/></w:pPr>" +
        "<w:r><w:rPr><w:rStyle w:val=\"Strong\"/><w:i/></w:rPr><w:t xml:space=\"preserve\">a </w:t><w:tab/><w:t>b</w:t><w:br/><w:br w:type=\"page\"/>" +
        "<w:sym w:font=\"Wingdings\" w:char=\"F0FC\"/></w:r><w:ins w:id=\"1\" w:author=\"A\"><w:r><w:t>new</w:t></w:r></w:ins>" +
        "<w:del w:id=\"2\" w:author=\"A\"><w:r><w:delText>old</w:delText></w:r></w:del><w:bookmarkStart w:id=\"0\" w:name=\"top\"/>" +
        "<w:hyperlink r:id=\"rIdLink\"><w:r><w:t>site</w:t></w:r><w:r><w:t>map</w:t></w:r></w:hyperlink>" +
        "<w:hyperlink w:anchor=\"top\"><w:r><w:t>up</w:t></w:r></w:hyperlink></w:p>" +
        "<w:p><w:r><w:fldChar w:fldCharType=\"begin\"/></w:r><w:r><w:instrText xml:space=\"preserve\"> PAGE </w:instrText></w:r>" +
        "<w:r><w:fldChar w:fldCharType=\"separate\"/></w:r><w:r><w:t>4</w:t></w:r><w:r><w:fldChar w:fldCharType=\"end\"/></w:r>" +
        "<w:r><w:fldChar w:fldCharType=\"end\"/></w:r>" + Picture + "</w:p>" +
        "<w:tbl><w:tblPr><w:tblStyle w:val=\"Grid\"/><w:jc w:val=\"center\"/><w:tblInd w:w=\"120\" w:type=\"dxa\"/><w:tblLayout w:type=\"fixed\"/>" +
        "<w:tblLook w:val=\"0620\"/></w:tblPr><w:tblGrid><w:gridCol w:w=\"1000\"/><w:gridCol w:w=\"2000\"/></w:tblGrid>" +
        "<w:tr><w:tc><w:tcPr><w:vMerge w:val=\"restart\"/><w:shd w:val=\"clear\" w:fill=\"ff0000\"/></w:tcPr><w:p><w:r><w:t>merged</w:t></w:r></w:p></w:tc>" +
        "<w:tc><w:tcPr><w:tcBorders><w:left w:val=\"nil\"/></w:tcBorders></w:tcPr><w:tbl><w:tblGrid><w:gridCol w:w=\"500\"/></w:tblGrid><w:tr><w:tc><w:p><w:r><w:t>inner</w:t></w:r></w:p></w:tc></w:tr></w:tbl><w:p/></w:tc></w:tr>" +
        "<w:tr><w:tc><w:tcPr><w:vMerge/></w:tcPr><w:p/></w:tc><w:tc><w:p><w:r><w:t>x</w:t></w:r></w:p></w:tc></w:tr></w:tbl>" +
        "<w:sdt><w:sdtContent><w:p><w:r><w:t>kept</w:t></w:r></w:p></w:sdtContent></w:sdt>" +
        "<w:sectPr><w:headerReference w:type=\"first\" r:id=\"rIdHeader\"/><w:pgSz w:w=\"12240\" w:h=\"15840\"/>" +
        "<w:pgMar w:top=\"1440\" w:right=\"1000\" w:bottom=\"1440\" w:left=\"1000\" w:header=\"700\" w:footer=\"700\" w:gutter=\"0\"/><w:titlePg/></w:sectPr>";

    /// <summary>A .docx built from XML text, with a theme, styles, numbering, an image, a link and a first-page header.</summary>
    internal static byte[] Package(string body = Body)
    {
        // The stream is read only after the using block has disposed the package, so every part
        // has been written to it.
        var stream = new MemoryStream();
        using (var word = WordprocessingDocument.Create(stream, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            var main = word.AddMainDocumentPart();
            // The minor font is what the docDefaults' minorHAnsi reference resolves to, which the
            // test expects as Calibri.
            main.AddNewPart<ThemePart>().Theme = new DocumentFormat.OpenXml.Drawing.Theme(
                "<a:theme xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" name=\"T\"><a:themeElements><a:fontScheme name=\"F\">" +
                "<a:majorFont><a:latin typeface=\"Cambria\"/></a:majorFont><a:minorFont><a:latin typeface=\"Calibri\"/></a:minorFont></a:fontScheme></a:themeElements></a:theme>");
            main.AddNewPart<StyleDefinitionsPart>().Styles = new W.Styles($"<w:styles {Namespaces}>{Styles}</w:styles>");
            main.AddNewPart<NumberingDefinitionsPart>().Numbering = new W.Numbering($"<w:numbering {Namespaces}>{Numbering}</w:numbering>");
            // These relationship ids match the r:embed, r:id and header reference values in the
            // body and section.
            main.AddImagePart("image/png", "rIdImage").FeedData(new MemoryStream([1, 2, 3]));
            main.AddHyperlinkRelationship(new Uri("https://example.org/"), true, "rIdLink");
            main.AddNewPart<HeaderPart>("rIdHeader").Header = new W.Header($"<w:hdr {Namespaces}><w:p><w:r><w:t>Head</w:t></w:r></w:p></w:hdr>");
            main.Document = new W.Document($"<w:document {Namespaces}><w:body>{body}</w:body></w:document>");
        }
        return stream.ToArray();
    }

    [Fact]
    public void OpensADocument()
    {
        var package = Package();

        var doc = DocxReader.Read(package);

        Assert.Same(package, doc.SourcePackage);
        var styles = doc.Styles;
        // Both come from w:default="1" on Normal and Grid.
        Assert.Equal(("Normal", "Grid"), (styles.DefaultParagraphStyleId, styles.DefaultTableStyleId));
        Assert.Equal(new RunFormat { FontFamily = "Calibri", FontSizeHalfPoints = 22 }, styles.DefaultRunFormat);
        var heading = styles.Styles["Heading1"];
        // Heading1's numPr has no ilvl, and the reference reads as level 0 of numId 1.
        Assert.Equal(("Normal", "Normal", 0, new ListReference(1, 0)), (heading.BasedOn, heading.NextStyleId, heading.OutlineLevel, heading.List));
        Assert.True(styles.Styles["Normal"].IsPrimary);
        Assert.Equal(StyleType.Character, styles.Styles["Strong"].Type);
        // With no table style id, the test expects the default Grid style.
        var grid = styles.ResolveTableStyle(null);
        Assert.Equal(new CellMargins(null, null, 60, null), grid.CellMargins);
        // The insideH value nil reads as BorderLine.None.
        Assert.Equal((8, BorderLine.None, "EEEEEE"), (grid.Region(TableRegion.WholeTable).Borders!.Top!.SizeEighths,
            grid.Region(TableRegion.WholeTable).Borders!.InsideH, grid.Region(TableRegion.WholeTable).Shading));
        Assert.Equal((true, "000000", "double"), (grid.Region(TableRegion.FirstRow).RunFormat.Bold,
            grid.Region(TableRegion.FirstRow).Shading, grid.Region(TableRegion.FirstRow).Borders!.Bottom!.Style));

        var paragraphs = doc.Blocks.OfType<Paragraph>().ToList();
        // The heading paragraph has no numPr of its own, so its list comes from its style.
        Assert.Equal(("Heading1", null), (paragraphs[0].StyleId, paragraphs[0].List));
        // One numberer for both paragraphs, as both use numId 1: the heading takes level 0 and
        // gives "1.", then the level-1 item gives "1.a)", carrying the level-0 count.
        var numberer = new ListNumberer(doc.Numbering);
        Assert.Equal("1.", numberer.Next(styles.ResolveList(paragraphs[0].StyleId)!));
        Assert.Equal("1.a)", numberer.Next(paragraphs[1].List!));
        Assert.Equal(ParagraphAlignment.Center, paragraphs[1].Format.Alignment);

        var inlines = paragraphs[1].Inlines;
        var styled = Assert.IsType<Run>(inlines[0]);
        // The style id comes from rStyle and italic from the direct w:i; the page break ends the
        // text run.
        Assert.Equal(("a \tb\n", "Strong", true), (styled.Text, styled.StyleId, styled.Format.Italic));
        Assert.Equal(BreakKind.Page, Assert.IsType<Break>(inlines[1]).Kind);
        Assert.Equal(("Wingdings", 0xF0FC), (Assert.IsType<Symbol>(inlines[2]).Font, ((Symbol)inlines[2]).Code));
        // The inserted "new" reads as an ordinary run, and the deleted "old" appears nowhere.
        Assert.Equal("new", Assert.IsType<Run>(inlines[3]).Text);
        Assert.Equal("bookmarkStart", Assert.IsType<PreservedInline>(inlines[4]).Kind);
        // Both runs of the first hyperlink share its URL from rIdLink; the third run carries only
        // the anchor.
        Assert.Equal(["site", "map", "up"], inlines.Skip(5).Cast<Run>().Select(r => r.Text));
        Assert.Equal([new Hyperlink("https://example.org/", null), new Hyperlink("https://example.org/", null), new Hyperlink(null, "top")],
            inlines.Skip(5).Cast<Run>().Select(r => r.Link));
        // The expected text has one more newline than the run's text, where the Break item sits,
        // while the symbol and bookmark add nothing.
        Assert.Equal("a \tb\n\nnewsitemapup", paragraphs[1].Text);
        Assert.Equal(2, doc.AcceptedRevisions);

        var field = paragraphs[2].Inlines;
        // The body holds seven pieces here but six are expected, one of the two end markers being
        // gone after reading; the run "4" carries the trimmed instruction, and PreservedCounts
        // below still counts four fldChar elements.
        Assert.Equal(["fldChar", "instrText", "fldChar", "PAGE", "fldChar", "Chart"], field.Select(i => i switch
        {
            PreservedInline p => p.Kind, Run r => r.FieldCode, Picture p => p.Name, _ => null,
        }));
        var picture = (Picture)field[^1];
        // The image bytes are copied from the image part unchanged.
        Assert.Equal([1, 2, 3], picture.Data);
        Assert.Equal(("image/png", 200, 100), (picture.ContentType, picture.WidthEmu, picture.HeightEmu));

        var table = doc.Blocks.OfType<Table>().Single();
        Assert.Equal(("Grid", TableAlignment.Center, 120, true), (table.StyleId, table.Alignment, table.IndentTwips, table.FixedLayout));
        Assert.Equal(TableLook.FirstRow | TableLook.NoHorizontalBand | TableLook.NoVerticalBand, table.Look);
        // Both grid lists hold the same widths after reading.
        Assert.Equal([1000, 2000], table.GridColumnsTwips);
        Assert.Equal([1000, 2000], table.OriginalGridTwips);
        // Cells of both rows in order: the restart cell, a plain cell, the vMerge without val read
        // as Continue, and a plain cell.
        Assert.Equal([CellMerge.Restart, null, CellMerge.Continue, null], table.Rows.SelectMany(r => r.Cells).Select(c => c.VerticalMerge));
        // The lowercase fill in the cell's shd is expected in upper case.
        Assert.Equal("FF0000", table.Rows[0].Cells[0].Shading);
        Assert.Equal(BorderLine.None, table.Rows[0].Cells[1].Borders!.Left);
        // Paragraphs() walks into table cells and the nested table, giving the empty paragraph
        // after the nested table and the empty continued cell; the paragraph inside the sdt is not
        // listed.
        Assert.Equal(["Title", "a \tb\n\nnewsitemapup", "4", "merged", "inner", "", "", "x"], doc.Blocks.Paragraphs().Select(p => p.Text));
        // The continued cell in the second row is expected to be hidden in the computed layout.
        Assert.True(TableLayout.Compute(table, styles)[1][0].IsHidden);

        var preserved = Assert.IsType<PreservedBlock>(doc.Blocks[^1]);
        // The sdt counts as visible because it holds the text "kept".
        Assert.Equal(("sdt", true), (preserved.Kind, preserved.IsVisible));
        Assert.Equal((1, 1, 4), (doc.PreservedCounts["sdt"], doc.PreservedCounts["bookmarkStart"], doc.PreservedCounts["fldChar"]));
        // The first-page header is filed under its reference type "first", and titlePg turns
        // DifferentFirstPage on.
        Assert.Equal("Head", Assert.IsType<Paragraph>(doc.Headers["first"].Single()).Text);
        Assert.True(doc.DifferentFirstPage);
        // Values from pgSz and pgMar in the final sectPr.
        Assert.Equal((12240, 1000, 700), (doc.PageSetup.WidthTwips, doc.PageSetup.MarginLeftTwips, doc.PageSetup.HeaderDistanceTwips));
        Assert.Contains("titlePg", doc.FinalSectionPropertiesXml);
    }

    [Fact]
    public void ReadsBackWhatItWrites()
    {
        // Edits the first run, writes the document, checks the written main part has no validation
        // errors, then reads it back.
        var doc = DocxReader.Read(Package());
        var run = (Run)((Paragraph)doc.Blocks[0]).Inlines[0];
        run.Text = "New title";
        // The with-expression changes only the colour and keeps the rest of the run format.
        run.Format = run.Format with { Color = "00FF00" };

        var written = DocxWriter.Write(doc);
        using (var word = WordprocessingDocument.Open(new MemoryStream(written), false))
            Assert.Empty(new OpenXmlValidator().Validate(word.MainDocumentPart!.Document!));
        var again = DocxReader.Read(written);

        Assert.Equal(("New title", "00FF00"), (((Run)((Paragraph)again.Blocks[0]).Inlines[0]).Text, ((Run)((Paragraph)again.Blocks[0]).Inlines[0]).Format.Color));
        var before = DocxReader.Read(Package());
        // Every paragraph but the edited first one must describe the same before and after
        // writing.
        Assert.Equal(before.Blocks.Paragraphs().Skip(1).Select(Describe), again.Blocks.Paragraphs().Skip(1).Select(Describe));
        Assert.Equal(before.Blocks.Select(b => b.GetType()), again.Blocks.Select(b => b.GetType()));
        Assert.Equal(before.Styles.Styles.Keys, again.Styles.Styles.Keys);
        Assert.Equal(before.Numbering.Instances.Keys, again.Numbering.Instances.Keys);
        Assert.Equal(before.PageSetup, again.PageSetup);
        Assert.Equal("Head", again.Headers["first"].Paragraphs().Single().Text);
        // The written document keeps no tracked changes, so the second read accepts none.
        Assert.Equal(0, again.AcceptedRevisions);

        // One string per paragraph from each inline's kind and values plus the paragraph's format,
        // list and style id, relying on the records' generated ToString for the formats.
        static string Describe(Paragraph p) => string.Join("|", p.Inlines.Select(i => i switch
        {
            Run r => $"{r.Text}:{r.StyleId}:{r.Format}:{r.Link}:{r.FieldCode}",
            Picture pic => $"{pic.Name}:{pic.WidthEmu}:{pic.Data.Length}",
            Symbol s => $"{s.Font}:{s.Code}",
            PreservedInline pi => pi.Kind,
            Break b => b.Kind.ToString(),
            _ => "?",
        })) + p.Format + p.List + p.StyleId;
    }

    [Fact]
    public void RefusesWhatIsNotAWordDocument()
    {
        // Plain text bytes fail when opened as a package, and the cause is kept as inner
        // exception.
        var notAPackage = Assert.Throws<DocxReadException>(() => DocxReader.Read("plain text"u8.ToArray()));
        Assert.NotNull(notAPackage.InnerException);

        var stream = new MemoryStream();
        // Fully qualified because the name Package alone would find this class's Package method;
        // the package gets a single XML part and no Word main document.
        using (var package = System.IO.Packaging.Package.Open(stream, FileMode.Create))
            package.CreatePart(new Uri("/data.xml", UriKind.Relative), "application/xml");
        // Only DocxReadException is required, whichever check rejects the package.
        Assert.Throws<DocxReadException>(() => DocxReader.Read(stream.ToArray()));
    }
}
