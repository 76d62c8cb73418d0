/*
 * Declares an empty internal class with no members.
 */
namespace obsaLin.ITSMPortal.Shared.Helpers {
  class EntityTypesHelper {
  }
}
