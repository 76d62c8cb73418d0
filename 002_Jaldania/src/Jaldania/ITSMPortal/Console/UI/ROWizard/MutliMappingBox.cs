/*
 * A tokenizing text control for string tokens that adds no members of its own.
 */
using Jaldania.ITSMPortal.Console.UI.Helpers;

namespace Jaldania.ITSMPortal.Console.UI.ROWizard
{
    public class MutliMappingBox : TokenizingControl<string>
    {
    }
}
