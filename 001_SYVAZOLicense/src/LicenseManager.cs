/*
 * Finds license files on disk and keeps those that verify. LoadLicenses scans the per-user folder
 * and then the machine-wide folder for *.lic files, builds a License from each one (which verifies
 * it) and stores it under its full path. Files rejected with LicenseException are deleted.
 * ValidLicenses checks the loaded set again at call time, and SaveLicense writes a verified
 * license into the folder chosen by its type.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SYVAZO.License {
    public class LicenseManager {
        protected const string ManufacturerFolder = @"SYVAZO Software";
        protected const string ApplicationFolder = @"SYVAZO.License";
        /// <summary>
        /// Per-user folder under the roaming application data path; SaveLicense uses it for
        /// SingleUser licenses.
        /// </summary>
        public static string PersonalLicenseDir {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ManufacturerFolder, ApplicationFolder); }
        }

        /// <summary>
        /// Machine-wide folder under the common application data path, used for every license type
        /// other than SingleUser.
        /// </summary>
        public static string CommonLicenseDir {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ManufacturerFolder, ApplicationFolder); }
        }

        protected Dictionary<string, License> _licenses = new Dictionary<string, License>();

        public LicenseManager() {
            LoadLicenses();
        }

        public void LoadLicenses() {
            // Clearing first makes a reload drop entries for files that were removed or replaced
            // since the last scan.
            _licenses.Clear();
            if (Directory.Exists(PersonalLicenseDir)) {
                var di = new DirectoryInfo(PersonalLicenseDir);
                foreach (var fi in di.GetFiles("*.lic")) {
                    try {
                        // Construction checks signature and expiry. Only LicenseException leads to
                        // deletion, and a failed delete is ignored so the scan goes on.
                        _licenses.Add(fi.FullName, new License(fi.FullName));
                    } catch (LicenseException) {
                        // Remove file if invalid
                        try {
                            File.Delete(fi.FullName);
                        } catch (Exception) {
                        }
                    }
                }
            }
            if (Directory.Exists(CommonLicenseDir)) {
                var di = new DirectoryInfo(CommonLicenseDir);
                foreach (var fi in di.GetFiles("*.lic")) {
                    try {
                        _licenses.Add(fi.FullName, new License(fi.FullName));
                    } catch (LicenseException) {
                        // Remove file if invalid
                        try {
                            File.Delete(fi.FullName);
                        } catch (Exception) {
                        }
                    }
                }
            }
        }

        public List<License> ValidLicenses() {
            var validList = new List<License>();
            foreach (var lic in _licenses) {
                // Verifies each license again now, so a license loaded earlier drops out once its
                // expiry date passes.
                if (lic.Value.VerifyLicense())
                    validList.Add(lic.Value);
            }
            return validList;
        }

        public List<License> ValidLicenses(string productName) {
            var validList = new List<License>();
            foreach (var lic in ValidLicenses()) {
                if (lic.IsLicenseFor(productName, false)) {
                    validList.Add(lic);
                }
            }
            return validList;
        }

        public void SaveLicense(License lic, bool reloadLicenses) {
            SaveLicense(lic);
            if (reloadLicenses)
                LoadLicenses();
        }

        public static void SaveLicense(License lic) {
            lic.VerifyLicense(true);
            // Get local path
            string dir = (lic.LicenseType == eLicenseType.SingleUser) ? PersonalLicenseDir : CommonLicenseDir;
            DirectoryInfo di = new DirectoryInfo(dir);
            if (!di.Exists)
                di.Create();
            lic.LicenseDocument.Save(Path.Combine(di.FullName, string.Format("{0}.lic", lic.SerialNumber)));
        }
    }
}
