using System;
using System.Linq;

namespace WelveTra.Core.Model;

/// <summary>
/// Resolves the per-cell formats for a table under the ECMA-376 §17.7.6.9
/// conditional display order, and works out which borders are actually
/// visible.
///
/// The renderer needs a single, source-of-truth answer: which conditional
/// region does this cell sit in, which wins where several apply, and which of
/// the four sides of a merged cell is the heavier line to draw.
/// </summary>
public static class TableLayout
{
    /// <summary>
    /// One instance serves all six edges of SingleGrid.
    /// </summary>
    private static readonly BorderLine Thin = new("single", 4, null, 0);

    /// <summary>
    /// A single hairline grid. Used as the base borders of a table whose
    /// style id names a style the sheet does not know; the table's own
    /// borders are laid over it.
    /// </summary>
    public static readonly BorderSet SingleGrid = new()
    {
        Top = Thin, Bottom = Thin, Left = Thin, Right = Thin,
        InsideH = Thin, InsideV = Thin,
    };

    /// <summary>
    /// The conditional regions in draw order, lowest priority first. Word
    /// applies a later entry over an earlier one wherever they overlap, so
    /// a corner beats the strips, a corner beats the banding, and the
    /// banding beats the plain table body.
    /// </summary>
    private static readonly (TableRegion Region, RegionShape Shape)[] Priority =
    {
        (TableRegion.Band1Vertical, RegionShape.Column),
        (TableRegion.Band2Vertical, RegionShape.Column),
        (TableRegion.Band1Horizontal, RegionShape.Row),
        (TableRegion.Band2Horizontal, RegionShape.Row),
        (TableRegion.FirstColumn, RegionShape.Column),
        (TableRegion.LastColumn, RegionShape.Column),
        (TableRegion.FirstRow, RegionShape.Row),
        (TableRegion.LastRow, RegionShape.Row),
        (TableRegion.TopLeftCell, RegionShape.Cell),
        (TableRegion.TopRightCell, RegionShape.Cell),
        (TableRegion.BottomLeftCell, RegionShape.Cell),
        (TableRegion.BottomRightCell, RegionShape.Cell),
    };

    /// <summary>
    /// Decides which of a region's border sides a cell takes. A row region keeps its inside verticals
    /// between cells, a column region keeps its inside horizontals, and a corner cell takes all four
    /// outer sides.
    /// </summary>
    private enum RegionShape { Row, Column, Cell }

