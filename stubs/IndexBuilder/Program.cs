// Stand-in for the BG3 Modders Multitool's index writer, which is not on these machines:
// writes a Lucene index of a folder's files with the fields that bg3mm-index-search reads.
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Core;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Store;
using Lucene.Net.Util;

namespace IndexBuilder;

class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("Usage: IndexBuilder <folder> <index folder>");
            return 1;
        }

        var analyzer = Analyzer.NewAnonymous((field, reader) =>
        {
            var tokenizer = new WhitespaceTokenizer(LuceneVersion.LUCENE_48, reader);
            return new TokenStreamComponents(tokenizer, new LowerCaseFilter(LuceneVersion.LUCENE_48, tokenizer));
        });
        var config = new IndexWriterConfig(LuceneVersion.LUCENE_48, analyzer) { OpenMode = OpenMode.CREATE };

        using var directory = FSDirectory.Open(args[1]);
        using var writer = new IndexWriter(directory, config);
        foreach (var file in System.IO.Directory.EnumerateFiles(args[0], "*", SearchOption.AllDirectories))
        {
            var doc = new Document
            {
                new TextField("path", Path.GetRelativePath(args[0], file).Replace('\\', '/'), Field.Store.YES),
                new TextField("body", File.ReadAllText(file), Field.Store.NO)
            };
            writer.AddDocument(doc);
        }
        return 0;
    }
}
