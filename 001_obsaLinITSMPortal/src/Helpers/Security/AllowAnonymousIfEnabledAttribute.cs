/*
 * Marker attribute with no members, allowed once on a class or method and inherited.
 */
using System;

namespace obsaLin.ITSMPortal.Helpers.Security
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public class AllowAnonymousIfEnabledAttribute : Attribute
    {

    }
}
