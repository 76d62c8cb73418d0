/*
 * Asynchronous sending of one email, given an address, a subject and message text.
 */
using System.Threading.Tasks;

namespace obsaLin.ITSMPortal.Services
{
    public interface IEmailSender
    {
        Task SendEmailAsync(string email, string subject, string message);
    }
}
