/*
 * Fills an object projection with related objects. MergeProjection loads the same object under a
 * given type projection and merges component definitions with a source component. It then copies
 * the loaded tree into the caller's projection, component by component, through
 * MergeProjectionObjectsRecursive. MergeRelationshipObjects instead walks one relationship from
 * the projection's object, adding each target and then that target's own targets of the same
 * relationship.
 */
using Microsoft.EnterpriseManagement.Configuration;
using System;
using Microsoft.EnterpriseManagement.Common;
using System.IO;
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Shared.Helpers;

namespace Microsoft.EnterpriseManagement.Common
{
    public static class IComposableProjectionExtensions
    {
        public static void MergeProjection(this IComposableProjection emop, ManagementPackTypeProjection tp,
            ITypeProjectionComponent sourceTp)
        {
            if (tp == null)
            {
                throw new ObjectNotFoundException(String.Format("{0}", typeof(ManagementPackTypeProjection)));
            }

            using (Tracer tr = new Tracer(tp))
            {
                if (emop == null)
                    throw new ArgumentNullException(nameof(emop));

                tr.WriteTrace(LogTraceLevel.Debug, "Process using TP {0}", tp.Name);
                // Later component merges act on this newly built projection instead of the
                // instance the caller passed.
                tp = new ManagementPackTypeProjection(tp);

                // The loaded projection must be rooted at the type that tp targets, so an object
                // of another class is rejected before any query runs.
                if (!emop.Object.IsInstanceOf(tp.TargetType))
                {
                    throw new System.Exception("EOMP target type " + emop.Object.GetLeastDerivedNonAbstractClass().Name +
                                               " is not same as type projection target " + tp.TargetType.Name);
                }

                EnterpriseManagementObjectProjection result =
                    tp.ManagementGroup.EntityObjects.GetEMOPByEMOId(emop.Object.Id, tp, ObjectQueryOptions.Default);
                if (result == null)
                {
                    throw new ObjectNotFoundException(
                        $"We not able to find object with id {emop.Object.Id} using type projection {tp.Name}");
                }

                tr.WriteTrace(LogTraceLevel.Debug, "Process object {0}", result.Object.Id);
                // Runs before the loop so that tp.ComponentCollection is read only after the
                // merge.
                ManagementPackTypeProjectionExtensions.MergeTypeProjectionComponents(sourceTp, tp);

                foreach (ManagementPackTypeProjectionComponent comp in tp.ComponentCollection)
                {
                    // Each component is looked up in sourceTp by its alias, so both must use the
                    // same aliases.
                    MergeProjectionObjectsRecursive(emop, result, comp, sourceTp[comp.Alias]);
                }
            }
        }

        /// <summary>
        /// Adds to the target node each object that the loaded projection holds at the component's
        /// endpoint. It then recurses into sub-components with the new node and the loaded one, so
        /// the target mirrors the loaded tree level by level. Recursion ends at components with no
        /// sub-components or no objects.
        /// </summary>
        private static void MergeProjectionObjectsRecursive(IComposableProjection emopTarget,
            IComposableProjection emopSecond, ManagementPackTypeProjectionComponent tpComp, ITypeProjectionComponent sourceTp)
        {
            using (var tr = new Tracer())
            {
                tr.WriteTrace(LogTraceLevel.Info, "Adding component {0}", tpComp.Alias);
                ManagementPackTypeProjectionExtensions.MergeTypeProjectionComponents(tpComp, sourceTp);
                foreach (var comp in emopSecond[tpComp.TargetEndpoint])
                {
                    tr.WriteTrace(LogTraceLevel.Info, "Adding object {0}", comp.Object.Id);
                    IComposableProjection newEMOP = emopTarget.Add(comp.Object, tpComp.TargetEndpoint, ObjectProjectionOptions.None);
                    foreach (ManagementPackTypeProjectionComponent subComp in tpComp.ComponentCollection)
                    {
                        MergeProjectionObjectsRecursive(newEMOP, comp, subComp, sourceTp[subComp.Alias]);
                    }
                }
            }
        }

        /// <summary>
        /// Registers an "Activities" component with a path over the relationship, but only when tp
        /// does not already contain it. It then queries every relationship object whose source is
        /// emop's object.
        /// </summary>
        public static void MergeRelationshipObjects(this IComposableProjection emop, ITypeProjectionComponent tp, ManagementPackRelationship relationship)
        {
            if (tp == null)
            {
                throw new ObjectNotFoundException(String.Format("{0}", typeof(ManagementPackTypeProjection)));
            }

            using (var tr = new Tracer(tp))
            {
                if (emop == null)
                    throw new ArgumentNullException(nameof(emop));

                ManagementPackTypeProjectionComponent newComponent =
                    new ManagementPackTypeProjectionComponent(tp);
                newComponent.Alias = "Activities";
                newComponent.Path = $"$Target/Path[Relationship='{relationship.Id:D}']$";

                if (!tp.ContainsComponent(newComponent))
                {
                    tp.AddComponent(newComponent);
                }

                var relationshipObjects = relationship.ManagementGroup.EntityObjects
                    .GetRelationshipObjects<EnterpriseManagementObject>(
                    new EnterpriseManagementRelationshipObjectGenericCriteria(
                        $"SourceObjectId = '{emop.Object.Id:D}' and RelationshipId='{relationship.Id:D}'"),
                    ObjectQueryOptions.Default);

                foreach (var reltionshipObject in relationshipObjects)
                {
                    var newemop = emop.Add(reltionshipObject.TargetObject, relationship.Target, ObjectProjectionOptions.None);
                    // Recurses on each added target with the new component, so chains of the same
                    // relationship are followed until an object has no outgoing relationship
                    // objects.
                    newemop.MergeRelationshipObjects(newComponent, relationship);
                }
            }

        }
    }
}
