/*
 * Returns the ComponentCollection of a type projection or of a type projection component, so
 * callers can treat both levels of a projection tree the same way. Any other implementation of the
 * interface raises an ArgumentException.
 */
using Microsoft.EnterpriseManagement.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.EnterpriseManagement
{
    public static class ITypeProjectionComponentExtensions
    {
        public static IList<ManagementPackTypeProjectionComponent> GetComponentCollection(this ITypeProjectionComponent targetTypeProjection)
        {
            IList<ManagementPackTypeProjectionComponent> tpCollection = null;
            //get collection from child object (e.g. TP or TPComponent)
            if (targetTypeProjection is ManagementPackTypeProjectionComponent)
            {
                tpCollection = (targetTypeProjection as ManagementPackTypeProjectionComponent).ComponentCollection;
            }
            else if (targetTypeProjection is ManagementPackTypeProjection)
            {
                tpCollection = (targetTypeProjection as ManagementPackTypeProjection).ComponentCollection;
            }
            else
            {
                // Null also reaches this branch, since both type checks fail for null, so null
                // input throws here.
                throw new ArgumentException(nameof(targetTypeProjection), "Unsupported type: " + (targetTypeProjection == null ? "null" : targetTypeProjection.GetType().Name));
            }

            return tpCollection;
        }
    }
}
