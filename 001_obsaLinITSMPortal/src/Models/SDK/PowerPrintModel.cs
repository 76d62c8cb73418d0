using System;

namespace obsaLin.ITSMPortal.Models.SDK
{
    /// <summary>
    /// Request to print several instances with one template in one language.
    /// </summary>
    public class PowerPrintModel
    {
        /// <summary>
        /// template id
        /// </summary>
        public Guid TemplateId { get; set; }

        /// <summary>
        /// instace ids
        /// </summary>
        public Guid[] InstanceIds { get; set; }

        /// <summary>
        /// Language name
        /// </summary>
        public string LanguageName { get; set; }

        /// <summary>
        /// automatically print after generation
        /// </summary>
        public bool AutoPrint { get; set; }
    }
}