    /// <summary>Lays out every cell of the table (anchor and spanned alike).</summary>
    public static CellLayout[][] Compute(Table table, StyleSheet styles)
    {
        var format = styles.ResolveTableStyle(table.StyleId);
        var whole = format.Region(TableRegion.WholeTable);

        // A referenced-but-unknown style id contributes no borders, so such
        // a table falls back to the single grid.
        var unknownStyle = table.StyleId is { } styleId && !styles.Styles.ContainsKey(styleId);
        // The table's own borders lie over whatever the style or fallback supplies, so a side the
        // table leaves unset keeps the style's line.
        var borders = (whole.Borders ?? (unknownStyle ? SingleGrid : BorderSet.Empty))
            .Overlay(table.Borders);
        // Margin precedence rises from left to right: defaults, then the style, then the table.
        // Each cell's own margins are laid over this further down.
        var margins = CellMargins.Default.Overlay(format.CellMargins).Overlay(table.CellMargins);

        var rowCount = table.Rows.Count;

        // Each row's cells anchored on the shared grid. gridBefore columns
        // stay empty and never receive conditional borders.
        var anchors = new (int Col, int Span)[rowCount][];
        // Starts at the declared grid but widens to the furthest anchor. A row that overruns the
        // grid still has its last cell count as atRight, and that cell still gets a slot in the
        // owner grid.
        var columnCount = table.GridColumnsTwips.Count;

        for (var r = 0; r < rowCount; r++)
        {
            var row = table.Rows[r];
            // A negative gridBefore is clamped, so anchors never fall before column zero.
            var col = Math.Max(0, row.GridBefore);
            anchors[r] = new (int, int)[row.Cells.Count];

            for (var i = 0; i < row.Cells.Count; i++)
            {
                // A span of zero or less counts as one, so every cell takes a slot and col always
                // advances. Example: with gridBefore 1 and spans 2, 0 and 1, the cells anchor at
                // columns 1, 3 and 4.
                var span = Math.Max(1, row.Cells[i].GridSpan);
                anchors[r][i] = (col, span);
                col += span;
            }

            columnCount = Math.Max(columnCount, col);
        }

        // Vertical-merge spans, down the grid column the chain sits in.
        var rowSpans = new int[rowCount][];
        for (var r = 0; r < rowCount; r++)
            rowSpans[r] = Enumerable.Repeat(1, table.Rows[r].Cells.Count).ToArray();

        // A chain runs down while the row below has a cell anchored at the same start column and
        // marked Continue. A top cell with two continuations below ends with RowSpan 3, and the
        // two cells below end with 0.
        for (var r = 0; r < rowCount; r++)
        {
            for (var i = 0; i < table.Rows[r].Cells.Count; i++)
            {
                // Zero marks a cell already absorbed into a chain above, and such a cell must not
                // start a chain of its own.
                if (rowSpans[r][i] == 0)
                    continue;

                var (col, _) = anchors[r][i];
                var span = 1;

                for (var below = r + 1; below < rowCount; below++)
                {
                    var k = Array.FindIndex(anchors[below], p => p.Col == col);
                    // A missing anchor ends the chain, and so does any other merge value, a fresh
                    // restart included.
                    if (k < 0 || table.Rows[below].Cells[k].VerticalMerge != CellMerge.Continue)
                        break;

                    rowSpans[below][k] = 0;
                    span++;
                }

                rowSpans[r][i] = span;
            }
        }

        var look = table.Look;

        var result = new CellLayout[rowCount][];

        for (var r = 0; r < rowCount; r++)
        {
            result[r] = new CellLayout[table.Rows[r].Cells.Count];

            for (var i = 0; i < table.Rows[r].Cells.Count; i++)
            {
                var cell = table.Rows[r].Cells[i];
                var (col, span) = anchors[r][i];
                var rows = rowSpans[r][i];
                // Absorbed cells carry RowSpan 0, and the floor of one keeps their lastRow at
                // their own row.
                var lastRow = r + Math.Max(1, rows) - 1;
                var atTop = r == 0;
                var atBottom = lastRow == rowCount - 1;
                var atLeft = col == 0;
                var atRight = col + span >= columnCount;

                // Start from the whole-table cascade, then lay each
                // conditional region in turn over it.
                var paragraph = whole.ParagraphFormat;
                var run = whole.RunFormat;
                var shading = whole.Shading;

                // Outer table edges take the outer borders, and every other edge takes the inside
                // lines.
                var top = atTop ? borders.Top : borders.InsideH;
                var bottom = atBottom ? borders.Bottom : borders.InsideH;
                var left = atLeft ? borders.Left : borders.InsideV;
                var right = atRight ? borders.Right : borders.InsideV;

                // Priority runs lowest first, so each region that applies overwrites what came
                // before it.
                foreach (var (region, shape) in Priority)
                {
                    // r is the grid row of the cell's anchor, so a merged cell is placed by its
                    // top row.
                    if (!Applies(region, look, atTop, atBottom, atLeft, atRight, r, col))
                        continue;

                    if (!format.Regions.TryGetValue(region, out var regionFormat))
                        continue;

                    paragraph = paragraph.Overlay(regionFormat.ParagraphFormat);
                    run = run.Overlay(regionFormat.RunFormat);
                    // Shading is replaced, not blended, and a region with none leaves the earlier
                    // shading.
                    shading = regionFormat.Shading ?? shading;

                    // A region without borders has still contributed its formatting and shading
                    // above.
                    if (regionFormat.Borders is not { } b)
                        continue;

                    // In a column region, top and bottom are the region's outer lines only at the
                    // table's top or bottom row. Elsewhere they take its inside horizontal.
                    // Example: a first-column cell mid-table takes InsideH above and below but the
                    // region's Left and Right.
                    var useTop = shape != RegionShape.Column || atTop;
                    var useBottom = shape != RegionShape.Column || atBottom;
                    var useLeft = shape != RegionShape.Row || atLeft;
                    var useRight = shape != RegionShape.Row || atRight;

                    // A side the region leaves null keeps the line from the earlier cascade.
                    top = (useTop ? b.Top : b.InsideH) ?? top;
                    bottom = (useBottom ? b.Bottom : b.InsideH) ?? bottom;
                    left = (useLeft ? b.Left : b.InsideV) ?? left;
                    right = (useRight ? b.Right : b.InsideV) ?? right;
                }

                // The cell's own borders are the strongest statement and
                // override the whole cascade outright.
                if (cell.Borders is { } own)
                {
                    top = own.Top ?? top;
                    bottom = own.Bottom ?? bottom;
                    left = own.Left ?? left;
                    right = own.Right ?? right;
                }

                // Sides pass through Visible before conflicts are settled, so a "none" side loses
                // to any real line of its neighbour.
                result[r][i] = new CellLayout
                {
                    Row = r,
                    GridColumn = col,
                    GridSpan = span,
                    RowSpan = rows,
                    Top = Visible(top),
                    Bottom = Visible(bottom),
                    Left = Visible(left),
                    Right = Visible(right),
                    Shading = cell.Shading ?? shading,
                    Margins = margins.Overlay(cell.Margins),
                    ParagraphBase = paragraph,
                    RunBase = run,
                };
            }
        }

        // Runs only once every cell exists, since each cell is compared with cells in later rows
        // and columns.
        ResolveConflicts(result, rowCount, columnCount);
        return result;
    }

