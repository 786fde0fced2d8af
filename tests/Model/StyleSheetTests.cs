/*
 * Checks how StyleSheet resolves run and paragraph formats by stacking document defaults, the
 * basedOn chain of paragraph styles, a character style, optional table-level bases and direct
 * formatting. Sheet builds the shared hierarchy: defaults, Normal, Heading1 based on Normal,
 * Custom based on Heading1, and the character style Emphasis. Further tests cover outline levels,
 * list references inherited through the chain, a basedOn loop, and table styles merged region by
 * region.
 */
using WelveTra.Core.Model;

namespace WelveTra.Core.Tests.Model;

public class StyleSheetTests
{
    private static StyleSheet Sheet()
    {
        var sheet = new StyleSheet
        {
            DefaultParagraphStyleId = "Normal",
            DefaultRunFormat = new RunFormat { FontFamily = "Calibri", FontSizeHalfPoints = 22, Color = "000000" },
            DefaultParagraphFormat = new ParagraphFormat { SpacingAfterTwips = 160 },
        };
        sheet.Styles["Normal"] = new Style { Id = "Normal", Type = StyleType.Paragraph, RunFormat = new RunFormat { FontSizeHalfPoints = 24 } };
        sheet.Styles["Heading1"] = new Style
        {
            Id = "Heading1", Type = StyleType.Paragraph, Name = "heading 1", BasedOn = "Normal",
            RunFormat = new RunFormat { Bold = true, Color = "2F5496" },
            ParagraphFormat = new ParagraphFormat
            {
                KeepNext = true,
                Borders = new BorderSet { Bottom = new BorderLine("single", 6, null, 1) },
                Tabs = new TabSet([new TabStop(1000)]),
            },
        };
        sheet.Styles["Custom"] = new Style { Id = "Custom", Type = StyleType.Paragraph, Name = "Custom", BasedOn = "Heading1", OutlineLevel = 4 };
        sheet.Styles["Emphasis"] = new Style { Id = "Emphasis", Type = StyleType.Character, RunFormat = new RunFormat { Italic = true, Color = "FF0000" } };
        return sheet;
    }

    [Fact]
    public void RunFormatResolvesDefaultsThenStylesThenDirect()
    {
        // Calibri comes from the defaults, 24 from Normal, bold from Heading1 and red from
        // Emphasis over Heading1's blue; direct Italic = false overrides Emphasis.
        var run = Sheet().ResolveRunFormat("Heading1", "Emphasis", new RunFormat { Italic = false });

        Assert.Equal("Calibri", run.FontFamily);
        Assert.Equal(24, run.FontSizeHalfPoints);
        Assert.True(run.Bold);
        Assert.Equal("FF0000", run.Color);
        Assert.False(run.Italic);
    }

    [Fact]
    public void TableBaseSitsAboveTheDefaultParagraphStyleButBelowANamedOne()
    {
        var sheet = Sheet();
        var tableBase = new RunFormat { FontSizeHalfPoints = 18, Color = "FFFFFF" };

        // With no paragraph style id, the default Normal sits below the table base, so size 18 and
        // white win over Normal's 24.
        var plain = sheet.ResolveRunFormat(null, null, RunFormat.Empty, tableBase);
        // A named style brings its whole chain, Normal included, above the table base, so 24 and
        // Heading1's blue win.
        var heading = sheet.ResolveRunFormat("Heading1", null, RunFormat.Empty, tableBase);

        Assert.Equal(18, plain.FontSizeHalfPoints);
        Assert.Equal("FFFFFF", plain.Color);
        Assert.Equal(24, heading.FontSizeHalfPoints);
        Assert.Equal("2F5496", heading.Color);

        // The extra base's spacing of 0 replaces the default 160; a zero value still counts as
        // set.
        var paragraph = sheet.ResolveParagraphFormat(null, ParagraphFormat.Empty, new ParagraphFormat { SpacingAfterTwips = 0 });
        Assert.Equal(0, paragraph.SpacingAfterTwips);
    }

    [Fact]
    public void ParagraphFormatLaysBordersAndTabsOverTheStyles()
    {
        var direct = new ParagraphFormat
        {
            Borders = new BorderSet { Top = BorderLine.None },
            Tabs = new TabSet([new TabStop(2000, "right")]),
            KeepNext = false,
        };

        // Custom's chain is Custom, then Heading1, then Normal; spacing 160 falls through to the
        // document defaults.
        var format = Sheet().ResolveParagraphFormat("Custom", direct);

        Assert.Equal(160, format.SpacingAfterTwips);
        Assert.False(format.KeepNext);
        // Borders merge side by side: the direct top None replaces nothing inherited, and the
        // bottom line still comes from Heading1.
        Assert.Equal(BorderLine.None, format.Borders!.Top);
        Assert.Equal(6, format.Borders.Bottom!.SizeEighths);
        // Tab stops from Heading1 and the direct format are combined and come out sorted by
        // position.
        Assert.Equal([1000, 2000], format.Tabs!.Stops.Select(s => s.PositionTwips));
    }

