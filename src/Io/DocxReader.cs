/*
 * Turns the bytes of a Word package into a TextDocument: styles are read with theme fonts, then
 * numbering against those styles, then the body's blocks, then the final section with its headers
 * and footers, and last FieldRepair runs over the whole result. Each Read call builds one private
 * reader, which holds the document being filled, the theme fonts used by every run parse, and a
 * stack of open complex fields kept across runs and paragraphs. Anything the model does not parse
 * is kept as its XML in a preserved block or inline and tallied in PreservedCounts.
 */
using System.Globalization;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using WelveTra.Core.Model;
using Wordprocessing = DocumentFormat.OpenXml.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using CellMerge = WelveTra.Core.Model.CellMerge;

namespace WelveTra.Core.Io;

/// <summary>
/// Reads a .docx into a <see cref="TextDocument"/>, the counterpart of <see cref="DocxWriter"/>: what the model
/// does not parse is kept as its own XML, and the package bytes are kept as the base the writer saves over.
/// </summary>
public sealed class DocxReader
{
    /// <summary>
    /// The document this reader fills and Read returns; a reader serves one Read call only, so
    /// nothing carries over between documents.
    /// </summary>
    private readonly TextDocument _doc = new();
    /// <summary>
    /// Theme fonts from the main part, resolved once in the constructor and passed to every
    /// OoxmlFormat.ReadRun call, so theme font references in run properties can become font names.
    /// </summary>
    private readonly ThemeFonts _theme;
    // One entry per open complex field, innermost on top: its instruction so far, and whether its
    // separate has been seen, after which runs are its result.
    private readonly Stack<(string Code, bool Separated)> _fields = new();

    /// <summary>
    /// Private: instances exist only inside Read, which pairs one reader with one package.
    /// </summary>
    private DocxReader(MainDocumentPart main) => _theme = ThemeFonts.From(main);

    /// <summary>Reads the .docx file at <paramref name="path"/>.</summary>
    public static TextDocument Open(string path) => Read(File.ReadAllBytes(path));

    /// <summary>
    /// Reads <paramref name="package"/> as a .docx. Bytes that are not a Word package, or a package with no main
    /// document part, throw <see cref="DocxReadException"/>.
    /// </summary>
    public static TextDocument Read(byte[] package)
    {
        // The filter turns package, format and XML failures into DocxReadException, keeping the
        // cause as its inner exception.
        try
        {
            // The MemoryStream wraps the caller's array without copying and is not writable; the
            // package is disposed when the try block ends, so anything needed later, such as image
            // bytes, is copied out before then.
            using var word = WordprocessingDocument.Open(new MemoryStream(package, writable: false), isEditable: false);
            // A package without a main part, or whose main part has no body, is refused here
            // rather than read as an empty document.
            var main = word.MainDocumentPart ?? throw new DocxReadException("The package has no main document part.");
            var body = main.Document?.Body ?? throw new DocxReadException("The main document part has no body.");
            var reader = new DocxReader(main);
            var doc = reader._doc;
            // The same array the caller passed, not a copy; it is the base DocxWriter saves over.
            doc.SourcePackage = package;
            // Styles come before numbering because NumberingXml.Read is given the style sheet; a
            // package with no styles part still yields an empty sheet.
            doc.Styles = ReadStyles(main.StyleDefinitionsPart?.Styles, reader._theme);
            doc.Numbering = NumberingXml.Read(main.NumberingDefinitionsPart?.Numbering, doc.Styles);
            // A body-level sectPr is left out here and read by ReadSection instead; every other
            // child, known or not, becomes a block in document order.
            reader.ReadBlocks(body.ChildElements.Where(e => e is not SectionProperties), doc.Blocks, main);
            if (body.GetFirstChild<SectionProperties>() is { } section)
                reader.ReadSection(section, main);
            // Runs once, after the body, headers and footers are all read.
            FieldRepair.Repair(doc);
            return doc;
        }
        catch (Exception e) when (e is OpenXmlPackageException or FileFormatException or InvalidDataException or XmlException)
        {
            throw new DocxReadException("The bytes are not a readable Word document.", e);
        }
    }

