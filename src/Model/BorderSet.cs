namespace WelveTra.Core.Model;

/// <summary>The border lines of a paragraph, table or cell, side by side; each is null where it
/// is not stated.</summary>
public sealed record BorderSet
{
    public static readonly BorderSet Empty = new();

    public BorderLine? Top { get; init; }
    public BorderLine? Bottom { get; init; }
    public BorderLine? Left { get; init; }
    public BorderLine? Right { get; init; }
    public BorderLine? InsideH { get; init; }
    public BorderLine? InsideV { get; init; }
    public BorderLine? Between { get; init; }

    /// <summary>No side is stated.</summary>
    public bool IsEmpty => this == Empty;

    /// <summary>This set with <paramref name="top"/>'s sides winning wherever it states one.</summary>
    public BorderSet Overlay(BorderSet? top) => top is null ? this : new()
    {
        Top = top.Top ?? Top,
        Bottom = top.Bottom ?? Bottom,
        Left = top.Left ?? Left,
        Right = top.Right ?? Right,
        InsideH = top.InsideH ?? InsideH,
        InsideV = top.InsideV ?? InsideV,
        Between = top.Between ?? Between,
    };
}
