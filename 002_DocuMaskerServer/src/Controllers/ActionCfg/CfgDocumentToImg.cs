/*
 * Settings for rendering an uploaded document as page images, read from the DocToImg section and
 * the request query. It adds a URL test and uses the same page-set rules as the image-to-PDF
 * settings.
 */
using System.Text.RegularExpressions;

namespace DocuMasker.Server.Controllers.ActionCfg;

public class CfgDocumentToImg : CfgBase
{
    public int MaxPages { get => Cfg.GetSection("DocToImg").Exists() && Cfg.GetSection("DocToImg")["MaxPages"] != null ? int.Parse(Cfg.GetSection("DocToImg")["MaxPages"]) : 100; }
    /// <summary>
    /// Render resolution, 144 unless configured; the controller passes it with Pages to the
    /// PDF-to-image step.
    /// </summary>
    public int Resolution { get => Cfg.GetSection("DocToImg").Exists() && Cfg.GetSection("DocToImg")["Resolution"] != null ? int.Parse(Cfg.GetSection("DocToImg")["Resolution"]) : 144; }
    /// <summary>
    /// The comparison ignores case, and a missing query value compares unequal, so the flag is
    /// false.
    /// </summary>
    public bool IsPaste { get => String.Compare((string)Query["paste"], "true", true) == 0; }
    public bool IsText { get => String.Compare((string)Query["type"], "txt", true) == 0; }
    
    public CfgDocumentToImg(IConfiguration configuration, IQueryCollection query) : base(configuration, query)
    { }

    public bool IsUrl(string text)
    {
        // The pattern is not anchored, so any text that contains an http or https URL anywhere in
        // it matches.
        return Regex.Match(text, @"https?:\/\/(www\.)?[-a-zA-Z0-9@:%._\+~#=]{1,256}\.[a-zA-Z0-9()]{1,6}\b([-a-zA-Z0-9()@:%_\+.~#?&\/\/=]*)").Success;
    }
    
    public HashSet<int> Pages()
    {
        var result = new HashSet<int>();
        var pages = (string)Query["pages"];

        if (!string.IsNullOrWhiteSpace(pages))
        {
            foreach (var page in pages.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                if (result.Count < MaxPages && int.TryParse(page.Trim(), out var number))
                {
                    result.Add(number);
                }
            }
        }
        else
        {
            for (var i = 0; i < MaxPages; i++)
            {
                result.Add(i);
            }
        }
        
        return result;
    }
}
