/*
 * Contract for sending one email asynchronously, with an optional certificates stream.
 */
using System.IO;
using System.Threading.Tasks;

namespace Dalveza.Server.Helpers
{
    public interface IEmailSender
    {
        Task SendEmail(string from, string to, string subject, string message, Stream? certificates);
    }
}
