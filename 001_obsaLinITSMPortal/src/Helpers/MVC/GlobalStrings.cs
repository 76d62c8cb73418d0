/*
 * Declares an empty GlobalStrings class with no members.
 */
namespace obsaLin.ITSMPortal.Helpers.MVC
{
    public class GlobalStrings
    {
    }
}