    /// <summary>
    /// With no styles part the sheet is returned empty and its default formats stay unset.
    /// </summary>
    private static StyleSheet ReadStyles(Styles? styles, ThemeFonts theme)
    {
        var sheet = new StyleSheet();
        if (styles is null) return sheet;
        // docDefaults give the document-wide run and paragraph formatting; missing docDefaults
        // pass null to the parsers.
        sheet.DefaultRunFormat = OoxmlFormat.ReadRun(styles.DocDefaults?.RunPropertiesDefault?.RunPropertiesBaseStyle, theme);
        sheet.DefaultParagraphFormat = OoxmlFormat.ReadParagraph(styles.DocDefaults?.ParagraphPropertiesDefault?.ParagraphPropertiesBaseStyle);
        foreach (var s in styles.Elements<Wordprocessing.Style>())
        {
            // A style without an id cannot be referenced, so it is skipped; a repeated id replaces
            // the earlier entry, because the indexer assigns.
            if (s.StyleId?.Value is not { } id) continue;
            // A missing or unrecognised type attribute is read as a paragraph style.
            var type = s.Type?.InnerText switch
            {
                "character" => StyleType.Character,
                "table" => StyleType.Table,
                "numbering" => StyleType.Numbering,
                _ => StyleType.Paragraph,
            };
            var pPr = s.StyleParagraphProperties;
            // The style's numPr gives its list reference and its outline level is kept as stated;
            // a table format is parsed only for table styles.
            sheet.Styles[id] = new Model.Style
            {
                Id = id,
                Type = type,
                Name = s.StyleName?.Val?.Value,
                BasedOn = s.BasedOn?.Val?.Value,
                NextStyleId = s.NextParagraphStyle?.Val?.Value,
                IsPrimary = s.PrimaryStyle is not null,
                ParagraphFormat = OoxmlFormat.ReadParagraph(pPr),
                RunFormat = OoxmlFormat.ReadRun(s.StyleRunProperties, theme),
                List = OoxmlFormat.ReadList(pPr?.NumberingProperties),
                OutlineLevel = pPr?.OutlineLevel?.Val?.Value,
                Table = type == StyleType.Table ? ReadTableStyle(s, theme) : null,
            };
            // Where several styles of a type are marked default, the last one is.
            if (s.Default?.Value != true) continue;
            // Only paragraph and table styles record a default id; a default character or
            // numbering style changes nothing.
            if (type == StyleType.Paragraph) sheet.DefaultParagraphStyleId = id;
            else if (type == StyleType.Table) sheet.DefaultTableStyleId = id;
        }
        return sheet;
    }

    /// <summary>
    /// Builds the table style's regions: whole-table borders and cell shading from the style's own
    /// tblPr and tcPr first, then one region per recognised tblStylePr condition.
    /// </summary>
    private static TableStyleFormat ReadTableStyle(Wordprocessing.Style style, ThemeFonts theme)
    {
        var regions = new Dictionary<TableRegion, TableRegionFormat>
        {
            [TableRegion.WholeTable] = new()
            {
                Borders = OoxmlFormat.ReadBorders(style.StyleTableProperties?.TableBorders),
                Shading = OoxmlFormat.ReadShading(style.StyleTableCellProperties?.Shading),
            },
        };
        foreach (var conditional in style.Elements<TableStyleProperties>())
        {
            // Condition types not listed here yield null and are skipped below.
            TableRegion? region = conditional.Type?.InnerText switch
            {
                "wholeTable" => TableRegion.WholeTable,
                "band1Vert" => TableRegion.Band1Vertical,
                "band2Vert" => TableRegion.Band2Vertical,
                "band1Horz" => TableRegion.Band1Horizontal,
                "band2Horz" => TableRegion.Band2Horizontal,
                "firstCol" => TableRegion.FirstColumn,
                "lastCol" => TableRegion.LastColumn,
                "firstRow" => TableRegion.FirstRow,
                "lastRow" => TableRegion.LastRow,
                "nwCell" => TableRegion.TopLeftCell,
                "neCell" => TableRegion.TopRightCell,
                "swCell" => TableRegion.BottomLeftCell,
                "seCell" => TableRegion.BottomRightCell,
                _ => null,
            };
            if (region is not { } r) continue;
            // In a condition, shading and borders come from its cell properties, paragraph and run
            // formatting from its own pPr and rPr.
            var tcPr = conditional.TableStyleConditionalFormattingTableCellProperties;
            var format = new TableRegionFormat
            {
                ParagraphFormat = OoxmlFormat.ReadParagraph(conditional.StyleParagraphProperties),
                RunFormat = OoxmlFormat.ReadRun(conditional.RunPropertiesBaseStyle, theme),
                Shading = OoxmlFormat.ReadShading(tcPr?.Shading),
                Borders = OoxmlFormat.ReadBorders(tcPr?.TableCellBorders),
            };
            // A wholeTable condition lies over the table-wide borders and shading.
            regions[r] = regions.TryGetValue(r, out var below) ? below.Overlay(format) : format;
        }
        // Default cell margins come only from the style's tblCellMar; conditions do not change
        // them.
        return new TableStyleFormat
        {
            CellMargins = OoxmlFormat.ReadCellMargins(style.StyleTableProperties?.TableCellMarginDefault),
            Regions = regions,
        };
    }

