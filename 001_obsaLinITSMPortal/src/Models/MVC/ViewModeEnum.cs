namespace obsaLin.ITSMPortal.Models.MVC
{
    /// <summary>
    /// Dummy enumeration to handle two different form list (for analyst and for end users)
    /// </summary>
    public enum ViewModeEnum
    { Analyst, EndUser, Admin }
}
