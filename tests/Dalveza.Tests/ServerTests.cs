/*
 * These ordered steps run the built server as a separate process, drive its admin panel over HTTP
 * with Basic credentials, and check what it leaves on disk, in its database, in /proc and in its
 * log. Send, Get and Post wrap every request; Post first reads an antiforgery token from a panel
 * page. The static _admin credentials and the fixture's processes carry state from one step to the
 * next, so each step relies on the ones before it: the admin set in Step03, the settings saved in
 * Step05, the client certificate made in Step08, and so on. The fixture stops every started
 * process when the class ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using Process = System.Diagnostics.Process;
using Dalveza.Server;
using Dalveza.Server.Models;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Dalveza.Tests
{
    /// <summary>
    /// The server as its users run it: the built program, as root, with its data in
    /// /etc/com.ixlera.server (wiped first) and its log in /var/log/com.ixlera.server. The steps
    /// build on each other and run in the order of their names.
    /// </summary>
    [TestCaseOrderer("Dalveza.Tests.ByName", "Dalveza.Tests")]
    public class ServerTests : IClassFixture<ServerTests.Processes>
    {
        private const string DataDirectory = "/etc/com.ixlera.server";
        private const string LogFile = "/var/log/com.ixlera.server/ixlera-server.log";
        /// <summary>
        /// Derived from the test's own output folder by swapping the test project's path segment
        /// for the server's, so a base directory like …/tests/Dalveza.Tests/bin/Debug/ becomes
        /// …/Dalveza.Server/bin/Debug/, where the server binary is expected.
        /// </summary>
        private static readonly string ServerDirectory = AppContext.BaseDirectory.Replace(Path.Combine("tests", "Dalveza.Tests"), "Dalveza.Server");
        /// <summary>
        /// Receives the server's console output; StartServer deletes it before each start, so it
        /// only ever holds the current run, which Step13 reads for the fatal message.
        /// </summary>
        private static readonly string ServerOutput = Path.Combine(Path.GetTempPath(), "dalveza-server.out");
        /// <summary>
        /// Redirects are not followed so steps can assert the Redirect status and its Location; the
        /// base port matches the Listening(5000) wait in StartServer.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri("http://127.0.0.1:5000") };
        /// <summary>
        /// Static so it outlives each test instance; the starting pair is arbitrary because no
        /// admin exists yet, and Step03 replaces it twice as the admin password changes.
        /// </summary>
        private static (string, string) _admin = ("anything", "at-all");

        private readonly Processes _processes;

        public ServerTests(Processes processes)
        {
            _processes = processes;
        }

        /// <summary>
        /// Class fixture shared by all steps; Dispose stops the latest server and every client or
        /// slapd process registered in Others.
        /// </summary>
        public class Processes : IDisposable
        {
            /// <summary>
            /// Overwritten by each StartServer, so it always refers to the most recent server
            /// process.
            /// </summary>
            public Process Server;
            public List<Process> Others = new List<Process>();

            public void Dispose()
            {
                Support.Stop(Server);
                Others.ForEach(Support.Stop);
            }
        }

        /// <summary>
        /// A null credentials value sends no Authorization header, which Step02 uses for the
        /// anonymous request; extra ciphers are only posted when a form is given.
        /// </summary>
        private static HttpResponseMessage Send(HttpMethod method, string path, (string, string)? credentials, Dictionary<string, string> form = null, string[] ciphers = null)
        {
            var request = new HttpRequestMessage(method, path);
            if (credentials != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials.Value.Item1 + ":" + credentials.Value.Item2)));
            }
            if (form != null)
            {
                // Each cipher becomes one more repeated cipherId field after the form fields,
                // which is how a multi-select is posted.
                request.Content = new FormUrlEncodedContent(form.Concat((ciphers ?? new string[0]).Select(c => KeyValuePair.Create("cipherId", c))));
            }
            return Http.Send(request);
        }

        /// <summary>
        /// Always uses the current _admin and returns the body whatever the status code.
        /// </summary>
        private static string Get(string path) => Send(HttpMethod.Get, path, _admin).Content.ReadAsStringAsync().Result;

        /// <summary>
        /// Mutates the caller's dictionary by adding the token, so a form reused for a second Post
        /// simply gets a fresh token.
        /// </summary>
        private static HttpResponseMessage Post(string path, Dictionary<string, string> form, string[] ciphers = null)
        {
            // The token comes from the change-password page for its own posts and from the
            // Settings page for every other post, including Clients/Kill.
            var page = Get(path.StartsWith("/Settings/ChangePassword") ? path : "/Settings");
            form["__RequestVerificationToken"] = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
            return Send(HttpMethod.Post, path, _admin, form, ciphers);
        }

        /// <summary>
        /// A baseline form that passes validation; changes replace or add keys, and ciphers are
        /// sent separately through Post.
        /// </summary>
        private static Dictionary<string, string> SettingsForm(Dictionary<string, string> changes = null)
        {
            var form = new Dictionary<string, string>
            {
                ["ServerPort"] = "1194", ["Protocol"] = "0", ["MaxLogSizeInMib"] = "10", ["ServerPublicAddress"] = "https://vpn.example.org",
                ["UserActivationMessage"] = "Activate your account: ${ACTIVATION_URL}", ["UserActivationSubject"] = "Activation", ["UserActivationExpiration"] = "30",
                ["PasswordResetMessage"] = "Reset your password: ${RESET_PASSWORD_URL}", ["PasswordResetSubject"] = "Password reset", ["PasswordResetExpiration"] = "30",
                ["EmailSenderAddress"] = "vpn@example.org", ["SmtpServer"] = "localhost", ["SmtpServerPort"] = "25", ["SmtpUser"] = "mailer",
                ["NewHopeMode"] = "0", ["NewHopeNamedParameter"] = "0", ["LdapServerPort"] = "389"
            };
            foreach (var change in changes ?? new Dictionary<string, string>())
            {
                form[change.Key] = change.Value;
            }
            return form;
        }

        private void StartServer()
        {
            File.Delete(ServerOutput);
            _processes.Server = Support.StartIn(ServerDirectory, Path.Combine(ServerDirectory, "Dalveza.Server"), ServerOutput);
            // The longest wait in the file, since the first start must also create the keys Step01
            // checks; it stops early if the process exits.
            Support.WaitFor(() => Support.Listening(5000) || _processes.Server.HasExited, 300, "the admin panel");
            // On an early exit the failure message is the server's captured output.
            Assert.False(_processes.Server.HasExited, Support.ReadShared(ServerOutput));
        }

        /// <summary>
        /// A process counts as the server's OpenVPN when its command line contains
        /// --management-client-auth; the result is every such process id.
        /// </summary>
        private static int[] OpenVpnProcesses() =>
            Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(p => p.All(char.IsDigit))
                .Where(p => Support.ReadShared($"/proc/{p}/cmdline").Contains("--management-client-auth")).Select(int.Parse).ToArray();

        /// <summary>
        /// Uses the client1 certificate and key that Step08 issues, on port 1194 from SettingsForm,
        /// and registers the process so the fixture stops it.
        /// </summary>
        private Process StartClient(string user, string password, string log)
        {
            var client = Support.StartClient(1194, Path.Combine(DataDirectory, "CA", "ca.crt"), Path.Combine(DataDirectory, "easyrsa", "issued", "client1.crt"),
                Path.Combine(DataDirectory, "easyrsa", "private", "client1.key"), user, password, log);
            _processes.Others.Add(client);
            return client;
        }

        private static void AddUser(string username, string password, bool activated)
        {
            // The password is hashed as the server's settings say (no LDAP here); this process
            // may have read an older settings.json before Step01 wiped it.
            Settings.Instance.CurrentSettings.UseLdap = false;
            // Writes straight into the server's database, so the running server sees these users
            // at their next client login.
            using var context = new DalvezaContext();
            context.Users.Add(new UserModel { Username = username, Password = password, Email = username + "@example.org", Activated = activated });
            context.SaveChanges();
        }

        [Fact]
        public void Step01_StartUp_makes_the_pki_keys_and_database_and_serves_the_panel()
        {
            // Stops a leftover server from an earlier run before its data directory is wiped.
            Support.Stop(Process.GetProcessesByName("Dalveza.Server").FirstOrDefault());
            if (Directory.Exists(DataDirectory))
            {
                Directory.Delete(DataDirectory, true);
            }
            // Removing the log here makes Step14 see only the lines written since this step.
            Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
            File.Delete(LogFile);

            StartServer();
            foreach (var file in new[] { "dh.pem", "ca.crt", "ca.key", "server.key", "server.crt", "ta.key" })
            {
                Assert.True(new FileInfo(Path.Combine(DataDirectory, "CA", file)).Length > 0, file);
            }
            Assert.Contains("BEGIN DH PARAMETERS", File.ReadAllText(Path.Combine(DataDirectory, "CA", "dh.pem")));
            Assert.Contains("TELSANIX-VPN Server", Support.Run("openssl", "x509", "-noout", "-subject", "-in", Path.Combine(DataDirectory, "CA", "server.crt")));
            Assert.Contains("OK", Support.Run("openssl", "verify", "-CAfile", Path.Combine(DataDirectory, "CA", "ca.crt"), Path.Combine(DataDirectory, "CA", "server.crt")));
            Assert.Contains("OpenVPN Static key", File.ReadAllText(Path.Combine(DataDirectory, "CA", "ta.key")));
            using var context = new DalvezaContext();
            // Exactly five applied migrations are expected; adding a migration to the server means
            // changing this count.
            Assert.Equal(5, context.Database.GetAppliedMigrations().Count());
            Assert.Empty(context.Database.GetPendingMigrations());
            // All four tables are summed, so any row in any of them fails the step.
            Assert.Equal(0, context.Users.Count() + context.ConnectedUsersStats.Count() + context.DataTransferStats.Count() + context.UserTransferStats.Count());
            // OpenVPN must not run until valid settings are saved in Step05.
            Assert.Empty(OpenVpnProcesses());
        }

        [Fact]
        public void Step02_SignIn_challenges_and_sends_everyone_to_ChangePassword_before_an_admin_exists()
        {
            // No credentials at all gives a Basic challenge, while any credentials are sent to
            // ChangePassword until an admin exists.
            var anonymous = Send(HttpMethod.Get, "/", null);
            Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
            Assert.Equal("Basic", anonymous.Headers.WwwAuthenticate.Single().Scheme);
            var anyone = Send(HttpMethod.Get, "/Clients", ("someone", "whatever"));
            Assert.Equal((HttpStatusCode.Redirect, "/Settings/ChangePassword"), (anyone.StatusCode, anyone.Headers.Location?.ToString()));
            Assert.Contains("name=\"OldUsername\"", Get("/Settings/ChangePassword"));
        }

        [Fact]
        public void Step03_ChangePassword_sets_the_admin_and_checks_the_old_credentials_afterwards()
        {
            // Too short a username and mismatched passwords; the expected messages are
            // HTML-encoded as the page renders them.
            var form = new Dictionary<string, string> { ["Username"] = "short", ["Password"] = "password1", ["ConfirmPassword"] = "password2" };
            var invalid = Post("/Settings/ChangePassword", form).Content.ReadAsStringAsync().Result;
            Assert.Contains("minimum length of &#x27;8&#x27;", invalid);
            Assert.Contains("Passwords don&#x27;t match.", invalid);

            form = new Dictionary<string, string> { ["Username"] = "administrator", ["Password"] = "password1", ["ConfirmPassword"] = "password1" };
            Assert.Equal(HttpStatusCode.Redirect, Post("/Settings/ChangePassword", form).StatusCode);
            // Once the admin is set, the placeholder credentials no longer pass.
            Assert.Equal(HttpStatusCode.Unauthorized, Send(HttpMethod.Get, "/Settings", _admin).StatusCode);
            _admin = ("administrator", "password1");

            // With an admin in place the form also needs the old username and password, and a
            // wrong old password keeps the page with an error.
            form = new Dictionary<string, string> { ["OldUsername"] = "administrator", ["OldPassword"] = "wrong-one", ["Username"] = "administrator", ["Password"] = "password2", ["ConfirmPassword"] = "password2" };
            Assert.Contains("Invalid existing username or password", Post("/Settings/ChangePassword", form).Content.ReadAsStringAsync().Result);
            form["OldPassword"] = "password1";
            Assert.Equal(HttpStatusCode.Redirect, Post("/Settings/ChangePassword", form).StatusCode);
            // The first admin password stops working as soon as the change succeeds.
            Assert.Equal(HttpStatusCode.Unauthorized, Send(HttpMethod.Get, "/Settings", _admin).StatusCode);
            _admin = ("administrator", "password2");
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Get, "/Settings", _admin).StatusCode);
        }

        [Fact]
        public void Step04_Settings_page_shows_every_bound_field_and_the_ciphers_of_the_installed_openvpn()
        {
            var page = Get("/Settings");
            // Every key of SettingsForm plus fields the baseline form never posts must appear as
            // inputs on the page.
            foreach (var field in SettingsForm().Keys.Concat(new[] { "UseTlsCrypt", "SmtpSsl", "UseSendGrid", "SendGridApiKey", "CertificatesMessage", "CertificatesSubject", "TwoFactorAuthentication", "UseLdap", "LdapServer", "LdapUser", "LdapPassword", "LdapDn", "LdapPrefix", "LdapPassAttr", "SmtpPassword" }))
            {
                Assert.Contains($"name=\"{field}\"", page);
            }
            // The cipher list is read from the installed OpenVPN the same way the server does, and
            // each one must appear as an option.
            var ciphers = new Dalveza.OpenVpn.Process(true).TlsCiphers;
            Assert.NotEmpty(ciphers);
            Assert.All(ciphers, c => Assert.Contains($"<option value=\"{c}\">", page));
        }

        [Fact]
        public void Step05_Edit_shows_errors_and_a_valid_save_starts_openvpn()
        {
            // SMTP user emptied, LDAP switched on without a server and port 0; the password
            // message shows because no SMTP password is stored yet.
            var invalid = Post("/Settings/Edit", SettingsForm(new Dictionary<string, string> { ["SmtpUser"] = "", ["UseLdap"] = "true", ["ServerPort"] = "0" })).Content.ReadAsStringAsync().Result;
            Assert.Contains("SMTP server password must be set.", invalid);
            Assert.Contains("SMTP server user must be set.", invalid);
            Assert.Contains("LDAP server address must be set.", invalid);
            Assert.Contains("The field Server port. must be between 1 and 65535.", invalid);
            // Failed validation must not start OpenVPN.
            Assert.Empty(OpenVpnProcesses());

            // The SMTP password is stored through its own endpoint, which answers true, before the
            // full settings are saved.
            var stored = Post("/Settings/SetSmtpPassword", new Dictionary<string, string> { ["smtpPassword"] = "mailpass" });
            Assert.Equal("true", stored.Content.ReadAsStringAsync().Result);
            var saved = Post("/Settings/Edit", SettingsForm(), new[] { "TLS-ECDHE-RSA-WITH-AES-256-GCM-SHA384", "TLS-ECDHE-ECDSA-WITH-AES-256-GCM-SHA384" });
            Assert.Equal((HttpStatusCode.Redirect, "/"), (saved.StatusCode, saved.Headers.Location?.ToString()));
            // A valid save redirects home and starts exactly one OpenVPN process.
            Support.WaitFor(() => OpenVpnProcesses().Length == 1, 20, "OpenVPN to start");
            var commandLine = Support.ReadShared($"/proc/{OpenVpnProcesses()[0]}/cmdline").Replace('\0', ' ');
            // The expected string lists the two ciphers in the reverse of the posted order, so it
            // depends on how the server orders them.
            Assert.Contains("--tls-cipher TLS-ECDHE-ECDSA-WITH-AES-256-GCM-SHA384:TLS-ECDHE-RSA-WITH-AES-256-GCM-SHA384", commandLine);
            Assert.Contains("\"SmtpPassword\":\"mailpass\"", File.ReadAllText(Path.Combine(DataDirectory, "settings.json")));
        }

        [Fact]
        public void Step06_Field_checks_answer_true_or_their_message()
        {
            // These validation endpoints answer JSON: true when the value is accepted, otherwise
            // the message as a quoted JSON string.
            Assert.Equal("true", Get("/Settings/CheckServerUrl?serverPublicAddress=https://vpn.example.org:8443/"));
            Assert.Equal("\"Address must use HTTP or HTTPS protocol.\"", Get("/Settings/CheckServerUrl?serverPublicAddress=ftp://vpn.example.org"));
            Assert.Equal("\"Username must be between 8 and 256 characters.\"", Get("/Settings/CheckUsernameLength?username=short"));
            // Port 0 passes here because SendGrid is used instead of SMTP.
            Assert.Equal("true", Get("/Settings/CheckSmtpServerPort?useSendGrid=true&smtpServerPort=0"));
            Assert.Equal("\"LDAP server port must be a number between 1 and 65535.\"", Get("/Settings/CheckLdapServerPort?useLdap=true&ldapServerPort=0"));
            Assert.Equal("\"User activation message needs to contain ${ACTIVATION_URL}.\"", Get("/Settings/CheckUserActivationMessage?userActivationMessage=Activate+now"));
            Assert.Equal("\"Password reset message needs to be set.\"", Get("/Settings/CheckPasswordResetMessage?passwordResetMessage="));
            Assert.Equal("\"Old password is required.\"", Get("/Settings/CheckOldPass?oldPassword="));
        }

        [Fact]
        public void Step07_Dashboard_shows_the_versions_state_and_clients()
        {
            Support.WaitFor(() => Get("/").Contains("Connected - SUCCESS"), 20, "OpenVPN's state");
            var page = Get("/");
            Assert.Contains("<dd>1.0.0.0</dd>", page);
            Assert.Matches("<dd>OpenVPN 2\\.6\\.\\d+ [^<]*\\[AEAD\\]", page);
            // Matches the view's exact markup, newline and indentation included, so a change in
            // the view's whitespace breaks this.
            Assert.Contains("<dt>Connected clients</dt>\n    <dd>0</dd>", page);
            Assert.Contains("Request ID", Get("/Home/Error"));
        }

        [Fact]
        public void Step08_A_client_gets_in_only_with_an_activated_users_password()
        {
            // Issues the client1 certificate that StartClient uses in this and later steps.
            Crypto.GenerateKeyAndCsr("client1", "client1");
            Crypto.SignRequest(false, "client1");
            AddUser("vpnuser1", "vpn-password", true);
            AddUser("inactive", "vpn-password", false);

            // One at a time: a client certificate is let in once (no --duplicate-cn).
            foreach (var (user, password) in new[] { ("vpnuser1", "wrong-password"), ("inactive", "vpn-password") })
            {
                var refused = Path.GetTempFileName();
                StartClient(user, password, refused);
                // Each refused client must show AUTH_FAILED in its own log before the next one
                // starts.
                Support.WaitFor(() => Support.ReadShared(refused).Contains("AUTH_FAILED"), 30, user + " to be refused");
            }
            var log = Path.GetTempFileName();
            StartClient("vpnuser1", "vpn-password", log);
            Support.WaitFor(() => Support.ReadShared(log).Contains("Initialization Sequence Completed"), 30, "the client to connect");
        }

        [Fact]
        public void Step09_Clients_lists_the_connected_client_and_Kill_disconnects_it()
        {
            // The dashboard count can lag the connection, hence the wait.
            Support.WaitFor(() => Get("/").Contains("<dt>Connected clients</dt>\n    <dd>1</dd>"), 10, "the dashboard to count the client");
            var page = Get("/Clients");
            Assert.Contains("<td>vpnuser1</td>", page);
            Assert.Contains("<td>client1</td>", page);
            Assert.Contains("<td>linux</td>", page);
            Assert.Matches("<td>127\\.0\\.0\\.1:\\d+</td>", page);
            Assert.Matches("<td>[1-9]\\d* in, [1-9]\\d* out</td>", page);
            // The client id is taken from the Kill link on the page.
            var id = Regex.Match(page, "/Clients/Kill/(\\d+)").Groups[1].Value;

            // Only a form post from the panel kills a client.
            Assert.Equal(HttpStatusCode.MethodNotAllowed, Send(HttpMethod.Get, "/Clients/Kill/" + id, _admin).StatusCode);
            // A POST without the antiforgery token is rejected; Post below adds it and succeeds.
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Post, "/Clients/Kill/" + id, _admin).StatusCode);
            Assert.Equal(HttpStatusCode.Redirect, Post("/Clients/Kill/" + id, new Dictionary<string, string>()).StatusCode);
            // Disconnection is confirmed when the Kill link for that id is gone from the list.
            Support.WaitFor(() => !Get("/Clients").Contains("/Clients/Kill/" + id + "\""), 10, "the client to be disconnected");
        }

        [Fact]
        public void Step10_Stats_return_the_samples_of_the_last_hour()
        {
            // Waits until the server has stored a traffic sample for the user, which can take up
            // to the 40 given.
            Support.WaitFor(() => Get("/Stats/UserTransferStats").Contains("\"u\":\"vpnuser1\""), 40, "a sample of the user's traffic");
            var users = System.Text.Json.JsonDocument.Parse(Get("/Stats/ConnectedUsers")).RootElement;
            Assert.Contains(users.EnumerateArray(), p => p.GetProperty("y").GetInt64() >= 1);
            var transfer = System.Text.Json.JsonDocument.Parse(Get("/Stats/TransferStats")).RootElement;
            // TransferStats answers two series, and the first must hold a positive sample.
            Assert.Equal(2, transfer.GetArrayLength());
            Assert.Contains(transfer[0].EnumerateArray(), p => p.GetProperty("y").GetInt64() > 0);
            // Per-user stats are an array of objects keyed by u, each with its series under d.
            var perUser = System.Text.Json.JsonDocument.Parse(Get("/Stats/UserTransferStats")).RootElement.EnumerateArray().Single(u => u.GetProperty("u").GetString() == "vpnuser1");
            Assert.Contains(perUser.GetProperty("d")[1].EnumerateArray(), p => p.GetProperty("y").GetInt64() > 0);
        }

        [Fact]
        public void Step11_With_Use_LDAP_a_client_gets_in_with_its_ldap_password()
        {
            // A throwaway slapd on port 3389 with an mdb database in a temp directory and the root
            // DN and password the panel is given below.
            var dir = Directory.CreateTempSubdirectory("slapd").FullName;
            Directory.CreateDirectory(Path.Combine(dir, "db"));
            File.WriteAllText(Path.Combine(dir, "slapd.conf"), string.Join("\n",
                "include /etc/ldap/schema/core.schema", "include /etc/ldap/schema/cosine.schema", "include /etc/ldap/schema/inetorgperson.schema",
                "modulepath /usr/lib/ldap", "moduleload back_mdb", "database mdb", "suffix \"dc=example,dc=org\"",
                "rootdn \"cn=admin,dc=example,dc=org\"", "rootpw admin-secret", $"directory {dir}/db", ""));
            // Registered with the fixture so it is stopped when the class ends.
            _processes.Others.Add(Support.Start("/usr/sbin/slapd", Path.Combine(dir, "slapd.log"), "-d", "0", "-f", Path.Combine(dir, "slapd.conf"), "-h", "ldap://127.0.0.1:3389/"));
            Support.WaitFor(() => Support.Listening(3389), 20, "slapd");
            // Adds the base entry, the people unit and one user whose userPassword is the password
            // the second client uses.
            File.WriteAllText(Path.Combine(dir, "users.ldif"), string.Join("\n",
                "dn: dc=example,dc=org", "objectClass: dcObject", "objectClass: organization", "o: Example", "dc: example", "",
                "dn: ou=people,dc=example,dc=org", "objectClass: organizationalUnit", "ou: people", "",
                "dn: uid=ldapuser,ou=people,dc=example,dc=org", "objectClass: inetOrgPerson", "uid: ldapuser", "cn: LDAP User", "sn: User", "userPassword: ldap-password", ""));
            Support.Run("ldapadd", "-x", "-H", "ldap://127.0.0.1:3389/", "-D", "cn=admin,dc=example,dc=org", "-w", "admin-secret", "-f", Path.Combine(dir, "users.ldif"));

            // Saving with LDAP on makes client logins check against the directory under ou=people
            // with uid as the prefix.
            var saved = Post("/Settings/Edit", SettingsForm(new Dictionary<string, string>
            {
                ["UseLdap"] = "true", ["LdapServer"] = "127.0.0.1", ["LdapServerPort"] = "3389", ["LdapUser"] = "cn=admin,dc=example,dc=org",
                ["LdapPassword"] = "admin-secret", ["LdapDn"] = "ou=people,dc=example,dc=org", ["LdapPrefix"] = "uid"
            }), new[] { "TLS-ECDHE-RSA-WITH-AES-256-GCM-SHA384" });
            Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);

            var wrong = Path.GetTempFileName();
            StartClient("ldapuser", "not-the-password", wrong);
            Support.WaitFor(() => Support.ReadShared(wrong).Contains("AUTH_FAILED"), 30, "the wrong LDAP password to be refused");
            var log = Path.GetTempFileName();
            StartClient("ldapuser", "ldap-password", log);
            Support.WaitFor(() => Support.ReadShared(log).Contains("Initialization Sequence Completed"), 30, "the LDAP user to connect");
            // The LDAP user shows on the Clients page like a database user.
            Assert.Contains("<td>ldapuser</td>", Get("/Clients"));
        }

        [Fact]
        public void Step12_Ending_the_server_stops_openvpn_and_a_restart_keeps_the_settings_and_starts_it()
        {
            var openVpn = OpenVpnProcesses().Single();
            // SIGTERM lets the server shut down, and OpenVPN must end with it.
            Support.Run("kill", "-TERM", _processes.Server.Id.ToString());
            Support.WaitFor(() => _processes.Server.HasExited, 30, "the server to end");
            Support.WaitFor(() => !Directory.Exists("/proc/" + openVpn), 20, "OpenVPN to end");

            StartServer();
            // The restarted server starts OpenVPN on its own because valid settings are already
            // saved.
            Support.WaitFor(() => OpenVpnProcesses().Length == 1, 20, "OpenVPN to start with the server");
            // The LDAP bind DN saved in Step11 survives the restart.
            Assert.Contains("value=\"cn=admin,dc=example,dc=org\"", Get("/Settings"));
        }

        [Fact]
        public void Step13_OpenVpn_dying_ends_the_server_with_an_error()
        {
            // SIGKILL stops OpenVPN without notice; the server must then exit with a nonzero code
            // and say why on its output.
            Support.Run("kill", "-KILL", OpenVpnProcesses().Single().ToString());
            Support.WaitFor(() => _processes.Server.HasExited, 20, "the server to end");
            Assert.NotEqual(0, _processes.Server.ExitCode);
            Assert.Contains("Fatal error: OpenVPN exited with code", Support.ReadShared(ServerOutput));
        }

        [Fact]
        public void Step14_The_log_file_holds_the_lines_at_the_configured_level()
        {
            // Holds every run since Step01 deleted the file.
            var log = File.ReadAllText(LogFile);
            Assert.Contains("[Warning] qstvpn.server.manager: Client", log);
            Assert.Contains("[Error] ixlera.server: FATAL ERROR - OpenVPN exited with code", log);
            // No Info lines means the configured level keeps only warnings and above.
            Assert.DoesNotContain("[Info]", log);
        }

        [Fact]
        public void Step15_RevokeCertificate_revokes_an_issued_certificate_and_removes_its_files()
        {
            // Runs the certificate code in this process against the same data directory, with the
            // server already stopped by Step13.
            Crypto.GenerateKeyAndCsr("someone", "42");
            Crypto.SignRequest(false, "42");
            Assert.Contains("someone", Crypto.ReadCertificate("42"));
            Crypto.RevokeCertificate("someone", 42);
            // A revoked entry in index.txt starts with R and ends with the certificate's common
            // name.
            Assert.Contains(File.ReadAllLines(Path.Combine(DataDirectory, "easyrsa", "index.txt")), line => line.StartsWith("R") && line.EndsWith("/CN=someone"));
            Assert.False(File.Exists(Path.Combine(DataDirectory, "easyrsa", "issued", "42.crt")));
            Assert.False(File.Exists(Path.Combine(DataDirectory, "easyrsa", "private", "42.key")));

            // A failed revoke (nothing was issued) keeps the files.
            Crypto.GenerateKeyAndCsr("unsigned", "43");
            // Certificate 43 has a key and request but was never signed, so revoking it throws.
            Assert.Throws<ApplicationException>(() => Crypto.RevokeCertificate("unsigned", 43));
            Assert.True(File.Exists(Path.Combine(DataDirectory, "easyrsa", "private", "43.key")));
        }

        [Fact]
        public void Step16_A_new_CA_gets_a_server_certificate_of_its_own()
        {
            // Removing the easyrsa folder and the CA certificate makes the next start build a new
            // CA.
            Directory.Delete(Path.Combine(DataDirectory, "easyrsa"), true);
            File.Delete(Path.Combine(DataDirectory, "CA", "ca.crt"));
            StartServer();
            // The server certificate must verify against the new CA, so the server issued a fresh
            // one.
            Assert.Contains("OK", Support.Run("openssl", "verify", "-CAfile", Path.Combine(DataDirectory, "CA", "ca.crt"), Path.Combine(DataDirectory, "CA", "server.crt")));
        }
    }
}
