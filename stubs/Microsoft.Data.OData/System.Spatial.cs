// Stands in for ODataLib v3's System.Spatial.Geography: the portal only names the type (typeof)
// to map a CLR property type to EdmPrimitiveTypeKind.Geography.
namespace System.Spatial
{
    public abstract class Geography
    {
    }
}
