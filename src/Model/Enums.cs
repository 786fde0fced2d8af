/*
 * Enumerations for document formatting, covering alignment, list numbering, spacing, style kinds
 * and breaks, plus the flags and regions that choose conditional table styling.
 */
using System;

namespace WelveTra.Core.Model;

public enum ParagraphAlignment { Left, Center, Right, Justify }

public enum VerticalPosition { Baseline, Superscript, Subscript }

public enum NumberFormat
{
    Decimal,
    DecimalZero,
    LowerLetter,
    UpperLetter,
    LowerRoman,
    UpperRoman,
    Bullet,
    None,                    // w:numFmt none
}

public enum LevelSuffix { Tab, Space, Nothing }

public enum TableAlignment { Left, Center, Right }

public enum CellMerge { None, Restart, Continue }

public enum LineSpacingRule { Auto, Exact, AtLeast }

public enum StyleType { Paragraph, Character, Table, Numbering }

public enum BreakKind { Line, Page, Column }

/// <summary>OOXML w:tblLook flags for which conditional regions paint.</summary>
[Flags]
public enum TableLook
{
    None             = 0,
    FirstRow         = 0x0001,
    LastRow          = 0x0002,
    FirstColumn      = 0x0004,
    LastColumn       = 0x0008,
    /// <summary>
    /// The two band flags are negative: setting a bit switches that banding off.
    /// </summary>
    NoHorizontalBand = 0x0010,
    NoVerticalBand   = 0x0020,
    /// <summary>
    /// FirstRow 0x1, FirstColumn 0x4 and NoVerticalBand 0x20 combine to 0x25, which styles the
    /// header row and first column and keeps horizontal banding without vertical banding.
    /// </summary>
    Default = FirstRow | FirstColumn | NoVerticalBand,        // 0x25
}

/// <summary>OOXML w:cnfStyle regions for a table cell.</summary>
public enum TableRegion
{
    WholeTable,
    Band1Vertical, Band2Vertical,
    Band1Horizontal, Band2Horizontal,
    FirstColumn, LastColumn,
    FirstRow, LastRow,
    TopLeftCell, TopRightCell, BottomLeftCell, BottomRightCell,
}
