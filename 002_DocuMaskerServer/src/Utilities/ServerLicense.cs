/*
 * Requests a server license from the licensing service. It posts the purchased code with this
 * machine's name and domain as conditions. The returned license is stored only if it is for this
 * server product and its signature verifies. Attempts are limited to one a day per process through
 * a static timestamp, and any failure is absorbed without effect.
 */
using System.Net;
using System.Text;
using SYVAZO.License;
using SYVAZO.ReST;
using SYVAZO.JSON;
using Microsoft.Extensions.Configuration;

namespace DocuMasker.Server.Utilities;

public class ServerLicense
{
    public const string ServerLicenseName = "DocuMasker.Server";
    public const string UserAgent = "DocuMasker.ServerLicense.ReSTClient";
    public const string KeyPurchasedCode = "PurchasedCode";
    public const string KeyConditions = "Conditions";
    public const string KeyMachineName = "MachineName";
    public const string KeyDomainName = "DomainName";
    public const string KeyFileXml = "FileXml";
    /// <summary>
    /// Build date of this server, compared by Authorization.IsValidServerLicense against a
    /// license's FreeUpgradesUntil condition.
    /// </summary>
    public static DateTime Version = new DateTime(2021, 10, 26);
    private static DateTime? LastActivation = null;
    private const string ServiceUrl = "https://licensing.example/Activate";

    public static void Activate(string purchasedCode)
    {
        // The timestamp is set before the request, so a failed attempt still blocks retries for a
        // day. For example, after an attempt at 09:00, calls return at once until 09:00 the next
        // day.
        if (LastActivation.HasValue && LastActivation.Value.CompareTo(DateTime.Now.AddDays(-1)) >= 0)
            return;

        LastActivation = DateTime.Now;

        var json = new JSONObject().Put(KeyPurchasedCode, purchasedCode)
                                   .Put(KeyConditions, new JSONObject()
                                            .Put(KeyMachineName, Environment.MachineName)
                                            .Put(KeyDomainName, Environment.UserDomainName));
        try
        {
            using (var client = new ReSTClient(new CookieContainer(), UserAgent))
            {
                var response = client.UploadString(ServiceUrl, "POST", json.ToString());

                var result = new JSONObject(response);
                // A reply without FileXml, or with a license for another product, leaves the
                // stored licenses unchanged.
                if (!string.IsNullOrEmpty(result.OptString(KeyFileXml)))
                {
                    var lic = new License(Encoding.UTF8.GetBytes(result.GetString(KeyFileXml)));
                    if (lic.IsLicenseFor(ServerLicenseName) && lic.VerifyLicense(false))
                        LicenseManager.SaveLicense(lic);

                }
            }
        }
        catch (Exception)
        {
        }
    }
}