    /// <summary>Reads the final section: its XML, page setup, first-page switch, and the headers and footers it
    /// references, keyed by reference type.</summary>
    private void ReadSection(SectionProperties section, MainDocumentPart main)
    {
        // The sectPr is kept as XML so it can be written back; only its page setup, title-page
        // switch and header and footer references are parsed.
        _doc.FinalSectionPropertiesXml = section.OuterXml;
        _doc.PageSetup = OoxmlFormat.ReadPageSetup(section);
        // titlePg with no val counts as on, an explicit false value as off, and no titlePg at all
        // as off.
        _doc.DifferentFirstPage = section.GetFirstChild<TitlePage>() is { } title && (title.Val?.Value ?? true);
        foreach (var reference in section.Elements<HeaderFooterReferenceType>())
        {
            // References without an id, or whose id names no part of the main part, are skipped.
            if (reference.Id?.Value is not { } id || !main.TryGetPartById(id, out var part)) continue;
            // A reference without a type is filed as "default"; a second reference of the same
            // type replaces the first.
            var type = reference.Type?.InnerText ?? "default";
            var blocks = new List<Block>();
            // Blocks are read against the header or footer part itself, so hyperlink and image ids
            // resolve among that part's relationships; a part of any other kind is ignored.
            if (part is HeaderPart { Header: { } header })
            {
                ReadBlocks(header.ChildElements, blocks, part);
                _doc.Headers[type] = blocks;
            }
            else if (part is FooterPart { Footer: { } footer })
            {
                ReadBlocks(footer.ChildElements, blocks, part);
                _doc.Footers[type] = blocks;
            }
        }
    }

    /// <summary>
    /// Shared by the body, headers, footers and table cells; nested tables recurse through
    /// ReadTable back into here.
    /// </summary>
    private void ReadBlocks(IEnumerable<OpenXmlElement> elements, List<Block> into, OpenXmlPart part)
    {
        foreach (var element in elements)
            switch (element)
            {
                case Wordprocessing.Paragraph p:
                    into.Add(ReadParagraph(p, part));
                    break;
                case Wordprocessing.Table t:
                    into.Add(ReadTable(t, part));
                    break;
                default:
                    Count(element);
                    // The whole element is kept as XML, marked visible when it holds any text; an
                    // sdt wrapping a paragraph becomes one PreservedBlock, and its paragraph is
                    // not read as a Paragraph.
                    into.Add(new PreservedBlock(element.LocalName, element.OuterXml, element.InnerText.Length > 0));
                    break;
            }
    }

