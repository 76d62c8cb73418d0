/*
 * Reflection helpers that list the IDictionary<,> key and value type pairs a type implements. The
 * type itself is included only when it is an interface, because GetInterfaces on
 * IDictionary<string,int> does not return that interface itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace obsaLin.ITSMPortal.Helpers.JSON
{
    public static class TypeExtensions
    {
        public static IEnumerable<Type> GetInterfacesAndSelf(this Type type)
        {
            if(type == null)
                throw new ArgumentNullException();

            return type.IsInterface ? new[] { type }.Concat(type.GetInterfaces()) : type.GetInterfaces();
        }

        public static IEnumerable<KeyValuePair<Type, Type>> GetDictionaryKeyValueTypes(this Type type)
        {
            foreach (var intType in type.GetInterfacesAndSelf())
            {
                if (intType.IsGenericType && intType.GetGenericTypeDefinition() == typeof(IDictionary<,>))
                {
                    var kvTypes = intType.GetGenericArguments();
                    if (kvTypes.Length == 2)
                        yield return new KeyValuePair<Type, Type>(kvTypes[0], kvTypes[1]);
                }
            }
        }
    }
}
