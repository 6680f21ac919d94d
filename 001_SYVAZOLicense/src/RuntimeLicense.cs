/*
 * Holds one process-wide ProductLicense and rebuilds it on demand. IsLicensed and
 * LicenseInfo(string) replace the cached instance when there is none, when the requested product
 * name differs (ignoring case), or when the cached one is no longer valid. Each rebuild rescans
 * the license folders. AssertHasValidLicense turns a failed check into LicenseException, and
 * AddLicense installs a license file without changing the cache.
 */
using System;
using System.IO;

namespace SYVAZO.License {

    public class RuntimeLicense {
        protected static ProductLicense _currentLicense;

        public static ProductLicense CurrentLicense {
            get { return _currentLicense; }
        }

        public static bool IsLicensed(string productName) {
            // Both lookups lock the same interned string literal, so checking and replacing
            // _currentLicense happen under one shared lock.
            lock ("license") {
                // An invalid cached license is rebuilt on every call, so each failed check rescans
                // the disk, which also lets a newly added license be found.
                if (_currentLicense == null || string.Compare(_currentLicense.ProductName, productName, true) != 0 || !_currentLicense.IsValid) {
                    _currentLicense = new ProductLicense(productName);
                }
                return _currentLicense != null && _currentLicense.IsValid;
            }
        }

        public static void AssertHasValidLicense(string productName, string message) {
            if (!IsLicensed(productName))
                throw new LicenseException(message);
        }

        public static void AssertHasValidLicense(string productName) {
            AssertHasValidLicense(productName, string.Format("Denna programvara kräver en giltig {0}-licens.", productName));
        }

        public static string LicenseInfo(License lic) {
            if (lic == null)
                return "Licens saknas.";
            return string.Format("Licenstyp: {0}, licensierad till: {1} ({2}), giltig till: {3:yyyy-MM-dd}", lic.LicenseType, lic.LicenseeName, lic.LicenseeEmail, lic.LicenseExpires);
        }

        public static string LicenseInfo(string productName) {
            lock ("license") {
                if (_currentLicense == null || string.Compare(_currentLicense.ProductName, productName, true) != 0 || !_currentLicense.IsValid) {
                    _currentLicense = new ProductLicense(productName);
                }
                return LicenseInfo(_currentLicense?.BestLicense);
            }
        }

        public static void AddLicense(string productName, string licesePath, Action<string> cb, string validMsgFormat = "Licensen registreras", string invalidMsgFormat = "Detta är inte en giltig {0}-licens") {
            try {
                // A blank or missing path ends up as the callback's invalid message, because the
                // exception thrown here is caught below.
                if (string.IsNullOrWhiteSpace(licesePath) || !File.Exists(licesePath)) {
                    throw new LicenseException("Du måste ange sökvägen till en licensfil.");
                }
                License license = new License(licesePath);
                if (license.IsLicenseFor(productName, false)) {
                    if (!string.IsNullOrWhiteSpace(validMsgFormat))
                        cb.Invoke(string.Format(validMsgFormat, productName));
                    LicenseManager lm = new LicenseManager();
                    // The cached _currentLicense is left as it is; the next IsLicensed call
                    // rebuilds it only if it is invalid or belongs to another product.
                    lm.SaveLicense(license, true);
                } else {
                    if (!string.IsNullOrWhiteSpace(invalidMsgFormat))
                        cb.Invoke(string.Format(invalidMsgFormat, productName));
                }
            } catch (Exception) {
                if (!string.IsNullOrWhiteSpace(invalidMsgFormat))
                    cb.Invoke(string.Format(invalidMsgFormat, productName));
            }
        }
    }
}
