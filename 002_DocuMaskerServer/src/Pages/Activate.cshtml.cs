using DocuMasker.Server.Utilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System;
using Microsoft.AspNetCore.Http;

namespace DocuMasker.Server.Pages
{
    public class ActivateModel : BasePage
    {
        public const string KeyActivation = "activation";

        public const string KeyUserIdentifier = "userIdentifier";

        /// <summary>
        /// the license code is expected on the request parameter
        /// </summary>
        public string ActivationCode { get { return Request.Query[KeyActivation]; } }

        /// <summary/>
        /// <param name="serviceProvider">provides access to service instances</param>
        /// <param name="stringLocalizer">access text string translations from resource files</param>
        /// <param name="logger">a logger instance providing logging services</param>
        /// <param name="configuration">access to the configuration settings for the server instance</param>
        public ActivateModel(IServiceProvider serviceProvider, IStringLocalizer<SharedResources> stringLocalizer,
            Microsoft.Extensions.Logging.ILogger<ActivateModel> logger, IConfiguration configuration)
            : base(serviceProvider, stringLocalizer, logger, configuration)
        {
        }

        public void OnPost()
        {
            var votingResult = false;
            try
            {
                if (!string.IsNullOrWhiteSpace(Request.Query[KeyActivation]))
                {
                    // create a new authorization instance, reactivate the basic license and create the authorization cookie specific for the request user

                    var authorization = new Authorization(Configuration, Request, Response, OperationType.DocuMasker);

                    votingResult = authorization.Activate(Request.Query[KeyActivation], "sv");

                    Logger.LogInformation($"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")} activation {Request.Query[KeyActivation]}");
                }
            }
            catch (Exception e)
            {
                AddErrorMessage(e.Message);
                Logger.LogError($"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")} {e.Message}");
            }
        }
    }
}
