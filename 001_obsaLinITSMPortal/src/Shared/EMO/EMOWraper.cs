/*
 * Turns Service Manager objects and type projections into EMObject dictionaries of EMObjectData
 * entries. To wrap a projection, the code wraps its seed object, tags it with the type projection
 * and then walks the projection's component tree recursively. Each related object is nested under
 * its component alias as a single object, null or list, depending on the endpoint's maximum
 * cardinality. Each object is flattened into keys for its class, its IsNew flag, a set of
 * reflected generic properties and its class properties. lightMode drops metadata fields, and
 * returnStream decides whether most binary values are kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web;
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Models.SDK;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;

namespace obsaLin.ITSMPortal.Shared.EMO
{
    public class EMOWraper
    {
        private bool returnStream;
        private bool lightMode;
        /// <summary>
        /// Shared by every instance and filled once by the static constructor with the generic
        /// properties whose names are not in the ignore list below.
        /// </summary>
        private static IList<GenericProperty> genericProperties = null;
        /// <summary>
        /// Names removed from genericProperties in the static constructor and checked again in
        /// WrapObject when lightMode is set.
        /// </summary>
        private static IList<string> genericPropertiesNameToIgnore = new List<string>() { "Path", "Name", "FullName", "LastModifiedBy" };
        private Dictionary<Guid, IList<ManagementPackProperty>> bufferedClassWithProperties = new Dictionary<Guid, IList<ManagementPackProperty>>();
        /// <summary>
        /// Localized labels keyed by generic property name; WrapObject indexes this directly, so
        /// each generic property it emits needs an entry here or the lookup throws
        /// KeyNotFoundException.
        /// </summary>
        private Dictionary<string, string> genericDisplayNames = new Dictionary<string, string>();
        private ISdkService _sdkService;

        static EMOWraper()
        {
            genericProperties = null;
            // Runs once before any instance exists, so every wrapper iterates the same filtered
            // list.
            genericProperties = GenericProperty.GetGenericProperties().Where(p => !genericPropertiesNameToIgnore.Contains(p.PropertyName)).ToList();
        }

        /// <summary>
        /// lightMode nulls name, description, enum ids, max length and access rights in the emitted
        /// entries; returnStream decides whether binary properties outside the known content fields
        /// keep their value.
        /// </summary>
        public EMOWraper(ISdkService sdkService, System.Globalization.CultureInfo uiCulture, bool returnStream, bool lightMode)
        {
            _sdkService = sdkService;
            this.returnStream = returnStream;
            this.lightMode = lightMode;
            // Labels are resolved for uiCulture here, so one wrapper instance produces labels in a
            // single language.
            genericDisplayNames.Add("DisplayName", (string)HttpContext.GetGlobalResourceObject("Resource", "GenericDisplayName", uiCulture));
            genericDisplayNames.Add("FullName", (string)HttpContext.GetGlobalResourceObject("Resource", "GenericFullName", uiCulture));
            genericDisplayNames.Add("Id", (string)HttpContext.GetGlobalResourceObject("Resource", "GenericId", uiCulture));
            genericDisplayNames.Add("LastModified", (string)HttpContext.GetGlobalResourceObject("Resource", "GenericLastModified", uiCulture));
            genericDisplayNames.Add("LastModifiedBy", (string)HttpContext.GetGlobalResourceObject("Resource", "GenericLastModifiedBy", uiCulture));
            genericDisplayNames.Add("Name", (string)HttpContext.GetGlobalResourceObject("Resource", "GenericName", uiCulture));
            genericDisplayNames.Add("Path", (string)HttpContext.GetGlobalResourceObject("Resource", "GenericPath", uiCulture));
            genericDisplayNames.Add("TimeAdded", (string)HttpContext.GetGlobalResourceObject("Resource", "GenericTimeAdded", uiCulture));
        }

        #region Read

        /// <summary>
        /// Enumerates the reader once and wraps each object in order; a null item becomes a null
        /// entry in the result.
        /// </summary>
        public List<EMObject> WrapEmoReader(IEnumerable<EnterpriseManagementObject> reader)
        {
            using (new Tracer())
            {
                var result = new List<EMObject>();
                foreach (var emo in reader)
                {
                    result.Add(WrapObject(emo));
                }

                return result;
            }
        }

        /// <summary>
        /// Every projection in the reader is wrapped against the same typeProjection, whose
        /// component tree drives the nesting of each result.
        /// </summary>
        public List<EMObject> WrapEmopReader(IEnumerable<EnterpriseManagementObjectProjection> reader, ManagementPackTypeProjection typeProjection)
        {
            using (new Tracer())
            {
                var result = new List<EMObject>();
                foreach (var emop in reader)
                {
                    var emoEmObject = WrapObject(emop, typeProjection);
                    result.Add(emoEmObject);
                }

                return result;
            }
        }

        /// <summary>
        /// Recursive step: for each component definition, fetches the related objects from the
        /// projection node, wraps them, descends into that component's own sub-components and then
        /// stores the result under the alias. anyParentIsNew carries newness down the tree, so a
        /// child's recursion gets true when the child, its parent or any ancestor is new.
        /// </summary>
        private void WrapProjectionComponent(IComposableProjection managementObject, EMObject curEMObject, IList<ManagementPackTypeProjectionComponent> componentCollection, bool anyParentIsNew)
        {
            using (var tracer = new Tracer())
            {
                foreach (var tpc in componentCollection)
                {
                    tracer.WriteTrace(LogTraceLevel.Debug, "Wrap component {0}", tpc.Alias);
                    try
                    {
                        IList<IComposableProjection> listComponent = null;
                        // Without a target constraint all objects on the endpoint are returned;
                        // with one, only those matching the constraining class.
                        if (tpc.TargetConstraint == null)
                        {
                            listComponent = managementObject[tpc.TargetEndpoint];
                        }
                        else
                        {
                            listComponent = managementObject[tpc.TargetEndpoint, tpc.TargetConstraint];
                        }

                        tracer.WriteTrace(LogTraceLevel.Debug, "Object count for component: {0}", listComponent?.Count);

                        tracer.WriteTrace(LogTraceLevel.Debug, "Component's MaxCardinality: {0}", tpc.TargetEndpoint.MaxCardinality);

                        // An endpoint with a maximum cardinality of one yields a single EMObject
                        // or null under the alias; any other cardinality yields a list, empty when
                        // nothing is related.
                        if (tpc.TargetEndpoint.MaxCardinality == 1)
                        {
                            if (listComponent != null && listComponent.Count > 0)
                            {
                                // Only the first related object is wrapped here; further entries
                                // are ignored.
                                var emoEmObjectChild = WrapObject(listComponent[0].Object);

                                // The IsDirty key depends only on the ancestors' newness passed
                                // in, not on the child's own IsNew.
                                if (anyParentIsNew)
                                    emoEmObjectChild.Add("IsDirty", true);

                                emoEmObjectChild.Add("$ComponentPath$", ComponentPath(tpc));

                                WrapProjectionComponent(listComponent[0], emoEmObjectChild, tpc.ComponentCollection, ((EnterpriseManagementObjectBaseWithProperties)listComponent[0].Object).IsNew || curEMObject.IsNew || anyParentIsNew);

                                // An alias already present is not overwritten, so the first
                                // component with a given alias wins.
                                if (!curEMObject.ContainsKey(tpc.Alias))
                                {
                                    curEMObject.Add(tpc.Alias, emoEmObjectChild);
                                }
                            }
                            else if (!curEMObject.ContainsKey(tpc.Alias))
                            {
                                curEMObject.Add(tpc.Alias, null);
                            }
                        }
                        else
                        {
                            var emoLstEmObject = new List<EMObject>();
                            if (listComponent != null && listComponent.Count > 0)
                            {
                                foreach (var emoChild in listComponent)
                                {
                                    var emoEmObjectChild = WrapObject(emoChild.Object);

                                    emoEmObjectChild.Add("$ComponentPath$", ComponentPath(tpc));

                                    WrapProjectionComponent(emoChild, emoEmObjectChild, tpc.ComponentCollection, ((EnterpriseManagementObjectBaseWithProperties)emoChild.Object).IsNew || curEMObject.IsNew || anyParentIsNew);

                                    emoLstEmObject.Add(emoEmObjectChild);
                                }
                            }

                            // The list is stored even when empty, so the alias key exists for
                            // every multi-valued component.
                            if (!curEMObject.ContainsKey(tpc.Alias))
                            {
                                curEMObject.Add(tpc.Alias, emoLstEmObject);
                            }
                        }


                    }
                    catch (Exception ex)
                    {
                        // Because each recursion level wraps failures, an error deep in the tree
                        // surfaces as a chain of exceptions naming each alias from the outermost
                        // component down to the failing one.
                        throw new Exception($"Unable to process projection component with alias '{tpc.Alias}'", ex);
                    }
                }
            }
        }

        /// <summary>
        /// The relationship id comes from the parent element of the target endpoint, and
        /// TargetConstraint is null when there is no constraint. SeedRole is Target only when the
        /// component path text contains SeedRole='Target', otherwise Source.
        /// </summary>
        static public Dictionary<string, string> ComponentPath(ManagementPackTypeProjectionComponent projComp)
        {
            var result = new Dictionary<string, string>
            {
                { "Relationship", ((ManagementPackSubElement)projComp.TargetEndpoint).ParentElement.Id.ToString() },
                { "TargetConstraint", projComp.TargetConstraint?.Id.ToString() },

                { "SeedRole", projComp.Path.Contains("SeedRole='Target'") ? "Target" : "Source" }
            };
            return result;
        }

        public EMObject WrapObject(EnterpriseManagementObjectProjection emop, ManagementPackTypeProjection typeProjection)
        {
            // The seed becomes the root EMObject, and component wrapping starts with the seed's
            // own IsNew as anyParentIsNew.
            var mainEmObject = WrapObject(emop.Object);
            mainEmObject.Add("$TypeProjection$", typeProjection.ToEmoObjectData());

            this.WrapProjectionComponent(emop, mainEmObject, typeProjection.ComponentCollection, emop.Object.IsNew);
            return mainEmObject;
        }

        // Create EMObject from Extension Emo
        public EMObject WrapObject(EnterpriseManagementObject emo)
        {
            using (var tracer = new Tracer())
            {
                // Null input gives null rather than an empty EMObject.
                if (emo == null)
                {
                    return null;
                }

                EMObject emoEmObject = new EMObject();
                // The real most derived class is used, so $Class$ describes the object's concrete
                // type.
                ManagementPackClass cls = emo.GetRealMostDerivedClass();
                IList<ManagementPackProperty> lstProperties = emo.GetProperties();

                emoEmObject.Add("$Class$", cls.ToEmoObjectData());
                // Dollar-wrapped keys keep metadata apart from class properties, which are stored
                // under their plain names below.
                emoEmObject.Add("$IsNew$", new EMObjectData { DisplayName = "", Value = emo.IsNew, Name = lightMode ? null : "$IsNew$", EnumId = null, Type = typeof(bool).Name, AccessRights = lightMode ? null : EnterpriseManagementObjectAccessRights.None.ToString() });
                
                foreach (GenericProperty ptyGeneric in genericProperties)
                {
                    if (!lightMode || !genericPropertiesNameToIgnore.Contains(ptyGeneric.PropertyName))
                    {
                        // Generic properties are read by reflection from the runtime type, so each
                        // generic property name must exist as a public readable property there.
                        PropertyInfo ptyEmo = emo.GetType().GetProperty(ptyGeneric.PropertyName);
                        object ptyValue = ptyEmo.GetValue(emo, null);
                        string displayName = genericDisplayNames[ptyGeneric.PropertyName];

                        // SetValue turns null and DateTime.MinValue into empty strings and other
                        // dates into round-trip UTC text.
                        emoEmObject.Add("$" + ptyGeneric.PropertyName + "$", new EMObjectData { DisplayName = displayName, Value = EMOWrapperHelpers.SetValue(ptyValue), Name = lightMode ? null : "$" + ptyGeneric.PropertyName + "$", EnumId = null, Type = ptyGeneric.SystemType.Name, AccessRights = lightMode ? null : EnterpriseManagementObjectAccessRights.None.ToString() });
                    }
                }

                // Class properties are added after the generic ones. A name already present is
                // skipped, and properties with no value slot on the object, for which
                // ToEMObjectData returns null, are left out.
                foreach (ManagementPackProperty property in lstProperties)
                {
                    if (!emoEmObject.Keys.Contains(property.Name))
                    {
                        var propertyEmo = property.ToEMObjectData(emo, returnStream, lightMode);
                        if(propertyEmo != null)
                        {
                            emoEmObject.Add(property.Name, propertyEmo);
                        }
                        
                    }
                }

                return emoEmObject;
            }
        }

        /// <summary>
        /// If mpClass is concrete and resolves the property, only that pair is returned. Otherwise
        /// every non-abstract class derived from it at any depth that declares the property itself
        /// is added. For example, an abstract base with two concrete subclasses that each declare
        /// the property gives two entries, and no match gives an empty dictionary.
        /// </summary>
        public static Dictionary<ManagementPackClass, ManagementPackProperty> GetPropertiesForDerivedNonAbstractClass(ManagementPackClass mpClass, string propertyName)
        {
            using (var tracer = new Tracer())
            {
                if (mpClass == null)
                {
                    throw new ArgumentNullException("mpClass");
                }

                var dicResult = new Dictionary<ManagementPackClass, ManagementPackProperty>();

                if (!mpClass.Abstract)
                {
                    if (mpClass[propertyName] != null)
                    {
                        dicResult.Add(mpClass, mpClass[propertyName]);
                        return dicResult;
                    }
                }

                // PropertyExtensionMode.Local keeps only classes declaring the property
                // themselves, so deeper descendants that merely inherit it are not listed again.
                var derivedClasses = mpClass.GetDerivedTypes(TraversalDepth.Recursive).Where(cl => cl is ManagementPackClass && !cl.Abstract)
                        .Select(cl => (ManagementPackClass)cl)
                        .Where(cl => cl[propertyName, PropertyExtensionMode.Local] != null).ToList();

                foreach (var curDerC in derivedClasses)
                {
                    tracer.WriteTrace(LogTraceLevel.Debug, "Add property '{0}' of class '{1}'", curDerC[propertyName, PropertyExtensionMode.Local].Name, curDerC.Name);
                    dicResult.Add(curDerC, curDerC[propertyName, PropertyExtensionMode.Local]);
                }

                return dicResult;
            }
        }

        #endregion
    }
}
