using Microsoft.EnterpriseManagement.Configuration;
using System;
using System.Linq;

namespace Microsoft.EnterpriseManagement
{
    public static class TypeProjectionComponentExtensions
    {
        /// <summary>
        /// Extension Method to check if a TypeProjection Component ist Containded in a TypeProjection or TypeProjection Component
        /// </summary>
        /// <param name="comp"></param>
        /// <param name="compToAdd"></param>
        /// <returns></returns>
        public static bool ContainsComponent(this ITypeProjectionComponent comp, ManagementPackTypeProjectionComponent compToAdd)
        {
            // Any other ITypeProjectionComponent, including null, reports false instead of
            // throwing.
            if (comp is ManagementPackTypeProjectionComponent)
            {
                return (comp as ManagementPackTypeProjectionComponent).ComponentCollection.Contains(compToAdd);
            }
            else if (comp is ManagementPackTypeProjection)
            {
                return (comp as ManagementPackTypeProjection).ComponentCollection.Contains(compToAdd);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Extension Method to add a TypeProjection Component to TypeProjection or TypeProjection Component
        /// </summary>
        /// <param name="comp"></param>
        /// <param name="compToAdd"></param>
        /// <returns></returns>
        public static void AddComponent(this ITypeProjectionComponent comp, ManagementPackTypeProjectionComponent compToAdd)
        {
            // Unsupported types and null are ignored silently, unlike GetComponentCollection,
            // which throws. There is no duplicate check, so call ContainsComponent first when a
            // component must appear only once.
            if (comp is ManagementPackTypeProjectionComponent)
            {
                (comp as ManagementPackTypeProjectionComponent).ComponentCollection.Add(compToAdd);
            }
            else if (comp is ManagementPackTypeProjection)
            {
                (comp as ManagementPackTypeProjection).ComponentCollection.Add(compToAdd);
            }
        }
    }
}
