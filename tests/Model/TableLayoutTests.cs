/*
 * Checks how TableLayout.Compute turns a Table and a StyleSheet into rows of laid-out cells. The
 * Table helper builds an even grid and rows of cells from their spans. Each test then changes
 * merges, styles, borders or margins, and asserts on the resulting grid column, row span, hidden
 * flag, shading, base formats, edge lines and margins. Styled supplies one table style whose
 * regions overlap, so the tests can see which region wins.
 */
using WelveTra.Core.Model;

namespace WelveTra.Core.Tests.Model;

public class TableLayoutTests
{
    /// <summary>
    /// Thin and Thick differ in kind, size and color. Thin also equals the line the unknown-style
    /// test finds on its cells.
    /// </summary>
    private static readonly BorderLine Thin = new("single", 4, null, 0);
    private static readonly BorderLine Thick = new("double", 18, "FF0000", 0);

    /// <summary>A table on a grid of <paramref name="columns"/>; each row lists its cells' spans.</summary>
    private static Table Table(int columns, params int[][] rows)
    {
        var table = new Table();
        // Every grid column is 1000 twips wide, so only spans and start positions affect these
        // layouts.
        table.GridColumnsTwips.AddRange(Enumerable.Repeat(1000, columns));
        foreach (var spans in rows)
        {
            var row = new TableRow();
            row.Cells.AddRange(spans.Select(span => new TableCell { GridSpan = span }));
            table.Rows.Add(row);
        }
        return table;
    }

    [Fact]
    public void CellsAnchorOnTheGridAndVerticalMergesSpanRows()
    {
        var table = Table(4, [1, 1, 2], [1, 1, 2], [1, 1, 1, 1]);
        // Row 1 starts one column in and keeps only its two single-span cells, so they land on
        // grid columns 1 and 2.
        table.Rows[1].GridBefore = 1;
        table.Rows[1].Cells.RemoveAt(2);
        // All three merge flags sit on grid column 1 although the cell index differs per row, so
        // the merge follows grid position.
        table.Rows[0].Cells[1].VerticalMerge = CellMerge.Restart;
        table.Rows[1].Cells[0].VerticalMerge = CellMerge.Continue;
        table.Rows[2].Cells[1].VerticalMerge = CellMerge.Continue;

        var cells = TableLayout.Compute(table, new StyleSheet());

        Assert.Equal([0, 1, 2], cells[0].Select(c => c.GridColumn));
        Assert.Equal([1, 2], cells[1].Select(c => c.GridColumn));
        // The restarting cell takes in both continuations (span 3), while the continued cells are
        // hidden.
        Assert.Equal(3, cells[0][1].RowSpan);
        Assert.True(cells[1][0].IsHidden);
        Assert.True(cells[2][1].IsHidden);
        Assert.Equal(2, cells[0][2].GridSpan);
        // With no style the cell gets CellMargins.Default.
        Assert.Equal(CellMargins.Default, cells[0][0].Margins);
    }

    [Fact]
    public void ARestartBelowAMergeBeginsANewOne()
    {
        var table = Table(1, [1], [1], [1]);
        table.Rows[0].Cells[0].VerticalMerge = CellMerge.Restart;
        table.Rows[1].Cells[0].VerticalMerge = CellMerge.Restart;
        table.Rows[2].Cells[0].VerticalMerge = CellMerge.Continue;

        var cells = TableLayout.Compute(table, new StyleSheet());

        // The second Restart closes the first merge at one row and opens a new one of two rows.
        // The continued row gets span 0.
        Assert.Equal([1, 2, 0], cells.Select(r => r[0].RowSpan));
    }

    private static StyleSheet Styled()
    {
        var sheet = new StyleSheet();
        sheet.Styles["Fancy"] = new Style
        {
            Id = "Fancy", Type = StyleType.Table,
            Table = new TableStyleFormat
            {
                CellMargins = new CellMargins(20, null, 80, null),
                Regions = new Dictionary<TableRegion, TableRegionFormat>
                {
                    [TableRegion.WholeTable] = new() { Borders = new BorderSet { Top = Thin, InsideH = Thin } },
                    [TableRegion.Band1Horizontal] = new() { Shading = "EEEEEE" },
                    [TableRegion.FirstRow] = new() { Shading = "000000", RunFormat = new RunFormat { Bold = true }, Borders = new BorderSet { Bottom = Thick } },
                    [TableRegion.FirstColumn] = new() { Shading = "CCCCCC", ParagraphFormat = new ParagraphFormat { Alignment = ParagraphAlignment.Right } },
                    [TableRegion.TopLeftCell] = new() { Shading = "FFFFFF" },
                },
            },
        };
        return sheet;
    }

