/*
 * Asynchronous sign-in, password change and sign-out, where the first two take form models.
 */
using System.Threading.Tasks;

namespace obsaLin.ITSMPortal.Models.Security
{
    public interface ISignInManager
    {
        Task SignIn(LoginFormModel model);
        Task ChangePassword(ChangePasswordFormModel model);
        Task SignOut();
    }
}
