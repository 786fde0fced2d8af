/*
 * Checks model-level behaviour that needs no package: FieldRepair removing broken field pieces,
 * Picture.Resized rewriting extents, TabSet overlay and comparison, and the text and tree walks
 * over nested tables. The helpers build PreservedInline runs for fldChar and instrText whose XML
 * is only held as text by these tests.
 */
using WelveTra.Core.Model;

namespace WelveTra.Core.Tests.Model;

public class DocumentModelTests
{
    private static PreservedInline FieldChar(string type) =>
        new("fldChar", $"<w:r xmlns:w=\"w\"><w:fldChar w:fldCharType=\"{type}\"/></w:r>", false);

    private static PreservedInline Instruction() =>
        new("instrText", "<w:r xmlns:w=\"w\"><w:instrText> PAGE </w:instrText></w:r>", false);

    private static Paragraph Paragraph(params Inline[] inlines)
    {
        var paragraph = new Paragraph();
        paragraph.Inlines.AddRange(inlines);
        return paragraph;
    }

    [Fact]
    public void FieldRepairKeepsWholeFieldsAndRemovesUnpairedPieces()
    {
        // A run with a FieldCode stands as a field result, so it is kept together with the field
        // pieces around it.
        var result = new Run { Text = "3", FieldCode = "PAGE" };
        // This paragraph ends with a field still open; it is closed by the result run and the end
        // in the next paragraph, so all three pieces stay.
        var first = Paragraph(FieldChar("begin"), Instruction(), FieldChar("separate"));
        // After the result and end, the instruction, separate and end form no field (3 pieces),
        // and the begin with its instructions and separates never ends (5 pieces): 8 pieces are
        // removed and 2 inlines stay.
        var second = Paragraph(result, FieldChar("end"), Instruction(), FieldChar("separate"), FieldChar("end"),
            FieldChar("begin"), Instruction(), FieldChar("separate"), Instruction(), FieldChar("separate"));
        var doc = new TextDocument();
        doc.Blocks.AddRange([first, second]);

        var removed = FieldRepair.Repair(doc);

        Assert.Equal(3, first.Inlines.Count);
        Assert.Equal(2, second.Inlines.Count);
        Assert.Same(result, second.Inlines[0]);
        Assert.Equal(8, removed);
        // A second pass finds nothing left to remove, so repair is idempotent.
        Assert.Equal(0, FieldRepair.Repair(doc));
    }

    [Fact]
    public void PictureResizeRewritesBothExtents()
    {
        // The same cx/cy pair occurs in wp:extent and a:ext; both must change.
        var xml = "<w:r><w:drawing><wp:inline><wp:extent cx=\"100\" cy=\"50\"/><a:graphic><pic:spPr>" +
                  "<a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"100\" cy=\"50\"/></a:xfrm></pic:spPr></a:graphic></wp:inline></w:drawing></w:r>";
        var picture = new Picture { Data = [1, 2], ContentType = "image/png", WidthEmu = 100, HeightEmu = 50, OuterXml = xml };

        var resized = picture.Resized(300, 200);

        Assert.Equal((300, 200), (resized.WidthEmu, resized.HeightEmu));
        // The rest of the XML string must come back unchanged.
        Assert.Equal(xml.Replace("cx=\"100\" cy=\"50\"", "cx=\"300\" cy=\"200\""), resized.OuterXml);
        // A picture without OuterXml keeps none after resizing.
        Assert.Null(new Picture { Data = [], ContentType = "image/png" }.Resized(1, 1).OuterXml);
    }

    [Fact]
    public void TabStopsOverlayClearAndCompare()
    {
        // The inherited stop at 2000 has a dot leader; the own set clears it and adds a centre
        // stop at 3000.
        var inherited = new TabSet([new TabStop(2000, "right", "dot"), new TabStop(1000)]);
        var own = new TabSet([new TabStop(2000, "clear"), new TabStop(3000, "center")]);

        var laid = inherited.Overlay(own);

        Assert.Equal([1000, 2000, 3000], laid.Stops.Select(s => s.PositionTwips));
        // The overlay keeps the clear stop at 2000; Effective drops it together with the stop it
        // clears. The expected set lists 3000 before 1000, so equality ignores order.
        Assert.Equal(new TabSet([new TabStop(3000, "center"), new TabStop(1000)]), laid.Effective());
        Assert.Same(inherited, inherited.Effective());
        // Only the leader differs here, and that is enough to make the sets unequal.
        Assert.NotEqual(inherited, new TabSet([new TabStop(2000, "right"), new TabStop(1000)]));
        Assert.Equal(inherited.GetHashCode(), new TabSet([new TabStop(1000), new TabStop(2000, "right", "dot")]).GetHashCode());
    }

    [Fact]
    public void TextAndTreeWalkReachNestedTables()
    {
        var inner = new Table();
        inner.Rows.Add(new TableRow());
        inner.Rows[0].Cells.Add(new TableCell());
        inner.Rows[0].Cells[0].Blocks.Add(Paragraph(new Run { Text = "deep" }));
        var outer = new Table();
        outer.Rows.Add(new TableRow());
        outer.Rows[0].Cells.Add(new TableCell());
        outer.Rows[0].Cells[0].Blocks.AddRange([Paragraph(new Run { Text = "cell" }), inner]);
        // The page break contributes a newline to the text and the field without result text
        // contributes nothing.
        var top = Paragraph(new Run { Text = "a" }, new Break(BreakKind.Page), new Field { Code = "PAGE" }, new Run { Text = "b" });
        Block[] blocks = [top, outer, new PreservedBlock("sdt", "<w:sdt/>", true)];

        Assert.Equal("a\nb", top.Text);
        Assert.Equal(["a\nb", "cell", "deep"], blocks.Paragraphs().Select(p => p.Text));
        // The walk yields top, outer, the sdt block, the cell paragraph, the inner table and its
        // paragraph: six blocks, without rows or cells.
        Assert.Equal(6, blocks.Descendants().Count());
    }
}