    /// <summary>
    /// Keeps the raw pPr and any paragraph-level sectPr as XML next to the parsed format, style id
    /// and list reference; inlines start with no enclosing hyperlink.
    /// </summary>
    private Model.Paragraph ReadParagraph(Wordprocessing.Paragraph p, OpenXmlPart part)
    {
        var pPr = p.ParagraphProperties;
        var paragraph = new Model.Paragraph
        {
            PropertiesXml = pPr?.OuterXml,
            Format = OoxmlFormat.ReadParagraph(pPr),
            StyleId = pPr?.ParagraphStyleId?.Val?.Value,
            List = OoxmlFormat.ReadList(pPr?.NumberingProperties),
            SectionPropertiesXml = pPr?.SectionProperties?.OuterXml,
        };
        // pPr is already read above; every other child goes through ReadInlines.
        ReadInlines(p.ChildElements.Where(e => e is not ParagraphProperties), paragraph.Inlines, part, null);
        return paragraph;
    }

    /// <summary>Reads the content of a paragraph, a hyperlink or an accepted insertion.</summary>
    private void ReadInlines(IEnumerable<OpenXmlElement> elements, List<Inline> into, OpenXmlPart part, Model.Hyperlink? link)
    {
        foreach (var element in elements)
            switch (element)
            {
                case Wordprocessing.Run run:
                    ReadRun(run, into, part, link);
                    break;
                case Wordprocessing.Hyperlink hyperlink:
                    // An r:id is looked up among this part's hyperlink relationships; an id with
                    // no such relationship gives no URL.
                    var url = hyperlink.Id?.Value is { } rid
                        ? part.HyperlinkRelationships.FirstOrDefault(r => r.Id == rid)?.Uri.OriginalString
                        : null;
                    var anchor = hyperlink.Anchor?.Value;
                    // A hyperlink with neither URL nor anchor keeps the enclosing link, so its
                    // runs read as they would outside it; otherwise its runs carry the new link.
                    ReadInlines(hyperlink.ChildElements, into, part, url is null && anchor is null ? link : new(url, anchor));
                    break;
                // Tracked changes are accepted: insertions read as if untracked, deletions dropped.
                case InsertedRun or MoveToRun:
                    // One count per insertion or move-to element, however many runs it holds; its
                    // content is read with the current link.
                    _doc.AcceptedRevisions++;
                    ReadInlines(element.ChildElements, into, part, link);
                    break;
                case DeletedRun or MoveFromRun:
                    // The deleted content is never visited, so field characters inside it never
                    // reach Preserve and leave the field stack unchanged.
                    _doc.AcceptedRevisions++;
                    break;
                default:
                    // Bookmarks and other unparsed paragraph children are kept whole through
                    // Preserve, which also counts them.
                    into.Add(Preserve(element, element.OuterXml));
                    break;
            }
    }

    /// <summary>Splits a run into text runs, breaks, symbols, pictures and preserved pieces. A piece other than
    /// text is kept as a run of its own with the run's properties, as the writer puts it back in a paragraph.</summary>
    private void ReadRun(Wordprocessing.Run run, List<Inline> into, OpenXmlPart part, Model.Hyperlink? link)
    {
        // Properties are parsed once per run and shared by every piece split from it.
        var rPr = run.RunProperties;
        var format = OoxmlFormat.ReadRun(rPr, _theme);
        var styleId = rPr?.RunStyle?.Val?.Value;
        // The text run that characters are added to, until a piece of another kind ends it.
        Model.Run? current = null;
        foreach (var piece in run.ChildElements)
        {
            // rPr is read above and is not content.
            if (piece is RunProperties) continue;
            // The characters that DocxWriter.AppendText writes these elements from.
            var text = piece switch
            {
                Text t => t.Text,
                TabChar => "\t",
                Wordprocessing.Break b when b.Type is null || b.Type.Value == BreakValues.TextWrapping => "\n",
                NoBreakHyphen => "\u2011",
                SoftHyphen => "\u00AD",
                _ => null,
            };
            // Consecutive text-like pieces join into one Model.Run: a run holding "a ", a tab, "b"
            // and a plain break gives the text "a \tb\n".
            if (text is not null)
            {
                if (current is null)
                {
                    current = new Model.Run
                    {
                        Format = format, StyleId = styleId, Link = link, PropertiesXml = rPr?.OuterXml,
                        FieldCode = _fields.TryPeek(out var field) && field.Separated ? field.Code.Trim() : null,
                    };
                    into.Add(current);
                }
                current.Text += text;
                continue;
            }
            // Any other piece ends the text run, so text after it starts a new Model.Run with the
            // same properties.
            current = null;
            if (piece is Wordprocessing.Break pageOrColumn)
            {
                // Type cannot be null here, since an untyped break matched as text above; a column
                // break becomes Column and every other typed break Page.
                into.Add(new Model.Break(pageOrColumn.Type!.Value == BreakValues.Column ? BreakKind.Column : BreakKind.Page));
                continue;
            }
            // The piece wrapped in a shallow copy of its run plus a copy of the run properties, so
            // it can be written back as a run of its own.
            var xml = AsRun(run, piece);
            // A symbol's char is parsed as hexadecimal, "F0FC" giving 0xF0FC, with 0 when missing
            // or unparseable and an empty font name when none is given; a drawing ReadPicture
            // rejects, and any other piece, goes through Preserve.
            into.Add(piece switch
            {
                SymbolChar symbol => new Symbol
                {
                    Font = symbol.Font?.Value ?? "",
                    Code = int.TryParse(symbol.Char?.Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code) ? code : 0,
                    StyleId = styleId,
                    Format = format,
                    OuterXml = xml,
                },
                Drawing drawing when ReadPicture(drawing, part, xml) is { } picture => picture,
                _ => Preserve(piece, xml),
            });
        }
    }

