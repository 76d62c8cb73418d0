/*
 * Turns management pack objects into EMObject dictionaries for the portal. ToEMObject on an
 * element sends classes and type projections to hand-built shapes and reflects over public
 * properties for every other element type. Type projections recurse through their components,
 * whose target classes go back through the element dispatcher. ToEMObjectFroView builds a separate
 * shape in which each value is wrapped in EMObjectData and element references are expanded
 * recursively. The remaining helpers test portal publishing, trim ordered display names and look
 * for views in folder trees.
 */
using Microsoft.EnterpriseManagement.Configuration;
using System;
using System.Linq;
using System.Reflection;
using obsaLin.ITSMPortal.Shared.Helpers;
using obsaLin.ITSMPortal.Shared.EMO;
using obsaLin.ITSMPortal.Helpers;
using Microsoft.EnterpriseManagement.Common;
using Jaldania.ITSMPortal.Shared.RO;

namespace Microsoft.EnterpriseManagement.Configuration
{
	public static class ManagemenPackElementExtensions
	{
		/// <summary>
		/// True when at least one category on the element points at the published-view enum and is
		/// not PendingDelete, so a category that is being removed no longer counts.
		/// </summary>
		public static bool IsPublishedToPortal(this ManagementPackElement element)
		{
			return element.GetCategories().Where(cat => cat.Value.Id == Constants.Enum_obsaLin_ITSMPortal_Analyst_PublishedView &&
			cat.Status != ManagementPackElementStatus.PendingDelete).Count() > 0;
		}

        /// <summary>
        /// Creates a EMO (EnterpriseManagementObject Database) from a management pack element
        /// </summary>
        /// <param name="element">Management Pack Element</param>
        /// <returns>EMO Database</returns>
        public static EMObject ToEMObject(this ManagementPackElement element)
        {
            //type switch
            if(element is ManagementPackClass)
            {
                // The cast makes the compiler pick the ManagementPackClass overload instead of
                // recursing into this method; the type projection branch below works the same way.
                return ToEMObject((ManagementPackClass)element);
            }
            else if(element is ManagementPackTypeProjection)
            {
                return ToEMObject((ManagementPackTypeProjection)element);
            }

            //generic task (misc)
            Type type = element.GetType();
            PropertyInfo[] properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
            var emo = new EMObject();

            foreach (PropertyInfo pInfo in properties)
            {
                // Indexers are skipped because GetValue with no index arguments would throw for
                // them.
                if (pInfo.GetIndexParameters().Length == 0)
                {
                    // A property redeclared in a derived type can appear more than once in the
                    // reflected list, so only the first value seen per name is kept.
                    if (!emo.ContainsKey(pInfo.Name) && pInfo.Name != nameof(ManagementPack)) //prevents duplicate keys & ManagementPackCircularAccessException
                    {
                        var propVal = pInfo.GetValue(element);
                        string val = propVal?.ToString();

                        if (propVal is DateTime)
                        {
                            //DateTime vals must use .ToString("O") formatting (ISO-8601) and must be UTC
                            DateTime dt = (DateTime)propVal;
                            // Only the Kind changes and the ticks stay, so a Local 14:30 is
                            // written as 14:30 with a Z suffix rather than being shifted.
                            dt = new DateTime(dt.Ticks, DateTimeKind.Utc);
                            val = dt.ToString("O"); //formats as "o" ; "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK"
                        }

                        // Each value is stored as its ToString text or null, so nested objects
                        // become plain strings here.
                        emo.Add(pInfo.Name, val);
                    }
                }
            }

            //Reference the containing MP
            var mp = element.GetManagementPack();
            emo.Add(nameof(ManagementPack), mp.ToEMObject());

            //override default display name with element name if user display name is null
            if (emo.ContainsKey(nameof(ManagementPackElement.DisplayName)))
            {
                // A DisplayName that reflected as null falls back to the element's Name.
                if (emo[nameof(ManagementPackElement.DisplayName)] == null)
                {
                    emo[nameof(ManagementPackElement.DisplayName)] = element.Name;
                }
            }

            return emo;
        }

