/*
 * Marks whether a relationship seed is the source or the target.
 */
namespace obsaLin.ITSMPortal.Models.EMO
{
    public enum EMRelationshipSeedRole
    {
        Source,
        Target
    }
}
