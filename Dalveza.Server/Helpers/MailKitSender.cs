/*
 * Sends one plain-text email over SMTP with MailKit, optionally attaching a stream as a zip-typed
 * file. Server, port, SSL flag and credentials are read from the current settings on each call.
 * Each call opens its own connection and awaits connect, authenticate, send and disconnect in that
 * order. Every step is logged.
 */
using System.IO;
using System.Threading.Tasks;
using Dalveza.Logger;
using MailKit.Net.Smtp;
using MimeKit;

namespace Dalveza.Server.Helpers
{
    public class MailKitSender : IEmailSender
    {
        public async Task SendEmail(string from, string to, string subject, string message, Stream? certificates)
        {
            Logger.Logger.WriteLine(LogLevels.Information, "ixlera.server.mailkit", "Sending email from " + from + " to " + to + ".");

            var email = new MimeMessage();

            // Parse throws on a malformed address, which happens before any connection is opened.
            email.From.Add(MailboxAddress.Parse(from));
            email.To.Add(MailboxAddress.Parse(to));
            email.Subject = subject;

            var part = new TextPart("plain")
            {
                Text = message,
            };

            // With an attachment, the body becomes multipart/mixed with the text first and the
            // file second; without one, the text part alone is the body.
            if (certificates != null)
            {
                Logger.Logger.WriteLine(LogLevels.Information, "ixlera.server.mailkit", "Attaching certificates.");

                // The attachment is Base64-encoded so that binary content survives transport, and
                // it always carries the same file name.
                var attachment = new MimePart("application", "zip")
                {
                    Content = new MimeContent(certificates),
                    ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                    ContentTransferEncoding = ContentEncoding.Base64,
                    FileName = "certificates.crtpkg",
                };

                var multipart = new Multipart("mixed");
                multipart.Add(part);
                multipart.Add(attachment);

                email.Body = multipart;
            }
            else
            {
                email.Body = part;
            }

            // The using declaration disposes the client when the method ends, including when a
            // step throws.
            using var client = new SmtpClient();

            Logger.Logger.WriteLine(LogLevels.Information, "ixlera.server.mailkit", $"Connecting to {Settings.Instance.CurrentSettings.SmtpServer}:{Settings.Instance.CurrentSettings.SmtpServerPort} {(Settings.Instance.CurrentSettings.SmtpSsl ? "using" : "not using")} SSL/STARTTLS.");
            await client.ConnectAsync(Settings.Instance.CurrentSettings.SmtpServer, Settings.Instance.CurrentSettings.SmtpServerPort, Settings.Instance.CurrentSettings.SmtpSsl);

            Logger.Logger.WriteLine(LogLevels.Information, "ixlera.server.mailkit", "Authenticating on SMTP server.");
            // Authentication is never skipped, so the server must accept the configured user and
            // password.
            await client.AuthenticateAsync(Settings.Instance.CurrentSettings.SmtpUser, Settings.Instance.CurrentSettings.SmtpPassword);

            Logger.Logger.WriteLine(LogLevels.Information, "ixlera.server.mailkit", "Sending e-mail.");
            await client.SendAsync(email);

            Logger.Logger.WriteLine(LogLevels.Information, "ixlera.server.mailkit", "Disconnecting from SMTP server.");
            // Passing true sends QUIT before the connection closes.
            await client.DisconnectAsync(true);
        }
    }
}
