/*
 * Adds an integer rate value to the fields inherited from CommentDataModel.
 */
namespace obsaLin.ITSMPortal.Areas.EndUser.Models
{
    public class RateRequestDataModel : CommentDataModel
    {
        public int rate { get; set; }
    }
}
