using Microsoft.AspNetCore.Mvc.ApplicationParts;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace obsaLin.ITSMPortal.Helpers.MVC
{
    /// <summary>
    /// An assembly part that offers MVC the types of its assembly that load. Jaldania.ITSMPortal.Shared also holds
    /// the console extension's WPF controls; Mono has no WPF, so those do not load there and listing the assembly's
    /// types throws. None of them is a controller, view component or tag helper: on Windows, where every type loads,
    /// MVC finds the same parts as through AssemblyPart.
    /// </summary>
    public class LoadableTypesAssemblyPart : AssemblyPart, IApplicationPartTypeProvider
    {
        public LoadableTypesAssemblyPart(Assembly assembly) : base(assembly)
        {
        }

        IEnumerable<TypeInfo> IApplicationPartTypeProvider.Types
        {
            get
            {
                try
                {
                    return Assembly.DefinedTypes.ToList();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // The exception lists the types that loaded, with null for the others.
                    return ex.Types.Where(t => t != null).Select(t => t.GetTypeInfo()).ToList();
                }
            }
        }
    }
}
