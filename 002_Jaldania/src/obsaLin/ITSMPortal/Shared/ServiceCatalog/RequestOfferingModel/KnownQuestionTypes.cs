/*
 * Collects the types carrying ControlTypeAttribute, either across every assembly loaded in the
 * current AppDomain or only in the assembly containing this class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel
{
    public static class KnownQuestionTypes
    {
        public static Type[] GetQuestionTypesFromAppDomain()
        {
            List<Type> types = new List<Type>();
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (Assembly assembly in assemblies)
            {
                // An assembly whose GetTypes throws is skipped whole and the exception is
                // discarded, so one unloadable assembly does not stop the scan.
                try
                {
                    types.AddRange(assembly.GetTypes().Where(t => t.GetCustomAttributes(typeof(ControlTypeAttribute), true).Length != 0));
                }
                catch (Exception)
                {

                }
            }

            return types.ToArray();
        }

        public static Type[] GetQuestionTypesFromCurrentAssembly()
        {
            List<Type> types = new List<Type>();

            // No catch here: a type load failure in this assembly propagates to the caller.
            types.AddRange(typeof(KnownQuestionTypes).Assembly.GetTypes().Where(t => t.GetCustomAttributes(typeof(ControlTypeAttribute), true).Length != 0));

            return types.ToArray();
        }
    }
}
