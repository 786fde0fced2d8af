using System;
using System.Collections.Generic;

namespace WelveTra.Core.Model;

/// <summary>
/// The platform-neutral, editable decomposition of a document: the body's
/// ordered blocks plus the reference tables they draw from, with the
/// original package bytes carried alongside.
/// </summary>
public sealed class TextDocument
{
    /// <summary>
    /// Body blocks in document order. The list is get-only, so it is filled and edited in place.
    /// </summary>
    public List<Block> Blocks { get; } = [];

    public StyleSheet Styles { get; set; } = new();

    public NumberingSheet Numbering { get; set; } = new();

    /// <summary>
    /// A4 is the page setup used until another is assigned.
    /// </summary>
    public PageSetup PageSetup { get; set; } = PageSetup.A4;

    /// <summary>
    /// The document's closing <c>sectPr</c> verbatim, passed through
    /// untouched.
    /// </summary>
    public string? FinalSectionPropertiesXml { get; set; }

    /// <summary>
    /// Headers keyed by reference type ("default", "first", "even"). Each holds
    /// the same block kinds the body does.
    /// </summary>
    public Dictionary<string, List<Block>> Headers { get; set; } =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Keyed by reference type like Headers. Keys compare ordinally, so types must match exactly,
    /// case included.
    /// </summary>
    public Dictionary<string, List<Block>> Footers { get; set; } =
        new(StringComparer.Ordinal);

    /// <summary>
    /// The original package bytes the document was read from, or <c>null</c>
    /// when there are none to write back from.
    /// </summary>
    public byte[]? SourcePackage { get; set; }

    /// <summary>
    /// The number of tracked revisions accepted when the document was opened.
    /// </summary>
    public int AcceptedRevisions { get; set; }

    /// <summary>
    /// How many elements of each preserved kind the document carries, keyed by
    /// local element name.
    /// </summary>
    public Dictionary<string, int> PreservedCounts { get; } =
        new(StringComparer.Ordinal);

    /// <summary>
    /// The headers and footers, keyed "header:" or "footer:" and their reference
    /// type, that were edited and so must be regenerated rather than copied from
    /// the source.
    /// </summary>
    public HashSet<string> EditedHeaderFooters { get; set; } =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Whether the closing <c>sectPr</c> declares a distinct first page, so the
    /// first-page header and footer
    /// (<c>w:titlePg</c> with a <c>w:headerReference w:type="first"</c>) win on
    /// page one. Absent, page one takes the <c>default</c> header like every
    /// other page.
    /// </summary>
    public bool DifferentFirstPage { get; set; }
}
