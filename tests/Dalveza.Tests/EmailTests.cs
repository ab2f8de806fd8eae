/*
 * Sends one mail through a local SMTP server started from a Python script, then checks the
 * SendGrid path and a blank recipient. The test changes fields of the process-wide
 * Settings.Instance and puts them back in finally, since other code reads the same object.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Dalveza.Server;
using Dalveza.Server.Helpers;
using Xunit;

namespace Dalveza.Tests
{
    public class EmailTests
    {
        [Fact]
        public async Task EmailSender_delivers_through_smtp_with_the_certificates_and_hands_sendgrid_mail_to_its_stand_in()
        {
            var mailbox = Path.GetTempFileName();
            var sink = Support.Start("/usr/bin/python3", Path.GetTempFileName(), Path.Combine(AppContext.BaseDirectory, "smtp_sink.py"), "2525", mailbox, "mailer", "mailpass");
            var settings = Settings.Instance.CurrentSettings;
            var saved = (settings.UseSendGrid, settings.SmtpServer, settings.SmtpServerPort, settings.SmtpSsl, settings.SmtpUser, settings.SmtpPassword);
            try
            {
                (settings.UseSendGrid, settings.SmtpServer, settings.SmtpServerPort, settings.SmtpSsl, settings.SmtpUser, settings.SmtpPassword) =
                    (false, "127.0.0.1", 2525, false, "mailer", "mailpass");
                // The send starts only once port 2525 accepts connections.
                Support.WaitFor(() => Support.Listening(2525), 20, "the SMTP server");

                await new EmailSender().SendEmail("vpn@example.org", "user@example.org", "Certificates", "Here they are.", new MemoryStream(Encoding.ASCII.GetBytes("PKG")));
                var mail = File.ReadAllText(mailbox);
                Assert.Contains("RCPT TO:user@example.org", mail);
                Assert.Contains("Subject: Certificates", mail);
                Assert.Contains("filename=certificates.crtpkg", mail);
                // The attachment's bytes show up base64-encoded under the file name checked above.
                Assert.Contains(Convert.ToBase64String(Encoding.ASCII.GetBytes("PKG")), mail);

                settings.UseSendGrid = true;
                // With UseSendGrid on, the send ends in an InvalidOperationException whose message
                // names the subject and the recipient.
                var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => new EmailSender().SendEmail("vpn@example.org", "user@example.org", "By SendGrid", "Text", null));
                Assert.Contains("\"By SendGrid\" to user@example.org was not sent", refused.Message);
                // A recipient of only whitespace is rejected with ArgumentException.
                await Assert.ThrowsAsync<ArgumentException>(() => new EmailSender().SendEmail("vpn@example.org", " ", "No recipient", "Text", null));
            }
            finally
            {
                (settings.UseSendGrid, settings.SmtpServer, settings.SmtpServerPort, settings.SmtpSsl, settings.SmtpUser, settings.SmtpPassword) = saved;
                Support.Stop(sink);
            }
        }
    }
}
