/*
 * Base class for the site's Razor page models, holding injected services and a list of error
 * messages. CheckForErrors translates an error code in a catalog reply into a localized message
 * and returns the reply unchanged, so calls can be wrapped inline. HasError and ErrorMessage then
 * report everything collected so far, including messages added through AddErrorMessage.
 */
using DocuMasker.Server;
using System.Net;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SYVAZO.ReST;
using SYVAZO.JSON;

namespace DocuMasker.Server.Utilities;

public abstract class BasePage : PageModel
{
    public IServiceProvider ServiceProvider { get; set; }
    public IStringLocalizer StringLocalizer { get; set; }
    public ILogger<BasePage> Logger { get; set; }
    public IConfiguration Configuration { get; set; }
    /// <summary>
    /// Page models are created per request, so this list starts empty for each request.
    /// </summary>
    protected List<string> _errors = new List<string>();

    protected BasePage(
        IServiceProvider serviceProvider, 
        IStringLocalizer<SharedResources> stringLocalizer, 
        ILogger<BasePage> logger,
        IConfiguration configuration)
    {
        ServiceProvider = serviceProvider;
        StringLocalizer = stringLocalizer;
        Logger = logger;
        Configuration = configuration;
    }
    public string ErrorMessage(string separator = " ")
    {
        return string.Join(separator, _errors.ToArray());
    }
    public bool HasError => _errors.Count > 0;
    /// <summary>
    /// Only replies with an Error object add a message. A reply without one passes through
    /// untouched, and HasError is unchanged.
    /// </summary>
    public JSONObject CheckForErrors(JSONObject json)
    {
        if (json.OptJSONObject(Authorization.KeyError) != null)
        {
            // Known codes get a fixed localized text. Any other code is shown raw with its
            // details, so code X with details Y yields "X Y". A missing code falls to the default
            // branch and yields a space followed by the details.
            switch (json.GetJSONObject(Authorization.KeyError).OptString("Code") ?? "")
            {
                case "LICENSEEXPIRED": _errors.Add(StringLocalizer["Your license has expired."]); break;
                case "MAXACTIVATIONS": _errors.Add(StringLocalizer["You have reached the mamimum number of activations for your license."]); break;
                case "MAXDOCUMENTS": _errors.Add(StringLocalizer["You have reached the mamimum number of documents for your license."]); break;
                case "ACTIVATIONMISMATCH": _errors.Add(StringLocalizer["The activation of your license failed. Please verify that you have supplied the correct activation code."]); break;
                case "INTERNAL": _errors.Add(StringLocalizer["An internal eror has occured."]); break;
                case "LICENSEMISSING": _errors.Add(StringLocalizer["The supplied license is not valid."]); break;
                default: _errors.Add(string.Format("{0} {1}", json.GetJSONObject(Authorization.KeyError).OptString("Code") ?? "", json.GetJSONObject(Authorization.KeyError).OptString("Details") ?? "")); break;
            }
        }
        return json;
    }
    public void AddErrorMessage(string message)
    {
        _errors.Add(message);
    }
}
