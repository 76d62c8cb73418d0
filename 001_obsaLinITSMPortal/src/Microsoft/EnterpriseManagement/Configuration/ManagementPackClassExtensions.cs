using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Common;
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Shared.EMO;
using System.Diagnostics;

namespace Microsoft.EnterpriseManagement.Configuration
{
    public static class ManagementPackClassExtensions
    {
        /// <summary>
        /// True when classId is the class itself or any ancestor along the Base chain. The walk
        /// goes up to the root, so cost grows with hierarchy depth.
        /// </summary>
        public static bool IsSubTypeOf(this ManagementPackClass mpClass, Guid classId)
        {
            if(mpClass.Id == classId)
            {
                return true;
            }

            ManagementPackClass baseClass = mpClass;
            while(baseClass.Base != null)
            {
                baseClass = baseClass.Base.GetElement();
                if(baseClass.Id == classId)
                {
                    return true;
                }
            }

            return false;
        }

		/// <summary>
		/// Adds a property to the querry object, different approach if class is abstract.
		/// As a inital class we receive the mpClass.
		/// If the class is not abstract we try to get the property from this class (which could inherit the prop from a base)
		/// Else we get the property from this class, cause it belongs to it
		/// If the class is abstract, but our target class is not abstract we have to find a base MC which is non abstract and return this one
		/// If the class is abstract and our target class is too we have to find all none abstract classes, or in case need to scann the base property classes for the non abstract.
		/// This will return all inheriting and base classes of our mpClass which is not abstract and adds the property to the object querry
		/// </summary>
		/// <param name="targetClass">Target Management Pack Class</param>
		/// <param name="propName">Property Name</param>
		/// <param name="queryOpt">Objec Query Option</param>
		/// <returns></returns>
		public static ManagementPackProperty AddPropertyToRetriev(this ManagementPackClass targetClass, string propName, ObjectQueryOptions queryOpt)
		{
			using (var trc = new Tracer())
			{
				//try to get our parameter from the current class
				trc.WriteTrace(LogTraceLevel.Debug, "Try to get property '{0}' from class {1}", propName, targetClass.Name);
				ManagementPackProperty prop = null;
				// PropertyExtensionMode.All also finds properties declared on extension classes
				// and properties inherited from bases.
				if (targetClass.TryGetProperty(propName, PropertyExtensionMode.All, out prop))
				{
					//property came from a base mpClass, but we want no abstract class itself
					if (((ManagementPackClass)prop.ParentElement).Abstract)
					{
						//if mpClass is abstarct, we will search for a none abstract derived mpClass
						if (targetClass.Abstract)
						{
							//get abstract MC
							var abstractmpClass = (ManagementPackClass)prop.ParentElement;

							//check if subtype
							if (targetClass.IsSubtypeOf(abstractmpClass))
							{
								//Fetch only one None Abstract Class which derived from the target class
								ManagementPackClass baseClass = targetClass;

								//loop through base classes until we reach our property class
								while (baseClass.Id != abstractmpClass.Id)
								{
									// The target is abstract here, so the first non-abstract class
									// between it and the declaring class is queried, and only that
									// one.
									if (!baseClass.Abstract)
									{
										queryOpt.AddPropertyToRetrieve(baseClass, prop);
										return prop;
									}
									// Base cannot be null here, because the subtype check
									// guarantees the declaring class is reached before the root.
									baseClass = baseClass.Base.GetElement();
								}


								//Fetch all none Abstract class derivations - all from the target class
								var props = targetClass.GetDerivedTypes(TraversalDepth.Recursive)
									.Where(mc => !mc.Abstract)
									.Select(cl => (ManagementPackClass)cl);
                                
                                // Reached only when every class on the chain is abstract. Each
                                // concrete derived class is then added individually.
                                foreach (var p in props)
								{
									queryOpt.AddPropertyToRetrieve(p, prop);
								}
							}
						}
						else
						{
							//use target class for querry
							queryOpt.AddPropertyToRetrieve(targetClass, prop);
						}
					}
					else
					{
						//class is defined as target type, have to use get prop here because we want a ManagementPackEntityProperty object
						queryOpt.AddPropertyToRetrieve(prop);
					}
				}
				else
				{
					Dictionary<ManagementPackClass, ManagementPackProperty> dictTypeProps = new Dictionary<ManagementPackClass, ManagementPackProperty>();
					trc.WriteTrace(LogTraceLevel.Debug, "Get properties from derived Non Abstract Classes");
					// Fallback for properties not found on the class itself: they are looked up on
					// derived non-abstract classes.
					dictTypeProps = EMOWraper.GetPropertiesForDerivedNonAbstractClass(targetClass, propName);

					foreach (var item in dictTypeProps)
					{
						trc.WriteTrace(LogTraceLevel.Debug, "Add retrieved property '{0}' of class '{1}'", item.Value.Name, item.Key.Name);
						queryOpt.AddPropertyToRetrieve(item.Key, item.Value);
					}

					//set prop to 1st return object
					if(prop == null)
					{
						// An empty dictionary yields a default pair with a null Value, which
						// triggers the exception below.
						prop = dictTypeProps.FirstOrDefault().Value;
					}

					//if prop still null we have got a problem
					if (prop == null)
					{
						throw new ArgumentNullException(nameof(prop), String.Format("Unable to find property '{0}' with class '{1}'", propName, targetClass.Name));
					}
				}

				return prop;
			}
		}
	}
}