        /// <summary>
        /// Builds a fixed shape for classes. Properties includes inherited and extension
        /// properties, and LastModified and TimeAdded use the "O" format without changing their
        /// Kind. The Properties value is a deferred LINQ sequence, so each property conversion runs
        /// only when a consumer enumerates it.
        /// </summary>
        public static EMObject ToEMObject(ManagementPackClass classElement)
        {
            var props = classElement.GetProperties(BaseClassTraversalDepth.Recursive, PropertyExtensionMode.All);
            var emo = new EMObject
            {
                {nameof(ManagementPackElement.Name), classElement.Name },
                {nameof(ManagementPackElement.DisplayName), classElement.DisplayName ?? classElement.Name },
                {"IsAbstract", classElement.Abstract },
                {"BaseId", classElement.Base?.Id },
                {"IsExtension", classElement.Extension },
                {nameof(ManagementPackClass.Id), classElement.Id },
                {nameof(ManagementPackClass.LastModified), classElement.LastModified.ToString("O") },
                {nameof(ManagementPackClass.TimeAdded), classElement.TimeAdded.ToString("O") },
                {"IsSingleton", classElement.Singleton },
                {nameof(ManagementPackClass.Description), classElement.Description },
                {"Properties", props.Select(p => ToEMObject(p) ) }
            };
            return emo;
        }

        /// <summary>
        /// DisplayName falls back to Name, Type holds the enum member name of the property type,
        /// and SystemType contributes only its short type name.
        /// </summary>
        public static EMObject ToEMObject(this ManagementPackProperty classProperty)
        {
            var emo = new EMObject
            {
               { nameof(classProperty.Name),  classProperty.Name},
               { nameof(classProperty.Description),  classProperty.Description},
               { nameof(classProperty.Id),  classProperty.Id},
               { nameof(classProperty.DisplayName),  classProperty.DisplayName ?? classProperty.Name},
               { "EnumTypeId",  classProperty.EnumType?.Id},
               { "Type",  Enum.GetName(typeof(ManagementPackEntityPropertyTypes), classProperty.Type)},
               { nameof(classProperty.SystemType),  classProperty.SystemType.Name},
            };
            return emo;
        }

        /// <summary>
        /// TargetType prefers the constraint class over the declared target type. Calling
        /// ToEMObject on that class goes through the element dispatcher, which routes it to the
        /// class overload. Components is a deferred sequence that recurses into each component.
        /// </summary>
        public static EMObject ToEMObject(ManagementPackTypeProjection tpElement)
        {
            var emo = new EMObject
            {
                {nameof(tpElement.Name), tpElement.Name },
                {nameof(tpElement.Id), tpElement.Id },
                {nameof(tpElement.DisplayName), tpElement.DisplayName ?? tpElement.Name },
                {nameof(tpElement.Description), tpElement.Description},

                { "TargetType", (tpElement.TargetConstraint ?? tpElement.TargetType).ToEMObject() },
                { "Components",
                    tpElement.ComponentCollection.Select(p => ToEMObject(p) )
                }
            };
            return emo;
        }

        /// <summary>
        /// DisplayName comes from the component's target endpoint, falling back to its Name, and
        /// nested components recurse through this same overload.
        /// </summary>
        public static EMObject ToEMObject(this ManagementPackTypeProjectionComponent tpComponentElement)
        {
            var emo = new EMObject
            {
                {nameof(tpComponentElement.Alias), tpComponentElement.Alias  },
                {"DisplayName", tpComponentElement.TargetEndpoint.DisplayName ?? tpComponentElement.TargetEndpoint.Name },

                { "TargetType", (tpComponentElement.TargetConstraint ?? tpComponentElement.TargetType).ToEMObject() },
                { "Components",
                    tpComponentElement.ComponentCollection.Select(p => ToEMObject(p) )
                }
            };
            return emo;
        }

        /// <summary>
        /// Produces the view shape: each entry is an EMObjectData holding the value and its
        /// property name, and the $Class$ entry records the short and full runtime type name.
        /// </summary>
        public static EMObject ToEMObjectFroView(this ManagementPackElement element)
		{
			Type type = element.GetType();
			PropertyInfo[] properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);

			var emo = new EMObject
			{
				{
					"$Class$", new EMObjectData { Value = element.GetType().Name, Name = element.GetType().FullName }
				}
			};

