namespace WelveTra.Core.Model;

public sealed class Picture : Inline
{
    /// <summary>English Metric Units per pixel at 96 pixels per inch.</summary>
    public const long EmuPerPixel = 9525;

    public required byte[] Data { get; init; }
    public required string ContentType { get; init; }
    /// <summary>
    /// Both sizes are in EMU, not pixels; divide by EmuPerPixel for pixels.
    /// </summary>
    public long WidthEmu { get; init; }
    public long HeightEmu { get; init; }
    public string? Name { get; init; }
    /// <summary>The picture's source XML, kept for save; null when there is none.</summary>
    public string? OuterXml { get; init; }

    /// <summary>This picture at another size, everything else as it was; the extents in its
    /// source XML are rewritten with it.</summary>
    public Picture Resized(long widthEmu, long heightEmu) => new()
    {
        Data = Data, ContentType = ContentType, WidthEmu = widthEmu, HeightEmu = heightEmu,
        Name = Name, OuterXml = OuterXml is null ? null : PictureSize.Replace(OuterXml, widthEmu, heightEmu),
    };
}

/// <summary>A picture's size on the page. Two places carry it: the <c>wp:extent</c> and the
/// <c>a:ext</c> inside the transform; both are rewritten.</summary>
public static partial class PictureSize
{
    public static string Replace(string xml, long cx, long cy)
    {
        // Width 100 and height 50 give cx="100" cy="50", used for both places.
        var size = $"cx=\"{cx}\" cy=\"{cy}\"";
        // Only the first match is rewritten; later extents, such as those of a second drawing,
        // stay as they were.
        xml = Extent().Replace(xml, m => m.Groups[1].Value + size, 1);
        // Runs on the output of the extent step, so both rewrites end up in one string.
        return Ext().Replace(xml, m => m.Groups[1].Value + size, 1);
    }

    /// <summary>
    /// Any namespace prefix matches, but only when cx comes before cy; other attribute orders are
    /// left unchanged.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("(<\\w+:extent\\s+)cx=\"\\d+\"\\s+cy=\"\\d+\"")]
    private static partial System.Text.RegularExpressions.Regex Extent();
    /// <summary>
    /// Only the a:ext that follows the xfrm opening tag, with at most one off element between them,
    /// is matched.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("(<\\w+:xfrm[^>]*>\\s*(?:<\\w+:off[^>]*/>\\s*)?<\\w+:ext\\s+)cx=\"\\d+\"\\s+cy=\"\\d+\"")]
    private static partial System.Text.RegularExpressions.Regex Ext();
}
