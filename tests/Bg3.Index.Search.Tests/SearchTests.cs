/*
 * Runs the bg3mm-index-search program as a child process against a small Lucene index and checks
 * its printed paths, messages and exit codes. IndexFixture writes two data files into a fresh
 * temporary folder and builds the index once by running IndexBuilder. xUnit shares that fixture
 * across all SearchTests through IClassFixture and disposes it after them. Both programs are
 * started through Run, which expects their .dll files in the test output folder.
 */
using System.Diagnostics;
using Xunit;

namespace Bg3.Index.Search.Tests;

public class IndexFixture : IDisposable
{
    /// <summary>
    /// Created under the system temp folder with a random suffix, so runs that overlap get separate
    /// folders.
    /// </summary>
    public readonly string Root = Directory.CreateTempSubdirectory("bg3mm-index-search-").FullName;
    public readonly string Data;
    public readonly string Index;

    public IndexFixture()
    {
        Data = Path.Combine(Root, "data");
        Index = Path.Combine(Root, "index");
        Directory.CreateDirectory(Path.Combine(Data, "Public", "RootTemplates"));
        Directory.CreateDirectory(Path.Combine(Data, "Localization"));
        // The handle h12ab appears in both files, which gives LimitCapsPrintedPaths two matches;
        // Chest appears only in the localization file's contents, and RootTemplates only in the
        // template's path.
        File.WriteAllText(Path.Combine(Data, "Public", "RootTemplates", "Camp.lsx"), "<attribute id=\"DisplayName\" handle=\"h12ab\" />");
        File.WriteAllText(Path.Combine(Data, "Localization", "english.xml"), "<content contentuid=\"h12ab\">Supply Chest</content>");
        // A failed build fails the fixture, so no test runs against a missing index.
        Assert.Equal(0, SearchTests.Run("IndexBuilder", Data, Index).Exit);
    }

    public void Dispose()
    {
        // The recursive delete removes the built index along with the data.
        Directory.Delete(Root, true);
    }
}

public class SearchTests(IndexFixture fixture) : IClassFixture<IndexFixture>
{
    private readonly string root = fixture.Root;
    private readonly string data = fixture.Data;
    private readonly string index = fixture.Index;

    internal static (int Exit, string Out, string Error) Run(string program, params string[] args)
    {
        // Both output streams are redirected so each test can check standard output and standard
        // error apart.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
        // Each argument is added as its own list entry, so no quoting is needed for values with
        // spaces.
        args.ToList().ForEach(start.ArgumentList.Add);
        using var process = Process.Start(start)!;
        // Standard error is read asynchronously while standard output is read to the end, so
        // neither pipe can fill and block the child.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    static (int Exit, string Out, string Error) Search(params string[] args)
    {
        return Run("bg3mm-index-search", args);
    }

    [Fact]
    public void HelpPrintsUsage()
    {
        var result = Search("--help");
        Assert.Equal(0, result.Exit);
        Assert.Contains("Usage: bg3mm-index-search <search-term> [options]", result.Out);
    }

    [Fact]
    public void FindsTermInPathAndInContents()
    {
        // The term occurs only in a folder name, and the lowercase term still matches
        // RootTemplates.
        Assert.Equal("Public\\RootTemplates\\Camp.lsx", Search("roottemplates", "--index", index).Out);
        var byBody = Search("CHEST", "--index", index);
        Assert.Equal("Localization\\english.xml", byBody.Out);
        // The match count is on standard error, which leaves standard output holding only paths.
        Assert.Contains("Found 1 matches", byBody.Error);
    }

    [Fact]
    public void BodyOnlyIgnoresPaths()
    {
        Assert.Equal("", Search("RootTemplates", "--body-only", "--index", index).Out);
    }

    [Fact]
    public void PathOnlyIgnoresContents()
    {
        Assert.Equal("", Search("Chest", "--path-only", "--index", index).Out);
    }

    [Fact]
    public void LimitCapsPrintedPaths()
    {
        // Two files hold h12ab; with limit 1 one path is printed while the count still reports
        // both.
        var result = Search("h12ab", "--limit", "1", "--index", index);
        Assert.Single(result.Out.Split('\n'));
        Assert.Contains("Found 2 matches (showing up to 1)", result.Error);
    }

    [Fact]
    public void FindsIndexBesideProgram()
    {
        // With no --index given, the search is expected to find an index in a lucene folder beside
        // its own program; finally deletes it so other tests don't pick it up.
        var lucene = Path.Combine(AppContext.BaseDirectory, "lucene");
        try
        {
            Assert.Equal(0, Run("IndexBuilder", data, Path.Combine(lucene, "index")).Exit);
            Assert.Equal("Localization\\english.xml", Search("chest").Out);
        }
        finally
        {
            Directory.Delete(lucene, true);
        }
    }

    [Fact]
    public void ErrorsExitOne()
    {
        var noTerm = Search("--body-only");
        var noIndex = Search("chest", "--index", Path.Combine(root, "missing"));
        // The data folder exists but holds no index.
        var notAnIndex = Search("chest", "--index", data);
        foreach (var result in new[] { noTerm, noIndex, notAnIndex })
        {
            Assert.Equal(1, result.Exit);
            Assert.StartsWith("Error: ", result.Error);
        }
        Assert.Contains("Search term required", noTerm.Error);
        Assert.Contains("Index not found", noIndex.Error);
    }
}
