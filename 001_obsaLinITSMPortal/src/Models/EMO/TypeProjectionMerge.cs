/*
 * Carries merge info sent with a child object under $MergedTypeProjection$ and applies it. When
 * the current projection component lacks the child's alias, CheckForMerge takes the named
 * component from another cached projection and renames it to that alias. It then attaches the
 * component and evicts the root projection's cache entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EnterpriseManagement.Configuration;
using Newtonsoft.Json.Linq;
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Models.SDK;

namespace obsaLin.ITSMPortal.Models.EMO {
    public class TypeProjectionMerge
    {
        public Guid TypeProjectionId { get; set; }

        public Models.EMO.EMRelationshipSeedRole SeedRole { get; set; }

        public string Alias { get; set; }


        /// <summary>
        /// Same key the converter skips while normalizing projection objects.
        /// </summary>
        public const string PropertyName = "$MergedTypeProjection$";

        public static void CheckForMerge(EMObjectUpdatable data, Microsoft.EnterpriseManagement.ITypeProjectionComponent component, string propertyName, ISdkService sdkService) {

            using (new Tracer()) {

                // Nothing happens if the component already exists, or if the merge info is missing
                // or is not a JSON object.
                if (component[propertyName] == null &&
                    data.ContainsKey(PropertyName)
                    && data[PropertyName] is JObject) {

                    var value = (data[PropertyName] as JObject).ToObject<TypeProjectionMerge>();

                    var tp = new ManagementPackTypeProjection(sdkService.EmgCache.MPCache.TypeProjectionCache[value.TypeProjectionId]);
                    // Builds a component from the source projection's component named by Alias;
                    // the rename below makes it answer to the child's property name, so
                    // component[propertyName] finds it afterwards.
                    var comp = new ManagementPackTypeProjectionComponent(tp, tp[value.Alias] as ManagementPackTypeProjectionComponent);
                    comp.Alias = propertyName;


                    if (component is ManagementPackTypeProjectionComponent) {
                        if (!(component as ManagementPackTypeProjectionComponent).ComponentCollection.Contains(comp)) {

                            (component as ManagementPackTypeProjectionComponent).ComponentCollection.Add(comp);
                            // Walks up to the root projection, whose cache entry is evicted
                            // because a component was added somewhere beneath it.
                            var p = component;
                            while (p.Parent != null) {//to be able clear cache for parent tp
                                p = p.Parent;
                            }

                            sdkService.EmgCache.MPCache.TypeProjectionCache.Remove((p as ManagementPackTypeProjection).Id);
                        }
                    } else {
                        if ((component is ManagementPackTypeProjection) &&
                            !(component as ManagementPackTypeProjection).ComponentCollection.Contains(comp)) {
                            (component as ManagementPackTypeProjection).ComponentCollection.Add(comp);
                            // At root level the component itself is the projection, so its own
                            // cache entry is evicted.
                            sdkService.EmgCache.MPCache.TypeProjectionCache.Remove((component as ManagementPackTypeProjection).Id);
                        }
                    }
                }
            }
        }
    }


}
