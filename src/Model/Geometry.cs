using System;
using System.Collections.Generic;
using System.Linq;

namespace WelveTra.Core.Model;

/// A tab stop. Twips from the left margin.
public sealed record TabStop(int PositionTwips, string Alignment = "left", string Leader = "none")
{
    public bool IsClear => Alignment == "clear";
}

/// The stops in force at some point in the document, positions increasing.
/// Immutable: a change is a new set.
public sealed class TabSet : IEquatable<TabSet>
{
    /// <summary>
    /// Stops are sorted here, so callers may pass them in any order.
    /// </summary>
    public TabSet(IEnumerable<TabStop> stops) => Stops = stops.OrderBy(s => s.PositionTwips).ToArray();

    public IReadOnlyList<TabStop> Stops { get; }

    /// This set with `top` laid over it: a stop at the same position wins.
    public TabSet Overlay(TabSet top)
    {
        if (top is null) return this;
        // Positions must be unique within this set, since ToDictionary throws on a duplicate key.
        var all = Stops.ToDictionary(s => s.PositionTwips);
        // Later stops from top replace same-position stops, including clear stops, which Effective
        // removes afterwards.
        foreach (var stop in top.Stops) all[stop.PositionTwips] = stop;
        return new(all.Values);
    }

    /// With clearings enforced: `<w:tab w:val="clear"/>` erases an
    /// inherited stop. Word stores the erase, Word applies it.
    public TabSet Effective() => Stops.Any(s => s.IsClear)
        ? new(Stops.Where(s => !s.IsClear))
        : this;

    public bool Equals(TabSet? other) => other is not null && Stops.SequenceEqual(other.Stops);
    public override bool Equals(object? obj) => obj is TabSet other && Equals(other);
    /// <summary>
    /// The hash follows the sorted order, which agrees with SequenceEqual in Equals.
    /// </summary>
    public override int GetHashCode() => Stops.Aggregate(17, (h, s) => h * 31 + s.GetHashCode());
    public static bool operator ==(TabSet? a, TabSet? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(TabSet? a, TabSet? b) => !(a == b);
}

/// Page geometry in twips, with the default A4 portrait setup as a
/// constant so tests and new documents can share it.
public sealed record PageSetup(
    int WidthTwips, int HeightTwips,
    int MarginTopTwips, int MarginBottomTwips, int MarginLeftTwips, int MarginRightTwips)
{
    public int HeaderDistanceTwips { get; init; } = 708;
    public int FooterDistanceTwips { get; init; } = 708;

    /// A4 portrait: 210 × 297 mm, 20 mm top and bottom, 30 mm left, 15 mm right.
    public static readonly PageSetup A4 = new(11906, 16838, 1134, 1134, 1701, 850);
}

/// A level inside a list definition: how numbers are rendered there,
/// what the text template looks like, where the text is indented, and
/// which font the bullet character lives in.
public sealed record ListLevel
{
    /// Value at the first item of a list using this level.
    public int Start { get; init; } = 1;
    public NumberFormat Format { get; init; } = NumberFormat.Decimal;
    /// Template with `%n` slots for levels 1–9, e.g. `"%1.%2."`.
    public string Text { get; init; } = "%1.";
    public LevelSuffix Suffix { get; init; } = LevelSuffix.Tab;
    /// Paragraph appearance a list's own indent starts from.
    public ParagraphFormat ParagraphFormat { get; init; } = ParagraphFormat.Empty;
    /// Font the number or bullet glyph is drawn in.
    public string? FontFamily { get; init; }
}

/// A list definition (`w:abstractNum`): nine levels and a style link.
public sealed class AbstractList
{
    /// <summary>
    /// All nine level slots start null, and Level treats a null slot as the default level.
    /// </summary>
    public AbstractList(int id) => (Id, Levels) = (id, new ListLevel?[NumberingSheet.LevelCount]);
    public int Id { get; }
    public ListLevel?[] Levels { get; }
    /// `w:styleLink` id, null on most.
    public string? StyleLink { get; init; }
    /// Created in this session rather than read from the source.
    public bool IsNew { get; init; }
}

/// A use of a definition (`w:num`), with the overrides that differ from it.
public sealed class ListInstance
{
    public ListInstance(int numId, int abstractId) =>
        (NumId, AbstractId, StartOverrides, LevelOverrides) = (numId, abstractId, [], []);
    public int NumId { get; }
    public int AbstractId { get; }
    /// Per-level start overrides (`lvlOverride/w:startOverride`), keyed by level.
    public Dictionary<int, int> StartOverrides { get; }
    /// Whole-level overrides (`lvlOverride/w:lvl`), which beat the definition.
    public Dictionary<int, ListLevel> LevelOverrides { get; }
    /// Created in this session rather than read from the source.
    public bool IsNew { get; init; }
}

/// The numbering part as a resolved collection.
public sealed class NumberingSheet
{
    public Dictionary<int, AbstractList> Abstracts { get; } = [];
    public Dictionary<int, ListInstance> Instances { get; } = [];

