/*
 * Exception thrown by the license classes for unreadable, expired, wrongly signed or missing
 * licenses, optionally wrapping the cause.
 */
using System;

namespace SYVAZO.License {
    public class LicenseException : Exception {
        public LicenseException(string message)
            : base(message) {
        }

        public LicenseException(string message, Exception innerException)
            : base(message, innerException) {
        }
    }
}
