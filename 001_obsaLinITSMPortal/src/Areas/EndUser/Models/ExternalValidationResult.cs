/*
 * Carries a boolean outcome of an external validation together with its output and message text.
 */
namespace obsaLin.ITSMPortal.Areas.EndUser.Models
{
    public class ExternalValidationResult
    {
        public bool Result { get; set; }
        public string Output { get; set; }
        public string Message { get; set; }
    }
}
