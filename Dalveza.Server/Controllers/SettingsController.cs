/*
 * Lets a signed-in administrator set the first admin credentials, change them later, and edit the
 * server-wide settings held in the shared Settings.Instance object, and answers field-by-field
 * validation calls for those forms. Index and Edit send the user to ChangePassword until
 * PasswordInitialized is true, so credentials must exist before any other setting can be viewed or
 * saved. Edit checks the posted values, copies them into CurrentSettings, saves, and starts
 * OpenVPN on the save that first makes the settings Initialized. SetSmtpPassword writes the SMTP
 * password straight into CurrentSettings, and Edit later reads it from there when SendGrid is off.
 * The Check* actions each return Json(true) to accept a value or a string that becomes the error
 * message, the response shape used by ASP.NET Core remote validation.
 */
using System.Linq;
using Dalveza.Logger;
using Dalveza.OpenVpn;
using Dalveza.Server.Helpers;
using Dalveza.Server.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.Rendering;
using LogLevels = Dalveza.Logger.LogLevels;

namespace Dalveza.Server.Controllers
{
    using System;
    using Microsoft.AspNetCore.Mvc;

    /// <summary>
    /// Class SettingsController.
    /// </summary>
    [Authorize]
    public class SettingsController : Controller
    {
        /// <summary>
        /// Tag passed with every Logger.WriteLine call in this controller, so its log lines can be
        /// picked out by source.
        /// </summary>
        private const String LOG_TAG = "qstvpn.server.controllers.settings";

        /// <summary>
        /// Indexes this instance.
        /// </summary>
        /// <returns>IActionResult.</returns>
        public IActionResult Index()
        {
            // No settings can be shown before the administrator password exists; the first visit
            // lands on the ChangePassword form instead.
            if (!Settings.Instance.PasswordInitialized)
            {
                return RedirectToAction(nameof(ChangePassword));
            }

            // A Process is created here only to read TlsCiphers; each cipher name serves as both
            // the value and the text of the MultiSelectList, and the saved SelectedTlsCiphers are
            // marked as preselected.
            Process p = new Process(true);
            ViewData["Ciphers"] = new MultiSelectList(p.TlsCiphers.Select(c => new
            {
                CipherId = c,
                Name = c
            }), "CipherId", "Name", Settings.Instance.CurrentSettings.SelectedTlsCiphers);
            Logger.Logger.WriteLine(LogLevels.Verbose, LOG_TAG, "Showing settings.");
            // Password and Username are nulled on the model passed to the view, so the view gets
            // no stored hash or admin name to put into the settings form.
            SettingsModel model = Settings.Instance.CurrentSettings.DeepCopy();
            model.Password = null;
            model.Username = null;
            return View(model);
        }

        /// <summary>
        /// Anonymous so it can run on the first-run form. Without LDAP the length must be 8 to 256
        /// inclusive: "admin" (5 characters) is rejected and "admin123" (8) passes. With LDAP on,
        /// any value, even null, is accepted.
        /// </summary>
        [AcceptVerbs(new[] { "Get", "Post" })]
        [AllowAnonymous]
        public IActionResult CheckUsernameLength(String username)
        {
            if (!Settings.Instance.CurrentSettings.UseLdap)
            {
                // The null test comes first so that reading Length can't throw when the field was
                // not sent.
                if (username != null && username.Length >= 8 && username.Length <= 256)
                {
                    return Json(true);
                }

                return Json("Username must be between 8 and 256 characters.");
            }

            return Json(true);
        }

        /// <summary>
        /// Change QSTVPN administrator password.
        /// </summary>
        /// <returns>IActionResult.</returns>
        public IActionResult ChangePassword()
        {
            // Renders an empty form; the POST below decides from PasswordInitialized whether the
            // old credentials must be checked.
            return View();
        }
        
