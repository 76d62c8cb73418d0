using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EnterpriseManagement.Configuration;

namespace obsaLin.ITSMPortal.Helpers.SDK
{
    /// <summary>
    /// Class MPEnumHelpers.
    /// </summary>
    public class MPEnumHelpers
    {
        /// <summary>
        /// Gets the full path.
        /// </summary>
        /// <param name="mpList">The mp list.</param>
        /// <param name="rootEnum">The root enum.</param>
        /// <param name="enumInstance">The enum instance.</param>
        /// <param name="showRootName">if set to <c>true</c> [show root name].</param>
        /// <returns>System.String.</returns>
        public static string GetFullPath(IList<ManagementPackEnumeration> mpList, ManagementPackEnumeration rootEnum,
            ManagementPackEnumeration enumInstance, bool showRootName)
        {
            // The list comes back ordered from the instance up to just below the root. Reversing
            // it puts the top-most ancestor first.
            var tempEnumList = GetEnumListOrderByParent(mpList, rootEnum.Id, enumInstance.Id);
            tempEnumList.Reverse();

            // The root is added only here, because the walk stops before it. With A under root and
            // B under A, the result is "Root\A\B", or "A\B" without the root.
            if (showRootName)
                tempEnumList.Insert(0, rootEnum);

            // An instance missing from mpList gives an empty path, or just the root name.
            return String.Join("\\", tempEnumList.Select(e => e.DisplayName));
        }

        /// <summary>
        /// Gets the enum list order by parent.
        /// </summary>
        /// <param name="mpList">The mp list.</param>
        /// <param name="rootEnumId">The root enum identifier.</param>
        /// <param name="enumInstance">The enum instance.</param>
        /// <returns>List of ManagementPackEnumeration.</returns>
        private static List<ManagementPackEnumeration> GetEnumListOrderByParent(IList<ManagementPackEnumeration> mpList,
            Guid rootEnumId,
            Guid enumInstance)
        {
            List<ManagementPackEnumeration> retVal = new List<ManagementPackEnumeration>();

            var currentEnum = mpList.FirstOrDefault(e => e.Id == enumInstance);

            // An id that is not in mpList ends the walk with whatever has been collected so far.
            if (currentEnum == null)
                return retVal;

            retVal.Add(currentEnum);

            var directParentEnum =
                mpList.FirstOrDefault(e => e.Id == currentEnum.Parent?.Id);

            // The walk also stops at a parent that is missing from mpList, so the path can start
            // below the root. A cycle in the parents would recurse without end.
            if (directParentEnum == null || directParentEnum.Id == rootEnumId)
                return retVal;

            var parentEnums = GetEnumListOrderByParent(mpList, rootEnumId, directParentEnum.Id);
            retVal.AddRange(parentEnums);

            // Return the values
            return retVal;
        }
    }
}
