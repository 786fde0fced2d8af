/*
 * Converts the OpenXml numbering part to and from the in-memory NumberingSheet. Read walks every
 * abstractNum and then every num, keeping only entries that have ids and level indices in range.
 * It then gives level-less, style-linked abstract lists the levels of the list their linked style
 * points to, looked up in the supplied StyleSheet. WriteAdded goes the other way for IsNew entries
 * only: it skips ids already in the part, creates the part when it is absent, inserts at positions
 * the schema order allows, and saves. ReadLevel and FormatName map format names in opposite
 * directions, both falling back to decimal.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using WelveTra.Core.Model;
using LevelSuffix = WelveTra.Core.Model.LevelSuffix;

namespace WelveTra.Core.Io;

/// <summary>
/// Reads numbering.xml into the format-free <see cref="NumberingSheet"/>, and writes back only the definitions the
/// engine has added (<see cref="AbstractList.IsNew"/>): adding new <abstractNum>/<num> entries cannot disturb any
/// existing numbered list.
/// </summary>
internal static class NumberingXml
{
    public static NumberingSheet Read(Numbering? numbering, StyleSheet styles)
    {
        var sheet = new NumberingSheet();
        if (numbering is null)
            return sheet;

        foreach (var abs in numbering.Elements<AbstractNum>())
        {
            // An abstractNum without an id has no key in Abstracts, so it is skipped.
            if (abs.AbstractNumberId?.Value is not { } aid)
                continue;
            var list = new AbstractList(aid) { StyleLink = abs.GetFirstChild<NumberingStyleLink>()?.Val?.Value };
            foreach (var lvl in abs.Elements<Level>())
            {
                // Indices outside [0, LevelCount) are dropped silently instead of failing the
                // whole read.
                if (lvl.LevelIndex?.Value is not { } idx || idx < 0 || idx >= NumberingSheet.LevelCount)
                    continue;
                list.Levels[idx] = ReadLevel(lvl);
            }
            // A duplicate id overwrites the earlier entry, so the last abstractNum with that id
            // wins.
            sheet.Abstracts[aid] = list;
        }

        foreach (var num in numbering.Elements<NumberingInstance>())
        {
            // A num needs both its own id and an abstractNumId; whether that abstract exists in
            // the sheet is not checked here.
            if (num.NumberID?.Value is not { } nid || num.AbstractNumId?.Val?.Value is not { } aid)
                continue;
            var inst = new ListInstance(nid, aid);
            foreach (var ov in num.Elements<LevelOverride>())
            {
                if (ov.LevelIndex?.Value is not { } idx || idx < 0 || idx >= NumberingSheet.LevelCount)
                    continue;
                // An override may carry a start value, a replacement level, both or neither; each
                // is stored separately.
                if (ov.StartOverrideNumberingValue?.Val?.Value is { } start)
                    inst.StartOverrides[idx] = start;
                if (ov.Level is { } lvl)
                    inst.LevelOverrides[idx] = ReadLevel(lvl);
            }
            sheet.Instances[nid] = inst;
        }

        // Word may define a style's list only as abstractNum.styleLink → numStyleLink, with no concrete levels of
        // its own. Such a list borrows the levels of the list the linked style points to; otherwise every paragraph
        // of it would indent to its own level's fallback. Resolved after the loop so it doesn't depend on element order.
        foreach (var abs in sheet.Abstracts.Values.Where(a => a.StyleLink is not null && a.Levels.All(l => l is null)))
        {
            var target = styles.Styles.GetValueOrDefault(abs.StyleLink!)?.List;
            // Skips when the style has no list, its numId or abstract is unknown, or the link
            // leads back to this same abstract, which would only copy empty levels onto
            // themselves.
            if (target is null || !sheet.Instances.TryGetValue(target.NumberingId, out var inst)
                || !sheet.Abstracts.TryGetValue(inst.AbstractId, out var linked) || linked == abs)
                continue;
            linked.Levels.CopyTo(abs.Levels, 0);
        }
        return sheet;
    }

    private static ListLevel ReadLevel(Level lvl)
    {
        // Missing values fall back: Start 0, Text empty, an absent or unrecognised format Decimal,
        // and an absent or unrecognised suffix Tab.
        return new ListLevel
        {
            Start = lvl.StartNumberingValue?.Val?.Value ?? 0,
            Format = lvl.NumberingFormat?.Val?.InnerText switch
            {
                "decimalZero" => NumberFormat.DecimalZero,
                "lowerLetter" => NumberFormat.LowerLetter,
                "upperLetter" => NumberFormat.UpperLetter,
                "lowerRoman" => NumberFormat.LowerRoman,
                "upperRoman" => NumberFormat.UpperRoman,
                "bullet" => NumberFormat.Bullet,
                "none" => NumberFormat.None,
                _ => NumberFormat.Decimal,
            },
            Text = lvl.LevelText?.Val?.Value ?? "",
            Suffix = lvl.LevelSuffix?.Val?.InnerText switch
            {
                "space" => LevelSuffix.Space,
                "nothing" => LevelSuffix.Nothing,
                _ => LevelSuffix.Tab,
            },
            ParagraphFormat = OoxmlFormat.ReadParagraph(lvl.PreviousParagraphProperties),
            // Font of the numbering symbol itself.
            FontFamily = lvl.NumberingSymbolRunProperties?.GetFirstChild<RunFonts>()?.Ascii?.Value,
        };
    }

    public static void WriteAdded(MainDocumentPart main, NumberingSheet sheet)
    {
        // Sorting by id makes the written order independent of dictionary order.
        var abstracts = sheet.Abstracts.Values.Where(a => a.IsNew).OrderBy(a => a.Id).ToList();
        var instances = sheet.Instances.Values.Where(n => n.IsNew).OrderBy(n => n.NumId).ToList();
        // Returning here leaves the package untouched, so no numbering part is created when
        // nothing was added.
        if (abstracts.Count == 0 && instances.Count == 0)
            return;

        var part = main.NumberingDefinitionsPart ?? main.AddNewPart<NumberingDefinitionsPart>();
        var numbering = part.Numbering ?? (part.Numbering = new Numbering());

        // Ids already in the part are skipped below, so a second call with the same sheet adds no
        // duplicates.
        var existingAbstracts = numbering.Elements<AbstractNum>().Select(a => a.AbstractNumberId?.Value).ToHashSet();
        var existingInstances = numbering.Elements<NumberingInstance>().Select(n => n.NumberID?.Value).ToHashSet();

        // CT_Numbering element order: w:numPicBullet, then all w:abstractNum, w:num, w:numIdMacAtCleanup. New abstract
        // definitions therefore go after the last <abstractNum> (or <numPicBullet>) already there, before any <num>.
        OpenXmlElement? cursor = (OpenXmlElement?)numbering.Elements<AbstractNum>().LastOrDefault()
                               ?? numbering.Elements<NumberingPictureBullet>().LastOrDefault();
        foreach (var abs in abstracts.Where(a => !existingAbstracts.Contains(a.Id)))
        {
            var newAbstract = CreateAbstract(abs);
            // With no abstractNum or numPicBullet present, the first new abstract goes at the very
            // start; each later one follows the previous one, keeping ascending id order.
            if (cursor is null) numbering.PrependChild(newAbstract);
            else cursor.InsertAfterSelf(newAbstract);
            cursor = newAbstract;
        }
        // Instances follow the last existing num, or else the last abstractNum, which may be one
        // just inserted, so every num lands after all abstracts.
        cursor = (OpenXmlElement?)numbering.Elements<NumberingInstance>().LastOrDefault() ?? numbering.Elements<AbstractNum>().LastOrDefault();
        foreach (var num in instances.Where(n => !existingInstances.Contains(n.NumId)))
        {
            var newInstance = CreateInstance(num);
            if (cursor is null) numbering.PrependChild(newInstance);
            else cursor.InsertAfterSelf(newInstance);
            cursor = newInstance;
        }
        numbering.Save();
    }

    private static AbstractNum CreateAbstract(AbstractList abs)
    {
        // Every written abstract is hybridMultilevel and gets all LevelCount levels; a null slot
        // is written from a default ListLevel.
        var a = new AbstractNum(new MultiLevelType { Val = MultiLevelValues.HybridMultilevel })
        {
            AbstractNumberId = abs.Id,
        };
        for (int i = 0; i < NumberingSheet.LevelCount; i++)
        {
            var lvl = abs.Levels[i] ?? new ListLevel();
            // Suffix is the enum name lower-cased, e.g. Space gives "space" and Nothing gives
            // "nothing", the same strings ReadLevel parses.
            var level = new Level(
                new StartNumberingValue { Val = lvl.Start },
                new NumberingFormat { Val = new NumberFormatValues(FormatName(lvl.Format)) },
                new DocumentFormat.OpenXml.Wordprocessing.LevelSuffix { Val = new LevelSuffixValues(lvl.Suffix.ToString().ToLowerInvariant()) },
                new LevelText { Val = lvl.Text },
                new LevelJustification { Val = LevelJustificationValues.Left })
            { LevelIndex = i };

            var pPr = new PreviousParagraphProperties();
            // Patching against the empty format writes only the properties this level sets; a pPr
            // that ends up empty is not appended.
            OoxmlFormat.PatchParagraph(pPr, ParagraphFormat.Empty, lvl.ParagraphFormat);
            if (pPr.HasChildren)
                level.Append(pPr);
            // The font the number or bullet glyph is drawn in, e.g. Symbol for a \uF0B7 bullet.
            if (lvl.FontFamily is { } font)
                level.Append(new NumberingSymbolRunProperties(new RunFonts { Ascii = font, HighAnsi = font }));
            a.Append(level);
        }
        return a;
    }

    private static NumberingInstance CreateInstance(ListInstance num)
    {
        var n = new NumberingInstance(new AbstractNumId { Val = num.AbstractId }) { NumberID = num.NumId };
        // Only StartOverrides are emitted, one lvlOverride per level in ascending index order.
        foreach (var (idx, start) in num.StartOverrides.OrderBy(kv => kv.Key))
            n.Append(new LevelOverride(new StartOverrideNumberingValue { Val = start }) { LevelIndex = idx });
        return n;
    }

    /// <summary>
    /// Inverse of the mapping in ReadLevel; Decimal and any unlisted value become "decimal".
    /// </summary>
    private static string FormatName(NumberFormat format) => format switch
    {
        NumberFormat.DecimalZero => "decimalZero",
        NumberFormat.LowerLetter => "lowerLetter",
        NumberFormat.UpperLetter => "upperLetter",
        NumberFormat.LowerRoman => "lowerRoman",
        NumberFormat.UpperRoman => "upperRoman",
        NumberFormat.Bullet => "bullet",
        NumberFormat.None => "none",
        _ => "decimal",
    };
}
