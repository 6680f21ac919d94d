/*
 * Holds the request key names for the activation page and reads the activation code from the query
 * string; a missing parameter converts to null.
 */
using DocuMasker.Server.Utilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System;
using Microsoft.AspNetCore.Http;

namespace DocuMasker.Server.Pages
{
    public partial class ActivateModel : BasePage
    {
        /// <summary>
        /// The query-string key that ActivationCode reads.
        /// </summary>
        public const string KeyActivation = "activation";

        /// <summary>
        /// Same text as the form field name that RegisterModel.OnPost reads.
        /// </summary>
        public const string KeyUserIdentifier = "userIdentifier";

        /// <summary>
        /// the license code is expected on the request parameter
        /// </summary>
        public string ActivationCode { get { return Request.Query[KeyActivation]; } }
    }
}
