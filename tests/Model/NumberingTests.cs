/*
 * Checks NumberingSheet, which holds abstract list definitions and the instances that point at
 * them, and ListNumberer, which keeps counters and renders the label for each list reference. The
 * sheet built by ReadSheet has one three-level definition shared by three instances, the third
 * with a start override and a level override. The theories check the static number formatting and
 * the mapping of symbol-font bullets to Unicode.
 */
using WelveTra.Core.Model;

namespace WelveTra.Core.Tests.Model;

public class NumberingTests
{
    [Fact]
    public void NewListsNumberAndBulletTheirLevels()
    {
        // BulletListId returns the same id on every call, while AddNumberedList creates a new
        // instance each time.
        var sheet = new NumberingSheet();
        var bullets = sheet.BulletListId();
        var first = sheet.AddNumberedList();
        var numberer = new ListNumberer(sheet);

        Assert.Equal(bullets, sheet.BulletListId());
        Assert.True(sheet.IsBullet(new ListReference(bullets, 1)));
        Assert.False(sheet.IsBullet(new ListReference(first, 0)));
        Assert.Equal("–", numberer.Next(new ListReference(bullets, 1)));
        // Level 0 counts 1, 2; level 1 gives a, b; level 2 gives i; back at level 0 the count
        // continues with 3.
        Assert.Equal(["1.", "2.", "a.", "b.", "i.", "3."],
            new[] { 0, 0, 1, 1, 2, 0 }.Select(level => numberer.Next(new ListReference(first, level))));

        // A second numbered list shares the definition but starts again at 1.
        var second = sheet.AddNumberedList();
        Assert.Equal(sheet.Instances[first].AbstractId, sheet.Instances[second].AbstractId);
        Assert.Equal("1.", numberer.Next(new ListReference(second, 0)));
        // Each level indents 720 twips more, so level 1 sits at 1440.
        Assert.Equal(720 * 2, sheet.Level(new ListReference(second, 1))!.ParagraphFormat.IndentLeftTwips);
    }

    private static NumberingSheet ReadSheet()
    {
        var sheet = new NumberingSheet();
        // In each level's text, %1, %2 and %3 are replaced by the counters of levels 0, 1 and 2.
        var outline = new AbstractList(7);
        outline.Levels[0] = new ListLevel { Format = NumberFormat.UpperRoman, Text = "%1." };
        outline.Levels[1] = new ListLevel { Format = NumberFormat.LowerLetter, Text = "%1.%2)", Start = 3 };
        outline.Levels[2] = new ListLevel { Format = NumberFormat.DecimalZero, Text = "%1.%2.%3" };
        sheet.Abstracts[7] = outline;
        sheet.Instances[1] = new ListInstance(1, 7);
        sheet.Instances[2] = new ListInstance(2, 7);
        sheet.Instances[3] = new ListInstance(3, 7);
        // Instance 3 starts level 0 at 10 and shows level 1 as a Wingdings bullet.
        sheet.Instances[3].StartOverrides[0] = 10;
        sheet.Instances[3].LevelOverrides[1] = new ListLevel { Format = NumberFormat.Bullet, Text = "\uF0A7", FontFamily = "Wingdings" };
        return sheet;
    }

    [Fact]
    public void CountersAreSharedPerDefinitionAndDeeperLevelsRestart()
    {
        var numberer = new ListNumberer(ReadSheet());

        Assert.Equal("I.", numberer.Next(new ListReference(1, 0)));
        // Level 1 starts at 3, shown as lower-case c.
        Assert.Equal("I.c)", numberer.Next(new ListReference(1, 1)));
        Assert.Equal("I.d)", numberer.Next(new ListReference(1, 1)));
        // Level 2 uses zero-padded decimal, so its first value prints as 01.
        Assert.Equal("I.d.01", numberer.Next(new ListReference(1, 2)));
        // Instance 2 shares the definition's counter with instance 1, so it continues at II; its
        // level 1 then restarts at c because level 0 advanced.
        Assert.Equal("II.", numberer.Next(new ListReference(2, 0)));
        Assert.Equal("II.c)", numberer.Next(new ListReference(2, 1)));
        // The start override applies once, at the instance's first item.
        Assert.Equal("X.", numberer.Next(new ListReference(3, 0)));
        Assert.Equal("XI.", numberer.Next(new ListReference(3, 0)));
        // The override reset the counter that every instance of the definition shares.
        Assert.Equal("XII.", numberer.Next(new ListReference(1, 0)));
    }

    [Fact]
    public void LevelsResolveOverridesDefaultsAndUnknownIds()
    {
        var sheet = ReadSheet();

        Assert.True(sheet.IsBullet(new ListReference(3, 1)));
        Assert.Equal(NumberFormat.LowerLetter, sheet.Level(new ListReference(2, 1))!.Format);
        // A level the definition leaves out resolves to a default ListLevel, while an unknown
        // instance id gives null.
        Assert.Equal(new ListLevel(), sheet.Level(new ListReference(1, 5)));
        Assert.Null(sheet.Level(new ListReference(99, 0)));
        Assert.Null(new ListNumberer(sheet).Next(new ListReference(99, 0)));
        // The Wingdings glyph from the level override is rendered as a Unicode square.
        Assert.Equal("▪", new ListNumberer(sheet).Next(new ListReference(3, 1)));
    }

    /// <summary>
    /// Letters repeat past 26, so 28 gives BB; numbers above the Roman range and zero fall back to
    /// plain decimal digits.
    /// </summary>
    [Theory]
    [InlineData(1, NumberFormat.LowerLetter, "a")]
    [InlineData(28, NumberFormat.UpperLetter, "BB")]
    [InlineData(1994, NumberFormat.UpperRoman, "MCMXCIV")]
    [InlineData(4000, NumberFormat.LowerRoman, "4000")]
    [InlineData(7, NumberFormat.DecimalZero, "07")]
    [InlineData(0, NumberFormat.LowerLetter, "0")]
    public void NumbersFormatAsLettersAndRomans(int n, NumberFormat format, string expected) =>
        Assert.Equal(expected, ListNumberer.Format(n, format));

    /// <summary>
    /// Private-use characters in Symbol or Wingdings map to Unicode glyphs, unknown ones in Symbol
    /// fall back to a plain bullet, and text in other fonts or with no font is kept as given.
    /// </summary>
    [Theory]
    [InlineData("l", "Wingdings", "●")]
    [InlineData("\uF0FC", "Wingdings", "✓")]
    [InlineData("\uF0B7", "Symbol", "•")]
    [InlineData("o", "Courier New", "o")]
    [InlineData("\uF0FF", "Symbol", "•")]
    [InlineData("-", null, "-")]
    public void BulletsShowTheirSymbolFontGlyph(string text, string? font, string expected) =>
        Assert.Equal(expected, ListNumberer.BulletText(text, font));
}
