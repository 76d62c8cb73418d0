/*
 * Holds one constant, the grid model prefix "dataItem".
 */
namespace Sylera.ITSMPortal
{
    public class GridConstants
    {
        public const string GridModelPrefix = "dataItem";
    }
}
