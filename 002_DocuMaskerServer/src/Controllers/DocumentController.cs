/*
 * HTTP endpoints that convert posted documents to page images, from page images back to PDF, to
 * archival PDF, and to plain text or text with metadata. Each action buffers the request body in
 * memory, applies the Aspose license and runs Transform steps that deliver their results through
 * callbacks, so output is captured in locals filled inside those callbacks. Authorization decides
 * whether demo limits apply and records consumption. ToImg returns an Original checksum that
 * FromImg later reads back from its body and verifies before consuming.
 */
using System.Text;
using DocuMasker.Server.Controllers.ActionCfg;
using DocuMasker.Server.Utilities;
using DocuMasker.Document;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using SYVAZO.JSON;

namespace DocuMasker.Server.Controllers;

[Route("[controller]/[action]")]
public class DocumentController : Controller
{
    public const string FeatureDocumentToImage = "DocumentToImage";
    public const string FeatureDocumentFromImage = "DocumentFromImage";

    private readonly IConfiguration Configuration;
    private readonly ILogger<DocumentController> Logger;

    public DocumentController(IConfiguration configuration, ILogger<DocumentController> logger)
    {
        Configuration = configuration;
        Logger = logger;
    }

    /// <summary>
    /// Copies from the stream's current position to its end in 16 KiB chunks, so the caller must
    /// have the stream positioned at the start of the content.
    /// </summary>
    private static byte[] StreamToByteArray(Stream input)
    {
        var buffer = new byte[16 * 1024]; // Fairly arbitrary size
        using var ms = new MemoryStream();
        int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { ms.Write(buffer, 0, read); }
        return ms.ToArray();
    }

    /// <summary>
    /// The upload limit is 1 GiB. The reply is JSON holding the Original checksum of the upload and
    /// a pages array with one base64 PNG entry for each rendered page in the selected set.
    /// </summary>
    [HttpPost]
    [RequestSizeLimit(1073741824)]
    public async Task<IActionResult> ToImg()
    {
        // The body is buffered in a seekable stream because it is read several times: for the
        // checksum, for format detection and for conversion.
        await using var bodyStream = new MemoryStream();
        await Request.Body.CopyToAsync(bodyStream);
        bodyStream.Position = 0;

        var auth = new Authorization(Configuration, Request, Response, OperationType.DocuMasker);
        
        Logger.LogInformation(auth.Message("Document.ToImg"));

        var cfg = new CfgDocumentToImg(Configuration, Request.Query);

        var json = new JSONObject()
            .Put("pages", new JSONArray())
            .Put("Original", auth.OriginalChecksum(bodyStream));
        
        Transform.ApplyAsposeLicense();

        var format = Transform.DetectFileFormat(bodyStream);

        // When detection yields nothing, a pasted body flagged with type=txt is handled as plain
        // text.
        if (string.IsNullOrWhiteSpace(format) && cfg.IsPaste && cfg.IsText)
        {
            format = ".txt";
        }
        
        Transform.FileToPdf(bodyStream, format, delegate(Stream pdfStream)
        {
            Transform.PdfToImage(pdfStream, delegate(System.Drawing.Image img)
            {
                using var s = new MemoryStream();
                img.Save(s, System.Drawing.Imaging.ImageFormat.Png);
                s.Position = 0;
                
                json.GetJSONArray("pages").Put(new JSONObject()
                    .Put("imageType", "data:image/png")
                    .Put("base64Content", Convert.ToBase64String(s.ToArray())));
            }, cfg.Pages(), cfg.Resolution);
        });

        return Ok(json.ToString(false, true));
    }
    
