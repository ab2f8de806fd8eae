using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Dalveza.Logger;

namespace Dalveza.Server.Helpers
{
    /// <summary>
    /// Sends mail through SendGrid, optionally attaching a certificate package as one file.
    /// </summary>
    public class SendGridSender : IEmailSender
    {
        private readonly string _sendGridApiKey;

        public SendGridSender()
        {
            IConfigurationBuilder builder = new ConfigurationBuilder()
            .SetBasePath(Directory.GetCurrentDirectory())
            .AddJsonFile("appsettings.json");

            // The static configuration is built from appsettings.json only on first construction,
            // so every later instance reuses it, including any value assigned from outside
            // beforehand.
            if (Configuration == null)
            {
                Configuration = builder.Build();
            }

            // The API key is read once per instance, so a key changed in settings only applies to
            // senders created afterwards.
            _sendGridApiKey = Settings.Instance.CurrentSettings.SendGridApiKey;
        }

        public static IConfiguration Configuration { get; set; }

        public Task SendEmail(string from, string to, string subject, string message, Stream certificates)
        {
            Logger.Logger.WriteLine(LogLevels.DEBUG, "ixlera.server.sendgrid", $"Sending email from {from} to {to}.");
            
            // Whitespace-only values count as missing too, and the error is thrown before anything
            // is built or sent.
            if (string.IsNullOrWhiteSpace(from))
            {
                throw new ArgumentException("Parameter cannot be null.", nameof(from));
            }

            if (string.IsNullOrWhiteSpace(to))
            {
                throw new ArgumentException("Parameter cannot be null.", nameof(to));
            }

            if (string.IsNullOrWhiteSpace(subject))
            {
                throw new ArgumentException("Parameter cannot be null.", nameof(subject));
            }

            if (string.IsNullOrWhiteSpace(message))
            {
                throw new ArgumentException("Parameter cannot be null.", nameof(message));
            }

            var email = new SendGridSharp.SendGridMessage(from, new[] { to })
            {
                Subject = subject,
                Text = message
            };

            // A null stream means a plain message with no attachment; the attachment name stays
            // fixed whatever the stream holds.
            if (certificates != null)
            {
                Logger.Logger.WriteLine(LogLevels.DEBUG, "ixlera.server.sendgrid", $"Attaching certificates.");
                email.Files.Add("certificates.crtpkg", certificates);
            }

            Logger.Logger.WriteLine(LogLevels.DEBUG, "ixlera.server.sendgrid", $"Sending e-mail.");
            return SendEmail(email);
        }

        Task SendEmail(SendGridSharp.SendGridMessage message)
        {
            // A new client is created for every message, using the key captured when this sender
            // was built.
            return new SendGridSharp.SendGridClient(_sendGridApiKey).SendAsync(message);
        }
    }
}