			foreach (PropertyInfo pInfo in properties)
			{
				if (pInfo.GetIndexParameters().Length == 0)
				{
					var propVal = pInfo.GetValue(element);
					if (propVal != null)
					{
						Type pType = propVal.GetType();
						// Base is not expanded, so a class does not pull in its whole inheritance
						// chain. Generic values that are not element references fall through to
						// the text path.
						if (pInfo.Name != nameof(ManagementPackClass.Base) && pType.IsGenericType)
						{
							if (pType.Name == "ManagementPackElementReference`1")
							{
								// GetElement is found by reflection because the reference's type
								// argument is only known at run time. The resolved element is
								// converted recursively, so a referenced element nests its own
								// references.
								var mi = pType.GetMethod("GetElement", BindingFlags.Instance | BindingFlags.Public);
								var elementReference = (ManagementPackElement)mi.Invoke(propVal, null);

								if(!emo.ContainsKey(pInfo.Name)) emo.Add(pInfo.Name, elementReference.ToEMObjectFroView());
							}
						}
					}

					// Skipped when the reference expansion above already stored this name; null
					// values still get an entry with a null Value.
					if (!emo.ContainsKey(pInfo.Name))
					{
						string val = propVal?.ToString();
						if (propVal is DateTime)
						{
							//DateTime vals must use .ToString("O") formatting (ISO-8601) and must be UTC
							DateTime dt = (DateTime)propVal;
							dt = new DateTime(dt.Ticks, DateTimeKind.Utc);
							val = dt.ToString("O"); //formats as "o" ; "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK"
						}

						emo.Add(pInfo.Name, new EMObjectData { Value = val, Name = pInfo.Name });
					}
				}
			}

			//Reference the containing MP
			var mp = element.GetManagementPack();
			// The containing pack is summarized with four wrapped fields and its own $Class$ entry
			// instead of a full reflection pass.
			emo.Add(nameof(ManagementPack), new EMObject
			{
				{nameof(ManagementPack.DisplayName), new EMObjectData { Value = mp.DisplayName, Name =nameof(mp.DisplayName)} }
				,{nameof(ManagementPack.Name), new EMObjectData { Value = mp.Name, Name =nameof(mp.Name)} }
				,{nameof(ManagementPack.Id), new EMObjectData { Value = mp.Id, Name =nameof(mp.Id)} }
				,{nameof(ManagementPack.Sealed), new EMObjectData { Value = mp.Sealed, Name =nameof(mp.Sealed)} }
				,{ "$Class$", new EMObjectData { Value = mp.GetType().Name, Name = mp.GetType().FullName } }
			});

			return emo;
		}

		public static string DisplayNameOrdered(this ManagementPackElement element)
		{
			// Drops everything up to and including the first underscore, e.g. "02_Open_Incidents"
			// becomes "Open_Incidents"; a name without an underscore is returned unchanged.
			// DisplayName must not be null.
			var index = element.DisplayName.IndexOf("_");
			if (index >= 0)
			{
				return element.DisplayName.Substring(index + 1);
			}
			else
			{
				return element.DisplayName;
			}
		}

		public static bool HasViews(this ManagementPackFolder folder, bool recursive=true)
		{
			if (recursive)
			{
				// Direct views are checked first, so a match returns before any subfolder is
				// walked. Otherwise Any stops at the first subfolder tree that holds a view, and
				// each nested call recurses because the default is true.
				var views = folder.GetItems<ManagementPackView>();
				if (views.Count > 0)
				{
					return true;
				}

				var folders = folder.GetSubFolders();
				return folders.Any(f => f.HasViews());
			}
			else
			{
				return folder.GetItems<ManagementPackView>().Count > 0;
			}
		}


        public static EMObject ToEMObject(this ManagementPack mp)
        {
            var emo = new EMObject
            {
                {nameof(ManagementPack.Name), mp.Name },
                {nameof(ManagementPack.DisplayName), mp.DisplayName ?? mp.Name },
                {nameof(ManagementPack.Description), mp.Description },
                {nameof(ManagementPack.Id), mp.Id },
            };
            return emo;
        }

    }
}
