// Stands in for a namespace of the SCSM console framework that the extension imports without using a type from it.
// A namespace reaches a referencing project only through a type, so it holds an internal marker.
namespace Microsoft.EnterpriseManagement.UI.ConsoleFramework { internal static class NamespaceMarker { } }
