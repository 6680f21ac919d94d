/*
 * Collects the verified licenses for one product name and picks the one that expires last as
 * BestLicense. The constructor does all the work at once through a new LicenseManager, so changes
 * made on disk later are not seen by this instance. IsValid, the assertion methods and LicenseInfo
 * all read that chosen license, and AddLicense installs a license file for the same product.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SYVAZO.License {
    public class ProductLicense {
        protected string _productName;

        public string ProductName {
            get { return _productName; }
        }

        public List<License> ValidLicenses {
            get { return _validLicenes; }
        }

        /// <summary>
        /// The license that is valid and expires last
        /// </summary>
        protected License _bestLicense;

        public License BestLicense {
            get { return _bestLicense; }
        }

        public bool IsValid {
            // BestLicense is only ever a license with an expiry date, so Value is set; the check
            // against now runs again on each read, so IsValid turns false once that date passes.
            get { return (BestLicense != null && BestLicense.LicenseExpires.Value.CompareTo(DateTime.Now) > 0); }
        }

        protected List<License> _validLicenes = new List<License>();

        public ProductLicense(string productName) {
            _productName = productName;

            // Find valid licenses for product
            LicenseManager lm = new LicenseManager();
            _validLicenes = lm.ValidLicenses(productName);

            // Pick the license that expires last
            foreach (var license in _validLicenes) {
                // Licenses with no expiry date are skipped and never become BestLicense. Among
                // dated ones only a strictly later expiry replaces the current pick, so on a tie
                // the first one found is kept.
                if (license.LicenseExpires.HasValue) {
                    if (_bestLicense == null)
                        _bestLicense = license;
                    else {
                        var oldEx = _bestLicense.LicenseExpires.Value;
                        if (oldEx.CompareTo(license.LicenseExpires.Value) < 0)
                            _bestLicense = license;
                    }
                }
            }
        }

        public void AssertHasValidLicense(string message) {
            if (!IsValid)
                throw new LicenseException(message);
        }

        public void AssertHasValidLicense() {
            AssertHasValidLicense(string.Format("Detta program kräver en giltig {0}-licens.", ProductName));
        }


        public void AddLicense(string licesePath, Action<string> cb, string validMsgFormat = "Licensen registreras", string invalidMsgFormat = "Detta är inte en giltig {0}-licens") {
            try {
                // A blank path or a file that does not exist does nothing at all, not even a
                // callback.
                if (!string.IsNullOrWhiteSpace(licesePath) && File.Exists(licesePath)) {
                    License license = new License(licesePath);
                    if (license.IsLicenseFor(ProductName, false)) {
                        if (!string.IsNullOrWhiteSpace(validMsgFormat))
                            cb.Invoke(string.Format(validMsgFormat, ProductName));
                        LicenseManager lm = new LicenseManager();
                        // Saving reloads the new manager's list but does not recompute this
                        // instance's ValidLicenses or BestLicense.
                        lm.SaveLicense(license, true);
                    } else {
                        if (!string.IsNullOrWhiteSpace(invalidMsgFormat))
                            cb.Invoke(string.Format(invalidMsgFormat, ProductName));
                    }
                }
            } catch (Exception) {
                // Any failure, from an unreadable or invalid file to an error while saving, is
                // reported through the invalid message, and the exception itself is not passed on.
                if (!string.IsNullOrWhiteSpace(invalidMsgFormat))
                    cb.Invoke(string.Format(invalidMsgFormat, ProductName));
            }
        }

        public string LicenseInfo(License lic) {
            if (lic == null)
                return "Licens saknas.";
            // A null expiry formats as an empty date, and a missing licensee element makes this
            // call throw LicenseException.
            return string.Format("Licenstyp: {0}, licensierad till: {1} ({2}), giltig till: {3:yyyy-MM-dd}", lic.LicenseType, lic.LicenseeName, lic.LicenseeEmail, lic.LicenseExpires);
        }

        public string LicenseInfo() {
            return LicenseInfo(BestLicense);
        }
    }
}
