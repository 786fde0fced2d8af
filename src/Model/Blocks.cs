namespace WelveTra.Core.Model;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A table: its grid, its rows, and what the analysis says about how it is drawn.
/// </summary>
public sealed class Table : Block
{
    public List<int> GridColumnsTwips { get; } = [];

    public List<int> OriginalGridTwips { get; } = [];

    public List<TableRow> Rows { get; } = [];

    public string? PropertiesXml { get; set; }

    /// <summary>
    /// The table style's identifier, resolved against the style sheet: the look's settings and the regions' formatting.
    /// </summary>
    public string? StyleId { get; set; }

    /// <summary>
    /// Table-level border lines of the table itself, for cells that say nothing about a side.
    /// </summary>
    public BorderSet? Borders { get; set; }

    public bool HasBorders { get; set; } = true;

    /// <summary>
    /// Default cell padding of the table, for cells that say nothing about a side.
    /// </summary>
    public CellMargins? CellMargins { get; set; }

    public TableAlignment Alignment { get; set; }

    public int IndentTwips { get; set; }

    public bool FixedLayout { get; set; }

    public TableLook Look { get; set; } = TableLook.Default;
}

/// <summary>
/// A row of table cells.
/// </summary>
public sealed class TableRow
{
    public List<TableCell> Cells { get; } = [];

    public string? PropertiesXml { get; set; }

    /// <summary>
    /// Grid columns skipped before the row's first cell.
    /// </summary>
    public int GridBefore { get; set; }

    /// <summary>
    /// Row-level exceptions to the table's properties, as raw XML.
    /// </summary>
    public string? ExceptionsXml { get; set; }
}

/// <summary>
/// A cell: how far it spans, what it draws, and its blocks.
/// </summary>
public sealed class TableCell
{
    /// <summary>
    /// Defaults to 1, so a cell covers a single grid column unless told otherwise.
    /// </summary>
    public int GridSpan { get; set; } = 1;

    public CellMerge? VerticalMerge { get; set; }

    public List<Block> Blocks { get; } = [];

    public string? PropertiesXml { get; set; }

    /// <summary>
    /// Fill colour of the cell, hex sRGB.
    /// </summary>
    public string? Shading { get; set; }

    /// <summary>
    /// Cell-level border lines, imported from the source document.
    /// </summary>
    public BorderSet? Borders { get; set; }

    /// <summary>
    /// Per-cell padding override.
    /// </summary>
    public CellMargins? Margins { get; set; }
}

/// <summary>
/// Walks blocks the way a producer does, descending into the cells of nested tables.
/// </summary>
public static class BlockTree
{
    public static IEnumerable<Block> Descendants(this IEnumerable<Block> blocks)
    {
        foreach (var block in blocks)
        {
            // Pre-order: a table is yielded before the blocks in its cells. Those follow row by
            // row and cell by cell.
            yield return block;
            if (block is Table table)
            {
                // The recursive call expands each nested table where it stands, so tables nested
                // at any depth are reached.
                foreach (var inner in table.Rows.SelectMany(r => r.Cells).SelectMany(c => c.Blocks.Descendants()))
                {
                    yield return inner;
                }
            }
        }
    }

    /// <summary>
    /// Finds paragraphs inside table cells as well as top-level ones, in the walk's order.
    /// </summary>
    public static IEnumerable<Paragraph> Paragraphs(this IEnumerable<Block> blocks) => blocks.Descendants().OfType<Paragraph>();
}

/// <summary>
/// One cell of an imported table, on its grid: which row and grid column it starts at, how far each way it extends, and what it draws.
/// </summary>
public sealed record CellLayout
{
    /// <summary>
    /// A cell covered by a vertical merge above it: no cell is written for it, the restart's rowspan covers the gap.
    /// </summary>
    public bool IsHidden => RowSpan == 0;

    public int Row { get; init; }

    public int GridColumn { get; init; }

    /// <summary>
    /// Defaults to 1, a cell covering a single grid column.
    /// </summary>
    public int GridSpan { get; init; } = 1;

    /// <summary>
    /// Rows the cell extends: a restart's count of consecutive continue cells, 0 for a continue cell.
    /// </summary>
    public int RowSpan { get; init; } = 1;

    public BorderLine? Top { get; init; }

    public BorderLine? Bottom { get; init; }

    public BorderLine? Left { get; init; }

    public BorderLine? Right { get; init; }

    public string? Shading { get; init; }

    /// <summary>
    /// Starts as CellMargins.Default rather than null, so a layout that never sets margins still
    /// carries padding values.
    /// </summary>
    public CellMargins? Margins { get; init; } = CellMargins.Default;

    public ParagraphFormat ParagraphBase { get; init; } = ParagraphFormat.Empty;

    public RunFormat RunBase { get; init; } = RunFormat.Empty;
}
