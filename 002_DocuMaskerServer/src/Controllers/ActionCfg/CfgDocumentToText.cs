/*
 * Settings for text extraction: the OCR language from the query, defaulting to swe, and a helper
 * that returns at most a given number of words.
 */
namespace DocuMasker.Server.Controllers.ActionCfg;

public class CfgDocumentToText : CfgBase
{
    public CfgDocumentToText(IConfiguration configuration, IQueryCollection query) : base(configuration, query)
    { }

    public string Language()
    {
        var result = (string)Query["language"];
        return string.IsNullOrWhiteSpace(result) ? "swe" : result.Trim();
    }
    
    public string[] GetWords(string input, int count = -1, string[] wordDelimiter = null, StringSplitOptions options = StringSplitOptions.RemoveEmptyEntries)
    {
        if (string.IsNullOrEmpty(input)) return new string[] {};

        if (count < 0)
        {
            return input.Split(wordDelimiter, options);
        }
        else
        {
            // Splitting into count+1 pieces leaves the unsplit rest in the last piece, which is
            // then dropped. For example, "a b c d" with count 2 and a null delimiter splits on
            // whitespace into a, b, "c d" and returns a, b.
            var words = input.Split(wordDelimiter, count + 1, options);

            if (words.Length <= count)
            {
                return words;
            }
            else
            {
                Array.Resize(ref words, words.Length - 1);

                return words;
            }
        }
    }
}