    [Fact]
    public void ConditionalRegionsFollowTheLookInPriorityOrder()
    {
        var table = Table(3, [1, 1, 1], [1, 1, 1], [1, 1, 1], [1, 1, 1]);
        table.StyleId = "Fancy";

        var cells = TableLayout.Compute(table, Styled());

        // TopLeftCell's shading beats both the FirstRow and the FirstColumn shading at cell 0,0.
        Assert.Equal("FFFFFF", cells[0][0].Shading);
        Assert.Equal("000000", cells[0][1].Shading);
        Assert.True(cells[0][1].RunBase.Bold);
        Assert.Equal("CCCCCC", cells[1][0].Shading);
        Assert.Equal(ParagraphAlignment.Right, cells[2][0].ParagraphBase.Alignment);
        // Body rows 1 and 3 fall in the first horizontal band and take its shading. Row 2 falls in
        // the second band, which the style leaves unshaded.
        Assert.Equal(["EEEEEE", null, "EEEEEE"], cells.Skip(1).Select(r => r[1].Shading));

        // With this look, column 0 loses its top-left, first-column and band shading, and the
        // first row loses its bold.
        table.Look = TableLook.NoHorizontalBand;
        cells = TableLayout.Compute(table, Styled());

        Assert.Equal([null, null, null, null], cells.Select(r => r[0].Shading));
        Assert.Null(cells[0][1].RunBase.Bold);
    }

    [Fact]
    public void TheHeavierOfTwoAdjacentLinesWins()
    {
        var table = Table(2, [1, 1], [1, 1]);
        table.StyleId = "Fancy";
        // The lower-left cell blanks its own top edge and adds a thick right edge, and its
        // neighbour puts a thin line on that same edge.
        table.Rows[1].Cells[0].Borders = new BorderSet { Top = BorderLine.None, Right = Thick };
        table.Rows[1].Cells[1].Borders = new BorderSet { Left = Thin };

        var cells = TableLayout.Compute(table, Styled());

        // The first row's thick bottom beats the thin inside line of the row below.
        Assert.Equal(Thick, cells[0][0].Bottom);
        // The lower cell's top comes out null, while the thick line shows as the upper cell's
        // bottom.
        Assert.Null(cells[1][0].Top);
        // On the shared vertical edge each cell keeps its own line.
        Assert.Equal(Thick, cells[1][0].Right);
        Assert.Equal(Thin, cells[1][1].Left);
        Assert.Null(cells[1][0].Left);
    }

    [Fact]
    public void UnknownStyleFallsBackToTheSingleGrid()
    {
        var table = Table(2, [1, 1]);
        table.StyleId = "Gone";
        table.Borders = new BorderSet { Left = BorderLine.None };

        var unknown = TableLayout.Compute(table, new StyleSheet());
        table.StyleId = null;
        var none = TableLayout.Compute(table, new StyleSheet());

        // A style id missing from the sheet still yields thin single lines, unlike no style at
        // all, which yields none.
        Assert.Equal(Thin, unknown[0][0].Top);
        Assert.Equal(Thin, unknown[0][0].Right);
        // The table's own None removes only the left edge from that grid.
        Assert.Null(unknown[0][0].Left);
        Assert.Null(none[0][0].Top);
    }

    [Fact]
    public void MarginsLayDefaultsStyleTableAndCell()
    {
        var table = Table(1, [1]);
        table.StyleId = "Fancy";
        table.CellMargins = new CellMargins(null, 30, null, null);
        table.Rows[0].Cells[0].Margins = new CellMargins(null, null, null, 0);

        var cell = TableLayout.Compute(table, Styled())[0][0];

        // Each side takes the most specific non-null value: the cell's 0, then the table's 30,
        // then the style's 20 and 80.
        Assert.Equal(new CellMargins(20, 30, 80, 0), cell.Margins);
    }
}