    /// <summary>
    /// The body is JSON with a pages array of data URLs, an optional email object and the Original
    /// checksum from ToImg. The action returns the built PDF and can also mail it.
    /// </summary>
    [HttpPost]
    [RequestSizeLimit(1073741824)]
    public async Task<IActionResult> FromImg()
    {
        await using var bodyStream = new MemoryStream();
        await Request.Body.CopyToAsync(bodyStream);
        bodyStream.Position = 0;

        var pdfBytes = Array.Empty<byte>();

        var cfg = new CfgDocumentFromImg(Configuration, Request.Query);

        var json = new JSONObject(Encoding.UTF8.GetString(bodyStream.ToArray()));

        // Mail delivery needs a valid license, which is checked before any conversion; without one
        // the request ends with 403.
        if (json.OptJSONObject("email") != null && !new Authorization(Configuration, Request, Response, OperationType.DocuMasker).IsValidLicense())
        {
            return StatusCode(StatusCodes.Status403Forbidden, "Sending mail is only available to licensed users.");
        }
        
        Transform.ApplyAsposeLicense();

        var imageList = new List<byte[]>();
        var pages = cfg.Pages();

        // Indexes are zero-based positions in the posted array, and a page is kept only when its
        // index is in the requested page set.
        for (var i = 0; i < json.GetJSONArray("pages").Length; i++)
        {
            if (pages.Contains(i))
            {
                // Keeps the text after the ;base64, marker, so "data:image/png;base64,AAA" gives
                // "AAA". A data URL without the marker throws.
                imageList.Add(
                    Convert.FromBase64String(json.GetJSONArray("pages").GetJSONObject(i).GetString("dataUrl").Split(";base64,")[1])
                );
            }
        }

        Transform.PdfFromImageList(imageList, delegate(Stream pdfStream)
        {
            // The stamp is applied before the demo notice, and both are applied before the bytes
            // are copied out.
            if (!string.IsNullOrWhiteSpace(cfg.Stamp))
            {
                using var stampStream = System.IO.File.OpenRead(cfg.Stamp);
                Transform.StampPdf(pdfStream, stampStream);
            }

            var auth = new Authorization(Configuration, Request, Response, OperationType.DocuMasker);

            if (!auth.IsValidLicense())
            {
                Transform.DemoVersionPdf(pdfStream, cfg.DemoMessage);
            }

            pdfBytes = StreamToByteArray(pdfStream);

            // Any failure in verifying or consuming the Original checksum is ignored, so the PDF
            // is still returned.
            try
            {
                auth.Consume(auth.VerifiedOriginalChecksum(json.OptJSONObject("Original")));
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch (Exception)
            {}

            Logger.LogInformation(auth.Message("Document.FromImg"));
        });
        
        if (json.OptJSONObject("email") != null)
        {
            if (!string.IsNullOrWhiteSpace(json.OptJSONObject("email")?.OptString("to")))
            {
                // The mail is sent synchronously before the response; an SMTP failure propagates,
                // and then no file is returned.
                using var mailStream = new MemoryStream(pdfBytes);
                
                cfg.SendMail(
                    json.OptJSONObject("email")?.OptString("to"),
                    json.OptJSONObject("email")?.OptString("subject"),
                    json.OptJSONObject("email")?.OptString("message"),
                    mailStream,
                    json.OptJSONObject("email")?.OptString("attachmentName") ?? "Document.pdf"
                );
            }
        }

        return File(pdfBytes, "application/pdf");
    }

    /// <summary>
    /// Converts a supported upload to the PDF format chosen by the format query and returns the
    /// bytes.
    /// </summary>
    [HttpPost]
    [RequestSizeLimit(1073741824)]
    public async Task<IActionResult> ToPdf()
    {
        await using var bodyStream = new MemoryStream();
        await Request.Body.CopyToAsync(bodyStream);
        bodyStream.Position = 0;

        // This hash of the raw upload is what consumption records. The stream is rewound
        // afterwards so that conversion starts from the first byte, whatever position hashing
        // left.
        var sha1 = SYVAZO.Hash.SHA1.CalculateHash(bodyStream);
        bodyStream.Position = 0;

        var pdfBytes = Array.Empty<byte>();

        var cfg = new CfgDocumentToPdf(Configuration, Request.Query);

        Transform.ApplyAsposeLicense();
        
        Transform.FileToPdf(bodyStream, null, delegate(Stream tmpStream)
        {
            var auth = new Authorization(Configuration, Request, Response, OperationType.Marshal);

            // Input that is already PDF/A compliant is returned unchanged: it gets no demo notice,
            // no stamp, no format change and no license consumption.
            if (Transform.IsPdfaCompliant(tmpStream))
            {
                pdfBytes = StreamToByteArray(tmpStream);
                Logger.LogInformation(auth.Message("Document.ToPdf - original document returned"));
            }
            else
            {
                // Here the demo notice is added before the stamp, which is the reverse of the
                // order in FromImg.
                if (!auth.IsValidLicense())
                {
                    Transform.DemoVersionPdf(tmpStream, cfg.DemoMessage);
                }
                
                if (!string.IsNullOrWhiteSpace(cfg.Stamp))
                {
                    using var stampStream = System.IO.File.OpenRead(cfg.Stamp);
                    Transform.StampPdf(tmpStream, stampStream);
                }
                
                // Converts to the format chosen by the format query, PDF/A-1b by default.
                // Consumption is recorded with the upload hash once the converted stream is
                // delivered.
                Transform.PdfToSpecificPdfFormat(tmpStream, cfg.PdfFormat(), delegate(Stream pdfStream)
                {
                    pdfBytes = StreamToByteArray(pdfStream);

                    auth.Consume(sha1);
                    
                    Logger.LogInformation(auth.Message("Document.ToPdf"));
                });
            }
        });
        
        return File(pdfBytes, "application/pdf");
    }
    
    /// <summary>
    /// Returns the plain text of all pages joined by single spaces, falling back to OCR when the
    /// document has no extractable text.
    /// </summary>
    [HttpPost]
    [RequestSizeLimit(1073741824)]
    public async Task<IActionResult> ToText()
    {
        await using var bodyStream = new MemoryStream();
        await Request.Body.CopyToAsync(bodyStream);
        bodyStream.Position = 0;

        var documentText = "";
        var cfg = new CfgDocumentToText(Configuration, Request.Query);

        Transform.ApplyAsposeLicense();
        
        Transform.FileToPdf(bodyStream, null, delegate(Stream tmpStream)
        {
            Transform.PdfToTextAndMetadata(tmpStream, delegate(JSONObject vmJson)
            {
                var pages = new List<string>();

                // Each element of the pages array is cast to string, so a non-string entry throws.
                foreach (string text in vmJson.GetJSONArray("pages"))
                {
                    pages.Add(text);
                }

                // OCR runs on the same temporary PDF in the requested language only when every
                // page is blank. OCR pages that lack ocr-text are skipped.
                if (string.IsNullOrWhiteSpace(string.Join("", pages.ToArray())))
                {
                    Transform.DoOCR(tmpStream, delegate(JSONObject ocrJson)
                    {
                        foreach (JSONObject page in ocrJson.GetJSONArray("pages"))
                        {
                            if (page.OptString("ocr-text") != null)
                            {
                                pages.Add(page.GetString("ocr-text"));
                            }
                        }

                    }, ".pdf", cfg.Language());
                }

                documentText = string.Join(" ", pages.ToArray());
            });
        });

        var auth = new Authorization(Configuration, Request, Response, OperationType.Marshal);
        // The license is checked after extraction. Unlicensed callers get at most the first 100
        // words inside the demo notice, so a 250-word text is cut to its first 100 words.
        if (!auth.IsValidLicense())
        {
            documentText = $"This text is extracted using a demo version of DocuMasker. {string.Join(" ", cfg.GetWords(documentText, 100))}. The demo version returns a maximum of 100 words from the original document.";
        }

        Logger.LogInformation(auth.Message("Document.ToText"));

        return Ok(documentText);
    }

    /// <summary>
    /// Unlicensed callers get a 200 response with an explanatory message; this check runs before
    /// the body is read.
    /// </summary>
    [HttpPost]
    [RequestSizeLimit(1073741824)]
    public async Task<IActionResult> ToTextAndMetadata()
    {
        var auth = new Authorization(Configuration, Request, Response, OperationType.Marshal);
        if (!auth.IsValidLicense())
        {
            return Ok("ToTextAndMetadata is only available to licensed users.");
        }

        await using var bodyStream = new MemoryStream();
        await Request.Body.CopyToAsync(bodyStream);
        bodyStream.Position = 0;

        var result = new JSONObject();
        
        var cfg = new CfgDocumentToText(Configuration, Request.Query);

        Transform.ApplyAsposeLicense();
        
        Transform.FileToPdf(bodyStream, null, delegate(Stream tmpStream)
        {
            Transform.PdfToTextAndMetadata(tmpStream, delegate(JSONObject vmJson)
            {
                // The result holds the extracted document JSON under document. It holds OCR output
                // under ocr only when no page had text.
                result.Put("document", vmJson);
                
                var pages = new List<string>();

                foreach (string text in vmJson.GetJSONArray("pages"))
                {
                    pages.Add(text);
                }

                if (string.IsNullOrWhiteSpace(string.Join("", pages.ToArray())))
                {
                    Transform.DoOCR(tmpStream, delegate(JSONObject ocrJson)
                    {
                        result.Put("ocr", ocrJson);
                    }, ".pdf", cfg.Language());
                }
            });
        });
        
        Logger.LogInformation(auth.Message("Document.ToTextAndMetadata"));

        return Ok(result.ToString(false, true));
    }
}
