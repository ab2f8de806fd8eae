/*
 * Sends each email through either _sendGridSender or _mailKitSender. The choice reads the current
 * settings on every call, so a changed UseSendGrid flag applies from the next send.
 */
using System.IO;
using System.Threading.Tasks;

namespace Dalveza.Server.Helpers
{
    public class EmailSender : IEmailSender
    {
        private readonly MailKitSender _mailKitSender;

        private readonly SendGridSender _sendGridSender;

        public EmailSender()
        {
            _sendGridSender = new SendGridSender();
            _mailKitSender = new MailKitSender();
        }

        public Task SendEmail(string from, string to, string subject, string message, Stream? certificates)
        {
            // Both senders are created up front in the constructor, so switching the flag needs no
            // new instance.
            if (Settings.Instance.CurrentSettings.UseSendGrid)
            {
                return _sendGridSender.SendEmail(from, to, subject, message, certificates);
            }

            return _mailKitSender.SendEmail(from, to, subject, message, certificates);
        }
    }
}
