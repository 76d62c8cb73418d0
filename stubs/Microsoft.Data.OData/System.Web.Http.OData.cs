// Stands in for ASP.NET Web API OData's System.Web.Http.OData.IEdmEntityObject (an untyped entity
// that reports its EDM type and property values), written against the v3 Edm stand-in.
using Microsoft.Data.Edm;

namespace System.Web.Http.OData
{
    public interface IEdmEntityObject
    {
        IEdmTypeReference GetEdmType();
        bool TryGetPropertyValue(string propertyName, out object value);
    }
}
