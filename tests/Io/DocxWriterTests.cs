/*
 * Builds a TextDocument model in memory, writes it to .docx bytes with DocxWriter, reopens them
 * with the Open XML SDK and checks the resulting parts element by element. Each package is
 * schema-validated on open, so a test fails on invalid output even before its own assertions run.
 * NewDocument supplies one document that covers styles, numbering, hyperlinks, fields, preserved
 * XML, a picture, a merged table and an edited header. The patching test writes that document
 * once, stores the bytes as SourcePackage, edits the model and writes again, so the second write
 * starts from the first package. The remaining tests cover Save's file handling, links and
 * pictures placed in a header, and switching the different-first-page setting.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using WelveTra.Core.Io;
using WelveTra.Core.Model;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace WelveTra.Core.Tests.Io;

public class DocxWriterTests
{
    /// <summary>
    /// Shared by several runs; it is used both as is and copied with a with-expression, so equal
    /// but distinct link values must map to the same relationship.
    /// </summary>
    private static readonly Hyperlink Link = new("https://example.org/", null);

    /// <summary>
    /// A null style leaves StyleId unset, so the paragraph falls back to the sheet's default
    /// paragraph style.
    /// </summary>
    private static Paragraph Paragraph(string? style, params Inline[] inlines)
    {
        var paragraph = new Paragraph { StyleId = style };
        paragraph.Inlines.AddRange(inlines);
        return paragraph;
    }

    /// <summary>
    /// Each cell holds one paragraph with one run; span and merge map to the cell's GridSpan and
    /// VerticalMerge.
    /// </summary>
    private static TableCell Cell(string text, int span = 1, CellMerge? merge = null)
    {
        var cell = new TableCell { GridSpan = span, VerticalMerge = merge };
        cell.Blocks.Add(Paragraph(null, new Run { Text = text }));
        return cell;
    }

    /// <summary>A new document with every kind of content the writer knows.</summary>
    private static TextDocument NewDocument()
    {
        // The left margin of 1000 twips is checked after the first write and again after patching,
        // which shows the margin survives a page-size change.
        var doc = new TextDocument { PageSetup = PageSetup.A4 with { MarginLeftTwips = 1000 } };
        doc.Styles.DefaultParagraphStyleId = "Normal";
        doc.Styles.DefaultRunFormat = new RunFormat { FontFamily = "Arial", FontSizeHalfPoints = 22 };
        doc.Styles.Styles["Normal"] = new Style { Id = "Normal", Type = StyleType.Paragraph, Name = "Normal", IsPrimary = true };
        doc.Styles.Styles["Heading1"] = new Style
        {
            Id = "Heading1", Type = StyleType.Paragraph, Name = "heading 1", BasedOn = "Normal", NextStyleId = "Normal",
            OutlineLevel = 0, RunFormat = new RunFormat { Bold = true, FontSizeHalfPoints = 32 },
        };
        doc.Styles.Styles["Strong"] = new Style { Id = "Strong", Type = StyleType.Character, Name = "Strong", RunFormat = new RunFormat { Bold = true } };
        // The bullet list and the numbered list get separate definitions, so two abstract lists
        // and two instances are expected in the numbering part.
        var bullets = doc.Numbering.BulletListId();
        var numbered = doc.Numbering.AddNumberedList();

        var table = new Table();
        // The spanning cell in the first row covers both grid columns, so its written width is
        // expected to be 2000 + 3000 = 5000 twips.
        table.GridColumnsTwips.AddRange([2000, 3000]);
        table.Rows.Add(new TableRow());
        table.Rows[0].Cells.Add(Cell("wide", 2));
        table.Rows.Add(new TableRow());
        // Restart opens a vertical merge that the Continue cell in the next row extends; the
        // continuing cell's text is empty.
        table.Rows[1].Cells.AddRange([Cell("merged", merge: CellMerge.Restart), Cell("b")]);
        table.Rows.Add(new TableRow());
        table.Rows[2].Cells.AddRange([Cell("", merge: CellMerge.Continue), Cell("c")]);

        doc.Blocks.AddRange(
        [
            Paragraph("Heading1", new Run { Text = "Title" }),
            new Paragraph { Format = new ParagraphFormat { Alignment = ParagraphAlignment.Center, SpacingAfterTwips = 120, FirstLineIndentTwips = -200 } },
            Paragraph(null, new Run { Text = "Plain\tand " }, new Run { Text = "strong", StyleId = "Strong", Format = new RunFormat { Italic = true, Color = "FF0000" } }),
            Paragraph(null, new Run { Text = "visit ", Link = Link }, new Run { Text = "us", Link = Link with { } }, new Break(BreakKind.Line),
                new Run { Text = "again", Link = Link }),
            Paragraph(null, new Field { Code = "PAGE", ResultText = "3" }, new Break(BreakKind.Page),
                new PreservedInline("drawing", "<w:r xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:drawing>" +
                    "<wp:inline xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\"><wp:extent cx=\"1\" cy=\"1\"/>" +
                    "<wp:docPr id=\"7\" name=\"Shape\"/><a:graphic xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\">" +
                    "<a:graphicData uri=\"urn:shape\"/></a:graphic></wp:inline></w:drawing></w:r>", true),
                new Picture { Data = [0x89, 0x50, 0x4E, 0x47], ContentType = "image/png", WidthEmu = 9525 * 20, HeightEmu = 9525 * 10, Name = "Logo" }),
            new Paragraph { List = new ListReference(bullets, 0), Inlines = { new Run { Text = "bullet" } } },
            new Paragraph { List = new ListReference(numbered, 1), Inlines = { new Run { Text = "numbered" } } },
            table,
            new PreservedBlock("sdt", "<w:sdt xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:sdtContent>" +
                "<w:p><w:r><w:t>kept</w:t></w:r></w:p></w:sdtContent></w:sdt>", true),
        ]);
        // The "header:default" key below marks the header as edited; the tests then expect it in a
        // header part that the final section references.
        doc.Headers["default"] = [Paragraph(null, new Run { Text = "Header" })];
        doc.EditedHeaderFooters.Add("header:default");
        return doc;
    }

    /// <summary>
    /// Opens read-only from memory and asserts the Microsoft 365 validator reports nothing; each
    /// error is formatted as XPath and description so a failure shows where it is. The caller owns
    /// and disposes the returned document.
    /// </summary>
    private static WordprocessingDocument Open(byte[] bytes)
    {
        var word = WordprocessingDocument.Open(new MemoryStream(bytes), false);
        Assert.Empty(new OpenXmlValidator(FileFormatVersions.Microsoft365).Validate(word).Select(e => $"{e.Path?.XPath}: {e.Description}"));
        return word;
    }

    [Fact]
    public void WritesANewDocument()
    {
        var doc = NewDocument();
        // Replaces level 1 of abstract list 0 with a Symbol-font bullet and a space suffix, so the
        // numbering part must carry both the suffix and the symbol run fonts.
        doc.Numbering.Abstracts[0].Levels[1] = new ListLevel { Format = NumberFormat.Bullet, Text = "\uF0B7", Suffix = LevelSuffix.Space, FontFamily = "Symbol" };
        using var word = Open(DocxWriter.Write(doc));
        var main = word.MainDocumentPart!;
        var body = main.Document!.Body!;
        var paragraphs = body.Elements<W.Paragraph>().ToList();

        var styles = main.StyleDefinitionsPart!.Styles!;
        // The default run format is written into the document defaults, not into the Normal style.
        Assert.Equal("Arial", styles.DocDefaults!.RunPropertiesDefault!.Descendants<W.RunFonts>().Single().Ascii!.Value);
        Assert.True(styles.Elements<W.Style>().Single(s => s.StyleId == "Normal").Default!.Value);
        // Only Heading1 sets an outline level, so exactly one outlineLvl element is expected.
        Assert.Equal(0, styles.Descendants<W.OutlineLevel>().Single().Val!.Value);
        Assert.Equal(W.StyleValues.Character, styles.Elements<W.Style>().Single(s => s.StyleId == "Strong").Type!.Value);

        Assert.Equal("Heading1", paragraphs[0].ParagraphProperties!.ParagraphStyleId!.Val!.Value);
        Assert.Equal("200", paragraphs[1].ParagraphProperties!.Indentation!.Hanging!.Value);
        Assert.Equal(W.JustificationValues.Center, paragraphs[1].ParagraphProperties!.Justification!.Val!.Value);
        var strong = paragraphs[2].Elements<W.Run>().Last();
        Assert.Equal("Strong", strong.RunProperties!.RunStyle!.Val!.Value);
        Assert.Equal("FF0000", strong.RunProperties.Color!.Val!.Value);
        // The tab inside "Plain\tand " must be written as a tab element, not as literal text.
        Assert.Single(paragraphs[2].Descendants<W.TabChar>());

        var links = paragraphs[3].Elements<W.Hyperlink>().ToList();
        // Two hyperlinks, the first holding two runs and the second one run, because the break
        // splits the linked text.
        Assert.Equal([2, 1], links.Select(l => l.Elements<W.Run>().Count()));
        Assert.Equal(links[0].Id!.Value, links[1].Id!.Value);
        // All three linked runs resolve to a single hyperlink relationship.
        Assert.Equal("https://example.org/", main.HyperlinkRelationships.Single().Uri.OriginalString);

        // The field is written as complex field characters with its code padded by spaces, and the
        // result text "3" goes between separate and end.
        Assert.Equal(["begin", "separate", "end"], paragraphs[4].Descendants<W.FieldChar>().Select(f => f.FieldCharType!.InnerText));
        Assert.Equal(" PAGE ", paragraphs[4].Descendants<W.FieldCode>().Single().Text);
        Assert.Equal(W.BreakValues.Page, paragraphs[4].Descendants<W.Break>().Single().Type!.Value);
        var image = main.ImageParts.Single();
        // The picture's blip must point at the relationship id of the only image part.
        Assert.Equal(main.GetIdOfPart(image), paragraphs[4].Descendants<DocumentFormat.OpenXml.Drawing.Blip>().Single().Embed!.Value);
        Assert.Equal([7u, 8u], paragraphs[4].Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.DocProperties>().Select(d => d.Id!.Value));

        var numbering = main.NumberingDefinitionsPart!.Numbering!;
        Assert.Equal(2, numbering.Elements<W.AbstractNum>().Count());
        Assert.Equal(2, numbering.Elements<W.NumberingInstance>().Count());
        var symbolLevel = numbering.Elements<W.AbstractNum>().First().Elements<W.Level>().ElementAt(1);
        Assert.Equal(W.LevelSuffixValues.Space, symbolLevel.LevelSuffix!.Val!.Value);
        Assert.Equal("Symbol", symbolLevel.NumberingSymbolRunProperties!.RunFonts!.Ascii!.Value);
        Assert.Equal(1, paragraphs[6].ParagraphProperties!.NumberingProperties!.NumberingLevelReference!.Val!.Value);

        var rows = body.Elements<W.Table>().Single().Elements<W.TableRow>().ToList();
        var wide = rows[0].Elements<W.TableCell>().Single().TableCellProperties!;
        Assert.Equal((2, "5000"), (wide.GridSpan!.Val!.Value, wide.TableCellWidth!.Width!.Value));
        Assert.Equal(W.MergedCellValues.Restart, rows[1].Descendants<W.VerticalMerge>().Single().Val!.Value);
        Assert.Null(rows[2].Descendants<W.VerticalMerge>().Single().Val);
        Assert.Equal("kept", body.Elements<W.SdtBlock>().Single().InnerText);

        var section = body.Elements<W.SectionProperties>().Single();
        Assert.Equal("Header", ((HeaderPart)main.GetPartById(section.Elements<W.HeaderReference>().Single().Id!)).Header!.InnerText);
        Assert.Equal(1000u, section.GetFirstChild<W.PageMargin>()!.Left!.Value);
        Assert.Equal(11906u, section.GetFirstChild<W.PageSize>()!.Width!.Value);
    }

    [Fact]
    public void SavingAgainPatchesTheSourcePackage()
    {
        var doc = NewDocument();
        // From here on, Write patches these bytes instead of building a fresh package.
        doc.SourcePackage = DocxWriter.Write(doc);
        var strong = (Run)((Paragraph)doc.Blocks[2]).Inlines[1];
        // Adds underline and clears the colour; italic is not touched, so the copy from the source
        // package must still be there afterwards.
        strong.Format = strong.Format with { Underline = true, Color = null };
        // A width of 20000 twips is larger than the A4 height kept from the page setup, which the
        // test expects to turn into landscape orientation.
        doc.PageSetup = doc.PageSetup with { WidthTwips = 20000 };
        var table = (Table)doc.Blocks[7];
        // After narrowing the span and adding a cell, each cell must get its own grid column width
        // and the gridSpan element must go.
        table.Rows[0].Cells[0].GridSpan = 1;
        table.Rows[0].Cells.Add(Cell("new"));
        ((Paragraph)doc.Blocks[3]).Inlines.Clear();
        ((Paragraph)doc.Blocks[4]).Inlines.RemoveAt(3);

        // Clearing the linked paragraph and removing the picture (inline index 3) leave their
        // relationships unused; the patched package is expected to have no hyperlink relationship
        // and no image part.
        using var word = Open(DocxWriter.Write(doc));
        var main = word.MainDocumentPart!;

        var run = main.Document!.Body!.Descendants<W.Run>().First(r => r.InnerText == "strong");
        Assert.NotNull(run.RunProperties!.Underline);
        Assert.Null(run.RunProperties.Color);
        // An italic element without a value counts as on, so a missing Val is accepted.
        Assert.True(run.RunProperties.Italic!.Val?.Value ?? true);
        var section = main.Document.Body!.Elements<W.SectionProperties>().Single();
        Assert.Equal(W.PageOrientationValues.Landscape, section.GetFirstChild<W.PageSize>()!.Orient!.Value);
        Assert.Equal(1000u, section.GetFirstChild<W.PageMargin>()!.Left!.Value);
        Assert.Equal("Header", ((HeaderPart)main.GetPartById(section.Elements<W.HeaderReference>().Single().Id!)).Header!.InnerText);
        var first = main.Document.Body.Descendants<W.TableRow>().First()
            .Elements<W.TableCell>().ToList();
        Assert.Equal(["2000", "3000"], first.Select(c => c.TableCellProperties!.TableCellWidth!.Width!.Value));
        Assert.Null(first[0].TableCellProperties!.GridSpan);
        // Patching must not add the numbering definitions a second time.
        Assert.Equal(2, main.NumberingDefinitionsPart!.Numbering!.Elements<W.AbstractNum>().Count());
        Assert.Empty(main.ImageParts);
        Assert.Empty(main.HyperlinkRelationships);
    }

    [Fact]
    public void SaveWritesTheFileAndKeepsTheSourceOnlyOnSuccess()
    {
        // The temporary folder is removed in the finally block even if an assertion fails.
        var folder = Directory.CreateTempSubdirectory();
        try
        {
            var doc = NewDocument();
            var path = Path.Combine(folder.FullName, "out.docx");

            // Saving twice to the same path must leave only that one file in the folder, and the
            // stored SourcePackage must match its bytes.
            DocxWriter.Save(doc, path);
            DocxWriter.Save(doc, path);

            Assert.Equal([path], Directory.GetFiles(folder.FullName));
            Assert.Equal(File.ReadAllBytes(path), doc.SourcePackage);
            var saved = doc.SourcePackage;
            // The folder "missing" does not exist, so the save fails with an IOException or a
            // subtype of it.
            Assert.ThrowsAny<IOException>(() => DocxWriter.Save(doc, Path.Combine(folder.FullName, "missing", "out.docx")));
            // After the failed save, SourcePackage must still be the same array, not replaced by
            // the bytes that could not be written.
            Assert.Same(saved, doc.SourcePackage);
        }
        finally
        {
            folder.Delete(recursive: true);
        }
    }

    [Fact]
    public void LinksAndPicturesInAHeaderGoToTheHeaderPart()
    {
        var doc = new TextDocument();
        doc.Blocks.Add(new Paragraph());
        doc.Headers["default"] = [Paragraph(null, new Run { Text = "site", Link = Link }, new Picture { Data = [1, 2, 3], ContentType = "image/png", WidthEmu = 10, HeightEmu = 10 })];
        doc.EditedHeaderFooters.Add("header:default");

        // Opening only validates the package; the content is then checked by reading the bytes
        // back with DocxReader.
        var bytes = DocxWriter.Write(doc);
        Open(bytes).Dispose();
        var header = DocxReader.Read(bytes).Headers["default"].Paragraphs().Single().Inlines;

        // Link is a record, so equality compares the URI and the second value, which shows the
        // relationship was resolved inside the header part.
        Assert.Equal(Link, Assert.IsType<Run>(header[0]).Link);
        Assert.Equal([1, 2, 3], Assert.IsType<Picture>(header[1]).Data);
    }

    [Fact]
    public void DifferentFirstPageTogglesTitlePage()
    {
        // Setting DifferentFirstPage must write a titlePg element into the final section
        // properties.
        var doc = new TextDocument { DifferentFirstPage = true };
        doc.Blocks.Add(new Paragraph());
        doc.SourcePackage = DocxWriter.Write(doc);
        using (var word = Open(doc.SourcePackage))
            Assert.NotNull(word.MainDocumentPart!.Document!.Body!.Descendants<W.TitlePage>().SingleOrDefault());

        // The kept section XML still contains titlePg, so clearing DifferentFirstPage must remove
        // it from that XML rather than just skip adding it.
        doc.FinalSectionPropertiesXml = new W.SectionProperties(new W.TitlePage()).OuterXml;
        doc.DifferentFirstPage = false;

        using (var word = Open(DocxWriter.Write(doc)))
            Assert.Empty(word.MainDocumentPart!.Document!.Body!.Descendants<W.TitlePage>());
    }
}