    /// <summary>
    /// Border-conflict rule (ECMA-376 §17.4.66): only one of two adjacent
    /// cells' borders can display, and the heavier line wins. On a tie the
    /// upper/left cell's line stands.
    /// </summary>
    private static void ResolveConflicts(CellLayout[][] cells, int rowCount, int columnCount)
    {
        // Maps each grid slot to the anchor cell covering it. Slots no cell covers, such as
        // gridBefore columns, stay null and are skipped below.
        var owner = new (int Row, int Cell)?[rowCount, columnCount];

        for (var r = 0; r < rowCount; r++)
        {
            for (var i = 0; i < cells[r].Length; i++)
            {
                var cell = cells[r][i];
                if (cell.IsHidden)
                    continue;

                // Min keeps spans that run past the table inside the grid's bounds.
                for (var rr = r; rr < Math.Min(rowCount, r + cell.RowSpan); rr++)
                {
                    for (var c = cell.GridColumn; c < Math.Min(columnCount, cell.GridColumn + cell.GridSpan); c++)
                        owner[rr, c] = (r, i);
                }
            }
        }

        for (var r = 0; r < rowCount; r++)
        {
            for (var i = 0; i < cells[r].Length; i++)
            {
                var cell = cells[r][i];
                if (cell.IsHidden)
                    continue;

                // Only a cell's bottom and right are rewritten. The neighbour's top and left are
                // read but kept, so the shared edge is drawn from the upper or left cell.
                var bottom = cell.Bottom;
                var below = r + cell.RowSpan;
                if (below < rowCount)
                {
                    for (var c = cell.GridColumn; c < Math.Min(columnCount, cell.GridColumn + cell.GridSpan); c++)
                    {
                        // An uncovered slot has no neighbour, so this cell's own line stands.
                        if (owner[below, c] is not { } o)
                            continue;

                        var other = cells[o.Row][o.Cell].Top;
                        // Across several neighbours the heaviest line of all wins, and the cell's
                        // own line keeps a tie.
                        bottom = Heavier(bottom, other);
                    }
                }

                var right = cell.Right;
                var beyond = cell.GridColumn + cell.GridSpan;
                if (beyond < columnCount)
                {
                    for (var rr = r; rr < Math.Min(rowCount, r + cell.RowSpan); rr++)
                    {
                        if (owner[rr, beyond] is not { } o)
                            continue;

                        var other = cells[o.Row][o.Cell].Left;
                        right = Heavier(right, other);
                    }
                }

                // Top and Left are never changed, so the order in which cells are visited does not
                // alter what later cells read.
                cells[r][i] = cell with { Bottom = bottom, Right = right };
            }
        }
    }