        /// <summary>
        /// Change QSTVPN administrator password.
        /// </summary>
        /// <param name="model">The model.</param>
        /// <returns>IActionResult.</returns>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult ChangePassword([Bind("OldPassword,Password,ConfirmPassword,Username,OldUsername")] ChangeAdminPasswordModel model)
        {
            // Failed attribute or model checks re-render the form with what the user typed, before
            // anything is logged or changed.
            if(!ModelState.IsValid)
            {
                return View(nameof(ChangePassword), model);
            }
            
            Logger.Logger.WriteLine(LogLevels.Verbose, LOG_TAG, "Changing admin password.");
            // On first run there is no stored password, so the old-credential checks are skipped
            // and the first valid submission sets the credentials.
            if (Settings.Instance.PasswordInitialized)
            {
                // A wrong username and a wrong password give the same message, so the response
                // does not say which of the two failed.
                if (model.OldUsername != Settings.Instance.CurrentSettings.Username)
                {
                    ModelState.AddModelError(string.Empty, "Invalid existing username or password");
                    return View(nameof(ChangePassword), model);
                }
                
                // The stored Password holds HashPassword(username, password); the check recomputes
                // it from the stored username and the submitted old password and compares the two
                // strings.
                if (Hasher.HashPassword(Settings.Instance.CurrentSettings.Username, model.OldPassword) != Settings.Instance.CurrentSettings.Password)
                {
                    ModelState.AddModelError(string.Empty, "Invalid existing username or password");
                    return View(nameof(ChangePassword), model);
                }
            }

            // The new username must be stored before hashing, because the hash on the next line
            // reads CurrentSettings.Username. Swapped, the hash would use the old name, and the
            // check above, which hashes with the stored name, would then reject the correct
            // password.
            Settings.Instance.CurrentSettings.Username = model.Username;
            Settings.Instance.CurrentSettings.Password = Hasher.HashPassword(Settings.Instance.CurrentSettings.Username, model.Password);
            // Credentials are persisted immediately; Index then shows the settings only if
            // PasswordInitialized is true.
            Settings.Instance.Save(true);
            return RedirectToAction(nameof(Index));
        }

        /// <summary>
        /// Before the first password is set, the form has no old credentials to give, so anything
        /// passes. After that, only a non-blank value is required; the POST compares it with the
        /// stored username.
        /// </summary>
        [AcceptVerbs(new[] { "Get", "Post" })]
        [AllowAnonymous]
        public IActionResult CheckOldUser(String oldUsername)
        {
            if (!Settings.Instance.PasswordInitialized)
            {
                return Json(true);
            }
            
            if (!String.IsNullOrWhiteSpace(oldUsername))
            {
                return Json(true);
            }

            return Json("Old username is required.");
        }
      
        /// <summary>
        /// Same rule as CheckOldUser: optional on first run, otherwise it must not be blank. The
        /// hash comparison happens in the POST.
        /// </summary>
        [AcceptVerbs(new[] { "Get", "Post" })]
        [AllowAnonymous]
        public IActionResult CheckOldPass(String oldPassword)
        {
            if (!Settings.Instance.PasswordInitialized)
            {
                return Json(true);
            }
            
            if (!String.IsNullOrWhiteSpace(oldPassword))
            {
                return Json(true);
            }

            return Json("Old password is required.");
        }
        
