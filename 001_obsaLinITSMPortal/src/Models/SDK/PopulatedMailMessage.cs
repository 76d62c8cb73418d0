/*
 * Plain data carrier for a mail message's subject and body, an HTML flag that only the assembly
 * can set, and identifying fields.
 */
using System;

namespace obsaLin.ITSMPortal.Models.SDK
{
    public class PopulatedMailMessage
    {
        public string Subject { get; set;}

        public string Body { get; set; }

        public bool IsBodyHtml { get; internal set; }

        public Guid InstanceId { get; set; }

        public string Id { get; set; }

        public string Title { get; set; }
    }
}
