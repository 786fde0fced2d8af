namespace WelveTra.Core.Model;

/// <summary>One border line: its style (<c>single</c>, <c>double</c>, ...), its width in eighths
/// of a point, its colour (<c>RRGGBB</c>, null for automatic) and its spacing in points.</summary>
public sealed record BorderLine(string Style, int SizeEighths, string? Color, int SpacePoints)
{
    /// <summary>
    /// An explicit "no border" (<c>nil</c> or <c>none</c>), which still overrides an inherited line.
    /// </summary>
    public static readonly BorderLine None = new("none", 0, null, 0);

    public bool IsVisible => Style is not ("none" or "nil");

    /// <summary>What a border conflict compares: the width in eighths of a point, 0 for a line
    /// that is not visible.</summary>
    public int Weight => IsVisible ? SizeEighths : 0;
}