    /// The list level a reference points at, instance overrides
    /// checked before the definition. Null for unknown ids.
    public ListLevel? Level(ListReference? list)
    {
        if (list is null || !Instances.TryGetValue(list.NumberingId, out var inst)) return null;
        // Out-of-range levels are clamped to 0–8 rather than rejected, matching the clamp in Next.
        var level = Math.Clamp(list.Level, 0, LevelCount - 1);
        // A whole-level override wins outright, and the definition's level is not consulted.
        if (inst.LevelOverrides.TryGetValue(level, out var over)) return over;
        // A definition that leaves a level unset still resolves, to a default decimal level. Only
        // an unknown abstract id yields null.
        return Abstracts.TryGetValue(inst.AbstractId, out var abs) ? abs.Levels[level] ?? new ListLevel() : null;
    }

    public bool IsBullet(ListReference? list) => Level(list)?.Format == NumberFormat.Bullet;

    public const int LevelCount = 9;

    /// The glyphs new bullet levels cycle through.
    public static readonly string[] Bullets = ["•", "–", "+"];

    private int? _bulletNumId;

    /// The shared all-bullet list, created on first use: nine bullet levels,
    /// glyphs cycled.
    public int BulletListId()
    {
        // One bullet list is shared by every caller. Later calls return the same num id.
        if (_bulletNumId is { } done) return done;
        var def = AddAbstract(i => new()
        {
            Format = NumberFormat.Bullet,
            Text = Bullets[i % Bullets.Length],
            ParagraphFormat = Indent(i),
        });
        var inst = new ListInstance(NextNumId(), def.Id) { IsNew = true };
        Instances[inst.NumId] = inst;
        return (_bulletNumId = inst.NumId).Value;
    }

    private int? _numberedAbstractId;

    /// A numbered list for new sections, levels cycling decimal, lower
    /// letter and lower roman. Every new list shares one definition; only
    /// the instance differs, which keeps the numbering part small.
    public int AddNumberedList()
    {
        // ??= creates the shared definition on the first call only. Every later call adds just an
        // instance.
        var defId = _numberedAbstractId ??= AddAbstract(i => new()
        {
            Format = i % 3 == 0 ? NumberFormat.Decimal : i % 3 == 1 ? NumberFormat.LowerLetter : NumberFormat.LowerRoman,
            Text = $"%{i + 1}.",
            ParagraphFormat = Indent(i),
        }).Id;
        // Each instance restarts at 1, which is the whole point of giving
        // a new section its own list rather than continuing the last one.
        var inst = new ListInstance(NextNumId(), defId) { IsNew = true };
        inst.StartOverrides[0] = 1;
        Instances[inst.NumId] = inst;
        return inst.NumId;
    }

    /// 720 twips per level, hanging 360 so the number sits out to the
    /// left and the text aligns under the tab after it.
    private static ParagraphFormat Indent(int level) => new()
    {
        IndentLeftTwips = 720 * (level + 1),
        FirstLineIndentTwips = -360,
    };

    private AbstractList AddAbstract(Func<int, ListLevel> level)
    {
        // The new id is one above the highest existing id, or 0 when there are none, so it never
        // collides with an id read from the source.
        var abs = new AbstractList(Abstracts.Count == 0 ? 0 : Abstracts.Keys.Max() + 1) { IsNew = true };
        for (var i = 0; i < LevelCount; i++) abs.Levels[i] = level(i);
        Abstracts[abs.Id] = abs;
        return abs;
    }

    /// <summary>
    /// Num ids start at 1 and never go below it, even if the existing ids are all 0 or negative.
    /// </summary>
    private int NextNumId() => Instances.Count == 0 ? 1 : Math.Max(1, Instances.Keys.Max() + 1);
}

/// Stateful numbering: each paragraph asks with its [num=] reference
/// and gets back the label it displays, the counter advanced.
public sealed class ListNumberer(NumberingSheet sheet)
{
    // Current value at each level per abstract; lists sharing a
    // definition share its counters.
    private readonly Dictionary<int, int?[]> _counters = [];
    private readonly HashSet<int> _started = [];

