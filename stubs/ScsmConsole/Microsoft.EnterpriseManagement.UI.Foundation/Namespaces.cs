// Stands in for namespaces of the SCSM console's foundation libraries that the extension imports without using a
// type from them. A namespace reaches a referencing project only through a type, so each holds an internal marker.
namespace Microsoft.EnterpriseManagement.UI.Foundation { internal static class NamespaceMarker { } }
namespace Microsoft.EnterpriseManagement.UI.Foundation.DataSources { internal static class NamespaceMarker { } }
namespace Microsoft.EnterpriseManagement.UI.Controls { internal static class NamespaceMarker { } }
namespace Microsoft.EnterpriseManagement.UI.Core.Shared { internal static class NamespaceMarker { } }
namespace Microsoft.EnterpriseManagement.UI.Shared.Extensions { internal static class NamespaceMarker { } }
namespace Microsoft.EnterpriseManagement.UI.SMPortal { internal static class NamespaceMarker { } }
namespace Microsoft.EnterpriseManagement.Host.Common { internal static class NamespaceMarker { } }
namespace Microsoft.EnterpriseManagement.Mom.Internal.UI.Common { internal static class NamespaceMarker { } }
namespace Microsoft.EnterpriseManagement.Mom.Internal.UI.Controls { internal static class NamespaceMarker { } }
