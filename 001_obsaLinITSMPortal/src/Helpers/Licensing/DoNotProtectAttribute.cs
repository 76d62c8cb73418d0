using System;
using System.Linq;

namespace obsaLin.ITSMPortal.Helpers.Licensing
{
    /// <summary>
    /// Attribute to protect page from licensing
    /// </summary>
    public class DoNotProtectAttribute : Attribute {}
}
