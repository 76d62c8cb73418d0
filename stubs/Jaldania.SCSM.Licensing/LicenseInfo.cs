// Stands in for the licence server's licence information (Jaldania.SCSM.Licensing.LicenseInfo).
// There is no licence server here: every licence is refused, so a LicenseInfo is never valid,
// has no expiration date (DateTime.MinValue) and no owner.
using System;

namespace Jaldania.SCSM.Licensing
{
    public class LicenseInfo
    {
        public bool IsValid { get; private set; }

        public DateTime ExpirationDate { get; private set; }

        public string LicensedTo { get; private set; }

        /// <summary>The state of a product that has no licence.</summary>
        internal static LicenseInfo Refused()
        {
            return new LicenseInfo();
        }
    }
}
