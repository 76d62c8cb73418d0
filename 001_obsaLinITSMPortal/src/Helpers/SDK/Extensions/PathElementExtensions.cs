/*
 * Builds the path strings that management pack type projections use, and creates
 * RelationshipPathElement objects from projection components or relationship endpoints. The
 * ToStringHelper overloads render alias-qualified names, adding any missing pack reference to mp
 * as a side effect, or raw Ids when idsOnly is true. ResolvePath and the component overload of
 * GetPathElement reach non-public members of RelationshipPathElement by reflection. GetPathElement
 * parses the component's path and then resolves it against the projection's own pack and
 * management group.
 */
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Globalization;

namespace obsaLin.ITSMPortal.Helpers.SDK.Extensions
{
    public static class PathElementExtensions
    {
        /// <summary>
        /// With idsOnly false, the result looks like Property[Type='Alias!ClassName']/PropName,
        /// where Alias is mp's reference alias for the pack that defines the property. With idsOnly
        /// true, both parts are Ids. The method returns null when Property is null and idsOnly is
        /// false.
        /// </summary>
        public static string ToStringHelper(this PropertyPathElement pathElement, ManagementPack mp, bool idsOnly = false)
        {
            if (pathElement.Property == null && !idsOnly)
            {
                return null;
            }

            string propTypeAlias = null;
            if (!idsOnly)
            {
                ManagementPack propertyManagementPack = pathElement.Property.GetSubElement().GetManagementPack();
                // Maps each referenced pack to its alias. It is rebuilt after an add so the new
                // alias can be found, and ToDictionary throws if two aliases point to the same
                // pack.
                IDictionary<ManagementPack, string> mpRefToAliasMap = mp.References.ToDictionary(k => k.Value.GetManagementPack(), v => v.Key);

                // if reference has never been added, add it.
                if (!mpRefToAliasMap.ContainsKey(propertyManagementPack))
                {
                    // The new alias is "Custom" plus the pack name with dots turned into
                    // underscores, so a pack named A.B.C gets the alias CustomA_B_C.
                    mp.References.Add("Custom" + propertyManagementPack.Name.Replace(".", "_"), propertyManagementPack);
                    mpRefToAliasMap = mp.References.ToDictionary(k => k.Value.GetManagementPack(), v => v.Key);
                }

                propTypeAlias = mpRefToAliasMap[propertyManagementPack] + "!" + pathElement.Property.ElementReference.GetElement().Name;
            }
            else
            {
                // The Id of Property.ElementReference stands in for the aliased type name.
                propTypeAlias = pathElement.Property.ElementReference.Id.ToString();
            }

            string propAlias = null;
            propAlias = idsOnly ? pathElement.Property.Id.ToString() : pathElement.Property.GetSubElement().Name;

            return String.Format(CultureInfo.InvariantCulture, "Property[Type='{0}']/{1}", propTypeAlias, propAlias);
        }

