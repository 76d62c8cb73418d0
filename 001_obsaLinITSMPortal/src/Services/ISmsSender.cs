/*
 * Asynchronous sending of one text message to a number.
 */
using System.Threading.Tasks;

namespace obsaLin.ITSMPortal.Services
{
    public interface ISmsSender
    {
        Task SendSmsAsync(string number, string message);
    }
}
