/*
 * Picks the concrete class of a management object while ignoring extension classes.
 */
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;

namespace Microsoft.EnterpriseManagement.Common
{
    public static class EnterpriseManagementObjectExtensions
    {
        /// <summary>
        /// Takes the first most-derived class that is not an extension. If there is none, it falls
        /// back to the least-derived non-abstract class.
        /// </summary>
        public static ManagementPackClass GetRealNonAbstractClass(this EnterpriseManagementObject emo)
        {
            ManagementPackClass res = emo.GetMostDerivedClasses().Where(cl => !cl.Extension).FirstOrDefault();
            if (res == null)
            {
                res = emo.GetLeastDerivedNonAbstractClass();
            }
            return res;
        }

        /// <summary>
        /// Among non-extension classes, keeps those that no other listed class uses as Base. With A
        /// and B where B.Base is A, B is returned. If there are no classes at all, the exception is
        /// reached.
        /// </summary>
        public static ManagementPackClass GetRealMostDerivedClass(this EnterpriseManagementObject emo)
        {
            var mdc = emo.GetClasses();
            var derived = mdc.Where(cl => !cl.Extension).ToList();
            if (derived.Count == 1)
            {
                return derived.FirstOrDefault();
            }

            derived = derived.Where(cl => !(derived).Any(cl2 => cl2.Base != null && cl2.Base.Id==cl.Id)).ToList();
            if (derived.Count >= 1)
            {
                return derived.FirstOrDefault();
            }

            throw new NotImplementedException(
                $"Unable to get class for emo {emo.DisplayName} with ID {emo.Id}. Classes count: {mdc.Count()}, GetLeastDerivedNonAbstractClass: {emo.GetLeastDerivedNonAbstractClass()?.Name}");
        }
    }
}
