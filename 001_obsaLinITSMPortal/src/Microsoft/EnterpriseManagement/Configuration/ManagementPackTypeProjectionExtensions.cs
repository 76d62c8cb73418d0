/*
 * Merges the child components of one type projection or component into another's
 * ComponentCollection, appending only those the target does not already contain. The target must
 * be a projection or a component or an ArgumentException is thrown. A null merge source makes the
 * call do nothing.
 */
using obsaLin.ITSMPortal.Helpers;
using Microsoft.EnterpriseManagement.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.EnterpriseManagement.Configuration
{
    public static class ManagementPackTypeProjectionExtensions
    {
		public static void MergeTypeProjectionComponents(this ITypeProjectionComponent targetTp, ITypeProjectionComponent mergeTp)
		{
			using (var trc = new Tracer())
			{
				IList<ManagementPackTypeProjectionComponent> targetTpCollection = null;
				IList<ManagementPackTypeProjectionComponent> mergeTpCollection = null;

				//get components from target
				if (targetTp is ManagementPackTypeProjectionComponent)
				{
					targetTpCollection = (targetTp as ManagementPackTypeProjectionComponent).ComponentCollection;
				}
				else if (targetTp is ManagementPackTypeProjection)
				{
					targetTpCollection = (targetTp as ManagementPackTypeProjection).ComponentCollection;
				}
				else
                {
					// The target is checked before the merge source, so a null target throws even
					// when mergeTp is also null.
					throw new ArgumentException(nameof(targetTp), "Unsupported type: " + (targetTp == null ? "null" : targetTp.GetType().Name));
				}

				//get components 
				if (mergeTp is ManagementPackTypeProjectionComponent)
				{
					mergeTpCollection = (mergeTp as ManagementPackTypeProjectionComponent).ComponentCollection;
				}
				else if(mergeTp is ManagementPackTypeProjection)
				{
					mergeTpCollection = (mergeTp as ManagementPackTypeProjection).ComponentCollection;
				}
                else if (mergeTp == null)       //No mergeTp given
                {
                    return;
                }
                else
                {
                    throw new ArgumentException(nameof(mergeTp), "Unsupported type: " + (mergeTp == null ? "null" : mergeTp.GetType().Name));
                }

				// Components that Contains does not find are appended in source order. A duplicate
				// inside the source is added once, because the second Contains check sees the
				// first copy.
				foreach (var newTp in mergeTpCollection)
				{
					if (!targetTpCollection.Contains(newTp))
					{
						targetTpCollection.Add(newTp);
					}
				}
			}
		}
	}
}
