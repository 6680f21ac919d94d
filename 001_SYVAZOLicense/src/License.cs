/*
 * Wraps a product license stored as an XML document in the namespace NsUri and reads its fields
 * through XPath queries that use the prefix p. Every public constructor loads the XML and then
 * calls VerifyLicense(true), so a License built from a document, stream, byte array or file path
 * has passed the expiry and signature checks when it was created. The signature is an uppercase
 * SHA-512 hex string over the salt and the text content of the Data element, and it is compared
 * with the text of the Signature element. Field getters query the document again on every call and
 * turn any failure, such as a missing element, into LicenseException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace SYVAZO.License {
    /// <summary>
    /// XML representation of product licence
    /// </summary>
    public class License {
        /// <summary>
        /// Salt to make hex hash really unique (against the unknown future)
        /// </summary>
        private const string Salt = "SIGNATURE_SALT_PLACEHOLDER";

        // licens elementkonstanter

        /// <summary>
        /// Manufacturer tied to license
        /// </summary>
        public const string DefaultManufacturerName = "SYVAZO Software";
        /// <summary>
        /// Default link to manufacturer
        /// /// </summary>
        public const string DefaultManufacturerWeb = "http://www.vendor.example";
        /// <summary>
        /// Default information about license
        /// </summary>
        public const string DefaultLicenseType = "Single installation";
        /// <summary>
        /// Default additional data about license
        /// </summary>
        public const string DefaultLicenseNote = "Limited to one installation in one physical location";
        /// <summary>
        /// Default information about edition of product
        /// </summary>
        public const string DefaultEditionType = "Professional";

        /// <summary>
        /// Product
        /// </summary>
        public const string NsUri = @"http://r2bsoftware.com/ProductLicense";
        /// <summary>
        /// Position of data
        /// </summary>
        public const string XpathData = @"p:License/p:Data";
        /// <summary>
        /// Position of ManufacturerName in licence
        /// </summary>
        public const string XpathManufacturerName = @"p:License/p:Data/p:Manufacturer/p:Name";
        /// <summary>
        /// Position of ManufacturerWeb in licence
        /// </summary>
        public const string XpathManufacturerWeb = @"p:License/p:Data/p:Manufacturer/p:Web";
        /// <summary>
        /// Position of Licensee Name in licence
        /// </summary>
        public const string XpathLicenseeName = @"p:License/p:Data/p:Licensee/p:Name";
        /// <summary>
        /// Position of Licensee e-mail in licence
        /// </summary>
        public const string XpathLicenseeEmail = @"p:License/p:Data/p:Licensee/p:Email";
        /// <summary>
        /// These paths start from the document node and use the prefix p, which NsMngr binds to
        /// NsUri, so the root element must be License in that namespace for any of them to match.
        /// </summary>
        public const string XpathProducts = @"p:License/p:Data/p:Products";
        public const string XpathProduct = @"p:License/p:Data/p:Products/p:Product";
        public const string XpathConditions = @"p:License/p:Data/p:Conditions";
        public const string XpathFeatures = @"p:License/p:Data/p:Features";
        public const string XpathLicenseType = @"p:License/p:Data/p:LicenseType";
        public const string XpathLicenseNote = @"p:License/p:Data/p:LicenseNote";
        public const string XpathEditionType = @"p:License/p:Data/p:EditionType";
        public const string XpathSerialNumber = @"p:License/p:Data/p:SerialNumber";
        public const string XpathLicenseExpires = @"p:License/p:Data/p:LicenseExpires";
        public const string XpathSignature = @"p:License/p:Signature";

        /// <summary>
        /// Local names of the elements that the XPath constants above address, without the
        /// namespace prefix.
        /// </summary>
        public const string ElementLicense = @"License";
        public const string ElementData = @"Data";
        public const string ElementManufacturer = @"Manufacturer";
        public const string ElementName = @"Name";
        public const string ElementWeb = @"Web";
        public const string ElementLicensee = @"Licensee";
        public const string ElementEmail = @"Email";
        public const string ElementProducts = @"Products";
        public const string ElementProduct = @"Product";
        public const string ElementConditions = @"Conditions";
        public const string ElementFeatures = @"Features";
        public const string ElementLicenseType = @"LicenseType";
        public const string ElementLicenseNote = @"LicenseNote";
        public const string ElementEditionType = @"EditionType";
        public const string ElementSerialNumber = @"SerialNumber";
        public const string ElementLicenseExpires = @"LicenseExpires";
        public const string ElementSignature = "Signature";

        /// <summary>
        /// The parsed license, set by each public constructor before verification and shared by all
        /// getters, which query it anew on each access.
        /// </summary>
        protected XmlDocument _licenseDocument;

        protected XmlNamespaceManager _nsMngr;
        /// <summary>
        /// Created on first use from the document's NameTable, so it needs _licenseDocument to be
        /// set first; under the protected constructor with no document, the null access is rethrown
        /// as LicenseException.
        /// </summary>
        protected XmlNamespaceManager NsMngr {
            get {
                try {
                    if (_nsMngr == null) {
                        _nsMngr = new XmlNamespaceManager(_licenseDocument.NameTable);
                        _nsMngr.AddNamespace("p", NsUri);
                    }
                    return _nsMngr;
                } catch (Exception ex) {
                    throw new LicenseException("The license is not valid.", ex);
                }
            }
        }
        public string ManufacturerName {
            get {
                try {
                    // A missing element makes SelectSingleNode return null, and the resulting
                    // NullReferenceException is rethrown as LicenseException; the other text
                    // getters below follow the same pattern.
                    return _licenseDocument.SelectSingleNode(License.XpathManufacturerName, NsMngr).InnerText;
                } catch (Exception ex) {
                    throw new LicenseException("The license is not valid.", ex);
                }
            }
        }
        public string ManufacturerWeb {
            get {
                try {
                    return _licenseDocument.SelectSingleNode(License.XpathManufacturerWeb, NsMngr).InnerText;
                } catch (Exception ex) {
                    throw new LicenseException("The license is not valid.", ex);
                }
            }
        }
        public string LicenseeName {
            get {
                try {
                    return _licenseDocument.SelectSingleNode(License.XpathLicenseeName, NsMngr).InnerText;
                } catch (Exception ex) {
                    throw new LicenseException("The license is not valid.", ex);
                }
            }
        }
        public string LicenseeEmail {
            get {
                try {
                    return _licenseDocument.SelectSingleNode(License.XpathLicenseeEmail, NsMngr).InnerText;
                } catch (Exception ex) {
                    throw new LicenseException("The license is not valid.", ex);
                }
            }
        }
        public eLicenseType LicenseType {
            get {
                try {
                    // Enum.Parse is case-sensitive here, so the text must be exactly SingleUser or
                    // MultiUser, or a numeric value; any other text ends up as LicenseException.
                    return (eLicenseType)Enum.Parse(typeof(eLicenseType), _licenseDocument.SelectSingleNode(License.XpathLicenseType, NsMngr).InnerText);
                } catch (Exception ex) {
                    throw new LicenseException("The license is not valid.", ex);
                }
            }
        }
        public string LicenseNote {
            get {
                try {
                    return _licenseDocument.SelectSingleNode(License.XpathLicenseNote, NsMngr).InnerText;
                } catch (Exception ex) {
                    throw new LicenseException("The license is not valid.", ex);
                }
            }
        }
        public eEditionType EditionType {
            get {
                try {
                    // Parsed the same way as LicenseType: the text must name an eEditionType
                    // member exactly, for example Professional.
                    return (eEditionType)Enum.Parse(typeof(eEditionType), _licenseDocument.SelectSingleNode(License.XpathEditionType, NsMngr).InnerText);
                } catch (Exception ex) {
                    throw new LicenseException("The license is not valid.", ex);
                }
            }
        }
        public string SerialNumber {
            get {
                try {
                    return _licenseDocument.SelectSingleNode(License.XpathSerialNumber, NsMngr).InnerText;
                } catch (Exception ex) {
                    throw new LicenseException("The license is not valid.", ex);
                }
            }
        }
        public DateTime? LicenseExpires {
            get {
                try {
                    // The expiry element is optional and its absence means no expiry (null); when
                    // present its text must match the sortable "s" pattern yyyy-MM-ddTHH:mm:ss
                    // exactly under the invariant culture, or the getter throws LicenseException.
                    if (_licenseDocument.SelectSingleNode(License.XpathLicenseExpires, NsMngr) != null) {
                        return DateTime.ParseExact(_licenseDocument.SelectSingleNode(License.XpathLicenseExpires, NsMngr).InnerText, "s", CultureInfo.InvariantCulture);
                    } else {
                        return null;
                    }
                } catch (Exception ex) {
                    throw new LicenseException("The license is not valid.", ex);
                }
            }
        }

        /// <summary>
        /// Returns the live document held by this object, so edits made through it change what
        /// later getters and the signature check see.
        /// </summary>
        public XmlDocument LicenseDocument {
            get { return _licenseDocument; }
        }

        /// <summary>
        /// A license with no expiry never counts as expired; otherwise the parsed expiry is
        /// compared with local DateTime.Now.
        /// </summary>
        protected bool HasExpired {
            get {
                if (LicenseExpires.HasValue)
                    return LicenseExpires.Value.CompareTo(DateTime.Now) < 0;
                else
                    return false;
            }
        }

        /// <summary>
        /// Get products covered by this license
        /// </summary>
        public string[] Products {
            get {
                try {
                    List<string> products = new List<string>();
                    // Collects the text of each Product element in document order; when there are
                    // no Product elements the result is an empty array, not null.
                    foreach (XmlNode node in _licenseDocument.SelectNodes(XpathProduct, NsMngr)) {
                        products.Add(node.InnerText);
                    }
                    return products.ToArray();
                } catch (Exception ex) {
                    throw new LicenseException("The license is not valid.", ex);
                }
            }
        }

        /// <summary>
        /// Get conditions for license
        /// </summary>
        public Dictionary<string, string> Conditions {
            get {
                try {
                    Dictionary<string, string> conditions = new Dictionary<string, string>();
                    // Every attribute on every Conditions element becomes one entry keyed by its
                    // local name. A repeated name keeps the last value read, and child elements
                    // are ignored, so <Conditions seats="5"/> gives the single entry seats = 5.
                    foreach (XmlNode node in _licenseDocument.SelectNodes(XpathConditions, NsMngr)) {
                        if (node.Attributes != null) {
                            foreach (XmlAttribute attr in node.Attributes) {
                                conditions[attr.LocalName] = attr.Value;
                            }
                        }
                    }
                    return conditions;
                } catch (Exception ex) {
                    throw new LicenseException("The license is not valid.", ex);
                }
            }
        }

        /// <summary>
        /// Get features that licensee is allowed to use
        /// </summary>
        public Dictionary<string, string> Features {
            get {
                try {
                    Dictionary<string, string> features = new Dictionary<string, string>();
                    // Built the same way as Conditions, from the attributes of Features elements,
                    // with the last duplicate name winning.
                    foreach (XmlNode node in _licenseDocument.SelectNodes(XpathFeatures, NsMngr)) {
                        if (node.Attributes != null) {
                            foreach (XmlAttribute attr in node.Attributes) {
                                features[attr.LocalName] = attr.Value;
                            }
                        }
                    }
                    return features;
                } catch (Exception ex) {
                    throw new LicenseException("The license is not valid.", ex);
                }
            }
        }

        /// <summary>
        /// Create a hash for the provided byte array.
        /// </summary>
        /// <param name="data">A byte array that hash is calculated for</param>
        /// <returns>Hash as a uppercase hex string</returns>
        public static string CalculateSHA512Hash(byte[] data) {
            using (var sha512 = new SHA512CryptoServiceProvider()) {
                // BitConverter yields dash-separated byte pairs, so removing the dashes leaves 128
                // uppercase hex characters for the 64-byte digest.
                return BitConverter.ToString(sha512.ComputeHash(data)).ToUpper().Replace("-", "");
            }
        }

        /// <summary>
        /// Create a hex hash of provided string
        /// </summary>
        public static string CalculateSHA512Hash(string data) {
            // Hashes the UTF-8 bytes of the text, so equal strings always give the same hex
            // result.
            return CalculateSHA512Hash(Encoding.UTF8.GetBytes(data));
        }

        /// <summary>
        /// Calculate a hex hash with a built in salt to ensure it is usable as a signature
        /// </summary>
        protected static string CalcutaleSignature(string data) {
            // The salt and a dash are put in front of the data before hashing, so data "abc" is
            // hashed as Salt followed by "-abc"; the Signature element must hold this result.
            return CalculateSHA512Hash(string.Format("{0}-{1}", Salt, data));
        }

        /// <summary>
        /// Test if a signature matches a specific hash
        /// </summary>
        protected static bool VerifySignature(string data, string signature) {
            // The comparison is ordinal, so the stored signature must match the uppercase hex
            // exactly, and a lowercase copy of the same hash fails.
            return String.CompareOrdinal(signature, CalcutaleSignature(data)) == 0;
        }
        /// <summary>
        /// With throwIfInvalid false it only returns whether the license is unexpired and correctly
        /// signed; with true it first throws for expiry or a bad signature. Any exception,
        /// including those two and a missing Data or Signature element, is rewrapped in a
        /// LicenseException that names the document's BaseURI.
        /// </summary>
        public bool VerifyLicense(bool throwIfInvalid = false) {
            try {
                if (throwIfInvalid) {
                    if (HasExpired)
                        throw new LicenseException(string.Format("The license {0} expired {1}.", _licenseDocument.BaseURI, LicenseExpires.Value.ToShortDateString()));
                    if (!VerifySignature(_licenseDocument.SelectSingleNode(XpathData, NsMngr).InnerText, _licenseDocument.SelectSingleNode(XpathSignature, NsMngr).InnerText))
                        throw new LicenseException(string.Format("The license {0} has an incorrect signature.", _licenseDocument.BaseURI));
                }
                // Valid only when there is no expiry or the expiry lies strictly after now, and
                // the salted hash of the Data element's text content matches the Signature text.
                return (!LicenseExpires.HasValue || LicenseExpires.Value.CompareTo(DateTime.Now) > 0) && (VerifySignature(_licenseDocument.SelectSingleNode(XpathData, NsMngr).InnerText, _licenseDocument.SelectSingleNode(XpathSignature, NsMngr).InnerText));
            } catch (Exception ex) {
                throw new LicenseException(string.Format("The license {0} is not valid.", _licenseDocument.BaseURI), ex);
            }
        }
        /// <summary>
        /// Create licence without loading XML
        /// </summary>
        protected License() {
        }
        /// <summary>
        /// Create license with loaded XML, also verifying it
        /// </summary>
        public License(XmlDocument license) {
            // The caller's document object is kept, not copied, and a failed verification leaves
            // the constructor with LicenseException.
            _licenseDocument = license;
            VerifyLicense(true);
        }
        /// <summary>
        /// Create license from stream that contains XML document, verifing it
        /// </summary>
        public License(Stream xmlDocument) {
            // XmlResolver is set to null before Load so the parser does not resolve external DTDs
            // or entities that the XML refers to.
            _licenseDocument = new XmlDocument {
                XmlResolver = null
            };
            _licenseDocument.Load(xmlDocument);
            VerifyLicense(true);
        }

        /// <summary>
        /// Create license from xml binary stream, verifing it
        /// </summary>
        public License(byte[] xmlDocument) {
            // The document is fully loaded into memory before the stream is disposed, so the
            // stream is not needed after construction.
            using (var stream = new MemoryStream(xmlDocument)) {
                _licenseDocument = new XmlDocument {
                    XmlResolver = null
                };
                _licenseDocument.Load(stream);
                VerifyLicense(true);
            }
        }

        /// <summary>
        /// Create license from xml file, verifing it
        /// </summary>
        public License(string licensePath) {
            // Errors from File.OpenRead or from parsing malformed XML come out as their own
            // exception types; only the verification step produces LicenseException.
            using (var fs = File.OpenRead(licensePath)) {
                _licenseDocument = new XmlDocument {
                    XmlResolver = null
                };
                _licenseDocument.Load(fs);
                VerifyLicense(true);
            }
        }

        /// <summary>
        /// Test if license is applicable for listed product
        /// </summary>
        public bool IsLicenseFor(string productName, bool checkValidity = false) {
            // Names are compared ordinally, so case must match exactly. The first match decides
            // the result, and checkValidity adds a VerifyLicense(false) call.
            foreach (string prod in Products) {
                if (String.CompareOrdinal(prod, productName) == 0)
                    return !checkValidity || VerifyLicense(false);
            }
            return false;
        }
    }
}