        /// <summary>
        /// Edits the specified settings model.
        /// </summary>
        /// <param name="settingsModel">The settings model.</param>
        /// <param name="cipherId">The cipher identifier.</param>
        /// <returns>IActionResult.</returns>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult Edit([Bind("ServerPort,Protocol,MaxLogSizeInMib,ServerPublicAddress,UserActivationMessage,"
                                        + "UserActivationSubject,UserActivationExpiration,PasswordResetMessage,"
                                        + "PasswordResetSubject,PasswordResetExpiration,EmailSenderAddress,"
                                        + "CertificatesMessage,CertificatesSubject,SmtpServer,SmtpServerPort,SmtpSsl,SmtpUser,UseSendGrid,"
                                        + "NewHopeMode,NewHopeNamedParameter,TwoFactorAuthentication,UseLdap,"
                                        + "LdapServer,LdapServerPort,LdapPrefix,LdapPassAttr,LdapDn,LdapPassword,"
                                        + "LdapUser,SendGridApiKey,UseTlsCrypt")]
                                  SettingsModel settingsModel, string[] cipherId)
        {
            // The same first-run gate as Index, so a direct POST cannot save settings before
            // credentials exist.
            if (!Settings.Instance.PasswordInitialized)
            {
                return RedirectToAction(nameof(ChangePassword));
            }
            
            // SmtpPassword is not in the Bind list; with SMTP in use it is taken from
            // CurrentSettings, where SetSmtpPassword stores it, and it must already be set there.
            if (!settingsModel.UseSendGrid)
            {
                settingsModel.SmtpPassword = Settings.Instance.CurrentSettings.SmtpPassword;
                if (String.IsNullOrWhiteSpace(settingsModel.SmtpPassword))
                {
                    ModelState.AddModelError(nameof(settingsModel.SmtpUser), "SMTP server password must be set.");
                }

                if (String.IsNullOrWhiteSpace(settingsModel.SmtpUser))
                {
                    ModelState.AddModelError(nameof(settingsModel.SmtpUser), "SMTP server user must be set.");
                }
            }

            // Server-side copy of CheckSendGridApiKey, so the rule holds even when client-side
            // checks did not run.
            if (settingsModel.UseSendGrid && String.IsNullOrWhiteSpace(settingsModel.SendGridApiKey))
            {
                ModelState.AddModelError(nameof(settingsModel.SendGridApiKey), "SendGrid API key is not set up correctly.");
            }

            // LDAP fields are required only when LDAP is switched on. The port is not checked
            // here, only by CheckLdapServerPort.
            if (settingsModel.UseLdap)
            {
                if (String.IsNullOrWhiteSpace(settingsModel.LdapServer))
                {
                    ModelState.AddModelError(nameof(settingsModel.LdapServer), "LDAP server address must be set.");
                }

                if (String.IsNullOrWhiteSpace(settingsModel.LdapPassword))
                {
                    ModelState.AddModelError(nameof(settingsModel.LdapPassword), "Need LDAP binding password.");
                }

                if (String.IsNullOrWhiteSpace(settingsModel.LdapUser))
                {
                    ModelState.AddModelError(nameof(settingsModel.LdapUser), "Need LDAP admin distinguished name");
                }

                if (String.IsNullOrWhiteSpace(settingsModel.LdapDn))
                {
                    ModelState.AddModelError(nameof(settingsModel.LdapDn), "LDAP distinguished name is required.");
                }

                if (String.IsNullOrWhiteSpace(settingsModel.LdapPrefix))
                {
                    ModelState.AddModelError(nameof(settingsModel.LdapPrefix), "LDAP prefix is required.");
                }
            }
            
            // On any error the cipher list is rebuilt with the submitted selection preselected,
            // and the Index view is shown with the posted model instead of the stored settings.
            if (!ModelState.IsValid)
            {
                Process p = new Process(true);
                ViewData["Ciphers"] = new MultiSelectList(p.TlsCiphers.Select(c => new
                {
                    CipherId = c,
                    Name = c
                }), "CipherId", "Name", cipherId);
                return View(nameof(Index), settingsModel);
            }
            
            Logger.Logger.WriteLine(LogLevels.Verbose, LOG_TAG, "Editing settings.");
            // An empty selection falls back to one default cipher, so SelectedTlsCiphers is never
            // saved empty.
            if (cipherId.Length == 0)
            {
                cipherId = new[] { "TLS-NEWHOPE-RSA-WITH-AES-256-SHA256" };
            }

            // Read before Save, so the code can tell afterwards whether this save is the one that
            // made the settings Initialized.
            bool initializeAndStart = !Settings.Instance.Initialized;
            Settings.Instance.CurrentSettings.ServerPort = settingsModel.ServerPort;
            Settings.Instance.CurrentSettings.Protocol = settingsModel.Protocol;
            Settings.Instance.CurrentSettings.MaxLogSizeInMib = settingsModel.MaxLogSizeInMib;
            Settings.Instance.CurrentSettings.ServerPublicAddress = settingsModel.ServerPublicAddress;
            Settings.Instance.CurrentSettings.UserActivationMessage = settingsModel.UserActivationMessage;
            Settings.Instance.CurrentSettings.UserActivationSubject = settingsModel.UserActivationSubject;
            Settings.Instance.CurrentSettings.UserActivationExpiration = settingsModel.UserActivationExpiration;
            Settings.Instance.CurrentSettings.PasswordResetMessage = settingsModel.PasswordResetMessage;
            Settings.Instance.CurrentSettings.PasswordResetSubject = settingsModel.PasswordResetSubject;
            Settings.Instance.CurrentSettings.PasswordResetExpiration = settingsModel.PasswordResetExpiration;
            Settings.Instance.CurrentSettings.EmailSenderAddress = settingsModel.EmailSenderAddress;
            Settings.Instance.CurrentSettings.CertificatesMessage = settingsModel.CertificatesMessage;
            Settings.Instance.CurrentSettings.CertificatesSubject = settingsModel.CertificatesSubject;
            Settings.Instance.CurrentSettings.TwoFactorAuthentication = settingsModel.TwoFactorAuthentication;
            Settings.Instance.CurrentSettings.SmtpServer = settingsModel.SmtpServer;
            Settings.Instance.CurrentSettings.SmtpServerPort = settingsModel.SmtpServerPort;
            Settings.Instance.CurrentSettings.SmtpSsl = settingsModel.SmtpSsl;
            Settings.Instance.CurrentSettings.SmtpUser = settingsModel.SmtpUser;
            Settings.Instance.CurrentSettings.SmtpPassword = settingsModel.SmtpPassword;
            Settings.Instance.CurrentSettings.UseSendGrid = settingsModel.UseSendGrid;
            // The cipher list comes from the separate cipherId parameter, not from settingsModel,
            // after the empty-selection fallback above.
            Settings.Instance.CurrentSettings.SelectedTlsCiphers = cipherId;
            Settings.Instance.CurrentSettings.NewHopeMode = settingsModel.NewHopeMode;
            Settings.Instance.CurrentSettings.NewHopeNamedParameter = settingsModel.NewHopeNamedParameter;
            Settings.Instance.CurrentSettings.UseLdap = settingsModel.UseLdap;
            Settings.Instance.CurrentSettings.LdapServer = settingsModel.LdapServer;
            Settings.Instance.CurrentSettings.LdapServerPort = settingsModel.LdapServerPort;
            Settings.Instance.CurrentSettings.LdapUser = settingsModel.LdapUser;
            Settings.Instance.CurrentSettings.LdapPassword = settingsModel.LdapPassword;
            Settings.Instance.CurrentSettings.LdapDn = settingsModel.LdapDn;
            Settings.Instance.CurrentSettings.LdapPrefix = settingsModel.LdapPrefix;
            Settings.Instance.CurrentSettings.SendGridApiKey = settingsModel.SendGridApiKey;
            Settings.Instance.CurrentSettings.UseTlsCrypt = settingsModel.UseTlsCrypt;
            // A blank attribute name is stored as "userPassword" instead of an empty value.
            Settings.Instance.CurrentSettings.LdapPassAttr = String.IsNullOrWhiteSpace(settingsModel.LdapPassAttr) ? "userPassword" : settingsModel.LdapPassAttr;
            Settings.Instance.Save(false);
            // Example: on the first complete Edit, Initialized is false beforehand, so
            // initializeAndStart is true; if Save leaves Initialized true, OpenVPN starts. On
            // later edits initializeAndStart is false, and StartOpenVpn is not called again from
            // here.
            if (initializeAndStart && Settings.Instance.Initialized)
            {
                Core.StartOpenVpn();
            }

            // After a successful save the user goes to the home page, not back to the settings
            // form.
            return RedirectToAction(nameof(HomeController.Index), "Home");
        }

        [AcceptVerbs(new[] { "Get", "Post" })]
        public IActionResult CheckUserActivationMessage(String userActivationMessage)
        {
            // Blank or missing messages are rejected before the placeholder test, so Contains is
            // never called on null.
            if (String.IsNullOrWhiteSpace(userActivationMessage))
            {
                return Json("User activation message needs to be set.");
            }

            // The placeholder must appear exactly, with the same case (string.Contains is
            // ordinal). "Click ${activation_url}" is rejected.
            if (!userActivationMessage.Contains("${ACTIVATION_URL}"))
            {
                return Json("User activation message needs to contain ${ACTIVATION_URL}.");
            }

            return Json(true);
        }
        
        [AcceptVerbs(new[] { "Get", "Post" })]
        public IActionResult CheckPasswordResetMessage(String passwordResetMessage)
        {
            if (String.IsNullOrWhiteSpace(passwordResetMessage))
            {
                return Json("Password reset message needs to be set.");
            }

            // Same rule as the activation message, with ${RESET_PASSWORD_URL} as the required
            // placeholder.
            if (!passwordResetMessage.Contains("${RESET_PASSWORD_URL}"))
            {
                return Json("Password reset message needs to contain ${RESET_PASSWORD_URL}.");
            }

            return Json(true);
        }
        
        [AcceptVerbs(new[] { "Get", "Post" })]
        public IActionResult CheckOtpResetMessage(String otpResetMessage)
        {
            if (String.IsNullOrWhiteSpace(otpResetMessage))
            {
                return Json("2FA reset message needs to be set.");
            }

            // Same rule again, with ${RESET_OTP_URL} as the required placeholder.
            if (!otpResetMessage.Contains("${RESET_OTP_URL}"))
            {
                return Json("2FA reset message needs to contain ${RESET_OTP_URL}.");
            }

            return Json(true);
        }

        [AcceptVerbs(new[] { "Get", "Post" })]
        public IActionResult CheckServerUrl(string serverPublicAddress)
        {
            if (String.IsNullOrWhiteSpace(serverPublicAddress))
            {
                return Json("Server public address needs to be set.");
            }

            String cleanAddress;
            Boolean isHttps = false;
            if (serverPublicAddress.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase))
            {
                cleanAddress = serverPublicAddress.Substring(7);
            }
            else if (serverPublicAddress.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase))
            {
                cleanAddress = serverPublicAddress.Substring(8);
                isHttps = true;
            }
            else
            {
                return Json("Address must use HTTP or HTTPS protocol.");
            }

            if (cleanAddress.EndsWith("/"))
            {
                cleanAddress = cleanAddress.Substring(0, cleanAddress.Length - 1);
            }

            String[] addressSplit = cleanAddress.Split(":");
            if (addressSplit.Length > 2)
            {
                return Json("Port can only be specified once.");
            }

            if (addressSplit.Length == 1)
            {
                // With no port given, the default for the scheme is used: 443 for https and 80 for
                // http.
                addressSplit = new[] { addressSplit[0], isHttps ? "443" : "80" };
            }

            if (!Int32.TryParse(addressSplit[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out Int32 httpsPort))
            {
                return Json("The specified port is not a number or it's not in the correct format.");
            }

            if (httpsPort <= 0 || httpsPort > 65535)
            {
                return Json("Port must be bigger than 0 and less than 65536.");
            }

            Int32 firstIndexOfDot = addressSplit[0].IndexOf(".", StringComparison.InvariantCultureIgnoreCase);
            if (firstIndexOfDot == -1)
            {
                if (addressSplit[0].ToLower(System.Globalization.CultureInfo.CurrentCulture) == "localhost")
                {
                    return Json(true);
                }
                
                return Json("Invalid address without top level domain.");
            }

            // A leading period such as ".example.com" is rejected; a dot anywhere else is accepted
            // without further checks.
            if (firstIndexOfDot == 0)
            {
                return Json("Address cannot start with a period.");
            }

            return Json(true);
        }
        
        [AcceptVerbs(new[] { "Get", "Post" })]
        public IActionResult CheckSendGridApiKey(Boolean useSendGrid, String sendGridApiKey)
        {
            // The key is required only when SendGrid is chosen; Edit repeats this check on submit.
            if (!useSendGrid)
            {
                return Json(true);
            }

            if (!String.IsNullOrWhiteSpace(sendGridApiKey))
            {
                return Json(true);
            }

            return Json("SendGrid API key is not set up correctly.");
        }

        [AcceptVerbs(new[] { "Get", "Post" })]
        public IActionResult CheckSmtpServer(Boolean useSendGrid, String smtpServer)
        {
            // SMTP fields apply only when SendGrid is off, so every value passes while it is on.
            if (useSendGrid)
            {
                return Json(true);
            }

            if (!String.IsNullOrWhiteSpace(smtpServer))
            {
                return Json(true);
            }

            return Json("SMTP server address must be set.");
        }

        [AcceptVerbs(new[] { "Get", "Post" })]
        public IActionResult CheckSmtpServerPort(Boolean useSendGrid, Int32 smtpServerPort)
        {
            if (useSendGrid)
            {
                return Json(true);
            }

            // The port must lie between 1 and 65535 while SMTP is in use.
            if (smtpServerPort > 0 && smtpServerPort < 65536)
            {
                return Json(true);
            }

            return Json("SMTP server port must be a number between 1 and 65535.");
        }

        [AcceptVerbs(new[] { "Get", "Post" })]
        public IActionResult CheckSmtpPassword(Boolean useSendGrid, String smtpPassword)
        {
            // Like the other SMTP checks, this passes anything while SendGrid is on and otherwise
            // requires a non-blank value.
            if (useSendGrid)
            {
                return Json(true);
            }

            if (!String.IsNullOrWhiteSpace(smtpPassword))
            {
                return Json(true);
            }

            return Json("SMTP server password must be set");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult SetSmtpPassword(String smtpPassword)
        {
            // A blank password is refused, and the previously stored value is kept.
            if (String.IsNullOrWhiteSpace(smtpPassword))
            {
                return Json("SMTP server password must be set");
            }

            // The value is written straight into the live settings without Save; it is persisted
            // when a later Edit saves, which copies it through when SendGrid is off.
            Settings.Instance.CurrentSettings.SmtpPassword = smtpPassword;
            return Json(true);
        }

        [AcceptVerbs(new[] { "Get", "Post" })]
        public IActionResult CheckSmtpUser(Boolean useSendGrid, String smtpUser)
        {
            // The SMTP user is required only while SendGrid is off, matching the check Edit makes.
            if (useSendGrid)
            {
                return Json(true);
            }

            if (!String.IsNullOrWhiteSpace(smtpUser))
            {
                return Json(true);
            }

            return Json("SMTP server user must be set");
        }
        
        [AcceptVerbs(new[] { "Get", "Post" })]
        public IActionResult CheckLdapServerAddress(Boolean useLdap, String ldapServer)
        {
            // LDAP fields apply only when useLdap is true; otherwise every value passes.
            if (!useLdap)
            {
                return Json(true);
            }

            if (!String.IsNullOrWhiteSpace(ldapServer))
            {
                return Json(true);
            }

            return Json("LDAP server address must be set");
        }
        
        [AcceptVerbs(new[] { "Get", "Post" })]
        public IActionResult CheckLdapServerPort(Boolean useLdap, Int32 ldapServerPort)
        {
            if (!useLdap)
            {
                return Json(true);
            }

            // The LDAP port must lie between 1 and 65535 while LDAP is on; Edit itself does not
            // check the port.
            if (ldapServerPort > 0 && ldapServerPort < 65536)
            {
                return Json(true);
            }

            return Json("LDAP server port must be a number between 1 and 65535.");
        }
        
        [AcceptVerbs(new[] { "Get", "Post" })]
        public IActionResult CheckLdapBindUserName(Boolean useLdap, String ldapUser)
        {
            // Client-side counterpart of Edit's LdapUser check; it requires a non-blank value only
            // when LDAP is on.
            if (!useLdap)
            {
                return Json(true);
            }

            if (!String.IsNullOrWhiteSpace(ldapUser))
            {
                return Json(true);
            }

            return Json("Need LDAP admin distinguished name");
        }
        
        [AcceptVerbs(new[] { "Get", "Post" })]
        public IActionResult CheckLdapBindPassword(Boolean useLdap, String ldapPassword)
        {
            // Client-side counterpart of Edit's LdapPassword check.
            if (!useLdap)
            {
                return Json(true);
            }

            if (!String.IsNullOrWhiteSpace(ldapPassword))
            {
                return Json(true);
            }

            return Json("Need LDAP binding password");
        }
        
        [AcceptVerbs(new[] { "Get", "Post" })]
        public IActionResult CheckLdapDn(Boolean useLdap, String ldapDn)
        {
            // Client-side counterpart of Edit's LdapDn check.
            if (!useLdap)
            {
                return Json(true);
            }

            if (!String.IsNullOrWhiteSpace(ldapDn))
            {
                return Json(true);
            }

            return Json("LDAP distinguished name is required");
        }
    }
}
