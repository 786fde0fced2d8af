/*
 * Translates Word paragraph, run, border, tab, table-look, cell-margin and section properties
 * between OpenXML SDK elements and the model records, in both directions. The read methods accept
 * a possibly missing properties element and return model values in which null means the property
 * was not set, so an unset property stays distinct from an explicit off or zero. The patch methods
 * take a live properties element plus a `from` and a `to` model value and rewrite only the
 * children whose field differs between the two, leaving all other markup untouched. Writes go
 * through Replace and Add, which drop every existing child of a type before inserting the new one
 * at its schema position, and RemoveIfEmpty discards containers left with no attributes or
 * children.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using WelveTra.Core.Model;
using W = DocumentFormat.OpenXml.Wordprocessing;
using TabStop = WelveTra.Core.Model.TabStop;
using TableLook = WelveTra.Core.Model.TableLook;

namespace WelveTra.Core.Io;

/// <summary>
/// Converts <c>pPr</c>/<c>rPr</c> between the OpenXML SDK object model and the immutable
/// <see cref="ParagraphFormat"/>/<see cref="RunFormat"/> model.
/// </summary>
internal static class OoxmlFormat
{
    // === read ===

    public static ParagraphFormat ReadParagraph(OpenXmlElement? pPr)
    {
        // A missing pPr yields the Empty format, so every field stays unset rather than defaulted.
        if (pPr is null) return ParagraphFormat.Empty;

        var spacing = pPr.GetFirstChild<SpacingBetweenLines>();
        var indent = pPr.GetFirstChild<Indentation>();
        int? firstLine = null;
        // Hanging wins over firstLine when both are present, and it is stored negated:
        // w:hanging="360" gives FirstLineIndentTwips = -360. PatchParagraph splits the sign back
        // into the two attributes.
        if (ParseInt(indent?.Hanging?.Value) is { } hang) firstLine = -hang;
        else if (ParseInt(indent?.FirstLine?.Value) is { } fl) firstLine = fl;

        // A missing jc gives null, "start"/"end" fold into Left/Right, and any other value such as
        // "both" becomes Justify. Any line rule other than exact or atLeast reads as Auto. Indents
        // prefer left/right over start/end.
        return new ParagraphFormat
        {
            Alignment = pPr.GetFirstChild<Justification>()?.Val?.InnerText switch
            {
                "left" or "start" => ParagraphAlignment.Left,
                "center" => ParagraphAlignment.Center,
                "right" or "end" => ParagraphAlignment.Right,
                null => null,
                _ => ParagraphAlignment.Justify,
            },
            SpacingBeforeTwips = ParseInt(spacing?.Before?.Value),
            SpacingAfterTwips = ParseInt(spacing?.After?.Value),
            LineSpacing = ParseInt(spacing?.Line?.Value),
            LineRule = spacing?.LineRule?.InnerText switch
            {
                "exact" => LineSpacingRule.Exact,
                "atLeast" => LineSpacingRule.AtLeast,
                null => null,
                _ => LineSpacingRule.Auto,
            },
            IndentLeftTwips = ParseInt(indent?.Left?.Value ?? indent?.Start?.Value),
            IndentRightTwips = ParseInt(indent?.Right?.Value ?? indent?.End?.Value),
            FirstLineIndentTwips = firstLine,
            Borders = ReadBorders(pPr.GetFirstChild<ParagraphBorders>()),
            Shading = ReadShading(pPr.GetFirstChild<Shading>()),
            KeepNext = OnOff(pPr.GetFirstChild<KeepNext>()),
            KeepLines = OnOff(pPr.GetFirstChild<KeepLines>()),
            PageBreakBefore = OnOff(pPr.GetFirstChild<PageBreakBefore>()),
            Tabs = ReadTabs(pPr.GetFirstChild<Tabs>()),
        };
    }

    public static RunFormat ReadRun(OpenXmlElement? rPr, ThemeFonts theme)
    {
        if (rPr is null) return RunFormat.Empty;

        // The font name comes from ascii, then hAnsi, and only then from the theme via
        // theme.Resolve with the asciiTheme or hAnsiTheme name.
        var fonts = rPr.GetFirstChild<RunFonts>();
        var underline = rPr.GetFirstChild<Underline>();
        // Underline is null when u is absent. It is false only when val is "none". A u without val
        // counts as underlined with style "single". An unknown vertAlign value reads as Baseline.
        return new RunFormat
        {
            Bold = OnOff(rPr.GetFirstChild<Bold>()),
            Italic = OnOff(rPr.GetFirstChild<Italic>()),
            Strike = OnOff(rPr.GetFirstChild<Strike>()),
            DoubleStrike = OnOff(rPr.GetFirstChild<DoubleStrike>()),
            Caps = OnOff(rPr.GetFirstChild<Caps>()),
            SmallCaps = OnOff(rPr.GetFirstChild<SmallCaps>()),
            Hidden = OnOff(rPr.GetFirstChild<Vanish>()),
            Underline = underline is null ? null : underline.Val?.InnerText != "none",
            UnderlineStyle = underline is null ? null : underline.Val?.InnerText ?? "single",
            FontFamily = fonts?.Ascii?.Value ?? fonts?.HighAnsi?.Value
                         ?? theme.Resolve(fonts?.AsciiTheme?.InnerText ?? fonts?.HighAnsiTheme?.InnerText),
            FontSizeHalfPoints = ParseInt(rPr.GetFirstChild<FontSize>()?.Val?.Value),
            Color = rPr.GetFirstChild<Color>()?.Val?.Value,
            Highlight = rPr.GetFirstChild<Highlight>()?.Val?.InnerText,
            Shading = rPr.GetFirstChild<Shading>()?.Fill?.Value,
            VerticalPosition = rPr.GetFirstChild<VerticalTextAlignment>()?.Val?.InnerText switch
            {
                "superscript" => VerticalPosition.Superscript,
                "subscript" => VerticalPosition.Subscript,
                null => null,
                _ => VerticalPosition.Baseline,
            },
        };
    }

    private static TabSet? ReadTabs(Tabs? tabs)
    {
        // An absent tabs element gives null, while an empty one gives a TabSet with no stops, so
        // the two cases stay distinct.
        if (tabs is null) return null;
        var stops = new List<TabStop>();
        foreach (var t in tabs.Elements<W.TabStop>())
        {
            // Stops without a position are skipped. The alignment maps start to left and end to
            // right, a missing one counts as left, and other values pass through unchanged.
            if (t.Position?.Value is not { } pos) continue;
            string align = t.Val?.InnerText switch
            {
                "start" => "left",
                "end" => "right",
                null => "left",
                var s => s,
            };
            stops.Add(new TabStop(pos, align, t.Leader?.InnerText ?? "none"));
        }
        return new TabSet(stops);
    }

    public static BorderSet? ReadBorders(OpenXmlElement? container)
    {
        if (container is null) return null;
        // Each side starts from Empty and is overwritten per child by local name, so a later
        // duplicate wins and unlisted names are ignored. An empty container returns Empty rather
        // than null.
        var set = BorderSet.Empty;
        foreach (var b in container.ChildElements.OfType<BorderType>())
        {
            var line = ReadBorder(b);
            set = b.LocalName switch
            {
                "top" => set with { Top = line },
                "bottom" => set with { Bottom = line },
                "left" or "start" => set with { Left = line },
                "end" or "right" => set with { Right = line },
                "insideH" => set with { InsideH = line },
                "insideV" => set with { InsideV = line },
                "between" => set with { Between = line },
                _ => set,
            };
        }
        return set;
    }

    private static BorderLine ReadBorder(BorderType b)
    {
        // A missing val is treated as "single", and nil or none collapse to BorderLine.None. Size
        // defaults to 4 eighths of a point and space to 0. A colour is kept only when it has six
        // characters, and it is upper-cased.
        var style = b.Val?.InnerText ?? "single";
        if (style is "nil" or "none") return BorderLine.None;
        return new BorderLine(
            style,
            (int?)b.Size?.Value ?? 4,
            b.Color?.Value is { Length: 6 } c and not "auto" ? c.ToUpperInvariant() : null,
            (int?)b.Space?.Value ?? 0);
    }

    public static CellMargins? ReadCellMargins(OpenXmlElement? container)
    {
        if (container is null) return null;
        // Attributes are matched by local name, so any child element with w and type attributes is
        // read. For example, left with w="108" and type="dxa" sets Left = 108.
        var m = new CellMargins(null, null, null, null);
        foreach (var e in container.ChildElements)
        {
            string? w = null, type = null;
            foreach (var attr in e.GetAttributes())
            {
                if (attr.LocalName == "w") w = attr.Value;
                else if (attr.LocalName == "type") type = attr.Value;
            }
            // A missing type or dxa means twips, nil means zero, and any other unit such as pct
            // leaves that side unchanged.
            int? twips = type switch { null or "dxa" => ParseInt(w), "nil" => 0, _ => null };
            if (twips is null) continue;
            m = e.LocalName switch
            {
                "top" => m with { Top = twips },
                "bottom" => m with { Bottom = twips },
                "left" or "start" => m with { Left = twips },
                "right" or "end" => m with { Right = twips },
                _ => m,
            };
        }
        return m;
    }

    public static string? ReadShading(Shading? shd)
    {
        if (shd is null) return null;
        // Word writes the background colour either in w:fill (clear pattern) or in
        // w:color (solid pattern).
        string? v = shd.Val?.InnerText == "solid" ? shd.Color?.Value : shd.Fill?.Value;
        // Only six-character colours survive, upper-cased. "auto", a missing value or any other
        // length yields null.
        return v is { Length: 6 } and not "auto" ? v.ToUpperInvariant() : null;
    }

    public static TableLook ReadTableLook(W.TableLook? look)
    {
        // A missing tblLook gives TableLook.Default, not None.
        if (look is null) return TableLook.Default;

        var selected = TableLook.None;
        bool sawBoolean = false;

        foreach (var attr in look.GetAttributes())
        {
            // Known boolean attributes take priority. Once any of them is seen, the hex val is
            // ignored, and flags not set to 1, true or on stay cleared.
            bool enabled = attr.Value is "1" or "true" or "on";
            var flag = attr.LocalName switch
            {
                "firstRow" => TableLook.FirstRow,
                "lastRow" => TableLook.LastRow,
                "firstColumn" => TableLook.FirstColumn,
                "lastColumn" => TableLook.LastColumn,
                "noHBand" => TableLook.NoHorizontalBand,
                "noVBand" => TableLook.NoVerticalBand,
                _ => TableLook.None,
            };

            if (flag == TableLook.None) continue;
            sawBoolean = true;
            if (enabled) selected |= flag;
        }

        if (sawBoolean) return selected;

        // An unparsable or missing hex val falls back to Default.
        if (!int.TryParse(look.Val?.Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int bits))
            return TableLook.Default;

        // Each bit maps to one flag. For example, val "04A0" is 0x400 + 0x80 + 0x20, which gives
        // NoVerticalBand, FirstColumn and FirstRow.
        if ((bits & 0x20) != 0) selected |= TableLook.FirstRow;
        if ((bits & 0x40) != 0) selected |= TableLook.LastRow;
        if ((bits & 0x80) != 0) selected |= TableLook.FirstColumn;
        if ((bits & 0x100) != 0) selected |= TableLook.LastColumn;
        if ((bits & 0x200) != 0) selected |= TableLook.NoHorizontalBand;
        if ((bits & 0x400) != 0) selected |= TableLook.NoVerticalBand;
        return selected;
    }

    /// <summary>
    /// A numId is required for any reference. A missing ilvl means level 0.
    /// </summary>
    public static ListReference? ReadList(NumberingProperties? numPr)
        => numPr?.NumberingId?.Val?.Value is { } id
            ? new ListReference(id, numPr.NumberingLevelReference?.Val?.Value ?? 0)
            : null;

    /// <summary>
    /// Each missing page size or margin value falls back separately to the matching A4 value. Top
    /// and bottom are signed in the SDK and pass through Math.Abs, while the others are unsigned.
    /// </summary>
    public static PageSetup ReadPageSetup(SectionProperties sp)
    {
        var size = sp.GetFirstChild<PageSize>();
        var m = sp.GetFirstChild<PageMargin>();
        var d = PageSetup.A4;
        return new PageSetup(
            (int?)size?.Width?.Value ?? d.WidthTwips,
            (int?)size?.Height?.Value ?? d.HeightTwips,
            Math.Abs(m?.Top?.Value ?? d.MarginTopTwips),
            Math.Abs(m?.Bottom?.Value ?? d.MarginBottomTwips),
            (int?)m?.Left?.Value ?? d.MarginLeftTwips,
            (int?)m?.Right?.Value ?? d.MarginRightTwips)
        {
            HeaderDistanceTwips = (int?)m?.Header?.Value ?? d.HeaderDistanceTwips,
            FooterDistanceTwips = (int?)m?.Footer?.Value ?? d.FooterDistanceTwips,
        };
    }

    // === patch ===

    public static void PatchParagraph(OpenXmlCompositeElement pPr, ParagraphFormat from, ParagraphFormat to)
    {
        // Each block runs only when its field differs between from and to. A null target removes
        // the element.
        if (from.Alignment != to.Alignment)
            Replace(pPr, to.Alignment is { } a ? new Justification { Val = ToJustification(a) } : null);

        if (from.SpacingBeforeTwips != to.SpacingBeforeTwips || from.SpacingAfterTwips != to.SpacingAfterTwips
            || from.LineSpacing != to.LineSpacing || from.LineRule != to.LineRule)
        {
            // The existing spacing element is reused or created. Setting before or after clears
            // the autospacing and line-count forms of the same value, so only the twips amount
            // remains.
            var s = pPr.GetFirstChild<SpacingBetweenLines>() ?? Add(pPr, new SpacingBetweenLines());
            if (from.SpacingBeforeTwips != to.SpacingBeforeTwips)
            {
                s.Before = Str(to.SpacingBeforeTwips);
                s.BeforeAutoSpacing = null;
                s.BeforeLines = null;
            }
            if (from.SpacingAfterTwips != to.SpacingAfterTwips)
            {
                s.After = Str(to.SpacingAfterTwips);
                s.AfterAutoSpacing = null;
                s.AfterLines = null;
            }
            if (from.LineSpacing != to.LineSpacing) s.Line = Str(to.LineSpacing);
            if (from.LineRule != to.LineRule) s.LineRule = to.LineRule switch
            {
                LineSpacingRule.Exact => LineSpacingRuleValues.Exact,
                LineSpacingRule.AtLeast => LineSpacingRuleValues.AtLeast,
                null => null,
                _ => LineSpacingRuleValues.Auto,
            };
            // When every attribute has ended up null, the now empty spacing element is dropped.
            RemoveIfEmpty(s);
        }

        if (from.IndentLeftTwips != to.IndentLeftTwips || from.IndentRightTwips != to.IndentRightTwips
            || from.FirstLineIndentTwips != to.FirstLineIndentTwips)
        {
            // Writing left or right clears the start/end and character-based variants of that
            // side.
            var ind = pPr.GetFirstChild<Indentation>() ?? Add(pPr, new Indentation());
            if (from.IndentLeftTwips != to.IndentLeftTwips)
            {
                ind.Left = Str(to.IndentLeftTwips);
                ind.Start = null; ind.LeftChars = null; ind.StartCharacters = null;
            }
            if (from.IndentRightTwips != to.IndentRightTwips)
            {
                ind.Right = Str(to.IndentRightTwips);
                ind.End = null; ind.RightChars = null; ind.EndCharacters = null;
            }
            if (from.FirstLineIndentTwips != to.FirstLineIndentTwips)
            {
                var fl = to.FirstLineIndentTwips;
                // The sign picks the attribute. -360 writes hanging="360" with no firstLine, 0
                // writes firstLine="0", and null removes both.
                ind.FirstLine = fl is >= 0 ? Str(fl) : null;
                ind.Hanging = fl < 0 ? Str(-fl) : null;
                ind.FirstLineChars = null; ind.HangingChars = null;
            }
            RemoveIfEmpty(ind);
        }

        // Toggle maps true to a bare element, false to an explicit val=false that overrides
        // inherited settings, and null to removal.
        if (from.KeepNext != to.KeepNext) Replace(pPr, Toggle<KeepNext>(to.KeepNext));
        if (from.KeepLines != to.KeepLines) Replace(pPr, Toggle<KeepLines>(to.KeepLines));
        if (from.PageBreakBefore != to.PageBreakBefore) Replace(pPr, Toggle<PageBreakBefore>(to.PageBreakBefore));

        // The border set is rebuilt whole. A null or empty set removes pBdr.
        if (from.Borders != to.Borders)
            Replace(pPr, WriteBorders<ParagraphBorders>(to.Borders));

        // All tab stops are replaced together. A null or empty set removes tabs, and a "none"
        // leader is omitted.
        if (from.Tabs != to.Tabs)
            Replace(pPr, to.Tabs is null || to.Tabs.Stops.Count == 0
                ? null
                : new Tabs(to.Tabs.Stops.Select(s => new W.TabStop
                {
                    Val = new TabStopValues(s.Alignment),
                    Position = s.PositionTwips,
                    Leader = s.Leader == "none" ? null : new TabStopLeaderCharValues(s.Leader),
                })));

        // Shading is written as a clear pattern with the colour in fill, which is the branch
        // ReadShading reads back.
        if (from.Shading != to.Shading)
            Replace(pPr, to.Shading is null ? null : new Shading
            {
                Val = ShadingPatternValues.Clear,
                Color = "auto",
                Fill = to.Shading,
            });
    }

    private static T? WriteBorders<T>(BorderSet? set) where T : OpenXmlCompositeElement, new()
    {
        // A null or empty set returns null, so Replace only removes the container.
        if (set is null || set.IsEmpty) return null;
        var container = new T();
        // Only top, left, bottom, right and between are emitted, in this order. Sides that are
        // null in the set are left out.
        Add<TopBorder>(set.Top);
        Add<LeftBorder>(set.Left);
        Add<BottomBorder>(set.Bottom);
        Add<RightBorder>(set.Right);
        Add<BetweenBorder>(set.Between);
        return container;

        // This local Add appends straight to the new container, which has no other children to
        // order against.
        void Add<TB>(BorderLine? line) where TB : BorderType, new()
        {
            if (line is null) return;
            var b = new TB();
            // A line that is not visible is written as val nil. A visible line gets its style,
            // size, space and colour, with "auto" when the colour is null.
            if (!line.IsVisible)
            {
                b.Val = BorderValues.Nil;
            }
            else
            {
                b.Val = new BorderValues(line.Style);
                b.Size = (uint)line.SizeEighths;
                b.Space = (uint)line.SpacePoints;
                b.Color = line.Color ?? "auto";
            }
            container.AppendChild(b);
        }
    }

    public static void PatchRun(OpenXmlCompositeElement rPr, RunFormat from, RunFormat to)
    {
        if (from.Bold != to.Bold) Replace(rPr, Toggle<Bold>(to.Bold));
        if (from.Italic != to.Italic) Replace(rPr, Toggle<Italic>(to.Italic));
        if (from.Strike != to.Strike) Replace(rPr, Toggle<Strike>(to.Strike));
        // The underline is also rewritten when only the style changed while it stays on.
        if (from.Underline != to.Underline
            || (to.Underline == true && from.UnderlineStyle != to.UnderlineStyle))
        {
            // An existing underline colour is carried over to the new element.
            string? color = rPr.GetFirstChild<Underline>()?.Color?.Value;
            Replace(rPr, to.Underline switch
            {
                true => new Underline
                {
                    Val = to.UnderlineStyle is { } u and not "none"
                        ? new UnderlineValues(u) : UnderlineValues.Single,
                    Color = color is null ? null : new StringValue(color),
                },
                // explicit <w:u w:val="none"/> so an inherited underline is suppressed
                false => new Underline { Val = UnderlineValues.None },
                null => null,
            });
        }
        if (from.DoubleStrike != to.DoubleStrike) Replace(rPr, Toggle<DoubleStrike>(to.DoubleStrike));
        if (from.Caps != to.Caps) Replace(rPr, Toggle<Caps>(to.Caps));
        if (from.SmallCaps != to.SmallCaps) Replace(rPr, Toggle<SmallCaps>(to.SmallCaps));
        if (from.Hidden != to.Hidden) Replace(rPr, Toggle<Vanish>(to.Hidden));
        if (from.FontFamily != to.FontFamily)
        {
            // The theme attributes are cleared, and the same name is written to ascii, hAnsi and
            // cs. A null name clears all three, and RemoveIfEmpty drops rFonts only if no other
            // attribute is left on it.
            var f = rPr.GetFirstChild<RunFonts>() ?? Add(rPr, new RunFonts());
            // the theme reference would otherwise have the final say
            f.AsciiTheme = f.HighAnsiTheme = f.ComplexScriptTheme = null;
            f.Ascii = Str(to.FontFamily);
            f.HighAnsi = Str(to.FontFamily);
            f.ComplexScript = Str(to.FontFamily);
            RemoveIfEmpty(f);
        }
        if (from.FontSizeHalfPoints != to.FontSizeHalfPoints)
        {
            // The same half-point value goes to both sz and szCs. For example, 24 means 12 pt for
            // both scripts.
            var v = Str(to.FontSizeHalfPoints);
            Replace(rPr, v is null ? null : new FontSize { Val = v });
            Replace(rPr, v is null ? null : new FontSizeComplexScript { Val = v });
        }
        if (from.Color != to.Color)
            Replace(rPr, to.Color is null ? null : new Color { Val = to.Color });
        // The highlight name is wrapped as an enum value without validation.
        if (from.Highlight != to.Highlight)
            Replace(rPr, to.Highlight is null ? null : new Highlight { Val = new HighlightColorValues(to.Highlight) });
        if (from.Shading != to.Shading)
            Replace(rPr, to.Shading is null ? null : new Shading
            {
                Val = ShadingPatternValues.Clear,
                Color = "auto",
                Fill = to.Shading,
            });
        // Any vertical position other than super- or subscript is written as baseline.
        if (from.VerticalPosition != to.VerticalPosition)
            Replace(rPr, to.VerticalPosition switch
            {
                VerticalPosition.Superscript => new VerticalTextAlignment { Val = VerticalPositionValues.Superscript },
                VerticalPosition.Subscript => new VerticalTextAlignment { Val = VerticalPositionValues.Subscript },
                null => null,
                _ => new VerticalTextAlignment { Val = VerticalPositionValues.Baseline },
            });
    }

    public static void PatchPageSetup(SectionProperties sp, PageSetup from, PageSetup to)
    {
        // Orientation is set to landscape when the width exceeds the height, and otherwise the
        // attribute is removed.
        if (from.WidthTwips != to.WidthTwips || from.HeightTwips != to.HeightTwips)
        {
            var size = sp.GetFirstChild<PageSize>() ?? Add(sp, new PageSize());
            size.Width = (uint)to.WidthTwips;
            size.Height = (uint)to.HeightTwips;
            size.Orient = to.WidthTwips > to.HeightTwips ? PageOrientationValues.Landscape : null;
        }
        if (from.MarginTopTwips != to.MarginTopTwips || from.MarginBottomTwips != to.MarginBottomTwips
            || from.MarginLeftTwips != to.MarginLeftTwips || from.MarginRightTwips != to.MarginRightTwips
            || from.HeaderDistanceTwips != to.HeaderDistanceTwips || from.FooterDistanceTwips != to.FooterDistanceTwips)
        {
            // Any margin difference rewrites all six values from `to`. Gutter is set to 0 only
            // when it is absent.
            var m = sp.GetFirstChild<PageMargin>() ?? Add(sp, new PageMargin());
            m.Top = to.MarginTopTwips;
            m.Bottom = to.MarginBottomTwips;
            m.Left = (uint)to.MarginLeftTwips;
            m.Right = (uint)to.MarginRightTwips;
            m.Header = (uint)to.HeaderDistanceTwips;
            m.Footer = (uint)to.FooterDistanceTwips;
            m.Gutter ??= 0u;
        }
    }

    // === small helpers ===

    /// <summary>Removes all children of type <typeparamref name="T"/> and, if given, adds a replacement.</summary>
    public static void Replace<T>(OpenXmlCompositeElement parent, T? child) where T : OpenXmlElement
    {
        // Removing first leaves at most one child of type T.
        parent.RemoveAllChildren<T>();
        if (child is not null) Add(parent, child);
    }

    /// <summary>Adds a child at its schema position, or appends it where that position can't be determined.</summary>
    public static T Add<T>(OpenXmlCompositeElement parent, T child) where T : OpenXmlElement
    {
        // AddChild is called without throwing and returns false when the parent cannot place the
        // child by schema. The child is then appended at the end.
        if (!parent.AddChild(child, false)) parent.AppendChild(child);
        return child;
    }

    private static T? Toggle<T>(bool? value) where T : OnOffType, new()
        => value switch { true => new T(), false => new T { Val = false }, null => null };

    private static JustificationValues ToJustification(ParagraphAlignment a) => a switch
    {
        ParagraphAlignment.Center => JustificationValues.Center,
        ParagraphAlignment.Right => JustificationValues.Right,
        ParagraphAlignment.Justify => JustificationValues.Both,
        _ => JustificationValues.Left,
    };

    private static void RemoveIfEmpty(OpenXmlElement el)
    {
        if (!el.HasAttributes && !el.HasChildren) el.Remove();
    }

    /// <summary>
    /// An element without val counts as on.
    /// </summary>
    private static bool? OnOff(OnOffType? el)
        => el is null ? null : el.Val?.Value ?? true;

    /// <summary>
    /// Parsing uses the invariant culture. Null, empty or non-integer text gives null.
    /// </summary>
    internal static int? ParseInt(string? s)
        => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : null;

    /// <summary>
    /// Null maps to a null attribute value, which removes the attribute when assigned.
    /// </summary>
    private static StringValue? Str(int? v)
        => v is { } n ? new StringValue(n.ToString(CultureInfo.InvariantCulture)) : null;

    private static StringValue? Str(string? s)
        => s is null ? null : new StringValue(s);
}
