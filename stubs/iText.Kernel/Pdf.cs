// Stand-in for iText 7's PDF kernel (iText.Kernel.Pdf), which no package registry here serves.
// It holds only the types and members that Allevik.Framework.FileChecker.PdfCoreHelper calls, and
// reads the document with the PdfPig package. As in iText, PdfArray.Get, its enumerator and
// PdfDictionary.Get return resolved objects. Malformed input throws.
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Outline.Destinations;
using UglyToad.PdfPig.Tokens;
using PigDocument = UglyToad.PdfPig.PdfDocument;

namespace iText.Kernel.Pdf;

public class PdfReader
{
    internal byte[] Bytes { get; }

    public PdfReader(Stream stream)
    {
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        Bytes = buffer.ToArray();
    }
}

public class PdfDocument
{
    private readonly PigDocument _document;
    // The cross-reference table by object number (the first entry of a number), read once.
    private readonly Dictionary<long, IndirectReference> _references;
    private readonly int _numberOfPdfObjects;

    public PdfDocument(PdfReader reader)
    {
        _document = PigDocument.Open(reader.Bytes);
        _document.AddPageFactory(new RawPageFactory());
        _references = _document.Structure.CrossReferenceTable.ObjectOffsets.Keys
            .DistinctBy(x => x.ObjectNumber).ToDictionary(x => x.ObjectNumber);
        // GetNumberOfPdfObjects returns this highest object number, or 0 for an empty table. iText
        // returns the cross-reference size, which counts entry 0 and so is one more.
        _numberOfPdfObjects = (int)_references.Keys.DefaultIfEmpty(0).Max();
    }

    /// <summary>
    /// Turns a PdfPig token into the matching object, resolving indirect references.
    /// </summary>
    internal PdfObject Wrap(IToken token)
    {
        if (token is IndirectReferenceToken reference)
        {
            token = _document.Structure.TokenScanner.Get(reference.Data)?.Data;
        }

        // Numbers, booleans and the PDF null all become a PdfPrimitive, whose Is checks all give
        // false. iText has its own PdfNumber, PdfBoolean and PdfNull types for these. An indirect
        // reference that resolves to nothing gives null here.
        return token switch
        {
            null => null,
            StreamToken stream => new PdfStream(this, stream),
            DictionaryToken dictionary => new PdfDictionary(this, dictionary),
            ArrayToken array => new PdfArray(this, array),
            NameToken name => new PdfName(name.Data),
            StringToken text => new PdfString(text.Data),
            HexToken hex => new PdfString(hex.Data),
            _ => new PdfPrimitive()
        };
    }

    internal byte[] Decode(StreamToken stream)
        => stream.Decode(_document.Structure.FilterProvider, _document.Structure.TokenScanner).ToArray();

    public PdfCatalog GetCatalog() => new(new PdfDictionary(this, _document.Structure.Catalog.CatalogDictionary));

    /// <summary>
    /// The highest object number in the cross-reference table.
    /// </summary>
    public int GetNumberOfPdfObjects() => _numberOfPdfObjects;

    /// <summary>
    /// The object with that number, or null when there is none.
    /// </summary>
    public PdfObject GetPdfObject(int objectNumber)
        => _references.TryGetValue(objectNumber, out var reference) ? Wrap(_document.Structure.TokenScanner.Get(reference)?.Data) : null;

    public int GetNumberOfPages() => _document.NumberOfPages;

    public PdfPage GetPage(int pageNumber) => new(new PdfDictionary(this, _document.GetPage<DictionaryToken>(pageNumber)));

    public void Close() => _document.Dispose();

    // Hands out a page's own dictionary, as the page tree itself is internal to PdfPig.
    private sealed class RawPageFactory : IPageFactory<DictionaryToken>
    {
        public DictionaryToken Create(int number, DictionaryToken dictionary, PageTreeMembers pageTreeMembers, NamedDestinations namedDestinations)
            => dictionary;
    }
}

public class PdfCatalog
{
    private readonly PdfDictionary _dictionary;

    internal PdfCatalog(PdfDictionary dictionary) => _dictionary = dictionary;

