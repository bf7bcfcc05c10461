/*
 * Holds the outcome of a licence check, and LicenseException carries an error code and HTTP status
 * next to its message.
 */
using System;

namespace EdgeLink {
    /// <summary>Outcome of checking a licence.</summary>
    internal sealed class LicenseInfo {
        public LicStatus Status;
        public DateTime? ValidUntil;   // null = lifetime
        public int DaysLeft;
        public DateTime? TokenExpires;

        public bool Usable { get { return Status == LicStatus.Valid; } }
        /// <summary>
        /// Lifetime needs both a Valid status and a null ValidUntil, so a failed check with no end
        /// date is not lifetime.
        /// </summary>
        public bool Lifetime { get { return Status == LicStatus.Valid && ValidUntil == null; } }

        public string Plan = "", Email = "", Message = "";
    }

    internal sealed class LicenseException : Exception {
        public readonly string Code;
        public readonly int Http;
        public LicenseException(string code, string message, int http) : base(message) {
            Code = code; Http = http;
        }
    }
}
