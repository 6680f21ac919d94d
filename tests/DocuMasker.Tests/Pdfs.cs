/*
 * Builds test PDFs in memory and reads them back. Text draws one string per page with PdfSharp,
 * and Png renders a PDF to PNG bytes through Transform. ImageOnly rasterises Text's pages and
 * rebuilds a PDF from the images, so it has no text layer; AllText extracts the words with PdfPig.
 */
using DocuMasker.Document;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace DocuMasker.Tests;

/// <summary>
/// Test documents: a PDF with a line of text on each page (page i is 400 + 100 i points high),
/// and the same pages as an image-only PDF.
/// </summary>
public static class Pdfs
{
    public static MemoryStream Text(params string[] pages)
    {
        Transform.ApplyAsposeLicense();
        using var document = new PdfDocument();
        for (var i = 0; i < pages.Length; i++)
        {
            var page = document.AddPage();
            // Page i is 400 + 100 * i points high, so the third page (i = 2) is 600 points and
            // pages differ by size.
            page.Height = XUnit.FromPoint(400 + 100 * i);
            using var graphics = XGraphics.FromPdfPage(page);
            graphics.DrawString(pages[i], new XFont("DejaVu Sans", 20), XBrushes.Black, new XPoint(40, 100));
        }
        var stream = new MemoryStream();
        document.Save(stream, false);
        // The stream is rewound so the caller reads from the start.
        stream.Position = 0;
        return stream;
    }

    public static List<byte[]> Png(Stream pdf, int resolution = 150)
    {
        var images = new List<byte[]>();
        Transform.PdfToImage(pdf, image =>
        {
            using var png = new MemoryStream();
            image.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            images.Add(png.ToArray());
        }, new HashSet<int>(Enumerable.Range(0, 10)), resolution);
        return images;
    }

    public static MemoryStream ImageOnly(params string[] pages)
    {
        var result = new MemoryStream();
        // The PDF rebuilt from the images is copied out before the callback returns, then rewound
        // for the caller.
        Transform.PdfFromImageList(Png(Text(pages)), pdf => pdf.CopyTo(result));
        result.Position = 0;
        return result;
    }

    public static string AllText(Stream pdf)
    {
        using var document = UglyToad.PdfPig.PdfDocument.Open(pdf);
        return string.Join(" ", document.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))));
    }
}
