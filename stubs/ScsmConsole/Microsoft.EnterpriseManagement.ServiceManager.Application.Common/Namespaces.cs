// Stands in for namespaces of the SCSM console's application libraries that the extension imports without using a
// type from them. A namespace reaches a referencing project only through a type, so each holds an internal marker.
namespace Microsoft.EnterpriseManagement.UI.SdkDataAccess.DataContracts { internal static class NamespaceMarker { } }
namespace Microsoft.EnterpriseManagement.ServiceManager.Application.Common.DataModelClasses { internal static class NamespaceMarker { } }
namespace Microsoft.EnterpriseManagement.ServiceManager.Application.Common.Global { internal static class NamespaceMarker { } }
namespace Microsoft.EnterpriseManagement.ServiceManager.Applications { internal static class NamespaceMarker { } }
namespace Microsoft.EnterpriseManagement.ServiceManager.Sdk { internal static class NamespaceMarker { } }
namespace Microsoft.EnterpriseManagement.ServiceManager.UI.Authoring { internal static class NamespaceMarker { } }
namespace Microsoft.EnterpriseManagement.ServiceManager.UI.Authoring.ManagementPack { internal static class NamespaceMarker { } }
namespace Microsoft.EnterpriseManagement.ServiceManager.UI.Authoring.RequestOffering.Questions { internal static class NamespaceMarker { } }
