using obsaLin.ITSMPortal.Helpers.MVC;
using Microsoft.AspNetCore.Mvc;

namespace obsaLin.ITSMPortal.Models.SDK
{
    /// <summary>
    /// OData query params See: http://www.odata.org/documentation/odata-v2-documentation/uri-conventions/
    /// </summary>
    public class ODataQueryParams
    {
        /// <summary>
        /// Filter expression for the result
        /// </summary>
        [FromQuery(Name = "$filter")]
        public string Filter { get; set; }

        /// <summary>
        /// Custom sort order of the result
        /// </summary>
        [FromQuery(Name = "$orderby")]
        public string OrderBy { get; set; }

        /// <summary>
        /// Limit the result count
        /// </summary>
        [FromQuery(Name = "$top")]
        public int Top { get; set; }

        /// <summary>
        /// Start with the next result row
        /// </summary>
        [FromQuery(Name = "$skip")]
        public int Skip { get; set; }

        /// <summary>
        /// Column selection
        /// </summary>
        [FromQuery(Name = "$select")]
        public string Select { get; set; }

        /// <summary>
        /// List of column names
        /// </summary>
        [ModelBinder(BinderType = typeof(JQAjaxArrayBinder))]
        [FromQuery(Name = "$expand")]
        public string[] Expand { get; set; }

        /// <summary>
        /// Kept as a string; parsing it is left to the consumer.
        /// </summary>
        [FromQuery(Name = "$count")]
        public string Count { get; set; }

        /// <summary>
        /// Formats the result for JSON or XML
        /// </summary>
        [FromQuery(Name = "$format")]
        public string Format { get; set; }

        /// <summary>
        /// Paging tokens are passed through unparsed as strings.
        /// </summary>
        [FromQuery(Name = "$skiptoken")]
        public string SkipToken { get; set; }

        [FromQuery(Name = "$deltatoken")]
        public string DeltaToken { get; set; }

        /// <summary>
        /// OData v2 style total-count request, kept apart from the v4 style Count.
        /// </summary>
        [FromQuery(Name = "$inlinecount")]
        public string InlineCount { get; set; }
    }
}