    public PdfDictionary GetPdfObject() => _dictionary;
}

public class PdfPage
{
    private readonly PdfDictionary _dictionary;

    internal PdfPage(PdfDictionary dictionary) => _dictionary = dictionary;

    public PdfDictionary GetPdfObject() => _dictionary;
}

public abstract class PdfObject
{
    public virtual bool IsDictionary() => false;

    public virtual bool IsString() => false;

    public virtual bool IsStream() => false;

    public virtual bool IsIndirectReference() => false;
}

/// <summary>
/// Numbers, booleans, null and the other objects the checker does not look into.
/// </summary>
internal sealed class PdfPrimitive : PdfObject
{
}

public sealed class PdfName : PdfObject, IEquatable<PdfName>
{
    public static readonly PdfName Names = new("Names");
    public static readonly PdfName JavaScript = new("JavaScript");
    public static readonly PdfName AA = new("AA");
    public static readonly PdfName S = new("S");
    public static readonly PdfName JS = new("JS");
    public static readonly PdfName FontMatrix = new("FontMatrix");

    internal string Value { get; }

    internal PdfName(string value) => Value = value;

    public bool Equals(PdfName other) => other != null && other.Value == Value;

    public override bool Equals(object obj) => Equals(obj as PdfName);

    public override int GetHashCode() => Value.GetHashCode();
}

public class PdfString : PdfObject
{
    private readonly string _value;

    internal PdfString(string value) => _value = value;

    public override bool IsString() => true;

    public string GetValue() => _value;

    /// <summary>
    /// Gives the same text as GetValue, as PdfPig decoded it. In iText, toUnicodeString decodes the
    /// bytes itself: by the UTF-16 byte-order mark when there is one, otherwise by PDF's own
    /// document encoding.
    /// </summary>
    public string ToUnicodeString() => _value;
}

public class PdfIndirectReference : PdfObject
{
    private readonly Func<PdfObject> _resolve;

    internal PdfIndirectReference(Func<PdfObject> resolve) => _resolve = resolve;

    public override bool IsIndirectReference() => true;

    public PdfObject GetRefersTo() => _resolve();
}

public class PdfArray : PdfObject, IEnumerable<PdfObject>
{
    private readonly PdfDocument _document;
    private readonly ArrayToken _array;

    internal PdfArray(PdfDocument document, ArrayToken array)
    {
        _document = document;
        _array = array;
    }

    public int Size() => _array.Length;

    public PdfObject Get(int index) => _document.Wrap(_array[index]);

    public IEnumerator<PdfObject> GetEnumerator() => _array.Data.Select(_document.Wrap).GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public class PdfDictionary : PdfObject
{
    private readonly PdfDocument _document;
    private readonly DictionaryToken _dictionary;

    internal PdfDictionary(PdfDocument document, DictionaryToken dictionary)
    {
        _document = document;
        _dictionary = dictionary;
    }

    public override bool IsDictionary() => true;

    public bool ContainsKey(PdfName key) => _dictionary.ContainsKey(NameToken.Create(key.Value));

    public ICollection<PdfName> KeySet() => _dictionary.Data.Keys.Select(x => new PdfName(x)).ToList();

    public PdfObject Get(PdfName key) => _dictionary.TryGet(NameToken.Create(key.Value), out var token) ? _document.Wrap(token) : null;

    public PdfDictionary GetAsDictionary(PdfName key) => Get(key) as PdfDictionary;

    public PdfArray GetAsArray(PdfName key) => Get(key) as PdfArray;

    public PdfName GetAsName(PdfName key) => Get(key) as PdfName;
}

public class PdfStream : PdfDictionary
{
    private readonly PdfDocument _document;
    private readonly StreamToken _stream;

    internal PdfStream(PdfDocument document, StreamToken stream) : base(document, stream.StreamDictionary)
    {
        _document = document;
        _stream = stream;
    }

    public override bool IsDictionary() => false;

    public override bool IsStream() => true;

    /// <summary>
    /// The stream's data with its filters applied.
    /// </summary>
    public byte[] GetBytes() => _document.Decode(_stream);
}
