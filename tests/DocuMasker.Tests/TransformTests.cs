/*
 * xUnit tests for Transform: detecting formats from stream content, refusing unknown formats,
 * rendering pages, stamping and watermarking, converting to PDF/A and checking it, and extracting
 * text or OCR output. Inputs come from Pdfs helpers and the local Zip builder. Transform returns
 * most results through callbacks, which the tests capture into locals before asserting.
 */
using System.IO.Compression;
using System.Text;
using DocuMasker.Document;
using SYVAZO.JSON;

namespace DocuMasker.Tests;

public class TransformTests
{
    /// <summary>
    /// Builds an archive holding a single entry and returns the stream unrewound, with its position
    /// at the end.
    /// </summary>
    private static MemoryStream Zip(string entry, string content)
    {
        var stream = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after disposal. The writer is disposed first to
        // flush the entry, then the archive, which finishes writing the zip.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
            writer.Write(content);
        return stream;
    }

    [Fact]
    public void DetectsFormatsFromContentAndRestoresPosition()
    {
        var pdf = Pdfs.Text("a");
        // A nonzero start position proves that the detector puts back the caller's position rather
        // than leaving it at 0 or at the end.
        pdf.Position = 3;
        Assert.Equal(".pdf", Transform.DetectFileFormat(pdf));
        Assert.Equal(3, pdf.Position);
        Assert.Equal(".png", Transform.DetectFileFormat(new MemoryStream(Pdfs.Png(Pdfs.Text("a"), 20)[0])));
        Assert.Equal(".docx", Transform.DetectFileFormat(Zip("word/document.xml", "<w/>")));
        Assert.Equal(".odt", Transform.DetectFileFormat(Zip("mimetype", "application/vnd.oasis.opendocument.text")));
        // A zip lacking both the Word part and the mimetype entry gives null rather than a guessed
        // format.
        Assert.Null(Transform.DetectFileFormat(Zip("other.txt", "x")));
        Assert.Equal(".rtf", Transform.DetectFileFormat(new MemoryStream(Encoding.ASCII.GetBytes("{\\rtf1 x}"))));
        // The leading newline checks that HTML sniffing tolerates whitespace before the doctype.
        Assert.Equal(".html", Transform.DetectFileFormat(new MemoryStream(Encoding.ASCII.GetBytes("\n<!DOCTYPE html><p>x</p>"))));
        Assert.Null(Transform.DetectFileFormat(new MemoryStream(Encoding.ASCII.GetBytes("plain text"))));
    }

    [Fact]
    public void RefusesAnUnknownFormat()
    {
        var text = new MemoryStream(Encoding.ASCII.GetBytes("plain text"));
        // A null format asks for detection, which fails on plain text. An explicit unknown
        // extension is echoed in the message instead.
        Assert.Contains("not recognised", Assert.Throws<NotSupportedException>(() => Transform.FileToPdf(text, null, _ => { })).Message);
        Assert.Contains(".xyz", Assert.Throws<NotSupportedException>(() => Transform.FileToPdf(text, ".xyz", _ => { })).Message);
    }

    [Fact]
    public void RendersTheSelectedPagesInPageOrder()
    {
        var heights = new List<int>();
        // The set lists page 2 before page 0, yet the callbacks arrive in ascending page order, so
        // the distinct heights show which page came first.
        Transform.PdfToImage(Pdfs.Text("a", "b", "c"), image => heights.Add(image.Height), new HashSet<int> { 2, 0 }, 144);
        Assert.Equal(new[] { 800, 1200 }, heights);
    }

    [Fact]
    public void StampsAndMarksThePdfInPlace()
    {
        var pdf = Pdfs.Text("first", "second");
        Transform.StampPdf(pdf, Pdfs.Text("STAMP"));
        Transform.StampPdf(pdf, new MemoryStream(Pdfs.Png(Pdfs.Text("x"), 20)[0]));
        Transform.DemoVersionPdf(pdf, "DEMO VERSION");
        // After both stamps and the watermark edit the stream in place, it is left rewound for the
        // reader below.
        Assert.Equal(0, pdf.Position);
        using var document = UglyToad.PdfPig.PdfDocument.Open(pdf.ToArray());
        Assert.Equal(2, document.NumberOfPages);
        foreach (var page in document.GetPages())
        {
            Assert.Contains("DEMO VERSION", page.Text);
            Assert.Contains("STAMP", page.Text);
            Assert.Single(page.GetImages());
        }
    }

    [Fact]
    public void ConvertsToPdfFormatsAndChecksPdfa()
    {
        var pdf = Pdfs.Text("archive");
        Assert.False(Transform.IsPdfaCompliant(pdf));
        var pdfa = new MemoryStream();
        Transform.PdfToSpecificPdfFormat(pdf, Aspose.Pdf.PdfFormat.PDF_A_2B, result => result.CopyTo(pdfa));
        Assert.True(Transform.IsPdfaCompliant(pdfa));
        // CopyTo left pdfa at its end, so position 0 shows that the compliance check rewinds the
        // stream.
        Assert.Equal(0, pdfa.Position);
        Transform.PdfToSpecificPdfFormat(pdf, Aspose.Pdf.PdfFormat.v_1_5, result => Assert.StartsWith("%PDF-1.5", new StreamReader(result).ReadLine()));
        Assert.Throws<NotSupportedException>(() => Transform.PdfToSpecificPdfFormat(pdf, Aspose.Pdf.PdfFormat.PDF_UA_1, _ => { }));
    }

    [Fact]
    public void ReadsTextAndMetadataAndOcrsAnImageOnlyPage()
    {
        JSONObject text = null!, ocr = null!;
        Transform.PdfToTextAndMetadata(Pdfs.Text("Hej", "Personnummer"), json => text = json);
        Assert.Equal("Personnummer", text.GetJSONArray("pages")[1]);
        Assert.Equal(2, text.Get("pageCount"));

        var image = Pdfs.ImageOnly("Personnummer 850101-1234");
        Transform.PdfToTextAndMetadata(image, json => text = json);
        // An image-only page has no text layer, which is why DoOCR is needed.
        Assert.Equal("", text.GetJSONArray("pages")[0]);
        Transform.DoOCR(image, json => ocr = json, ".pdf", "swe");
        var page = ocr.GetJSONArray("pages").GetJSONObject(0);
        Assert.Contains("850101-1234", page.GetString("ocr-text"));
        var word = page.GetJSONArray("words").Cast<JSONObject>().Single(w => w.GetString("text") == "850101-1234");
        // Word boxes are fractions of the page size; the loose ranges allow for OCR jitter.
        Assert.InRange((double)word.Get("left"), 0.3, 0.9);
        Assert.InRange((double)word.Get("top"), 0.1, 0.3);
        Assert.InRange((double)word.Get("width"), 0.1, 0.6);
    }
}
