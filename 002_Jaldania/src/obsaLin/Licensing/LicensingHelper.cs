/*
 * Decides whether a product license is valid by loading a separate licensing assembly at run time
 * and reading its license object through reflection, so no compile-time reference to that assembly
 * is needed. CheckAllLicenses tries two fixed product IDs in turn through CheckLicense.
 * CheckLicense returns false whenever the assembly, type, method or result is missing.
 */
namespace obsaLin.Licensing
{
    using System;
    using System.ComponentModel;
    using System.Reflection;
    using Jaldania.Tracing;

    internal class LicensingHelper
    {
        /// <summary>
        /// The out date comes from whichever check ran last: from the first product when it is
        /// valid, otherwise from the second, even if that one is invalid too.
        /// </summary>
        public static bool CheckAllLicenses(out DateTime validExpiratinoDate)
        {
            bool isLicenseSuiteValide = CheckLicense("ITSMPortalSuitev3", out validExpiratinoDate);
            if (!isLicenseSuiteValide)
            {
                return CheckLicense("ITSMPortalEndUserv3", out validExpiratinoDate);
            }

            return isLicenseSuiteValide;
        }

        public static bool CheckLicense(string productId, out DateTime validExpirationDate)
        {
            using (TraceHelper traceHelper = new TraceHelper(true))
            {
                // The out parameter must be set before any return; a default DateTime is
                // DateTime.MinValue, and every false path before the property reads leaves it
                // there.
                validExpirationDate = new DateTime();

                // Check license
                traceHelper.WriteVerbose("Load license info");
                Assembly referenceAssembly = null;
                // Only the load is guarded: a missing assembly is logged and ends at the final
                // return false, while exceptions from the later reflection calls and casts reach
                // the caller.
                try
                {
                    referenceAssembly = Assembly.Load("Jaldania.SCSM.Licensing");
                }
                catch (Exception)
                {
                    traceHelper.WriteInfo("Licensing assembly not found");
                }

                if (referenceAssembly != null)
                {
                    traceHelper.WriteVerbose("Check the license");
                    // throwOnError is false, so a missing type gives null instead of an exception;
                    // ignoreCase is true.
                    Type checkLicenseType = referenceAssembly.GetType("Jaldania.SCSM.Licensing.CheckLicense", false, true);
                    if (checkLicenseType == null)
                    {
                        traceHelper.WriteError("Jaldania.SCSM.Licensing.CheckLicense class not found");
                        return false;
                    }

                    MethodInfo methodeGetLicenseState = checkLicenseType.GetMethod("GetLicenseState", BindingFlags.Static | BindingFlags.Public);
                    if (methodeGetLicenseState == null)
                    {
                        traceHelper.WriteError("GetLicenseState method not found");
                        return false;
                    }

                    var licenseInfo = methodeGetLicenseState.Invoke(null, new object[] { productId });
                    if (licenseInfo == null)
                    {
                        traceHelper.WriteError("licenseInfo object is null");
                        return false;
                    }

                    // Get properties
                    traceHelper.WriteVerbose("Load properties");
                    // Properties are read by name through TypeDescriptor, so the result's type is
                    // never referenced directly; the casts below unbox and need a bool and a
                    // DateTime.
                    PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(licenseInfo);
                    bool isValid = false;

                    // Get property IsValid
                    traceHelper.WriteVerbose("Try to get IsValid property");
                    isValid = (bool)properties["IsValid"].GetValue(licenseInfo);
                    traceHelper.WriteVerbose("IsValid: {0}", isValid);

                    // Get property ValidationDate
                    traceHelper.WriteVerbose("Try to get ExpirationDate property");
                    validExpirationDate = (DateTime)properties["ExpirationDate"].GetValue(licenseInfo);
                    traceHelper.WriteVerbose("ExpirationDate: {0}", validExpirationDate);

                    return isValid;
                }

                return false;
            }
        }
    }
}