    /// <summary>The heavier of two lines; <paramref name="a"/> wins a tie.</summary>
    private static BorderLine? Heavier(BorderLine? a, BorderLine? b) =>
        (b?.Weight ?? 0) > (a?.Weight ?? 0) ? b : a;

    /// <summary>A "none" border is no border at all, in a conflict as anywhere else.</summary>
    private static BorderLine? Visible(BorderLine? line) =>
        line is { IsVisible: true } ? line : null;

    /// <summary>
    /// gridRow is the grid row index with any header row included, and the band cases subtract
    /// the header themselves.
    /// </summary>
    private static bool Applies(
        TableRegion region, TableLook look, bool atTop, bool atBottom,
        bool atLeft, bool atRight, int gridRow, int gridColumn)
    {
        var firstRow = look.HasFlag(TableLook.FirstRow);
        var firstColumn = look.HasFlag(TableLook.FirstColumn);

        // Banding example: with firstRow on, row 0 takes no band, rows 1 and 3 take Band1 and row
        // 2 takes Band2. With firstRow off, row 0 is Band1. Columns follow the same rule by anchor
        // column. Note that == binds tighter than &&.
        return region switch
        {
            TableRegion.FirstRow => firstRow && atTop,
            TableRegion.LastRow => look.HasFlag(TableLook.LastRow) && atBottom,
            TableRegion.FirstColumn => firstColumn && atLeft,
            TableRegion.LastColumn => look.HasFlag(TableLook.LastColumn) && atRight,

            // Banding runs over the body rows/columns themselves, so a
            // header row taken out of it does not shift every stripe.
            TableRegion.Band1Horizontal or TableRegion.Band2Horizontal =>
                !look.HasFlag(TableLook.NoHorizontalBand)
                && gridRow >= (firstRow ? 1 : 0)
                && ((gridRow - (firstRow ? 1 : 0)) % 2 == 0)
                == (region == TableRegion.Band1Horizontal),

            TableRegion.Band1Vertical or TableRegion.Band2Vertical =>
                !look.HasFlag(TableLook.NoVerticalBand)
                && gridColumn >= (firstColumn ? 1 : 0)
                && ((gridColumn - (firstColumn ? 1 : 0)) % 2 == 0)
                == (region == TableRegion.Band1Vertical),

            // A corner needs both of its tblLook switches as well as the
            // position: with firstColumn off the top-left corner is just a
            // cell of the first row, and is not painted as a corner.
            TableRegion.TopLeftCell => firstRow && firstColumn && atTop && atLeft,
            TableRegion.TopRightCell => firstRow && look.HasFlag(TableLook.LastColumn) && atTop && atRight,
            TableRegion.BottomLeftCell => look.HasFlag(TableLook.LastRow) && firstColumn && atBottom && atLeft,
            TableRegion.BottomRightCell => look.HasFlag(TableLook.LastRow) && look.HasFlag(TableLook.LastColumn) && atBottom && atRight,

            _ => false,
        };
    }
}
