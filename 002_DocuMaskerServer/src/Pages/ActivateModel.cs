/*
 * Razor page handler that completes a license activation from a one-time code in the query string.
 * OnPost sends the code to the catalog service through Authorization.EndActivation. The reply goes
 * through CheckForErrors, which turns any error code into a page message. On success the handler
 * replaces the authorization cookie with the returned token and redirects to the site root. A
 * missing code and service errors are logged, and a thrown exception becomes a page error instead
 * of propagating.
 */
using DocuMasker.Document;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using SYVAZO.JSON;
using DocuMasker.Server.Utilities;

namespace DocuMasker.Server.Pages;

public partial class ActivateModel : BasePage
{
    /// <summary>
    /// Query-string name, separate from Authorization.KeyOneTime, which is the field name in the
    /// JSON sent to the service.
    /// </summary>
    public const string KeyOneTime = "onetime";
    public ActivateModel(IServiceProvider serviceProvider, IStringLocalizer<SharedResources> stringLocalizer, ILogger<ActivateModel> logger, IConfiguration configuration) : 
        base(serviceProvider, stringLocalizer, logger, configuration) { }
    public void OnPost()
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(Request.Query[KeyOneTime]))
            {
                var auth = new Authorization(Configuration, Request, Response, OperationType.DocuMasker);
                var json = CheckForErrors(auth.EndActivation(Request.Query[KeyOneTime]));
                if (!HasError)
                {
                    auth.DeleteAuthorizationCookie();
                    // The lifetime is in minutes, so 525600 = 60 × 24 × 365 keeps the cookie for
                    // one year. The delete before it also resets the token and state before
                    // SetCookie marks the request ClientCookie.
                    auth.SetAuthorizationCookie(json.GetString(Authorization.KeyToken), 525600);
                    Logger.LogInformation(string.Format("{0} {1} onetime={2}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "EndActivation", Request.Query[KeyOneTime]));
                    Response.Redirect("/");
                }
                else
                {
                    Logger.LogError(string.Format("{0} {1} onetime={2}, error={3}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "EndActivation", Request.Query[KeyOneTime], ErrorMessage()));
                }
            }
            else
            {
                Logger.LogInformation(string.Format("{0} {1} onetime missing", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "Activate"));
            }
        }
        catch (Exception ex)
        {
            // Storing the message lets the page show it through ErrorMessage, the same way as
            // service errors.
            AddErrorMessage(ex.Message);
            Logger.LogError(string.Format("{0} {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), ex.Message));
        }
    }
    public void OnGet()
    {
    }
}