    /// <summary>An inline drawing of an image part as a <see cref="Model.Picture"/>; null for anything else.</summary>
    private static Model.Picture? ReadPicture(Drawing drawing, OpenXmlPart part, string xml)
    {
        // Only an inline drawing qualifies: an anchored drawing, one without a blip embed id, or
        // one whose id names no image part of this part returns null and is preserved by the
        // caller. Only the first blip is looked at.
        if (drawing.GetFirstChild<DW.Inline>() is not { } inline
            || inline.Descendants<A.Blip>().FirstOrDefault()?.Embed?.Value is not { } rid
            || !part.TryGetPartById(rid, out var found) || found is not ImagePart image)
            return null;
        // The image bytes are copied out in full, since the package is disposed when Read returns.
        using var stream = image.GetStream();
        using var data = new MemoryStream();
        stream.CopyTo(data);
        // Extent sizes are in EMU and read as 0 when the extent is missing; the run XML is kept
        // alongside for writing back.
        return new Model.Picture
        {
            Data = data.ToArray(),
            ContentType = image.ContentType,
            WidthEmu = inline.Extent?.Cx?.Value ?? 0,
            HeightEmu = inline.Extent?.Cy?.Value ?? 0,
            Name = inline.DocProperties?.Name?.Value,
            OuterXml = xml,
        };
    }

    /// <summary>The run holding only its properties and <paramref name="piece"/>.</summary>
    private static string AsRun(Wordprocessing.Run run, OpenXmlElement piece)
    {
        // The shallow clone is the run element without its children; the run properties and the
        // one piece are then deep-copied into it, leaving the run's other pieces out.
        var holder = (Wordprocessing.Run)run.CloneNode(false);
        if (run.RunProperties is { } rPr) holder.Append(rPr.CloneNode(true));
        holder.Append(piece.CloneNode(true));
        return holder.OuterXml;
    }

    /// <summary>Keeps a piece the model does not parse, counting it, and follows the complex field it belongs
    /// to, whose instruction the runs of its result carry.</summary>
    private PreservedInline Preserve(OpenXmlElement piece, string xml)
    {
        // Counted before field tracking, so every field character and instruction adds to
        // PreservedCounts.
        Count(piece);
        switch ((piece as FieldChar)?.FieldCharType?.InnerText)
        {
            case "begin":
                // Each begin opens a field with an empty instruction, nested inside any field
                // already open.
                _fields.Push(("", false));
                break;
            // A separate with no open field is ignored; otherwise the innermost field is marked,
            // so later text runs take its instruction.
            case "separate" when _fields.TryPop(out var field):
                _fields.Push((field.Code, true));
                break;
            case "end":
                // An end pops the innermost field; an end with no field open, such as a second end
                // after its field closed, changes nothing.
                _fields.TryPop(out _);
                break;
        }
        // Instruction text is appended to the innermost open field, so an instruction split over
        // several runs is joined; with no field open it is dropped.
        if (piece is FieldCode instruction && _fields.TryPop(out var open))
            _fields.Push((open.Code + instruction.Text, open.Separated));
        // Marked visible when the element holds any text, which for an instrText is its
        // instruction.
        return new PreservedInline(piece.LocalName, xml, piece.InnerText.Length > 0);
    }

