/*
 * Implements the email and SMS sender interfaces with methods that ignore their arguments and
 * return an already completed task.
 */
using System.Threading.Tasks;

namespace obsaLin.ITSMPortal.Services
{
    public class AuthMessageSender : IEmailSender, ISmsSender
    {
        public Task SendEmailAsync(string email, string subject, string message)
        {
            return Task.FromResult(0);
        }

        public Task SendSmsAsync(string number, string message)
        {
            return Task.FromResult(0);
        }

    }
}
