// Stands in for the SCSM SDK's management pack bundles (Microsoft.EnterpriseManagement.Packaging): here a bundle is
// a management pack XML file, or a folder of them (with the images the packs name beside them).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.EnterpriseManagement.Configuration;

namespace Microsoft.EnterpriseManagement.Packaging
{
    public class ManagementPackBundle
    {
        internal ManagementPackBundle(IList<ManagementPack> managementPacks) { ManagementPacks = managementPacks; }
        public IList<ManagementPack> ManagementPacks { get; }
    }

    public interface IManagementPackBundleReader
    {
        ManagementPackBundle Read(string path, EnterpriseManagementGroup managementGroup);
    }

    public class ManagementPackBundleReader : IManagementPackBundleReader
    {
        internal ManagementPackBundleReader() { }

        public ManagementPackBundle Read(string path, EnterpriseManagementGroup managementGroup) =>
            new ManagementPackBundle((Directory.Exists(path) ? Directory.GetFiles(path, "*.xml").OrderBy(f => f) : new[] { path }.AsEnumerable())
                .Select(f => new ManagementPack(f)).ToList());
    }

    public static class ManagementPackBundleFactory
    {
        public static ManagementPackBundleReader CreateBundleReader() => new ManagementPackBundleReader();
    }
}
