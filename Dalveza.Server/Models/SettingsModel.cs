/*
 * Server settings form model whose data annotations drive MVC model validation and the labels
 * shown in the view. Remote attributes make the client call the named action on the Settings
 * controller while the field is edited; AdditionalFields sends a second field in the same request,
 * so a check can take the UseSendGrid or UseLdap switch into account. DeepCopy gives a copy that
 * shares no mutable array with the original.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Dalveza.OpenVpn;
using Microsoft.AspNetCore.Mvc;
using LogLevels = Dalveza.Logger.LogLevels;

namespace Dalveza.Server.Models
{
    public class SettingsModel
    {
        /// <summary>
        /// A ushort already limits the value to 0 through 65535; Range also rules out 0.
        /// </summary>
        [DisplayName("Server port.")] [Range(1, 65535)]
        public ushort ServerPort { get; set; }

        [DisplayName("Server protocol.")] public Protocol Protocol { get; set; }

        /// <summary>
        /// Size in mebibytes, so the allowed range of 1 to 1024 means 1 MiB up to 1 GiB.
        /// </summary>
        [DisplayName("Max server log size in mebibytes.")] [Range(1, 1024)]
        public int MaxLogSizeInMib { get; set; }

        /// <summary>
        /// Validated by the CheckServerUrl action on the Settings controller, not by a local
        /// attribute.
        /// </summary>
        [DisplayName("Public facing server address.")]
        [Remote("CheckServerUrl", "Settings")]
        public string ServerPublicAddress { get; set; }

        /// <summary>
        /// The length rule (25 to 2000 characters) runs locally, and the CheckUserActivationMessage
        /// action on the server adds its own check.
        /// </summary>
        [DisplayName("User activation email message. ${ACTIVATION_URL} will be substituted for the activation link.")]
        [StringLength(2000, MinimumLength = 25)]
        [DataType(DataType.MultilineText)]
        [Remote("CheckUserActivationMessage", "Settings")]
        public string UserActivationMessage { get; set; }

        [DisplayName("User activation email subject.")]
        [StringLength(255, MinimumLength = 5)]
        public string UserActivationSubject { get; set; }

        /// <summary>
        /// 2880 minutes is 48 hours, the longest validity this setting allows.
        /// </summary>
        [DisplayName("User activation expiration time in minutes.")]
        [Range(1, 2880)]
        public int UserActivationExpiration { get; set; }

        /// <summary>
        /// Same pattern as the activation message: a local length rule plus the
        /// CheckPasswordResetMessage action on the server.
        /// </summary>
        [DisplayName("User password reset email message. ${RESET_PASSWORD_URL} will be substituted for the password reset link.")]
        [StringLength(2000, MinimumLength = 25)]
        [DataType(DataType.MultilineText)]
        [Remote("CheckPasswordResetMessage", "Settings")]
        public string PasswordResetMessage { get; set; }

        [DisplayName("User password reset email subject.")]
        [StringLength(255, MinimumLength = 5)]
        public string PasswordResetSubject { get; set; }

        [DisplayName("User password reset expiration time in minutes.")]
        [Range(1, 2880)]
        public int PasswordResetExpiration { get; set; }
        
        [DisplayName("E-mail sender address.")] [EmailAddress]
        public string EmailSenderAddress { get; set; }

        [DisplayName("Certificates email message.")]
        public string CertificatesMessage { get; set; }

        [DisplayName("Certificates email subject.")]
        public string CertificatesSubject { get; set; }

        [DisplayName("Enable two factor authentication.")]
        public bool TwoFactorAuthentication { get; set; }

        /// <summary>
        /// AdditionalFields sends UseSendGrid with the field value, so CheckSmtpServer receives
        /// both and can judge the field against that switch.
        /// </summary>
        [DisplayName("SMTP server address.")] [Remote("CheckSmtpServer", "Settings", AdditionalFields = nameof(UseSendGrid))]
        public string SmtpServer { get; set; }

        [DisplayName("SMTP server uses SSL.")] public bool SmtpSsl { get; set; }

        [DisplayName("SMTP server port.")] [Remote("CheckSmtpServerPort", "Settings", AdditionalFields = nameof(UseSendGrid))]
        public int SmtpServerPort { get; set; }

        [DisplayName("SMTP server password.")] [Remote("CheckSmtpPassword", "Settings", AdditionalFields = nameof(UseSendGrid))] [DataType(DataType.Password)]
        public string SmtpPassword { get; set; }

        [DisplayName("SMTP server username.")] [Remote("CheckSmtpUser", "Settings", AdditionalFields = nameof(UseSendGrid))]
        public string SmtpUser { get; set; }

        /// <summary>
        /// UseSendGrid and SendGridApiKey call the same CheckSendGridApiKey action, each sending
        /// the other as an additional field, so the pair is checked whichever one is edited.
        /// </summary>
        [DisplayName("Send e-mails using SendGrid.")] [Remote("CheckSendGridApiKey", "Settings", AdditionalFields = nameof(SendGridApiKey))]
        public bool UseSendGrid { get; set; }
        [DisplayName("SendGrid API key.")] [Remote("CheckSendGridApiKey", "Settings", AdditionalFields = nameof(UseSendGrid))]
        public string SendGridApiKey { get; set; }

        /// <summary>
        /// MinLength(1) on the array requires at least one selected cipher; a null array is not
        /// rejected by this attribute.
        /// </summary>
        [DisplayName("Enabled TLS ciphers.")] [MinLength(1)]
        public string[] SelectedTlsCiphers { get; set; }

        [DisplayName("New hope mode.")]
        public NewHopeMode NewHopeMode { get; set; }

        [DisplayName("New hope named parameter.")]
        public NewHopeNamedParameter NewHopeNamedParameter { get; set; }

        /// <summary>
        /// The level is stored as an int cast from LogLevels; DefaultValue is only metadata and
        /// does not set the property.
        /// </summary>
        [DefaultValue((int) LogLevels.Warning)]
        public int LogLevel { get; set; }

        /// <summary>
        /// Username and Password carry no validation or display attributes.
        /// </summary>
        public string Username { get; set; }
        public string Password { get; set; }

        [DisplayName("Use LDAP server for client authentication.")]
        public bool UseLdap { get; set; }

        [DisplayName("LDAP server address.")]
        [Remote("CheckLdapServerAddress", "Settings", AdditionalFields = nameof(UseLdap))]
        public string LdapServer { get; set; }

        /// <summary>
        /// 389 is the standard LDAP port, given as metadata only, like LogLevel's default.
        /// </summary>
        [DisplayName("LDAP server port.")] [DefaultValue(389)]
        [Remote("CheckLdapServerPort", "Settings", AdditionalFields = nameof(UseLdap))]
        public ushort LdapServerPort { get; set; }

        [DisplayName("LDAP admin distinguished name.")]
        [Remote("CheckLdapBindUserName", "Settings", AdditionalFields = nameof(UseLdap))]
        public string LdapUser { get; set; }

        [DisplayName("LDAP password.")][Remote("CheckLdapBindPassword", "Settings", AdditionalFields = nameof(UseLdap))]
        [DataType(DataType.Password)] public string LdapPassword { get; set; }

        [DisplayName("LDAP distinguished name.")]
        [Remote("CheckLdapDn", "Settings", AdditionalFields = nameof(UseLdap))]
        public string LdapDn { get; set; }

        [DisplayName("LDAP password attribute (leave empty for \"userPassword\").")]
        public string LdapPassAttr { get; set; }

        [DisplayName("LDAP user id prefix.")]
        public string LdapPrefix { get; set; }
        
        [DisplayName("Use TLS pre-shared key.")]
        public bool UseTlsCrypt { get; set; }

        /// <summary>
        /// MemberwiseClone is shallow, so SelectedTlsCiphers gets an array of its own in the copy.
        /// </summary>
        public SettingsModel DeepCopy()
        {
            var copy = (SettingsModel) MemberwiseClone();
            // The ?. keeps a null cipher list null instead of throwing; the cloned array is new,
            // while its string elements are shared and immutable.
            copy.SelectedTlsCiphers = (string[]) SelectedTlsCiphers?.Clone();
            return copy;
        }

        /// <summary>
        /// Same pattern as the other reset messages, checked by the CheckOtpResetMessage action on
        /// the server.
        /// </summary>
        [DisplayName("User 2FA reset email message. ${RESET_OTP_URL} will be substituted for the 2FA reset link.")]
        [StringLength(2000, MinimumLength = 25)]
        [DataType(DataType.MultilineText)]
        [Remote("CheckOtpResetMessage", "Settings")]
        public string OtpResetMessage { get; set; }

        [DisplayName("User 2FA reset email subject.")]
        [StringLength(255, MinimumLength = 5)]
        public string OtpResetSubject { get; set; }
    }
}
