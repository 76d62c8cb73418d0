// Stands in for ODataLib v3's Microsoft.Data.OData.ODataException: what the parser throws for a
// query it cannot parse (the message is Microsoft.OData.Core's).
using System;

namespace Microsoft.Data.OData
{
    public class ODataException : InvalidOperationException
    {
        public ODataException(string message)
            : base(message)
        {
        }

        public ODataException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
