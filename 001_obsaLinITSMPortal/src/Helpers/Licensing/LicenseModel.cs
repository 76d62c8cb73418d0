using Jaldania.SCSM.Licensing;
using System;

namespace obsaLin.ITSMPortal.Helpers.Licensing
{
    /// <summary>
    /// Model of protection info with actual state
    /// </summary>
    public class LicenseModel
    {
        /// <summary>
        /// Selects which pair of info and state properties UpdateLicenseInfo writes.
        /// </summary>
        public enum LicenseModeEnum
        {
            Suite,
            EndUser,
            Analyst,
            CheckListActivity,
        }

        /// <summary>
        /// License state enum
        /// </summary>
        public enum LicenseStateEnum
        {
            /// <summary>
            /// Default state for a mode that was never checked, because it is the first enum value.
            /// </summary>
            NotPresent,
            Valid,
            Expired,
            Invalid
        }

        /// <summary>
        /// End user license info
        /// </summary>
        public LicenseInfo EndUserLicenseInfo { get; private set; }

        /// <summary>
        /// Process analyst license info
        /// </summary>
        public LicenseInfo AnalystLicenseInfo { get; private set; }

        /// <summary>
        /// Process suite license info
        /// </summary>
        public LicenseInfo SuiteLicenseInfo { get; private set; }

        /// <summary>
        /// Process check list activties license info
        /// </summary>
        public LicenseInfo CheckListActivityLicenseInfo { get; private set; }

        /// <summary>
        /// End user license state
        /// </summary>
        public LicenseStateEnum EndUserLicenseState { get; private set; }

        /// <summary>
        /// Analyst license state
        /// </summary>
        public LicenseStateEnum AnalystLicenseState { get; private set; }

        /// <summary>
        /// Suite license state
        /// </summary>
        public LicenseStateEnum SuiteLicenseState { get; private set; }

        /// <summary>
        /// Activity license state
        /// </summary>
        public LicenseStateEnum CheckListActivityLicenseState { get; private set; }

        /// <summary>
        /// Update license info depending on mode
        /// </summary>
        /// <param name="licenseInfo">License info</param>
        /// <param name="mode">License mode</param>
        public void UpdateLicenseInfo(LicenseInfo licenseInfo, LicenseModeEnum mode)
        {
            using (var tracer = new Tracer())
            {
                LicenseInfo licInfo = null;

                // The licence info is dereferenced here, so a null argument throws before any
                // state is set.
                tracer.WriteTrace(LogTraceLevel.Info, "Mode: {0}, IsValid: {1}, ExpirationDate: {2}, LicensedTo: {3}", mode, licenseInfo.IsValid, licenseInfo.ExpirationDate, licenseInfo.LicensedTo);

                // default state
                LicenseModel.LicenseStateEnum licState = LicenseStateEnum.NotPresent;

                // check if license is not valid and has no expiration date and no owner (non-licensed mode)
                if (!licenseInfo.IsValid && licenseInfo.ExpirationDate == DateTime.MinValue && String.IsNullOrEmpty(licenseInfo.LicensedTo))
                {
                    licInfo = null;
                    licState = LicenseStateEnum.NotPresent;
                }
                // check if license is not valid, licensed to "any" and has an expiration date
                else if (!licenseInfo.IsValid && licenseInfo.ExpirationDate != DateTime.MinValue && !String.IsNullOrEmpty(licenseInfo.LicensedTo) && licenseInfo.LicensedTo.Equals("any", StringComparison.CurrentCultureIgnoreCase))
                {
                    licInfo = licenseInfo;
                    licState = LicenseStateEnum.Expired;

                }
                else if (licenseInfo.IsValid)
                {
                    licInfo = licenseInfo;
                    licState = LicenseStateEnum.Valid;
                }
                else
                {
                    licInfo = licenseInfo;
                    licState = LicenseStateEnum.Invalid;
                }

                // Modes outside the enum leave every property unchanged, although the trace still
                // reports the computed state.
                switch (mode)
                {
                    case LicenseModeEnum.Suite:
                        SuiteLicenseInfo = licInfo;
                        SuiteLicenseState = licState;
                        break;
                    case LicenseModeEnum.EndUser:
                        EndUserLicenseInfo = licInfo;
                        EndUserLicenseState = licState;
                        break;
                    case LicenseModeEnum.Analyst:
                        AnalystLicenseInfo = licInfo;
                        AnalystLicenseState = licState;
                        break;
                    case LicenseModeEnum.CheckListActivity:
                        CheckListActivityLicenseInfo = licInfo;
                        CheckListActivityLicenseState = licState;
                        break;
                    default:
                        break;
                }

                tracer.WriteTrace(LogTraceLevel.Info, "Mode: {0}, State: {1}", mode, licState);

            }

        }

        /// <summary>
        /// Has valid end user license
        /// </summary>
        public bool HasEndUserLicense
        {
            // Reads IsValid from the stored info rather than the state, so a NotPresent licence
            // always reports false here.
            get { return (EndUserLicenseInfo != null && EndUserLicenseInfo.IsValid); }
        }

        /// <summary>
        /// Has valid analyst license
        /// </summary>
        public bool HasAnalystLicense
        {
            get { return (AnalystLicenseInfo != null) && AnalystLicenseInfo.IsValid; }
        }

        /// <summary>
        /// Has valid suite license
        /// </summary>
        public bool HasSuiteLicense
        {
            get { return (SuiteLicenseInfo != null) && SuiteLicenseInfo.IsValid; }

        }

        /// <summary>
        /// Reflection the protection invalidation for no valid licenses
        /// </summary>
        public bool NoLicense
        {
            // True only when none of analyst, end-user or suite is valid; the checklist activity
            // licence is not considered.
            get { return !HasAnalystLicense && !HasEndUserLicense && !HasSuiteLicense; }
        }

        /// <summary>
        /// Is protected section in free mode (without license)
        /// </summary>
        public bool IsInFreeMode
        {
            get
            {
                // Ignores the analyst licence: a valid analyst licence alone still counts as free
                // mode.
                return (SuiteLicenseState != LicenseStateEnum.Valid) && (EndUserLicenseState != LicenseStateEnum.Valid);
            }
        }
    }
}