    /// The label for the next item on this reference, null for plain paragraphs.
    public string? Next(ListReference list)
    {
        if (sheet.Level(list) is not { } level || !sheet.Instances.TryGetValue(list.NumberingId, out var inst))
            return null;
        var at = Math.Clamp(list.Level, 0, NumberingSheet.LevelCount - 1);
        // Counters are keyed by abstract id, not num id, which is how instances of one definition
        // continue each other's numbering.
        if (!_counters.TryGetValue(inst.AbstractId, out var counters))
            _counters[inst.AbstractId] = counters = new int?[NumberingSheet.LevelCount];
        // Add is true only on this instance's first item, so overrides apply once. Counters belong
        // to the abstract, so an override also resets the count for other instances of the same
        // definition.
        if (_started.Add(inst.NumId)) // startOverride applies at the first item only
            foreach (var (lvl, start) in inst.StartOverrides)
                if (lvl is >= 0 and < NumberingSheet.LevelCount) counters[lvl] = start - 1;
        // A counter not yet set starts from the level's Start, so the first item shows Start: with
        // Start 1, null becomes 0 + 1 = 1. A counter left by a start override is advanced instead,
        // so an override of 5 shows 5.
        counters[at] = (counters[at] ?? level.Start - 1) + 1;
        // Deeper levels are cleared so the next sub-item begins again from its own Start, as in
        // 1.2 followed by 2 and then 2.1.
        for (var i = at + 1; i < counters.Length; i++) counters[i] = null;
        return level.Format switch
        {
            NumberFormat.Bullet => BulletText(level.Text, level.FontFamily),
            NumberFormat.None => "",
            _ => Expand(level.Text, list, counters),
        };
    }

    /// `%1.%2.` → the counters of the first two levels, each in its
    /// level's format. References to higher levels use those levels.
    private string Expand(string text, ListReference list, int?[] counters)
    {
        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '%' && i + 1 < text.Length && text[i + 1] is >= '1' and <= '9')
            {
                // Slot digits are 1-based and counter indexes are 0-based: "%1" reads level 0.
                var d = text[++i] - '1';
                var lvl = sheet.Level(list with { Level = d }) ?? new ListLevel();
                // A level this list has not reached yet has a null counter and shows its Start.
                sb.Append(Format(counters[d] ?? lvl.Start, lvl.Format));
            }
            else sb.Append(text[i]);
        }
        return sb.ToString();
    }

    /// A list number as displayable text.
    public static string Format(int n, NumberFormat format) => format switch
    {
        NumberFormat.DecimalZero => n.ToString("00"),
        NumberFormat.LowerLetter => Letters(n),
        NumberFormat.UpperLetter => Letters(n).ToUpperInvariant(),
        NumberFormat.LowerRoman => Roman(n).ToLowerInvariant(),
        NumberFormat.UpperRoman => Roman(n),
        NumberFormat.Bullet or NumberFormat.None => "",
        _ => n.ToString(),
    };

    /// 1→a … 26→z, 27→aa: doubling up past the alphabet.
    private static string Letters(int n)
    {
        // Zero and negative values have no letter form and are shown as digits.
        if (n <= 0) return n.ToString();
        // The letter repeats once per pass through the alphabet: 28 gives 'b' twice, "bb".
        return new(
            (char)('a' + (n - 1) % 26),
            (n - 1) / 26 + 1);
    }

    private static string Roman(int n)
    {
        // Roman numerals here cover 1 to 3999, since there is no symbol above M.
        if (n is <= 0 or >= 4000) return n.ToString(); // plain digits beyond range
        var map = new[]
        {
            (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"),
            (50, "L"), (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I"),
        };
        var sb = new System.Text.StringBuilder();
        // The largest values come first, so subtracting greedily gives 1994 → M CM XC IV.
        foreach (var (value, symbol) in map)
            for (; n >= value; n -= value) sb.Append(symbol);
        return sb.ToString();
    }

    /// A bullet level's text as the glyph it shows: a legacy symbol-font char
    /// becomes its Unicode equivalent, rendered in that font (the caller's
    /// `FontFamily`); anything else shows as written. A char the font lacks
    /// falls back to •; the bullet is never dropped.
    public static string BulletText(string text, string? font)
    {
        if (text.Length != 1) return text;
        var ch = text[0];
        // A private-use F0xx char stands for the raw byte in a symbol font.
        if (ch is >= (char)0xF000 and <= (char)0xF0FF) ch -= (char)0xF000;
        var isWing = font?.StartsWith("Wingdings", StringComparison.OrdinalIgnoreCase) ?? false;
        var isSym = font?.Equals("Symbol", StringComparison.OrdinalIgnoreCase) ?? false;
        // This tests the original char, so a U+F0xx char still goes through mapping even when the
        // font is neither Wingdings nor Symbol.
        if (!isWing && !isSym && text[0] < (char)0xF000) return text;
        // Common Wingdings bullets map straight to their Unicode look-alikes.
        if (isWing) return ch switch { 'l' => "●", 'n' => "■", 'o' => "□", 'q' => "❑", 'v' => "❖", '§' => "▪", 'Ø' => "➢", 'ü' => "✓", _ => SymbolFonts.ToUnicode(font, ch) ?? "•" };
        // Outside Wingdings, 'o' is kept as the letter because that is how it is commonly used as
        // a hollow bullet.
        if (ch == 'o') return "o";
        return SymbolFonts.ToUnicode(font, ch) ?? "•";
    }
}
