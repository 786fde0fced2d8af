namespace WelveTra.Core.Model;

/// <summary>A cell's padding in twips, side by side; each is null where it is not stated.</summary>
public sealed record CellMargins(int? Top, int? Bottom, int? Left, int? Right)
{
    /// <summary>
    /// Word's default cell padding: none above and below, 108 twips left and right.
    /// </summary>
    public static readonly CellMargins Default = new(0, 0, 108, 108);

    /// <summary>These margins with <paramref name="top"/>'s sides winning wherever it states one.</summary>
    public CellMargins Overlay(CellMargins? top) => top is null ? this : new(
        top.Top ?? Top, top.Bottom ?? Bottom, top.Left ?? Left, top.Right ?? Right);
}
