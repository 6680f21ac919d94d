using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SYVAZO.JSON;

namespace DocuMasker.Document;

/// <summary>
/// The document work behind the /Document endpoints: PDFsharp and PdfPig in process, and Debian's
/// tools (LibreOffice, pdftoppm, Ghostscript, Tesseract) as child processes. Every method that takes
/// a PDF stream leaves it at position 0, and every callback gets a seekable MemoryStream at
/// position 0.
/// </summary>
public static class Transform
{
    private static readonly string[] ImageFormats = { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff" };
    private static readonly string[] OfficeFormats = { ".txt", ".doc", ".docx", ".odt", ".rtf", ".html", ".htm", ".xls", ".xlsx", ".ods", ".ppt", ".pptx", ".odp" };
    private static readonly object SetUpLock = new object();
    private static bool _isSetUp;

    /// <summary>
    /// No Aspose package is used and no key is made: this holds the one-time set-up of the engines
    /// used here, the font resolver that PDFsharp needs on Linux before it draws text.
    /// </summary>
    public static void ApplyAsposeLicense()
    {
        lock (SetUpLock)
        {
            if (_isSetUp) return;
            GlobalFontSettings.FontResolver = new DejaVuFontResolver();
            _isSetUp = true;
        }
    }

    /// <summary>
    /// The extension with its dot, read from the content; null when unknown. The position is restored.
    /// </summary>
    public static string DetectFileFormat(Stream input)
    {
        var position = input.Position;
        try
        {
            var head = new byte[512];
            input.Position = 0;
            var length = input.Read(head, 0, head.Length);
            bool StartsWith(params byte[] magic) => length >= magic.Length && head.Take(magic.Length).SequenceEqual(magic);

            if (StartsWith(0x25, 0x50, 0x44, 0x46)) return ".pdf";
            if (StartsWith(0x89, 0x50, 0x4E, 0x47)) return ".png";
            if (StartsWith(0xFF, 0xD8, 0xFF)) return ".jpg";
            if (StartsWith(0x47, 0x49, 0x46, 0x38)) return ".gif";
            if (StartsWith(0x42, 0x4D)) return ".bmp";
            if (StartsWith(0x49, 0x49, 0x2A, 0x00) || StartsWith(0x4D, 0x4D, 0x00, 0x2A)) return ".tif";
            if (StartsWith(0xD0, 0xCF, 0x11, 0xE0)) return ".doc";
            if (StartsWith(0x50, 0x4B, 0x03, 0x04))
            {
                input.Position = 0;
                using var zip = new ZipArchive(input, ZipArchiveMode.Read, true);
                if (zip.GetEntry("word/document.xml") != null) return ".docx";
                if (zip.GetEntry("xl/workbook.xml") != null) return ".xlsx";
                if (zip.GetEntry("ppt/presentation.xml") != null) return ".pptx";
                var mimetype = zip.GetEntry("mimetype");
                if (mimetype == null) return null;
                using var reader = new StreamReader(mimetype.Open());
                return reader.ReadToEnd().Trim() switch
                {
                    "application/vnd.oasis.opendocument.text" => ".odt",
                    "application/vnd.oasis.opendocument.spreadsheet" => ".ods",
                    "application/vnd.oasis.opendocument.presentation" => ".odp",
                    _ => null
                };
            }
            var text = Encoding.UTF8.GetString(head, 0, length).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
            if (text.StartsWith("{\\rtf")) return ".rtf";
            if (text.StartsWith("<!DOCTYPE html", StringComparison.OrdinalIgnoreCase) || text.StartsWith("<html", StringComparison.OrdinalIgnoreCase)) return ".html";
            return null;
        }
        catch (InvalidDataException)
        {
            return null;
        }
        finally
        {
            input.Position = position;
        }
    }

    /// <summary>
    /// A PDF passes through, an image becomes a one-page PDF, and office, OpenDocument, RTF, HTML
    /// and text files convert through LibreOffice. format null means DetectFileFormat.
    /// </summary>
    public static void FileToPdf(Stream input, string format, Action<Stream> pdf)
    {
        format = (format ?? DetectFileFormat(input))?.ToLowerInvariant();
        var bytes = ReadAll(input);

        if (format == ".pdf")
        {
            Hand(bytes, pdf);
        }
        else if (ImageFormats.Contains(format))
        {
            if (format != ".jpg" && format != ".jpeg")
            {
                using var source = new MemoryStream(bytes);
                using var image = System.Drawing.Image.FromStream(source);
                using var png = new MemoryStream();
                image.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                bytes = png.ToArray();
            }
            PdfFromImageList(new List<byte[]> { bytes }, pdf);
        }
        else if (OfficeFormats.Contains(format))
        {
            WithTempDir(dir =>
            {
                var file = Path.Combine(dir, "document" + format);
                File.WriteAllBytes(file, bytes);
                var args = new List<string> { "--headless", "--norestore", "-env:UserInstallation=" + new Uri(Path.Combine(dir, "profile")).AbsoluteUri };
                if (format == ".txt") args.Add("--infilter=Text (encoded):UTF8");
                args.AddRange(new[] { "--convert-to", "pdf", "--outdir", dir, file });
                Run("soffice", args.ToArray());
                Hand(File.ReadAllBytes(Path.Combine(dir, "document.pdf")), pdf);
            });
        }
        else
        {
            throw new NotSupportedException($"Unknown document format {format ?? "(not recognised)"}.");
        }
    }

    /// <summary>
    /// Renders each page whose 0-based index is in pages, in page order, at resolution DPI.
    /// </summary>
    public static void PdfToImage(Stream pdf, Action<System.Drawing.Image> page, ISet<int> pages, int resolution)
    {
        var bytes = ReadAll(pdf);
        WithTempDir(dir =>
        {
            var file = Path.Combine(dir, "document.pdf");
            File.WriteAllBytes(file, bytes);
            using var document = UglyToad.PdfPig.PdfDocument.Open(bytes);
            for (var i = 0; i < document.NumberOfPages; i++)
            {
                if (!pages.Contains(i)) continue;
                var output = Path.Combine(dir, "page" + i);
                Run("pdftoppm", "-png", "-r", resolution.ToString(CultureInfo.InvariantCulture), "-f", (i + 1).ToString(CultureInfo.InvariantCulture), "-l", (i + 1).ToString(CultureInfo.InvariantCulture), "-singlefile", file, output);
                using var stream = new MemoryStream(File.ReadAllBytes(output + ".png"));
                using var image = System.Drawing.Image.FromStream(stream);
                page(image);
            }
        });
    }

    /// <summary>
    /// One page per image, sized to it.
    /// </summary>
    public static void PdfFromImageList(List<byte[]> images, Action<Stream> pdf)
    {
        using var document = new PdfDocument();
        foreach (var bytes in images)
        {
            using var stream = new MemoryStream(bytes);
            using var image = XImage.FromStream(stream);
            var page = document.AddPage();
            page.Width = XUnit.FromPoint(image.PointWidth);
            page.Height = XUnit.FromPoint(image.PointHeight);
            using var graphics = XGraphics.FromPdfPage(page);
            graphics.DrawImage(image, 0, 0, image.PointWidth, image.PointHeight);
        }
        using var result = new MemoryStream();
        document.Save(result, false);
        Hand(result.ToArray(), pdf);
    }

    /// <summary>
    /// Draws the stamp, an image or the first page of a PDF, in the lower right corner of every
    /// page, scaled down to fit the page; the result is written back into pdf.
    /// </summary>
    public static void StampPdf(Stream pdf, Stream stamp)
    {
        var stampBytes = ReadAll(stamp);
        using var stampStream = new MemoryStream(stampBytes);
        using XImage stampImage = stampBytes.Length > 4 && Encoding.ASCII.GetString(stampBytes, 0, 4) == "%PDF" ? XPdfForm.FromStream(stampStream) : XImage.FromStream(stampStream);
        EditPages(pdf, (graphics, page) =>
        {
            var scale = Math.Min(1, Math.Min(page.Width.Point / stampImage.PointWidth, page.Height.Point / stampImage.PointHeight));
            var width = stampImage.PointWidth * scale;
            var height = stampImage.PointHeight * scale;
            graphics.DrawImage(stampImage, page.Width.Point - width, page.Height.Point - height, width, height);
        });
    }

    /// <summary>
    /// Writes the message on a white band at the top of every page; the result is written back
    /// into pdf.
    /// </summary>
    public static void DemoVersionPdf(Stream pdf, string message)
    {
        EditPages(pdf, (graphics, page) =>
        {
            var width = page.Width.Point - 20;
            var measured = graphics.MeasureString(message, new XFont("DejaVu Sans", 10)).Width;
            var font = new XFont("DejaVu Sans", Math.Min(12, 10 * width / measured));
            var band = new XRect(10, 10, width, font.Size * 2);
            graphics.DrawRectangle(XBrushes.White, band);
            graphics.DrawString(message, font, XBrushes.DarkRed, band, XStringFormats.Center);
        });
    }

    /// <summary>
    /// True when the PDF declares PDF/A conformance (pdfaid:part) in its XMP metadata.
    /// </summary>
    public static bool IsPdfaCompliant(Stream pdf)
    {
        using var document = UglyToad.PdfPig.PdfDocument.Open(ReadAll(pdf));
        if (!document.TryGetXmpMetadata(out var xmp)) return false;
        const string pdfaid = "http://www.aiim.org/pdfa/ns/id/";
        var xml = xmp.GetXDocument();
        return xml.Descendants().Any(e => e.Name.NamespaceName == pdfaid && e.Name.LocalName == "part")
            || xml.Descendants().Attributes().Any(a => a.Name.NamespaceName == pdfaid && a.Name.LocalName == "part");
    }

    /// <summary>
    /// Converts through Ghostscript's pdfwrite: PDF/A level b (ZUGFeRD is PDF/A-3), PDF/X, or a
    /// PDF version. PDF/UA needs a tag tree that no tool here writes from an untagged PDF.
    /// </summary>
    public static void PdfToSpecificPdfFormat(Stream pdf, Aspose.Pdf.PdfFormat format, Action<Stream> result)
    {
        var options = format switch
        {
            Aspose.Pdf.PdfFormat.PDF_A_1A or Aspose.Pdf.PdfFormat.PDF_A_1B => new[] { "-dPDFA=1", "-dPDFACompatibilityPolicy=1", "-sColorConversionStrategy=RGB" },
            Aspose.Pdf.PdfFormat.PDF_A_2A or Aspose.Pdf.PdfFormat.PDF_A_2B or Aspose.Pdf.PdfFormat.PDF_A_2U => new[] { "-dPDFA=2", "-dPDFACompatibilityPolicy=1", "-sColorConversionStrategy=RGB" },
            Aspose.Pdf.PdfFormat.PDF_A_3A or Aspose.Pdf.PdfFormat.PDF_A_3B or Aspose.Pdf.PdfFormat.PDF_A_3U or Aspose.Pdf.PdfFormat.ZUGFeRD => new[] { "-dPDFA=3", "-dPDFACompatibilityPolicy=1", "-sColorConversionStrategy=RGB" },
            Aspose.Pdf.PdfFormat.PDF_X_1A or Aspose.Pdf.PdfFormat.PDF_X_1A_2001 or Aspose.Pdf.PdfFormat.PDF_X_3 => new[] { "-dPDFX", "-sColorConversionStrategy=CMYK" },
            Aspose.Pdf.PdfFormat.v_1_3 => new[] { "-dCompatibilityLevel=1.3" },
            Aspose.Pdf.PdfFormat.v_1_4 => new[] { "-dCompatibilityLevel=1.4" },
            Aspose.Pdf.PdfFormat.v_1_5 => new[] { "-dCompatibilityLevel=1.5" },
            Aspose.Pdf.PdfFormat.v_1_6 => new[] { "-dCompatibilityLevel=1.6" },
            Aspose.Pdf.PdfFormat.v_1_7 => new[] { "-dCompatibilityLevel=1.7" },
            _ => throw new NotSupportedException($"{format}: PDF/UA needs a tag tree that no tool here writes from an untagged PDF.")
        };
        var bytes = ReadAll(pdf);
        WithTempDir(dir =>
        {
            var input = Path.Combine(dir, "input.pdf");
            var output = Path.Combine(dir, "output.pdf");
            File.WriteAllBytes(input, bytes);
            Run("gs", new[] { "-dBATCH", "-dNOPAUSE", "-dQUIET", "-dSAFER", "-sDEVICE=pdfwrite" }.Concat(options).Concat(new[] { "-sOutputFile=" + output, input }).ToArray());
            Hand(File.ReadAllBytes(output), result);
        });
    }

    /// <summary>
    /// {"pages": [the text of each page], and the document's metadata}.
    /// </summary>
    public static void PdfToTextAndMetadata(Stream pdf, Action<JSONObject> result)
    {
        using var document = UglyToad.PdfPig.PdfDocument.Open(ReadAll(pdf));
        var pages = new JSONArray();
        foreach (var page in document.GetPages())
        {
            pages.Put(string.Join(" ", page.GetWords().Select(w => w.Text)));
        }
        var info = document.Information;
        result(new JSONObject()
            .Put("pages", pages)
            .Put("pageCount", document.NumberOfPages)
            .Put("version", document.Version.ToString(CultureInfo.InvariantCulture))
            .Put("title", info.Title)
            .Put("author", info.Author)
            .Put("subject", info.Subject)
            .Put("keywords", info.Keywords)
            .Put("creator", info.Creator)
            .Put("producer", info.Producer)
            .Put("creationDate", info.CreationDate)
            .Put("modificationDate", info.ModifiedDate));
    }

    /// <summary>
    /// Reads the input (a PDF, rendered at 300 DPI, or an image of that extension) with Tesseract:
    /// {"pages": [{"ocr-text", "words": [{"text", "left", "top", "width", "height"}]}]}, the boxes
    /// as fractions of the page's width and height.
    /// </summary>
    public static void DoOCR(Stream input, Action<JSONObject> result, string extension, string language)
    {
        var bytes = ReadAll(input);
        var json = new JSONObject().Put("pages", new JSONArray());
        WithTempDir(dir =>
        {
            var file = Path.Combine(dir, "input" + extension);
            File.WriteAllBytes(file, bytes);
            var images = new List<string> { file };
            if (string.Equals(extension, ".pdf", StringComparison.OrdinalIgnoreCase))
            {
                Run("pdftoppm", "-png", "-r", "300", file, Path.Combine(dir, "page"));
                images = Directory.GetFiles(dir, "page*.png").OrderBy(f => f.Length).ThenBy(f => f, StringComparer.Ordinal).ToList();
            }
            foreach (var image in images)
            {
                var output = Path.ChangeExtension(image, null) + "-ocr";
                Run("tesseract", image, output, "-l", language, "txt", "tsv");
                json.GetJSONArray("pages").Put(new JSONObject()
                    .Put("ocr-text", File.ReadAllText(output + ".txt").Trim())
                    .Put("words", OcrWords(File.ReadAllLines(output + ".tsv"))));
            }
        });
        result(json);
    }

    /// <summary>
    /// The words of Tesseract's TSV (level 5 rows), with boxes relative to the page (level 1 row).
    /// </summary>
    private static JSONArray OcrWords(string[] tsv)
    {
        var words = new JSONArray();
        double pageWidth = 1, pageHeight = 1;
        foreach (var line in tsv.Skip(1))
        {
            var cells = line.Split('\t');
            if (cells.Length < 12) continue;
            var box = cells.Skip(6).Take(4).Select(c => double.Parse(c, CultureInfo.InvariantCulture)).ToArray();
            if (cells[0] == "1")
            {
                pageWidth = box[2];
                pageHeight = box[3];
            }
            else if (cells[0] == "5" && !string.IsNullOrWhiteSpace(cells[11]))
            {
                words.Put(new JSONObject()
                    .Put("text", cells[11])
                    .Put("left", box[0] / pageWidth)
                    .Put("top", box[1] / pageHeight)
                    .Put("width", box[2] / pageWidth)
                    .Put("height", box[3] / pageHeight));
            }
        }
        return words;
    }

    /// <summary>
    /// Opens the PDF for changes, draws on every page and writes the result back into the same stream.
    /// </summary>
    private static void EditPages(Stream pdf, Action<XGraphics, PdfPage> draw)
    {
        using var source = new MemoryStream(ReadAll(pdf));
        using var document = PdfReader.Open(source, PdfDocumentOpenMode.Modify);
        foreach (var page in document.Pages)
        {
            using var graphics = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
            draw(graphics, page);
        }
        using var result = new MemoryStream();
        document.Save(result, false);
        pdf.SetLength(0);
        result.Position = 0;
        result.CopyTo(pdf);
        pdf.Position = 0;
    }

    private static byte[] ReadAll(Stream stream)
    {
        stream.Position = 0;
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        stream.Position = 0;
        return copy.ToArray();
    }

    private static void Hand(byte[] bytes, Action<Stream> callback)
    {
        using var stream = new MemoryStream();
        stream.Write(bytes, 0, bytes.Length);
        stream.Position = 0;
        callback(stream);
    }

    private static void WithTempDir(Action<string> work)
    {
        var dir = Path.Combine(Path.GetTempPath(), "documasker-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            work(dir);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    private static void Run(string program, params string[] args)
    {
        var start = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{program} failed ({process.ExitCode}): {stderr}{stdout.Result}");
    }

    /// <summary>
    /// Maps every family that PDFsharp asks for to the DejaVu Sans faces that Debian installs.
    /// </summary>
    private class DejaVuFontResolver : IFontResolver
    {
        private const string FontDir = "/usr/share/fonts/truetype/dejavu";

        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        {
            return new FontResolverInfo(bold ? "DejaVuSans-Bold" : "DejaVuSans");
        }

        public byte[] GetFont(string faceName)
        {
            return File.ReadAllBytes(Path.Combine(FontDir, faceName + ".ttf"));
        }
    }
}
