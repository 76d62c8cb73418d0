/*
 * Loads an object projection for a single object ID. The ID is formatted into the
 * Constants.CriteriaGetObjectById criteria, paired with the type projection and its management
 * group, and read through GetObjectProjectionReader. GetEMOPByEMOId throws ObjectNotFoundException
 * when nothing matches, TryGetEMOPByEMOId returns false instead, and the shorter overload uses
 * ObjectQueryOptions.Default.
 */
using Microsoft.EnterpriseManagement.Configuration;
using System;
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Shared.Helpers;

namespace Microsoft.EnterpriseManagement.Common
{
    public static class IEntityObjectsManagementExtensions
    {
        public static EnterpriseManagementObjectProjection GetEMOPByEMOId(this IEntityObjectsManagement entityObjects, Guid emoId, ManagementPackTypeProjection targetTypeProjection, ObjectQueryOptions queryOptions)
        {
            using (var tr = new Tracer())
            {
                String crit = String.Format(Constants.CriteriaGetObjectById, emoId);
                // The criteria is bound to the projection's own management group, so the query
                // runs against the group the projection comes from.
                ObjectProjectionCriteria oc = new ObjectProjectionCriteria(crit, targetTypeProjection, targetTypeProjection.ManagementGroup);

                tr.WriteTrace(LogTraceLevel.Debug, "TP:\r\n" + targetTypeProjection.Name);
                tr.WriteTrace(LogTraceLevel.Debug, "Criteria:\r\n" + crit);

                var r = entityObjects.GetObjectProjectionReader<EnterpriseManagementObject>(oc, queryOptions);
                if (r.Count == 0)
                {
                    throw new ObjectNotFoundException(typeof(EnterpriseManagementObjectProjection), emoId);
                }

                // Only the first result is returned; any further matches are ignored.
                return r.GetData(0);

            }
        }

        /// <summary>
        /// GetEMOPByEMOId with the default query options.
        /// </summary>
        public static EnterpriseManagementObjectProjection GetEMOPByEMOId(this IEntityObjectsManagement entityObjects, Guid emoId, ManagementPackTypeProjection targetTypeProjection)
        {
            return GetEMOPByEMOId(entityObjects, emoId, targetTypeProjection, ObjectQueryOptions.Default);
        }

        /// <summary>
        /// emop is set to null first, so it is null whenever false is returned. The criteria and
        /// tracing match GetEMOPByEMOId.
        /// </summary>
        public static bool TryGetEMOPByEMOId(this IEntityObjectsManagement entityObjects, Guid emoId, ManagementPackTypeProjection targetTypeProjection, ObjectQueryOptions queryOptions, out EnterpriseManagementObjectProjection emop)
        {
            using (var tr = new Tracer())
            {
                emop = null;
                String crit = String.Format(Constants.CriteriaGetObjectById, emoId);
                ObjectProjectionCriteria oc = new ObjectProjectionCriteria(crit, targetTypeProjection, targetTypeProjection.ManagementGroup);

                tr.WriteTrace(LogTraceLevel.Debug, "TP:\r\n" + targetTypeProjection.Name);
                tr.WriteTrace(LogTraceLevel.Debug, "Criteria:\r\n" + crit);

                var r = entityObjects.GetObjectProjectionReader<EnterpriseManagementObject>(oc, queryOptions);
                if (r.Count == 0)
                {
                    return false;
                }

                emop= r.GetData(0);
                return true;

            }
        }
    }
}
