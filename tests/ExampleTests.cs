/*
 * Runs the example program in this process, loading its assembly and invoking its entry point with
 * the console redirected, and checks exit codes and the printed outline for the package
 * DocxReaderTests.Package builds.
 */
using System.Reflection;
using WelveTra.Core.Tests.Io;

namespace WelveTra.Core.Tests;

public class ExampleTests
{
    /// <summary>Runs the example program with <paramref name="args"/>, catching what it prints.</summary>
    private static (int Code, string Output) Run(params string[] args)
    {
        var output = new StringWriter();
        var (stdout, stderr) = (Console.Out, Console.Error);
        // Both streams go to one writer, so usage and error messages are captured along with the
        // outline.
        Console.SetOut(output);
        Console.SetError(output);
        try
        {
            // The entry point takes the argument array as its single parameter and returns the
            // exit code.
            return ((int)Assembly.Load("WelveTra.Core.Example").EntryPoint!.Invoke(null, [args])!, output.ToString());
        }
        finally
        {
            // Restored in finally so a throwing program does not leave the console redirected.
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }

    [Fact]
    public void PrintsTheOutlineAndSavesACopy()
    {
        var folder = Directory.CreateTempSubdirectory();
        try
        {
            var input = Path.Combine(folder.FullName, "in.docx");
            var copy = Path.Combine(folder.FullName, "copy.docx");
            File.WriteAllBytes(input, DocxReaderTests.Package());

            var (code, output) = Run(input, copy);

            Assert.Equal(0, code);
            // The level-0 heading gives "# " and its style's label "1."; the level-1 item is
            // indented 2 spaces before "1.a)", and its newlines become spaces.
            Assert.StartsWith("# 1. Title\n  1.a) a \tb  newsitemapup\n4\n", output.ReplaceLineEndings("\n"));
            Assert.Contains("Accepted 2 tracked changes.", output);
            // The saved copy holds no tracked changes, so reading it again accepts none.
            Assert.Contains("Accepted 0 tracked changes.", Run(copy, copy).Output);
            // One argument is a usage error, code 2; a file that is not a package gives code 1.
            Assert.Equal(2, Run(input).Code);
            File.WriteAllText(input, "not a document");
            Assert.Equal(1, Run(input, copy).Code);
        }
        finally
        {
            folder.Delete(recursive: true);
        }
    }
}
