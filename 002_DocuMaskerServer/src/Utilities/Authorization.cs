/*
 * Decides whether the current request may use the service and talks to a remote catalog service
 * about it. The constructor first checks the locally installed server licenses and, if none
 * passes, tries one activation. It then takes a client token from the authorization cookie or,
 * failing that, a Bearer header, and asks the catalog's Check endpoint about it. The reply is kept
 * as TokenState, and an error in it downgrades the state. Activation, check and consume calls post
 * JSON to URLs from the "Catalog" configuration section and do nothing when that section is
 * absent. Document checksums are signed with the token so a later request can prove it saw the
 * same document under a valid license.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using SYVAZO.License;
using SYVAZO.ReST;
using SYVAZO.Hash;
using SYVAZO.JSON;

namespace DocuMasker.Server.Utilities;

public class Authorization
{
    public const string UserAgent = "DocuMasker.Authorization.ReSTClient";
    public const string KeyOneTime = "OneTime";
    public const string KeyActivationCode = "ActivationCode";
    public const string KeyPurchasedCode = "PurchasedCode";
    public const string KeyUserIdentifier = "UserIdentifier";
    public const string KeyVerificationCode = "Code";
    public const string KeyAuthorization = "Authorization";
    public const string KeyMailLanguage = "MailLanguage";
    public const string KeyError = "Error";
    public const string KeyErrorCode = "Code";
    public const string KeyErrorDetails = "Details";
    public const string KeyToken = "Token";
    public const string KeyBearer = "Bearer";
    public const string RxBearerToken = @"^Bearer\s+(.*)$";
    public const string KeyAuthorizationCookie = "documasker-auth";
    public const string KeyTypeOfOperation = "TypeOfOperation";
    public const string KeyOriginal = "Original";
    public const string KeyOriginalSHA1 = "OriginalSHA1";
    public const string KeyOriginalVerification = "OriginalVerification";
    public const string KeyClientIP = "ClientIP";
    public const string KeyEnabled = "Enabled";
    public const string KeyLicense = "License";

    private readonly IConfigurationSection CfgCatalog;
    private readonly HttpRequest Request;
    private readonly HttpResponse Response;
    private readonly List<License> RawLicenses;
    private string? _token = null;
    public string? ClientIPAddress => Request?.HttpContext?.Connection?.RemoteIpAddress?.ToString();
    public string? Token => _token;
    public LicenseState CurrentLicenseState => _licenseState;
    public OperationType TypeOfOperation => _operationType;
    public JSONObject TokenState => _tokenState;
    private LicenseState _licenseState = LicenseState.ClientNotLicensed;
    private OperationType _operationType = OperationType.Undefined;
    private JSONObject _tokenState = new JSONObject();
    /// <summary>
    /// Mixed into every checksum signature, so changing it makes all earlier signatures fail
    /// verification.
    /// </summary>
    private string VerificationSalt { get; } = "VERIFICATION-SALT-PLACEHOLDER";

    public Authorization(IConfiguration configuration, HttpRequest request, HttpResponse response, OperationType typeOfOperation = OperationType.DocuMasker)
    {
        CfgCatalog = configuration.GetSection("Catalog");
        Request = request;
        Response = response;
        RawLicenses = new LicenseManager().ValidLicenses("DocuMasker.Server");

        // Activation is tried only when no loaded license passes and a License value is
        // configured. ServerLicense itself limits attempts to one a day.
        if (!HasValidServerLicense())
        {
            if (configuration[KeyLicense] != null)
                ServerLicense.Activate(configuration[KeyLicense]);
        }
        if (!HasValidServerLicense())
        {
            _licenseState = LicenseState.ServerNotLicensed;
        }
        else if (!string.IsNullOrWhiteSpace(GetAuthorizationTokenFromCookie()))
        {
            _token = GetAuthorizationTokenFromCookie();
            _licenseState = LicenseState.ClientCookie;
        }
        else if (!string.IsNullOrWhiteSpace(GetAuthorizationTokenFromBearer()))
        {
            _token = GetAuthorizationTokenFromBearer();
            _licenseState = LicenseState.ClientBearer;
        }
        // Only a request with a token causes a catalog round trip. With no Catalog section, Check
        // returns an empty object that has no Error key, so the state stays as it was found.
        if (_licenseState == LicenseState.ClientCookie || _licenseState == LicenseState.ClientBearer)
        {
            _tokenState = Check(typeOfOperation);
            if (TokenState.Has(KeyError)) _licenseState = LicenseState.ClientNotLicensed;
        }
    }
    /// <summary>
    /// Returns true as soon as any license in RawLicenses maps the key to "Enabled", in any letter
    /// case. It returns false for an empty list or an unknown key.
    /// </summary>
    public bool IsFeatureEnabled(string key)
    {
        foreach (var license in RawLicenses)
        {
            if (license.Features.ContainsKey(key) && string.Compare(license.Features[key], KeyEnabled, true) == 0)
                return true;
        }
        return false;
    }
    /// <summary>
    /// A license passes only if its signature verifies and each condition it carries matches.
    /// Machine and domain names are compared ignoring case. Conditions that are absent are not
    /// checked.
    /// </summary>
    public bool IsValidServerLicense(License lic)
    {
        if (!lic.VerifyLicense(false))
            return false;
        if (lic.Conditions.ContainsKey(ServerLicense.KeyMachineName) && string.Compare(Environment.MachineName, lic.Conditions[ServerLicense.KeyMachineName], true) != 0)
            return false;
        if (lic.Conditions.ContainsKey(ServerLicense.KeyDomainName) && string.Compare(Environment.UserDomainName, lic.Conditions[ServerLicense.KeyDomainName], true) != 0)
            return false;
        // Version is this server build's date. A license whose FreeUpgradesUntil date is earlier
        // than that does not cover this build. DateTime.Parse throws on a value it cannot read.
        if (lic.Conditions.ContainsKey("FreeUpgradesUntil") && ServerLicense.Version.CompareTo(DateTime.Parse(lic.Conditions["FreeUpgradesUntil"])) > 0)
            return false;
        return true;
    }
    public bool HasValidServerLicense()
    {
        foreach (var license in RawLicenses)
        {
            if (IsValidServerLicense(license))
                return true;
        }
        return false;
    }
    /// <summary>
    /// A value is a lifetime in minutes. A null lifetime sets the expiry 10 ms ahead, so the
    /// browser drops the cookie almost at once. The token and state in memory change immediately
    /// without a new Check, so TokenState still describes the earlier token.
    /// </summary>
    public void SetCookie(string key, string value, int? expireTime)
    {
        var options = new CookieOptions
        {
            IsEssential = true,
            HttpOnly = true,
            Expires = expireTime.HasValue ? DateTime.Now.AddMinutes(expireTime.Value) : DateTime.Now.AddMilliseconds(10)
        };
        Response.Cookies.Append(key, value, options);
        _token = value;
        _licenseState = LicenseState.ClientCookie;
    }
    public void SetAuthorizationCookie(string value, int? expireTime)
    {
        SetCookie(KeyAuthorizationCookie, value, expireTime);
    }
    public void DeleteAuthorizationCookie()
    {
        Response.Cookies.Delete(KeyAuthorizationCookie);
        _token = null;
        _licenseState = LicenseState.ClientNotLicensed;
    }
    protected string? GetAuthorizationTokenFromCookie()
    {
        return Request.Cookies[KeyAuthorizationCookie];
    }
    /// <summary>
    /// Matches "^Bearer\s+(.*)$" ignoring case, so "bearer abc" yields "abc". It returns an empty
    /// string, not null, when the header is absent or does not match, which is why callers test
    /// with IsNullOrWhiteSpace.
    /// </summary>
    protected string? GetAuthorizationTokenFromBearer()
    {
        if (!string.IsNullOrWhiteSpace(Request.Headers[KeyAuthorization]))
        {
            var match = new Regex(RxBearerToken, RegexOptions.IgnoreCase).Match(Request.Headers[KeyAuthorization]);
            if (match.Success && match.Groups.Count > 1 && match.Groups[1].Success)
                return match.Groups[1].Value;
        }
        return "";
    }
    /// <summary>
    /// Posts an existing activation code and a mail language to the URL configured as
    /// BeginActivation and returns the parsed reply. It returns an empty object when no catalog is
    /// configured.
    /// </summary>
    public JSONObject ReActivate(string activationCode, string mailLanguage = "sv")
    {
        if (!CfgCatalog.Exists())
            return new JSONObject();

        var json = new JSONObject().Put(KeyActivationCode, activationCode)
                                   .Put(KeyMailLanguage, mailLanguage);

        using (var client = new ReSTClient(new CookieContainer(), UserAgent))
        {
            client.SetBearerToken(CfgCatalog["BearerToken"]);
            var result = client.UploadString(string.Format(CfgCatalog["BeginActivation"]), "POST", json.ToString());
            return new JSONObject(result);
        }
    }
    /// <summary>
    /// Starts activation of a purchased code for a user identifier. The reply is returned as parsed
    /// JSON without inspection, so callers run it through BasePage.CheckForErrors.
    /// </summary>
    public JSONObject BeginActivation(string purchasedCode, string userIdentifier, string mailLanguage = "sv")
    {
        if (!CfgCatalog.Exists())
            return new JSONObject();

        var json = new JSONObject().Put(KeyPurchasedCode, purchasedCode)
                                   .Put(KeyUserIdentifier, userIdentifier)
                                   .Put(KeyMailLanguage, mailLanguage);

        using (var client = new ReSTClient(new CookieContainer(), UserAgent))
        {
            client.SetBearerToken(CfgCatalog["BearerToken"]);
            var result = client.UploadString(string.Format(CfgCatalog["BeginActivation"]), "POST", json.ToString());
            return new JSONObject(result);
        }
    }
    /// <summary>
    /// Exchanges the one-time code for a token, which callers read from the reply's Token field.
    /// </summary>
    public JSONObject EndActivation(string oneTime, string mailLanguage = "sv")
    {
        if (!CfgCatalog.Exists())
            return new JSONObject();

        var json = new JSONObject().Put(KeyOneTime, oneTime)
                                   .Put(KeyMailLanguage, mailLanguage);

        using (var client = new ReSTClient(new CookieContainer(), UserAgent))
        {
            client.SetBearerToken(CfgCatalog["BearerToken"]);
            var result = client.UploadString(string.Format(CfgCatalog["EndActivation"]), "POST", json.ToString());
            return new JSONObject(result);
        }
    }
    public JSONObject Check(OperationType typeOfOperation)
    {
        if (!CfgCatalog.Exists())
            return new JSONObject();

        // The operation type is stored before the request so that the parameterless Check and
        // Consume reuse it. With no catalog it stays unchanged.
        _operationType = typeOfOperation;
        var json = new JSONObject().Put(KeyToken, Token)
                                   .Put(KeyTypeOfOperation, typeOfOperation.ToString())
                                   .Put(KeyClientIP, ClientIPAddress);

        using (var client = new ReSTClient(new CookieContainer(), UserAgent))
        {
            client.SetBearerToken(CfgCatalog["BearerToken"]);
            var result = client.UploadString(CfgCatalog["Check"], "POST", json.ToString());
            return new JSONObject(result);
        }
    }
    public JSONObject Check()
    {
        return Check(TypeOfOperation);
    }
    /// <summary>
    /// Reports the use of one document, identified by its SHA-1, against the current token and
    /// client IP. The reply is not read.
    /// </summary>
    public void Consume(OperationType typeOfOperation, string originalSHA1)
    {
        if (!CfgCatalog.Exists())
            return;

        var json = new JSONObject().Put(KeyToken, Token)
                                   .Put(KeyTypeOfOperation, typeOfOperation.ToString())
                                   .Put(KeyOriginalSHA1, originalSHA1)
                                   .Put(KeyClientIP, ClientIPAddress);

        using (var client = new ReSTClient(new CookieContainer(), UserAgent))
        {
            client.SetBearerToken(CfgCatalog["BearerToken"]);
            var result = client.UploadString(CfgCatalog["Consume"], "POST", json.ToString());
        }
    }
    public void Consume(string originalSHA1)
    {
        Consume(TypeOfOperation, originalSHA1);
    }
    /// <summary>
    /// The checks run in order. A server without a license fails. A missing catalog passes. A
    /// catalog error fails. A token mismatch fails. An unlicensed client fails. A cookie client
    /// passes. A bearer client passes only if its license type allows bearer tokens.
    /// </summary>
    public bool IsValidLicense()
    {
        if (CurrentLicenseState == LicenseState.ServerNotLicensed)
            return false;
        if (!CfgCatalog.Exists())
            return true;
        if (TokenState.Has(KeyError))
            return false;
        // The catalog must echo the same token, ignoring case. A reply for another token, or one
        // without a token, fails.
        if (string.Compare(Token, TokenState.OptString(KeyToken), true) != 0)
            return false;
        if (CurrentLicenseState == LicenseState.ClientNotLicensed)
            return false;
        if (CurrentLicenseState == LicenseState.ClientCookie)
            return true;
        return TokenState?.OptJSONObject(KeyLicense)?.OptJSONObject("LicenseType")?.OptBoolean("SupportBearerToken") == true;
    }
    /// <summary>
    /// Builds a log line from the time, the operation, the client IP, and either the catalog error
    /// code or the token.
    /// </summary>
    public string Message(string operation)
    {
        return string.Format("{0} {1} {2} {3}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), operation, ClientIPAddress, TokenState?.OptJSONObject(KeyError)?.OptString(KeyErrorCode) ?? Token ?? "");
    }
    /// <summary>
    /// Hashes "token-salt-checksum" as UTF-8 with SHA-1. For example, token "abc" and checksum "h"
    /// give the hash of "abc-&lt;salt&gt;-h", and a null checksum becomes an empty string.
    /// </summary>
    public string ChecksumSignature(string? checksum)
    {
        var encoding = Encoding.UTF8;
        var message = "{0}-{1}-{2}";
        // Without a valid license a fresh GUID replaces the token, so the signature cannot be
        // reproduced by a later call and verification fails.
        var token = IsValidLicense() ? Token ?? "" : Guid.NewGuid().ToString();
        return SHA1.CalculateHash(encoding.GetBytes(string.Format(message, token, VerificationSalt, checksum ?? "")));
    }
    public bool VerifyChecksumSignature(string checksum, string signature )
    {
        return string.Compare(ChecksumSignature(checksum), signature, true) == 0;
    }
    /// <summary>
    /// Resets the stream position before hashing and again after, so the caller can read the stream
    /// from the start. The stream must therefore be seekable.
    /// </summary>
    public JSONObject OriginalChecksum(Stream original)
    {
        original.Position = 0;
        var sha1 = SHA1.CalculateHash(original);
        original.Position = 0;
        return new JSONObject().Put(KeyOriginalSHA1, sha1).Put(KeyOriginalVerification, ChecksumSignature(sha1));
    }
    public bool VerifyOriginalChecksum(JSONObject json)
    {
        return VerifyChecksumSignature(json?.OptString(KeyOriginalSHA1), json?.OptString(KeyOriginalVerification));
    }
    /// <summary>
    /// Returns the hash only when its signature verifies for the current token, and null otherwise.
    /// </summary>
    public string? VerifiedOriginalChecksum(JSONObject json)
    {
        return VerifyOriginalChecksum(json) ? json.GetString(KeyOriginalSHA1) : null;
    }
}
