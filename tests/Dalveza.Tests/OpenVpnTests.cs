/*
 * Tests the Dalveza.OpenVpn library at three levels. The first is a real OpenVPN server and client
 * driven through Management. The second is a fake daemon on a TCP socket that checks the
 * management protocol line by line. The third is the value types and argument building, which run
 * no process. Events land in a concurrent dictionary keyed by name, which the test polls through
 * Support.WaitFor with a time limit.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Dalveza.OpenVpn;
using Xunit;

namespace Dalveza.Tests
{
    public class OpenVpnTests
    {
        [Fact]
        public void Process_and_Management_bring_up_a_real_server_and_let_a_client_in_and_out()
        {
            var pki = Support.MakePki();
            var password = Password.Generate();
            // The same generated password goes to Management and, through this file, to OpenVPN,
            // so the daemon can log in to the management port.
            var passwordFile = Path.GetTempFileName();
            File.WriteAllText(passwordFile, password);
            var seen = new ConcurrentDictionary<string, object>();
            System.Diagnostics.Process client = null;

            // Management listens on ManagementPort, and OpenVPN, started with ManagementClient,
            // connects to it.
            using var management = new Management(true, password);
            management.StateReceived += (s, e) => seen[e.State.Name.ToString()] = e.State;
            // Server is set, so OpenVPN gets --management-client-auth and waits for this answer
            // before it lets the client in.
            management.ClientConnected += (s, e) =>
            {
                seen["connect"] = e;
                management.ClientAuthenticate(e.ClientId, e.KeyId.Value);
            };
            management.ClientEstablished += (s, e) => seen["established"] = e;
            management.ClientStatisticsReceived += (s, e) => seen["bytes"] = e;
            management.ServerStatisticsReceived += (s, e) => seen["load"] = e;
            management.ClientDisconnected += (s, e) => seen["disconnect"] = e;
            var output = new ConcurrentQueue<string>();
            // ManagementHold keeps OpenVPN waiting, once it is connected to management, until
            // Release is called; the check after the management connection relies on it.
            using var process = new Dalveza.OpenVpn.Process(true)
            {
                Device = "tun", Port = 11944, Protocol = Protocol.Udp, Server = new Route("10.0.9.0", "255.255.255.0", "10.0.9.1", null),
                CertificateAuthorityFile = Path.Combine(pki, "ca.crt"), CertificateFile = Path.Combine(pki, "server.crt"),
                PrivateKeyFile = Path.Combine(pki, "server.key"), DiffieHellmanParametersFile = "none", Verbosity = 3,
                ManagementInterface = new Host("127.0.0.1", management.ManagementPort), ManagementInterfacePasswordFile = passwordFile,
                ManagementClient = true, ManagementHold = true, ManagementQueryPasswords = true, ManagementSendSignal = true
            };
            process.OnOutputDataReceived += (s, e) => output.Enqueue(e.Data);
            try
            {
                process.Start(false, null);
                Support.WaitFor(() => management.Connected, 20, "the management connection");
                // No Connected state may arrive while the hold is on.
                Assert.DoesNotContain("Connected", seen.Keys);
                management.Release();
                Support.WaitFor(() => seen.ContainsKey("Connected"), 20, "the server to come up");
                // The version reply can arrive after the Connected state, so it is waited for on
                // its own.
                Support.WaitFor(() => management.Version.Application != null, 5, "the version");
                Assert.Equal("OpenVPN", management.Version.Application);
                Assert.StartsWith("2.", management.Version.Version);

                var log = Path.GetTempFileName();
                // The password holds a comma and an equals sign, to check that the environment
                // values keep both.
                client = Support.StartClient(11944, Path.Combine(pki, "ca.crt"), Path.Combine(pki, "client.crt"), Path.Combine(pki, "client.key"), "alice", "s3cret,=x", log);
                Support.WaitFor(() => seen.ContainsKey("established"), 30, "the client to be established");
                var connect = (ClientEventArgs) seen["connect"];
                Assert.Equal("alice", connect.Environment["username"]);
                Assert.Equal("s3cret,=x", connect.Environment["password"]);
                // common_name comes from the client certificate made by MakePki.
                Assert.Equal("client", connect.Environment["common_name"]);
                Support.WaitFor(() => Support.ReadShared(log).Contains("Initialization Sequence Completed"), 10, "the client's tunnel");

                // Byte counts arrive periodically after the bytecount command seen in the next
                // test, so up to 30 seconds are allowed.
                Support.WaitFor(() => seen.ContainsKey("bytes") && seen.ContainsKey("load"), 30, "byte counts and load statistics");
                Assert.True(((ClientStatisticsEventArgs) seen["bytes"]).BytesIn > 0);
                // The server statistics count the single client.
                Assert.Equal(1, ((ServerStatisticsEventArgs) seen["load"]).Clients);

                // Killing the client through management must raise ClientDisconnected.
                management.ClientKill(connect.ClientId);
                Support.WaitFor(() => seen.ContainsKey("disconnect"), 20, "the client to be disconnected");
                Support.Stop(client);

                // The terminate signal reaches OpenVPN as SIGTERM, which its output shows before
                // it exits.
                management.Signal(Signals.Terminate);
                Support.WaitFor(() => process.HasExited, 20, "OpenVPN to exit");
                Assert.Contains(output, line => line != null && line.Contains("SIGTERM"));
            }
            finally
            {
                // This runs after a failed assertion too, so the client and the server are stopped
                // either way.
                Support.Stop(client);
                process.Close();
            }
        }

        [Fact]
        public void Management_parses_what_the_daemon_sends_and_quotes_what_it_answers()
        {
            var seen = new ConcurrentDictionary<string, object>();
            using var management = new Management(true, "pw");
            management.ClientConnected += (s, e) => seen["connect"] = e;
            management.ClientStatisticsReceived += (s, e) => seen["bytes"] = e;
            management.ServerStatisticsReceived += (s, e) => seen["load"] = e;
            management.StateReceived += (s, e) => seen["state"] = e.State;
            management.LogReceived += (s, e) => seen["log"] = e.Log;
            management.FatalErrorReceived += (s, e) => seen["fatal"] = e.Message;
            // The test plays the daemon and connects to the management port as OpenVPN does with
            // ManagementClient.
            using var daemon = new TcpClient("127.0.0.1", management.ManagementPort);
            var writer = new StreamWriter(daemon.GetStream()) { AutoFlush = true, NewLine = "\n" };
            var reader = new StreamReader(daemon.GetStream());

            // The prompt has no line end, as the daemon sends it, and Management answers with the
            // password on a line of its own.
            writer.Write("ENTER PASSWORD:");
            Assert.Equal("pw", reader.ReadLine());
            writer.WriteLine("SUCCESS: password is correct");
            // Once the password is accepted, Management sends these six commands in this order.
            Assert.Equal(new[] { "version", "state on", "state", "log on", "echo on", "bytecount 10" }, Enumerable.Range(0, 6).Select(_ => reader.ReadLine()));

            writer.WriteLine(">CLIENT:CONNECT,5,1");
            writer.WriteLine(">CLIENT:ENV,username=bob");
            // Only the first '=' splits the name from the value, and commas stay in the value, so
            // the password read back is a=b,c.
            writer.WriteLine(">CLIENT:ENV,password=a=b,c");
            writer.WriteLine(">CLIENT:ENV,END");
            // Client 5 reports 100 bytes in and 200 out.
            writer.WriteLine(">BYTECOUNT_CLI:5,100,200");
            // This SUCCESS line is parsed as server statistics: 1 client, 300 bytes in and 400
            // out.
            writer.WriteLine("SUCCESS: nclients=1,bytesin=300,bytesout=400");
            // The empty trailing fields leave the state's port null.
            writer.WriteLine(">STATE:1700000000,CONNECTED,SUCCESS,10.0.8.1,,,,");
            // The level letter W is read as Warning.
            writer.WriteLine(">LOG:1700000000,W,careful");
            writer.WriteLine(">FATAL:boom");
            // FATAL is sent last, so the test waits for it before checking the rest.
            Support.WaitFor(() => seen.ContainsKey("fatal"), 5, "the notifications");

            var connect = (ClientEventArgs) seen["connect"];
            Assert.Equal((5u, 1u), (connect.ClientId, connect.KeyId.Value));
            Assert.Equal("a=b,c", connect.Environment["password"]);
            Assert.Equal(200, ((ClientStatisticsEventArgs) seen["bytes"]).BytesOut);
            Assert.Equal((1L, 300L), (((ServerStatisticsEventArgs) seen["load"]).Clients, ((ServerStatisticsEventArgs) seen["load"]).BytesIn));
            Assert.Equal((States.Connected, "10.0.8.1", (ushort?) null), (((State) seen["state"]).Name, ((State) seen["state"]).TunnelAddress, ((State) seen["state"]).Port));
            Assert.Equal((LogLevels.Warning, "careful"), (((Log) seen["log"]).Level, ((Log) seen["log"]).Message));
            Assert.Equal("boom", seen["fatal"]);

            // The deny reason goes in double quotes with its own quotes escaped by a backslash,
            // and the three commands go out in the order called.
            management.ClientDeny(5, 1, "no \"way\"");
            management.ClientAuthenticate(6, 0);
            management.Release();
            Assert.Equal("client-deny 5 1 \"no \\\"way\\\"\"", reader.ReadLine());
            Assert.Equal("client-auth-nt 6 0", reader.ReadLine());
            Assert.Equal("hold release", reader.ReadLine());
        }

        [Fact]
        public void Management_reports_a_refused_password_as_fatal()
        {
            string fatal = null;
            // A daemon that answers the password with ERROR makes Management raise
            // FatalErrorReceived with a fixed message.
            using var management = new Management(false, "wrong");
            management.FatalErrorReceived += (s, e) => fatal = e.Message;
            using var daemon = new TcpClient("127.0.0.1", management.ManagementPort);
            var writer = new StreamWriter(daemon.GetStream()) { AutoFlush = true, NewLine = "\n" };
            writer.Write("ENTER PASSWORD:");
            Assert.Equal("wrong", new StreamReader(daemon.GetStream()).ReadLine());
            writer.WriteLine("ERROR: bad password");
            Support.WaitFor(() => fatal != null, 5, "the fatal error");
            Assert.Equal("Incorrect management interface password.", fatal);
        }

        [Fact]
        public void Process_turns_its_properties_into_openvpn_options()
        {
            // Only the argument list is built from these properties, and Start is never called.
            var process = new Dalveza.OpenVpn.Process(true)
            {
                ResolveRetries = -1, GenerateAuthenticationToken = true, NewHopeMode = 1, NewHopeParameter = "luke-a",
                AllowedTlsCiphers = new[] { "TLS_AES_256_GCM_SHA384", "TLS-ECDHE-RSA-WITH-AES-256-GCM-SHA384" },
                ManagementInterface = new Host("127.0.0.1", 7505), ManagementClient = true
            };
            var args = string.Join(" ", process.Arguments());
            // A ResolveRetries of -1 becomes infinite, and GenerateAuthenticationToken set to true
            // gives --auth-gen-token with 0.
            Assert.Contains("--resolv-retry infinite", args);
            Assert.Contains("--auth-gen-token 0", args);
            // The two names are split: TLS_AES_256_GCM_SHA384 goes to --tls-ciphersuites, and the
            // other goes to --tls-cipher, which comes first.
            Assert.Contains("--tls-cipher TLS-ECDHE-RSA-WITH-AES-256-GCM-SHA384 --tls-ciphersuites TLS_AES_256_GCM_SHA384", args);
            // Debian's OpenVPN offers no NewHope cipher, so it gets no NewHope options.
            Assert.DoesNotContain(process.TlsCiphers, c => c.Contains("NEWHOPE"));
            Assert.DoesNotContain("--newhope", args);
            // Client notifications are asked for by servers only.
            Assert.DoesNotContain("--management-client-auth", args);
            process.Server = new Route("10.0.8.0", "255.255.255.0", "10.0.8.1", null);
            // The management options come last, and --management-client-auth joins them once
            // Server is set.
            Assert.EndsWith("--management 127.0.0.1 7505 --management-client --management-client-auth", string.Join(" ", process.Arguments()));
            Assert.Contains("TLS-ECDHE-RSA-WITH-AES-256-GCM-SHA384", process.TlsCiphers);
            var key = Path.GetTempFileName();
            // GenerateKey returns 0 and leaves an OpenVPN static key in the file.
            Assert.Equal(0, process.GenerateKey(key));
            Assert.Contains("OpenVPN Static key", File.ReadAllText(key));
        }

        [Fact]
        public void Value_types_parse_validate_and_format()
        {
            var v26 = new OpenVpnVersion("OpenVPN 2.6.14 x86_64-pc-linux-gnu [SSL (OpenSSL)] [LZO] [AEAD] [DCO]\nlibrary versions: OpenSSL 3.0.22 25 Aug 2026, LZO 2.10");
            // A version line with no build date leaves BuiltOn null, and the bracketed words
            // become Features.
            Assert.Equal(("OpenVPN", "2.6.14", "x86_64-pc-linux-gnu", (DateTime?) null), (v26.Application, v26.Version, v26.Architecture, v26.BuiltOn));
            Assert.Equal(new[] { "SSL (OpenSSL)", "LZO", "AEAD", "DCO" }, v26.Features);
            var v24 = new OpenVpnVersion("OpenVPN 2.4.7 [git:makepkg/2b8aec62d5db2c17+] x86_64-pc-linux-gnu [SSL (OpenSSL)] built on Feb 20 2019");
            // The branch is the text between "git:" and the slash, and the text after "built on"
            // is parsed into BuiltOn.
            Assert.Equal(("makepkg", new DateTime(2019, 2, 20)), (v24.GitBranch, v24.BuiltOn.Value));
            // Text that is not a version line throws ArgumentException.
            Assert.Throws<ArgumentException>(() => new OpenVpnVersion("garbage"));

            Assert.Equal("vpn.example.org", new Host("vpn.example.org", 1194).Name);
            Assert.Equal("fd00::1", new Route6("fd00::", "fd00::1", null).Gateway);
            // A host name with a space or an exclamation mark is rejected.
            Assert.Throws<ArgumentException>(() => new Host("bad host!"));
            // Route with a null third argument throws ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => new Route("10.0.8.0", "255.255.255.0", null, null));
            var empty = Assert.Throws<ArgumentNullException>(() => new IpAddressPool(" ", "10.0.8.9", null));
            // A blank start address counts as missing and throws ArgumentNullException with this
            // message.
            Assert.StartsWith("Start address cannot be empty.", empty.Message);

            // Timestamps are seconds after the Unix epoch, so 86400 is exactly one day on.
            Assert.Equal(new DateTime(1970, 1, 2), new Echo(86400, "hi").Timestamp);
            // 3600 seconds gives one hour past the epoch with no time-zone shift, printed before
            // the level and the message.
            Assert.Equal($"{new DateTime(1970, 1, 1, 1, 0, 0)}: Warning - careful", new Log(LogLevels.Warning, 3600, "careful").ToString());
            // Empty fields keep their separators in the printed state.
            Assert.Equal($"{new DateTime(1970, 1, 1)}: Connected - SUCCESS - 10.0.8.1 /  - vpn.example.org - :", new State(0, States.Connected, "SUCCESS", "10.0.8.1", "vpn.example.org").ToString());
        }
    }
}
