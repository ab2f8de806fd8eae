// Plain stand-in for the SendGridSharp client of the SendGrid mail service, which cannot be
// reached from here. It builds the message the server hands it and then refuses to send it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace SendGridSharp
{
    public class SendGridMessage
    {
        public SendGridMessage(string from, string[] to)
        {
            From = from;
            To = to;
        }

        public string From { get; }

        public string[] To { get; }

        public string Subject { get; set; }

        public string Text { get; set; }

        public Dictionary<string, Stream> Files { get; } = new Dictionary<string, Stream>();
    }

    public class SendGridClient
    {
        public SendGridClient(string apiKey)
        {
        }

        /// <summary>
        /// Always fails: no mail leaves through this stand-in.
        /// </summary>
        public Task SendAsync(SendGridMessage message)
        {
            return Task.FromException(new InvalidOperationException(
                $"SendGrid stand-in: the SendGrid service cannot be reached, so \"{message.Subject}\" to {string.Join(", ", message.To)} was not sent."));
        }
    }
}
