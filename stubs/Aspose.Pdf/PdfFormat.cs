// Stand-in for the Aspose.Pdf package, which NuGet serves only with a paid licence key: it holds
// only the PdfFormat enum that CfgDocumentToPdf names. DocuMasker.Document.Transform does the
// conversions with Ghostscript.
namespace Aspose.Pdf
{
    public enum PdfFormat
    {
        PDF_A_1A,
        PDF_A_1B,
        PDF_A_2A,
        PDF_A_2B,
        PDF_A_2U,
        PDF_A_3A,
        PDF_A_3B,
        PDF_A_3U,
        PDF_UA_1,
        PDF_X_1A,
        PDF_X_1A_2001,
        PDF_X_3,
        v_1_3,
        v_1_4,
        v_1_5,
        v_1_6,
        v_1_7,
        ZUGFeRD
    }
}