    [Fact]
    public void OutlineLevelComesFromTheNearestStyleThatNamesOne()
    {
        var sheet = Sheet();
        // Heading1 has no OutlineLevel yet gives 0, so its name "heading 1" supplies the level;
        // "Heading 12" supplies none.
        sheet.Styles["Title"] = new Style { Id = "Title", Type = StyleType.Paragraph, Name = "Heading 12" };

        Assert.Equal(0, sheet.OutlineLevel("Heading1"));
        // Custom's own level 4 is nearer than the level Heading1 gives.
        Assert.Equal(4, sheet.OutlineLevel("Custom"));
        Assert.Null(sheet.OutlineLevel("Title"));
        Assert.Null(sheet.OutlineLevel(null));
        Assert.Null(sheet.OutlineLevel("Missing"));
    }

    [Fact]
    public void ListComesFromTheNearestStyleInTheChain()
    {
        var sheet = Sheet();
        sheet.Styles["ListBase"] = new Style { Id = "ListBase", Type = StyleType.Paragraph, List = new ListReference(3, 0) };
        sheet.Styles["ListChild"] = new Style { Id = "ListChild", Type = StyleType.Paragraph, BasedOn = "ListBase" };
        sheet.Styles["ListOwn"] = new Style { Id = "ListOwn", Type = StyleType.Paragraph, BasedOn = "ListBase", List = new ListReference(4, 1) };

        // ListChild has no list of its own and inherits ListBase's; ListOwn's own reference wins
        // over its base.
        Assert.Equal(new ListReference(3, 0), sheet.ResolveList("ListChild"));
        Assert.Equal(new ListReference(4, 1), sheet.ResolveList("ListOwn"));
        Assert.Null(sheet.ResolveList(null));
    }

    [Fact]
    public void ABasedOnLoopEndsTheChain()
    {
        // A and B name each other as base; resolution stops when the chain repeats, applying B
        // under A, so A's bold wins and B's italic remains.
        var sheet = new StyleSheet();
        sheet.Styles["A"] = new Style { Id = "A", Type = StyleType.Paragraph, BasedOn = "B", RunFormat = new RunFormat { Bold = true } };
        sheet.Styles["B"] = new Style { Id = "B", Type = StyleType.Paragraph, BasedOn = "A", RunFormat = new RunFormat { Bold = false, Italic = true } };

        var run = sheet.ResolveRunFormat("A", null, RunFormat.Empty);

        Assert.True(run.Bold);
        Assert.True(run.Italic);
    }

    [Fact]
    public void TableStyleCollectsTheChainOfTableStylesOnly()
    {
        // A null style id falls back to DefaultTableStyleId, so Grid and then its base, Base, are
        // merged.
        var sheet = new StyleSheet { DefaultTableStyleId = "Grid" };
        var thick = new BorderLine("single", 12, null, 0);
        sheet.Styles["Base"] = new Style
        {
            Id = "Base", Type = StyleType.Table, RunFormat = new RunFormat { FontSizeHalfPoints = 20 },
            Table = new TableStyleFormat
            {
                CellMargins = new CellMargins(null, null, 50, 50),
                Regions = new Dictionary<TableRegion, TableRegionFormat>
                {
                    [TableRegion.FirstRow] = new() { RunFormat = new RunFormat { Bold = true }, Shading = "DDDDDD" },
                },
            },
        };
        sheet.Styles["Grid"] = new Style
        {
            Id = "Grid", Type = StyleType.Table, BasedOn = "Base",
            Table = new TableStyleFormat
            {
                CellMargins = new CellMargins(10, null, null, null),
                Regions = new Dictionary<TableRegion, TableRegionFormat>
                {
                    [TableRegion.WholeTable] = new() { Borders = new BorderSet { Top = thick } },
                    [TableRegion.FirstRow] = new() { Shading = "000000" },
                },
            },
        };

        // Cell margins merge per side: Grid sets the first side to 10 and Base fills the last two
        // with 50.
        var format = sheet.ResolveTableStyle(null);

        Assert.Equal(new CellMargins(10, null, 50, 50), format.CellMargins);
        // Base's run format lands in the whole-table region.
        Assert.Equal(20, format.Region(TableRegion.WholeTable).RunFormat.FontSizeHalfPoints);
        Assert.Equal(thick, format.Region(TableRegion.WholeTable).Borders!.Top);
        Assert.True(format.Region(TableRegion.FirstRow).RunFormat.Bold);
        // First-row formats merge: bold from Base, and Grid's shading replaces Base's DDDDDD.
        Assert.Equal("000000", format.Region(TableRegion.FirstRow).Shading);
        // A region that no style defines returns the shared empty instance.
        Assert.Same(TableRegionFormat.Empty, format.Region(TableRegion.LastRow));
        // An unknown style id yields no regions and does not fall back to the default table style.
        Assert.Empty(sheet.ResolveTableStyle("Missing").Regions);
    }
}
