/*
 * Searches a Lucene 4.8 file index from the command line and prints the paths of matching files.
 * Main parses the arguments, finds the index directory and then calls SearchIndex. SearchIndex
 * builds an OR of wildcard queries over the path and body fields and prints each hit's stored
 * path. Exit code 0 means help was shown or a search completed; 1 means the term was missing, no
 * index was found or the search threw.
 */
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Lucene.Net.Util;

namespace bg3mm_index_search;

class Program
{
    private const LuceneVersion AppLuceneVersion = LuceneVersion.LUCENE_48;

    static int Main(string[] args)
    {
        // Help is recognized only as the first argument; later on, "--help" is skipped and "-h" is
        // taken as the search term.
        if (args.Length == 0 || args[0] == "--help" || args[0] == "-h")
        {
            PrintUsage();
            return 0;
        }

        string searchTerm = "";
        string indexPath = "";
        int limit = 100;
        bool bodyOnly = false;
        bool pathOnly = false;

        // Option values are consumed with ++i, so they are never taken as the search term. Any
        // other argument not starting with "--" replaces the term, so the last such argument wins.
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--index":
                    if (i + 1 < args.Length)
                        indexPath = args[++i];
                    break;
                case "--limit":
                    if (i + 1 < args.Length)
                        int.TryParse(args[++i], out limit);
                    break;
                case "--body-only":
                    bodyOnly = true;
                    break;
                case "--path-only":
                    pathOnly = true;
                    break;
                default:
                    if (!args[i].StartsWith("--"))
                        searchTerm = args[i];
                    break;
            }
        }

        if (string.IsNullOrEmpty(searchTerm))
        {
            Console.Error.WriteLine("Error: Search term required");
            return 1;
        }

        // Default index path - check multiple locations
        if (string.IsNullOrEmpty(indexPath))
        {
            // The candidates are tried in order, and the first directory that exists and holds at
            // least one file is used. An empty directory is passed over.
            var possiblePaths = new[]
            {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lucene", "index"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "lucene", "index"),
                "G:\\Modding\\BG3\\Tools\\BG3-Modders-Multitool\\lucene\\index"
            };

            foreach (var path in possiblePaths)
            {
                if (System.IO.Directory.Exists(path) && System.IO.Directory.EnumerateFiles(path).Any())
                {
                    indexPath = path;
                    break;
                }
            }
        }

        // A path given with --index is checked here only for existence, not for contents.
        if (string.IsNullOrEmpty(indexPath) || !System.IO.Directory.Exists(indexPath))
        {
            Console.Error.WriteLine("Error: Index not found. Use --index to specify path.");
            return 1;
        }

        try
        {
            return SearchIndex(indexPath, searchTerm, limit, bodyOnly, pathOnly);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Error: {ex.Message}");
            return 1;
        }
    }

    static void PrintUsage()
    {
        Console.WriteLine("BG3 Modders Multitool Index Search CLI");
        Console.WriteLine();
        Console.WriteLine("Usage: bg3mm-index-search <search-term> [options]");
        Console.WriteLine();
        Console.WriteLine("Options:");
        Console.WriteLine("  --index <path>   Path to lucene index directory");
        Console.WriteLine("  --limit <n>      Maximum results to return (default: 100)");
        Console.WriteLine("  --body-only      Search file contents only (not paths)");
        Console.WriteLine("  --path-only      Search file paths only (not contents)");
        Console.WriteLine("  --help, -h       Show this help message");
        Console.WriteLine();
        Console.WriteLine("Examples:");
        Console.WriteLine("  bg3mm-index-search 3278f064-5353-4c08-ab96-c2f432d0fda0");
        Console.WriteLine("  bg3mm-index-search DisplayName --body-only --limit 50");
        Console.WriteLine("  bg3mm-index-search RootTemplates --path-only");
    }

    static int SearchIndex(string indexPath, string searchTerm, int limit, bool bodyOnly, bool pathOnly)
    {
        // Both the reader and the directory are disposed when the method returns, after every hit
        // has been printed.
        using var directory = FSDirectory.Open(indexPath);
        using var reader = DirectoryReader.Open(directory);
        var searcher = new IndexSearcher(reader);

        // Both clauses are SHOULD, so a document matches if either the path pattern or the body
        // pattern matches.
        var boolQuery = new BooleanQuery();
        // WildcardQuery does no case folding, so the term is lowered before it is wrapped in
        // asterisks.
        var lowered = searchTerm.ToLowerInvariant();
        var escaped = QueryParserBase.Escape(lowered);

        if (!bodyOnly)
        {
            var pathWildcard = new WildcardQuery(new Term("path", "*" + escaped + "*"));
            boolQuery.Add(pathWildcard, Occur.SHOULD);
        }

        if (!pathOnly)
        {
            // This pattern uses the unescaped term, so any * or ? in the term acts as a wildcard
            // here.
            var bodyWildcard = new WildcardQuery(new Term("body", "*" + lowered + "*"));
            boolQuery.Add(bodyWildcard, Occur.SHOULD);
        }

        var results = searcher.Search(boolQuery, limit);

        // The count and the header go to standard error, so standard output carries only paths.
        Console.Error.WriteLine($"Found {results.TotalHits} matches (showing up to {limit}):");
        Console.Error.WriteLine();

        // Only the stored path field is loaded for each hit.
        var fieldsToLoad = new HashSet<string> { "path" };

        foreach (var scoreDoc in results.ScoreDocs)
        {
            var doc = searcher.Doc(scoreDoc.Doc, fieldsToLoad);
            var path = doc.Get("path");
            // Forward slashes become backslashes, and a hit with no stored path prints an empty
            // line.
            Console.WriteLine(path?.Replace("/", "\\") ?? "");
        }

        return 0;
    }
}