        /// <summary>
        /// Renders Path[Relationship='Alias!RelName' SeedRole='Target'
        /// TypeConstraint='Alias!ClassName']. SeedRole is left out when the seed is Source. With
        /// idsOnly, every name becomes an Id and the constraint is written whenever one is set.
        /// </summary>
        public static string ToStringHelper(this RelationshipPathElement pathElement, ManagementPack mp, bool idsOnly = false)
        {
            // if the relationship is null, there is nothing to build so we return null.
            if (pathElement.Relationship == null && !idsOnly)
            {
                return null;
            }

            // Built from mp's current references; each branch below rebuilds it whenever it adds a
            // pack.
            IDictionary<ManagementPack, string> mpRefToAliasMap = mp.References.ToDictionary(k => k.Value.GetManagementPack(), v => v.Key);

            // get alias for relationship MP
            string relManagementPackAlias = null;
            if (!idsOnly)
            {
                ManagementPack relManagementPack = ((ManagementPackItem)pathElement.Relationship.GetElement()).GetManagementPack();
                // if reference has never been added, add it.
                if (!mpRefToAliasMap.ContainsKey(relManagementPack))
                {
                    mp.References.Add("Custom" + relManagementPack.Name.Replace(".", "_"), relManagementPack);
                    mpRefToAliasMap = mp.References.ToDictionary(k => k.Value.GetManagementPack(), v => v.Key);
                }

                relManagementPackAlias = mpRefToAliasMap[relManagementPack];
            }

            string relAlias = null;
            if (!idsOnly)
            {
                relAlias = relManagementPackAlias + "!" + pathElement.Relationship.Name;
            }
            else
            {
                relAlias = pathElement.Relationship.Id.ToString();
            }

            string constraintAlias = null;
            if (!idsOnly)
            {
                // if the TypeConstraint is not null and is not the Target of the work Item relationship, we prepare the alias string.
                if (pathElement.TypeConstraint != null && pathElement.TypeConstraint.Id != pathElement.Relationship.GetElement().Target.Id)
                {
                    ManagementPack targetManagementPack = ((ManagementPackItem)pathElement.TypeConstraint.GetElement()).GetManagementPack();
                    // if reference has never been added, add it.
                    if (!mpRefToAliasMap.ContainsKey(targetManagementPack))
                    {
                        mp.References.Add("Custom" + targetManagementPack.Name.Replace(".", "_"), targetManagementPack);
                        mpRefToAliasMap = mp.References.ToDictionary(k => k.Value.GetManagementPack(), v => v.Key);
                    }

                    constraintAlias = mpRefToAliasMap[targetManagementPack] + "!" + pathElement.TypeConstraint.Name;
                }
            }
            else if (pathElement.TypeConstraint != null)
            {
                constraintAlias = pathElement.TypeConstraint.Id.ToString();
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendFormat(CultureInfo.InvariantCulture, "Path[Relationship='{0}'", relAlias);

            // Source is the default direction, so only the Target seed needs the attribute.
            if (pathElement.SeedRole != RelationshipPathElementSeedRole.Source)
            {
                sb.Append(" SeedRole='Target'");
            }

            // When the constraint was skipped above, constraintAlias stays null and the attribute
            // is left out.
            if (constraintAlias != null)
            {
                sb.AppendFormat(CultureInfo.InvariantCulture, " TypeConstraint='{0}'", constraintAlias);
            }

            sb.Append("]");

            return sb.ToString();
        }

        /// <summary>
        /// Calls the element's non-public instance ResolvePath(ManagementPack,
        /// IManagementPackStore) by reflection. Exceptions thrown inside it arrive wrapped in a
        /// TargetInvocationException.
        /// </summary>
        public static void ResolvePath(this RelationshipPathElement pathElement, ManagementPack managementPack, IManagementPackStore managementGroup)
        {
            var method = pathElement.GetType().GetMethod("ResolvePath", BindingFlags.Instance | BindingFlags.NonPublic);
            method.Invoke(pathElement, new object[] { managementPack, managementGroup });
        }

        /// <summary>
        /// Builds the element from comp.Path through the non-public (string, bool) constructor,
        /// passing false, then resolves it against the projection's pack and management group. A
        /// given typeConstraint replaces any constraint that came from the path.
        /// </summary>
        public static RelationshipPathElement GetPathElement(this ManagementPackTypeProjectionComponent comp, ManagementPackClass typeConstraint = null)
        {
            ManagementPackTypeProjection tp = comp.TypeProjection;
            EnterpriseManagementGroup emg = tp.ManagementGroup;

            var constructor = typeof(RelationshipPathElement).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(string), typeof(bool) }, null);
            var path = (RelationshipPathElement)constructor.Invoke(new object[] { comp.Path, false });

            path.ResolvePath(((ManagementPackItem)tp).GetManagementPack(), emg);

            if (typeConstraint != null)
            {
                path.TypeConstraint = typeConstraint;
            }

            return path;
        }

        /// <summary>
        /// Builds the element directly from the endpoint's parent relationship, with no path
        /// parsing or resolving.
        /// </summary>
        public static RelationshipPathElement GetPathElement(this ManagementPackRelationshipEndpoint endpoint, ManagementPackClass typeConstraint = null)
        {
            ManagementPackRelationship rel = (ManagementPackRelationship)endpoint.ParentElement;
            RelationshipPathElement path = new RelationshipPathElement(rel);
            // SeedRole determines which direction to follow the relationship
            // if endpoint Name == the targets Name, we can just use the relationship
            path.SeedRole = endpoint.Name == rel.Target.Name ? RelationshipPathElementSeedRole.Source : RelationshipPathElementSeedRole.Target;

            if (typeConstraint != null)
            {
                path.TypeConstraint = typeConstraint;
            }

            return path;
        }
    }
}
