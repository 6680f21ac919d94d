using DocuMasker.Server.Utilities;
using Microsoft.AspNetCore.Mvc.Localization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System;
using System.Net;
using Authorization = DocuMasker.Server.Utilities.Authorization;

namespace DocuMasker.Server.Pages
{
    public class IndexModel : BasePage
    {
        #region private/protected fields
        /// <summary>
        /// true if the server runs under a valid runtime license
        /// </summary>
        protected bool _hasRuntimeLicense = false;

        /// <summary>
        /// true if the server runs under a valid client license
        /// </summary>
        protected bool _hasClientLicense = false;
        #endregion

        #region public properties
        /// <summary>
        /// false in demo mode
        /// </summary>
        public bool HasRuntimeLicense { get { return _hasRuntimeLicense; } }

        /// <summary>
        /// true, if server runs under a valid client license
        /// </summary>
        public bool HasClientLicense { get { return _hasClientLicense; } }

        /// <summary>
        /// indicates if email configuration settings are available
        /// </summary>
        public bool IsMailConfigured { 
            get {
                // Mail counts as configured only when SendMail:Address is a non-empty string;
                // other SendMail keys are not checked.
                return (Configuration.GetSection("SendMail").Exists() && 
                    (Configuration.GetSection("SendMail")["Address"] != null) &&
                    !string.IsNullOrEmpty(Configuration.GetSection("SendMail")["Address"]));
            } }

        public string SendMailSubjectTemplate
        {
            get
            {
                bool isConfigured = (Configuration.GetSection("SendMail").Exists() &&
                    (Configuration.GetSection("SendMail")["SubjectTemplate"] != null));
                // Returns an empty string rather than null when the section or key is missing; a
                // configured empty value passes through unchanged.
                return isConfigured ? Configuration.GetSection("SendMail")["SubjectTemplate"] : "";
            }
        }

        public string SendMailBodyTemplate
        {
            get
            {
                bool isConfigured = (Configuration.GetSection("SendMail").Exists() &&
                    (Configuration.GetSection("SendMail")["BodyTemplate"] != null));
                // Falls back to an empty string in the same way as SendMailSubjectTemplate.
                return isConfigured ? Configuration.GetSection("SendMail")["BodyTemplate"] : "";
            }
        }

        /// <summary>
        /// retrieve a JSON string with the mask patterns used in ocr operations
        /// </summary>
        public string OcrPatterns
        {
            get
            {
                // Returns an empty JSON array when the section or its Pattern list is absent, so
                // the page always gets an array.
                if (Configuration.GetSection("OcrMask").Exists() && Configuration.GetSection("OcrMask").GetSection("Pattern").Exists())
                {
                    var configs = Configuration.GetSection("OcrMask").GetSection("Pattern").Get<string[]>();
                    if (configs.Length > 0)
                        return string.Format("[\"{0}\"]", string.Join("\", \"", configs)).Replace("\\", "\\\\");
                    else
                        return "[]";
                }
                else
                    return "[]";
            }
        }
        #endregion

        /// <summary/>
        /// <param name="serviceProvider">provides access to service instances</param>
        /// <param name="stringLocalizer">access text string translations from resource files</param>
        /// <param name="logger">a logger instance providing logging services</param>
        /// <param name="configuration">access to the configuration settings for the server instance</param>
        public IndexModel(IServiceProvider serviceProvider, IStringLocalizer<SharedResources> stringLocalizer, 
            ILogger<IndexModel> logger, IConfiguration configuration)
            : base(serviceProvider, stringLocalizer, logger, configuration)
        {
        }

        /// <summary>
        /// Before rendering the user visible page available license information is retrieved
        /// </summary>
        public void OnGet()
        {
            try
            {
                var authorization = new Authorization(Configuration, Request, Response, OperationType.DocuMasker);
                _hasClientLicense = authorization.IsValidLicense();
                // This is true for every state except ServerNotLicensed, so it can be true while
                // the client license check above is false.
                _hasRuntimeLicense = authorization.CurrentLicenseState != LicenseState.ServerNotLicensed;
                Logger.LogInformation(authorization.Message("editor"));
            }
            catch (Exception e)
            {
                // Both flags keep their false defaults here, which is demo mode, and the page
                // still renders.
                Logger.LogError($"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")} {e.Message} - running in demo mode.");
            }
        }