    /// <summary>
    /// Tallies by local name, starting from 0 for a name not seen yet; four fldChar elements give a
    /// count of 4.
    /// </summary>
    private void Count(OpenXmlElement element) =>
        _doc.PreservedCounts[element.LocalName] = _doc.PreservedCounts.GetValueOrDefault(element.LocalName) + 1;

    private Model.Table ReadTable(Wordprocessing.Table tbl, OpenXmlPart part)
    {
        // A missing tblPr leaves style, borders and margins unset, alignment Left, indent 0 and
        // layout not fixed.
        var tblPr = tbl.GetFirstChild<TableProperties>();
        // center maps to Center, right or end to Right, and left, start or anything else to Left.
        var table = new Model.Table
        {
            PropertiesXml = tblPr?.OuterXml,
            StyleId = tblPr?.TableStyle?.Val?.Value,
            Borders = OoxmlFormat.ReadBorders(tblPr?.TableBorders),
            CellMargins = OoxmlFormat.ReadCellMargins(tblPr?.TableCellMarginDefault),
            Alignment = tblPr?.TableJustification?.Val?.InnerText switch
            {
                "center" => TableAlignment.Center,
                "right" or "end" => TableAlignment.Right,
                _ => TableAlignment.Left,
            },
            IndentTwips = tblPr?.TableIndentation?.Width?.Value ?? 0,
            FixedLayout = tblPr?.TableLayout?.Type?.InnerText == "fixed",
            Look = OoxmlFormat.ReadTableLook(tblPr?.TableLook),
        };
        // A grid column with a missing or unparseable width is kept as 0 so column positions stay
        // in order; each width goes into both GridColumnsTwips and OriginalGridTwips, which are
        // separate lists.
        foreach (var column in tbl.GetFirstChild<TableGrid>()?.Elements<GridColumn>() ?? [])
        {
            var width = OoxmlFormat.ParseInt(column.Width?.Value) ?? 0;
            table.GridColumnsTwips.Add(width);
            table.OriginalGridTwips.Add(width);
        }
        // Only direct w:tr children are read as rows, and only direct w:tc children as cells.
        foreach (var tr in tbl.Elements<Wordprocessing.TableRow>())
        {
            // GridBefore defaults to 0 when the row does not state it.
            var row = new Model.TableRow
            {
                PropertiesXml = tr.TableRowProperties?.OuterXml,
                ExceptionsXml = tr.TablePropertyExceptions?.OuterXml,
                GridBefore = tr.TableRowProperties?.GetFirstChild<GridBefore>()?.Val?.Value ?? 0,
            };
            foreach (var tc in tr.Elements<Wordprocessing.TableCell>())
            {
                var tcPr = tc.TableCellProperties;
                // GridSpan defaults to 1; a vMerge with val restart starts a vertical merge, a
                // vMerge with any other val or none continues one, and no vMerge gives null.
                var cell = new Model.TableCell
                {
                    PropertiesXml = tcPr?.OuterXml,
                    GridSpan = tcPr?.GridSpan?.Val?.Value ?? 1,
                    VerticalMerge = tcPr?.VerticalMerge is { } merge
                        ? merge.Val?.InnerText == "restart" ? CellMerge.Restart : CellMerge.Continue
                        : null,
                    Shading = OoxmlFormat.ReadShading(tcPr?.Shading),
                    Borders = OoxmlFormat.ReadBorders(tcPr?.TableCellBorders),
                    Margins = OoxmlFormat.ReadCellMargins(tcPr?.TableCellMargin),
                };
                // tcPr is parsed above; the rest are blocks, so a nested table becomes a Table
                // inside the cell.
                ReadBlocks(tc.ChildElements.Where(e => e is not TableCellProperties), cell.Blocks, part);
                row.Cells.Add(cell);
            }
            table.Rows.Add(row);
        }
        return table;
    }
}
