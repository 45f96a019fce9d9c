/*
 * Feeds hand-built PDF and CSV streams to the host's file check service. It expects a throw on
 * script content and spreadsheet formulas, a pass for harmless files, and seekable streams left at
 * position 0. Pdf writes a minimal file with a valid cross-reference table, and FlateStream makes
 * a compressed stream object. PlainPdf wraps them into a one-page document to which extra objects
 * are appended.
 */
using System.IO.Compression;
using System.Text;
using Allevik.Framework.FileChecker;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Allevik.Framework.Tests;

[Collection("host")]
public class FileCheckTests
{
    private readonly IFileCheckService _checker;

    public FileCheckTests(HostFixture fixture) => _checker = fixture.Host.Services.GetRequiredService<IFileCheckService>();

    private const string Pages = "<< /Type /Pages /Kids [3 0 R] /Count 1 >>";

    /// <summary>
    /// A PDF file of the given objects (numbered from 1, object 1 the catalog) with its
    /// cross-reference table.
    /// </summary>
    private static MemoryStream Pdf(params byte[][] objects)
    {
        // Each object's byte offset is recorded before the object is written, because every xref
        // entry must point at the exact start of its "n 0 obj" line. For three objects the table
        // starts "0 4", then gives the free entry for object 0, then three ten-digit offsets.
        var pdf = new MemoryStream();
        void Write(string text) => pdf.Write(Encoding.ASCII.GetBytes(text));
        Write("%PDF-1.4\n");
        var offsets = new List<long>();
        for (var i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Position);
            Write($"{i + 1} 0 obj\n");
            pdf.Write(objects[i]);
            Write("\nendobj\n");
        }
        var xref = pdf.Position;
        Write($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        offsets.ForEach(x => Write($"{x:D10} 00000 n \n"));
        Write($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        pdf.Position = 0;
        return pdf;
    }

    private static byte[] Text(string text) => Encoding.ASCII.GetBytes(text);

    private static byte[] FlateStream(string content)
    {
        var compressed = new MemoryStream();
        // leaveOpen keeps compressed usable after the zlib stream is disposed, and disposing is
        // what flushes the bytes, so Length is only read afterwards.
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true))
            zlib.Write(Encoding.ASCII.GetBytes(content));
        return Text($"<< /Length {compressed.Length} /Filter /FlateDecode >>\nstream\n")
            .Concat(compressed.ToArray()).Concat(Text("\nendstream")).ToArray();
    }

    /// <summary>
    /// Objects 1 to 3 are the catalog, the page tree and the page. Anything passed in more becomes
    /// object 4, 5 and so on, which matches the 4 0 R and 5 0 R references in the tests.
    /// </summary>
    private static MemoryStream PlainPdf(string page = "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] >>", string catalogExtra = "", params byte[][] more)
        => Pdf(new[] { Text($"<< /Type /Catalog /Pages 2 0 R {catalogExtra}>>"), Text(Pages), Text(page) }.Concat(more).ToArray());

    [Fact]
    public void Pdf_with_javascript_is_refused_and_a_plain_one_passes()
    {
        var plain = PlainPdf();
        _checker.CheckFile(plain, ".pdf");
        Assert.Equal(0, plain.Position);

        var nameTree = PlainPdf(catalogExtra: "/Names << /JavaScript 4 0 R >> ", more: new[] { Text("<< /Names [(doc) 5 0 R] >>"), FlateStream("var x = eval('1');") });
        Assert.Contains("JavaScript", Assert.ThrowsAny<Exception>(() => _checker.CheckFile(nameTree, ".pdf")).Message);

        var actionTree = PlainPdf(catalogExtra: "/Names << /JavaScript 4 0 R >> ", more: new[] { Text("<< /Names [(doc) 5 0 R] >>"), Text("<< /S /JavaScript /JS (app.alert\\(3\\)) >>") });
        Assert.ThrowsAny<Exception>(() => _checker.CheckFile(actionTree, ".pdf"));

        // The same JavaScript name tree passes when its script is harmless, so the check looks at
        // the script text rather than refusing the tree itself.
        var harmlessTree = PlainPdf(catalogExtra: "/Names << /JavaScript 4 0 R >> ", more: new[] { Text("<< /Names [(doc) 5 0 R] >>"), FlateStream("var x = 1;") });
        _checker.CheckFile(harmlessTree, ".pdf");

        var pageAction = PlainPdf("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] /AA << /O << /S /JavaScript /JS (app.alert\\(1\\)) >> >> >>");
        Assert.ThrowsAny<Exception>(() => _checker.CheckFile(pageAction, ".pdf"));

        var fontMatrix = PlainPdf(more: Text("<< /Type /Font /FontMatrix [0.001 0 0 0.001 0 (alert\\(2\\))] >>"));
        Assert.ThrowsAny<Exception>(() => _checker.CheckFile(fontMatrix, ".pdf"));

        Assert.ThrowsAny<Exception>(() => _checker.CheckFile(new MemoryStream(Text("no pdf at all")), ".pdf"));
    }

    [Fact]
    public void Csv_cells_starting_with_a_formula_are_refused()
    {
        var clean = new MemoryStream(Encoding.UTF8.GetBytes("name,amount\n\"a, b\",12\n"));
        _checker.CheckFile(clean, ".csv");
        Assert.Equal(0, clean.Position);

        var formula = new MemoryStream(Encoding.UTF8.GetBytes("name,amount\nx,=1+1\n"));
        Assert.EndsWith("第2行第2列", Assert.ThrowsAny<Exception>(() => _checker.CheckFile(formula, ".csv")).Message);
        // Plus, minus and at signs count as formula starts too, including inside quotes and with a
        // tab as the separator.
        foreach (var cell in new[] { "+1", "-1", "@SUM(A1)", "\"=quoted\"" })
            Assert.ThrowsAny<Exception>(() => _checker.CheckFile(new MemoryStream(Encoding.UTF8.GetBytes("a\t" + cell)), ".csv"));

        // An upload that can't seek, such as a request body, is checked and not rewound.
        var zipped = new MemoryStream();
        using (var gzip = new GZipStream(zipped, CompressionMode.Compress, true))
            gzip.Write(Encoding.UTF8.GetBytes("name\nx\n"));
        zipped.Position = 0;
        _checker.CheckFile(new GZipStream(zipped, CompressionMode.Decompress), ".csv");

        var other = new MemoryStream(Encoding.UTF8.GetBytes("=not checked"));
        // Even an unchecked file type is left at position 0, not at the 3 it started from.
        other.Position = 3;
        _checker.CheckFile(other, ".txt");
        Assert.Equal(0, other.Position);
    }
}