        /// <returns>empty if no http or https session data file url request parameter is available</returns>
        public string StartDocument()
        {
            var sessionDataUrl = Request.Query["ssd"];
            // Only absolute http or https URLs in "ssd" are fetched; a missing, blank, relative or
            // other-scheme value yields an empty string.
            if (!string.IsNullOrWhiteSpace(sessionDataUrl) && Uri.TryCreate(sessionDataUrl, UriKind.Absolute, out var sessionDataUri)
                && (sessionDataUri.Scheme == Uri.UriSchemeHttp || sessionDataUri.Scheme == Uri.UriSchemeHttps))
            {
                using (WebClient client = new WebClient())
                {
                    // No proxy, no caching and no default credentials are used for this download.
                    client.Proxy = null;
                    client.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                    client.UseDefaultCredentials = false; 
                    // Base64 keeps binary content intact as a string. A failed download throws out
                    // of this method, since nothing here catches it.
                    return Convert.ToBase64String(client.DownloadData(sessionDataUri));
                }
            }
            else
                return "";
        }
    }

    public class ReactivateModel : BasePage
    {
        public const string KeyActivation = "activation";

        /// <summary>
        /// the license code is expected on the request parameter
        /// </summary>
        public string ActivationCode { get { return Request.Query[KeyActivation]; } }

        /// <summary>
        /// true, if activation links are mailed (multi user license)
        /// </summary>
        public bool MailSent { get; set; }

        /// <summary/>
        /// <param name="serviceProvider">provides access to service instances</param>
        /// <param name="stringLocalizer">access text string translations from resource files</param>
        /// <param name="logger">a logger instance providing logging services</param>
        /// <param name="configuration">access to the configuration settings for the server instance</param>
        public ReactivateModel(IServiceProvider serviceProvider, IStringLocalizer<SharedResources> stringLocalizer,
            ILogger<ActivateModel> logger, IConfiguration configuration)
            : base(serviceProvider, stringLocalizer, logger, configuration)
        {
        }

        public void OnPost()
        {
            try
            {
                // A missing activation parameter is only logged: no error message is added and
                // MailSent stays false.
                if (!string.IsNullOrWhiteSpace(Request.Query[KeyActivation]))
                {  
                    var authorization = new Authorization(Configuration, Request, Response, OperationType.DocuMasker);
                    // CheckForErrors records any reported errors, and HasError below decides
                    // between success and failure.
                    CheckForErrors(authorization.ReActivate(Request.Query[KeyActivation], "sv"));
                    if (!HasError)
                    {
                        Logger.LogInformation($"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")} activation {Request.Query[KeyActivation]}");
                        // Set only when reactivation reported no error; the page relies on it to
                        // show that mail was sent.
                        MailSent = true;
                    }
                    else
                    {
                        Logger.LogError($"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")} activation={Request.Query[KeyActivation]}, error={ErrorMessage(" ")}");
                    }
                }
                else
                    Logger.LogInformation($"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")} activation missing");
            }
            catch (Exception e)
            {
                // Exceptions are shown as page errors instead of propagating.
                AddErrorMessage(e.Message);
                Logger.LogError($"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")} {e.Message}");
            }
        }

        public void OnGet()
        {
        }
    }

    public class RegisterModel : BasePage
    {
        public const string KeyLicense = "license";

        /// <summary>
        /// the license code is expected on the request parameter
        /// </summary>
        public string LicenseCode { get { return Request.Query[KeyLicense]; } }

        /// <summary>
        /// Empty until OnPost assigns it, so a GET renders a blank identifier.
        /// </summary>
        string _userIdentifier = "";

        public string UserIdentifier { get { return _userIdentifier; } }

        /// <summary>
        /// true, if request uses a multi user license
        /// </summary>
        public bool IsMultiUserLicense { get; set; }

        /// <summary/>
        /// <param name="serviceProvider">provides access to service instances</param>
        /// <param name="stringLocalizer">access text string translations from resource files</param>
        /// <param name="logger">a logger instance providing logging services</param>
        /// <param name="configuration">access to the configuration settings for the server instance</param>
        public RegisterModel(IServiceProvider serviceProvider, IStringLocalizer<SharedResources> stringLocalizer,
            ILogger<RegisterModel> logger, IConfiguration configuration)
            : base(serviceProvider, stringLocalizer, logger, configuration)
        {
        }

        public void OnGet()
        {
            var authorization = new Authorization(Configuration, Request, Response, OperationType.DocuMasker);

            // LicenseCode is null when the query parameter is absent, and the log shows "not
            // specified".
            Logger.LogInformation($"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")} Register license={LicenseCode??"not specified"}");
        }

        public void OnPost()
        {
            try
            {
                _userIdentifier = Request.Form["userIdentifier"];

                // Both a license and at least one identifier are required; otherwise nothing is
                // attempted and no error is added.
                if (!string.IsNullOrWhiteSpace(LicenseCode) && !string.IsNullOrWhiteSpace(_userIdentifier))
                {  
                    var authorization = new Authorization(Configuration, Request, Response, OperationType.DocuMasker);

                    // Identifiers are separated by ';' and trimmed, so "a@x; b@y;;" yields "a@x"
                    // and "b@y"; empty entries are skipped.
                    foreach (var ui in _userIdentifier.Split(';', StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Each identifier gets its own try, so one failure does not stop the
                        // remaining ones, and error messages accumulate.
                        try
                        {
                            CheckForErrors(authorization.BeginActivation(LicenseCode, ui.Trim(), "sv"));
                            Logger.LogInformation($"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")} BeginActivation license={LicenseCode}, userIdentifier={ui.Trim()}");
                        }
                        catch (Exception e)
                        {
                            AddErrorMessage(e.Message);
                            Logger.LogInformation($"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")} BeginActivation license={LicenseCode}, userIdentifier={ui.Trim()}, error={e.Message}");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError($"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")} {e.Message}");
                AddErrorMessage(e.Message);
            }
        }
    }

    public class SignOutModel : BasePage
    {
        /// <summary/>
        /// <param name="serviceProvider">provides access to service instances</param>
        /// <param name="stringLocalizer">access text string translations from resource files</param>
        /// <param name="logger">a logger instance providing logging services</param>
        /// <param name="configuration">access to the configuration settings for the server instance</param>
        public SignOutModel(IServiceProvider serviceProvider, IStringLocalizer<SharedResources> stringLocalizer,
            ILogger<IndexModel> logger, IConfiguration configuration)
            : base(serviceProvider, stringLocalizer, logger, configuration)
        {
        }

        /// <summary>
        /// deletes the license identity cookie and redirects to /index
        /// </summary>
        public void OnGet()
        {
            try
            {
                var authorization = new Authorization(Configuration, Request, Response, OperationType.DocuMasker);

                // The cookie deletion travels on the same response as the redirect below.
                authorization.DeleteAuthorizationCookie();

                Logger.LogInformation(authorization.Message("signout"));

                Response.Redirect("/");
            }
            catch (Exception e)
            {
                // On failure no redirect is issued and the exception is only logged.
                Logger.LogError($"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")} {e.Message} - running in demo mode.");
            }
        }
    }
}
