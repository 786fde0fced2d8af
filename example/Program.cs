// Opens a .docx, prints its outline with list labels, and saves a copy.
using WelveTra.Core.Io;
using WelveTra.Core.Model;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- INPUT.docx OUTPUT.docx");
    return 2;
}

TextDocument doc;
try
{
    doc = DocxReader.Open(args[0]);
}
catch (DocxReadException e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}

// One numberer for the whole document, so each list counts on from its earlier items.
var numberer = new ListNumberer(doc.Numbering);
foreach (var paragraph in doc.Blocks.Paragraphs())
{
    var heading = doc.Styles.OutlineLevel(paragraph.StyleId) is { } level ? new string('#', level + 1) + " " : "";
    var list = paragraph.List ?? doc.Styles.ResolveList(paragraph.StyleId);
    var label = list is null ? null : numberer.Next(list);
    label = string.IsNullOrEmpty(label) ? "" : new string(' ', 2 * list!.Level) + label + " ";
    Console.WriteLine(heading + label + paragraph.Text.Replace('\n', ' '));
}
Console.WriteLine($"Accepted {doc.AcceptedRevisions} tracked changes.");
DocxWriter.Save(doc, args[1]);
Console.WriteLine($"Saved to {Path.GetFullPath(args[1])}");
return 0;
