/*
 * Settings for PDF conversion: an optional stamp file path from the DocToPdf section and the
 * target PDF format chosen by the format query value.
 */
using Aspose.Pdf;

namespace DocuMasker.Server.Controllers.ActionCfg;

public class CfgDocumentToPdf : CfgBase
{
    /// <summary>
    /// Path of a file that the controller opens and stamps onto the PDF; null when not configured.
    /// </summary>
    public string Stamp { get => Cfg.GetSection("DocToPdf").Exists() && Cfg.GetSection("DocToPdf")["Stamp"] != null ? Cfg.GetSection("DocToPdf")["Stamp"] : null; }

    public CfgDocumentToPdf(IConfiguration configuration, IQueryCollection query) : base(configuration, query)
    { }

    /// <summary>
    /// Matches the format value against a fixed set of names, ignoring case, so "PDF_A_2B" gives
    /// PDF_A_2B. A missing or unknown value falls back to PDF/A-1b.
    /// </summary>
    public PdfFormat PdfFormat() 
    {
        var format = (string)Query["format"];
        
        return (format ?? "").ToLower() switch
        {
            "pdf_a_1a" => Aspose.Pdf.PdfFormat.PDF_A_1A,
            "pdf_a_1b" => Aspose.Pdf.PdfFormat.PDF_A_1B,
            "pdf_a_2a" => Aspose.Pdf.PdfFormat.PDF_A_2A,
            "pdf_a_2b" => Aspose.Pdf.PdfFormat.PDF_A_2B,
            "pdf_a_2u" => Aspose.Pdf.PdfFormat.PDF_A_2U,
            "pdf_a_3a" => Aspose.Pdf.PdfFormat.PDF_A_3A,
            "pdf_a_3b" => Aspose.Pdf.PdfFormat.PDF_A_3B,
            "pdf_a_3u" => Aspose.Pdf.PdfFormat.PDF_A_3U,
            "pdf_ua_1" => Aspose.Pdf.PdfFormat.PDF_UA_1,
            "pdf_x_1a" => Aspose.Pdf.PdfFormat.PDF_X_1A,
            "pdf_x_1a_2001" => Aspose.Pdf.PdfFormat.PDF_X_1A_2001,
            "pdf_x_3" => Aspose.Pdf.PdfFormat.PDF_X_3,
            "v_1_3" => Aspose.Pdf.PdfFormat.v_1_3,
            "v_1_4" => Aspose.Pdf.PdfFormat.v_1_4,
            "v_1_5" => Aspose.Pdf.PdfFormat.v_1_5,
            "v_1_6" => Aspose.Pdf.PdfFormat.v_1_6,
            "v_1_7" => Aspose.Pdf.PdfFormat.v_1_7,
            "zugferd" => Aspose.Pdf.PdfFormat.ZUGFeRD,
            _ => Aspose.Pdf.PdfFormat.PDF_A_1B
        };
    }
}
