// Stands in for namespaces of the SCSM SDK that the console extension imports without using a type from them.
// A namespace reaches a referencing project only through a type, so each holds an internal marker.
namespace Microsoft.EnterpriseManagement.Core.SdkUtilities { internal static class NamespaceMarker { } }
namespace Microsoft.EnterpriseManagement.Core.SdkUtilities.Common { internal static class NamespaceMarker { } }
namespace Microsoft.EnterpriseManagement.Core.SdkUtilities.DataAdapters.EntityModelAdapters { internal static class NamespaceMarker { } }
namespace Microsoft.EnterpriseManagement.Core.Serialization { internal static class NamespaceMarker { } }
namespace Microsoft.EnterpriseManagement.Runtime { internal static class NamespaceMarker { } }
namespace Microsoft.EnterpriseManagement.EntitySchema { internal static class NamespaceMarker { } }
