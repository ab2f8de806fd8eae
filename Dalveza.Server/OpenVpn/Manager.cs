/*
 * Connects the OpenVPN management events to the server's client list, logs and database. CONNECT
 * checks the username and password and answers OpenVPN with an accept or a deny. ESTABLISHED marks
 * the client connected. Client statistics events keep each client's running byte totals, and the
 * periodic server statistics turn those totals into per-interval rows. Clients is shared by all
 * handlers, while the byte baselines live only between server statistics samples and are dropped
 * per client on disconnect.
 */
namespace Dalveza.Server.OpenVpn {
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using Dalveza.Logger;
    using Dalveza.OpenVpn;
    using Dalveza.Server.Helpers;
    using Dalveza.Server.Models;
    using LogLevels = Dalveza.Logger.LogLevels;

    /// <summary>
    /// Keeps the connected clients and the last state of OpenVPN, lets in the clients whose
    /// username and password check out, and records the statistics that OpenVPN reports.
    /// </summary>
    internal class Manager {
        private const string LogTag = "qstvpn.server.manager";

        private readonly Management _management;

        /// <summary>
        /// Per client id, the (in, out) totals recorded at the previous sample, so the next sample
        /// stores only the difference; an id not held here counts as (0, 0).
        /// </summary>
        private readonly Dictionary<uint, (long, long)> _lastClientStatistics = new Dictionary<uint, (long, long)>();

        /// <summary>
        /// The server's byte totals at the previous sample; both start at 0, so the first sample
        /// records the whole totals reported.
        /// </summary>
        private long _lastBytesIn;

        private long _lastBytesOut;

        internal Manager(Management management) {
            _management = management;
        }

        /// <summary>
        /// Clients by client id.
        /// </summary>
        internal ConcurrentDictionary<uint, ClientModel> Clients { get; } = new ConcurrentDictionary<uint, ClientModel>();

        /// <summary>
        /// Stamped Connecting in Unix seconds at construction, and kept until OpenVPN reports its
        /// first state.
        /// </summary>
        internal State LastState { get; private set; } = new State((ulong) DateTimeOffset.UtcNow.ToUnixTimeSeconds(), States.Connecting);

        internal void Kill(uint clientId) {
            _management.ClientKill(clientId);
        }

        internal void OnClientConnected(object sender, ClientEventArgs e) {
            var client = new ClientModel(e.ClientId, e.Environment);
            // A client that re-authenticates its session keeps its connection and byte counts.
            if (Clients.TryGetValue(e.ClientId, out var existing)) {
                client.Connected = existing.Connected;
                client.ConnectionDate = existing.ConnectionDate;
                client.Statistics = existing.Statistics;
            }

            // The model is stored before the password check, so a denied client stays in Clients
            // with Connected unset; only OnClientDisconnected removes entries.
            Clients[e.ClientId] = client;
            if (Authenticate(e.Environment.GetValueOrDefault("username"), e.Environment.GetValueOrDefault("password"))) {
                Logger.WriteLine(LogLevels.Info, LogTag, $"Client {e.ClientId} ({client.Username}) authorized.");
                client.Authorize();
                // When the event has no key id, 0 is sent instead, both here and in the deny
                // below.
                _management.ClientAuthenticate(e.ClientId, e.KeyId ?? 0);
            } else {
                Logger.WriteLine(LogLevels.Warning, LogTag, $"Client {e.ClientId} denied.");
                _management.ClientDeny(e.ClientId, e.KeyId ?? 0, "Authentication failed");
            }
        }

        internal void OnClientEstablished(object sender, ClientEventArgs e) {
            // A client that comes back with the token OpenVPN gave it (--auth-gen-token) is let in
            // by OpenVPN itself, without a CONNECT.
            var client = Clients.GetOrAdd(e.ClientId, id => new ClientModel(id, new Dictionary<string, string>()));
            // This event's variables are merged over those already held: a name given again takes
            // the new value, and the others stay.
            foreach (var variable in e.Environment) {
                client.Environment[variable.Key] = variable.Value;
            }

            client.Authorize();
            client.Connected = true;
            client.ConnectionDate = DateTime.Now;
        }

        internal void OnClientDisconnected(object sender, ClientEventArgs e) {
            // Dropping the baseline too means a later client with the same id starts its deltas
            // from zero.
            Clients.TryRemove(e.ClientId, out _);
            _lastClientStatistics.Remove(e.ClientId);
        }

        internal void OnClientStatisticsReceived(object sender, ClientStatisticsEventArgs e) {
            if (Clients.TryGetValue(e.ClientId, out var client)) {
                // Events for ids not in Clients are dropped. The values are treated as running
                // totals, because OnServerStatisticsReceived subtracts the previous sample from
                // them.
                client.Statistics = (e.BytesIn, e.BytesOut);
            }
        }

        internal void OnStateReceived(object sender, StateEventArgs e) {
            LastState = e.State;
        }

        internal void OnLogReceived(object sender, LogEventArgs e) {
            // An OpenVPN level numbered below Emergency is logged as Debug; any other is cast by
            // number to the logger level with the same value.
            var level = e.Log.Level < Dalveza.OpenVpn.LogLevels.Emergency ? LogLevels.Debug : (LogLevels) e.Log.Level;
            Logger.WriteLine(level, "qstvpn.server.openvpn", e.Log.Message ?? "");
        }

        internal void OnErrorReceived(object sender, MessageEventArgs e) {
            Logger.WriteLine(LogLevels.Error, LogTag, e.Message);
        }

        internal void OnSuccessReceived(object sender, MessageEventArgs e) {
            Logger.WriteLine(LogLevels.Debug, LogTag, e.Message);
        }

        internal void OnEchoReceived(object sender, EchoEventArgs e) {
            Logger.WriteLine(LogLevels.Info, LogTag, e.Echo.ToString());
        }

        /// <summary>
        /// Records one sample: the number of clients, and the traffic since the previous sample in
        /// all and per known user.
        /// </summary>
        internal void OnServerStatisticsReceived(object sender, ServerStatisticsEventArgs e) {
            // Any failure is logged and the sample is not stored, because nothing reaches the
            // database before SaveChanges at the end.
            try {
                var now = DateTime.UtcNow;
                using var context = new DalvezaContext();
                context.ConnectedUsersStats.Add(new ConnectedUsersStat { Timestamp = now, Users = e.Clients });
                // Example: 1500 bytes in now after 1000 at the previous sample gives a row with In
                // = 500.
                context.DataTransferStats.Add(new DataTransferStat { Timestamp = now, In = e.BytesIn - _lastBytesIn, Out = e.BytesOut - _lastBytesOut });
                _lastBytesIn = e.BytesIn;
                _lastBytesOut = e.BytesOut;

                // Only clients that reached ESTABLISHED count; one that has only passed CONNECT is
                // left out.
                foreach (var client in Clients.Values.Where(c => c.Connected)) {
                    var username = client.Environment.GetValueOrDefault("username");
                    var user = context.Users.FirstOrDefault(u => u.Username == username);
                    // A username with no user row is skipped, and its baseline is not moved.
                    if (user == null) {
                        continue;
                    }

                    // Example: a baseline of (100, 200) and totals of (150, 260) give In = 50 and
                    // Out = 60, and (150, 260) becomes the new baseline.
                    var last = _lastClientStatistics.GetValueOrDefault(client.ClientId);
                    context.UserTransferStats.Add(new UserTransferStat {
                        UserId = user.Id, Timestamp = now, In = client.Statistics.Item1 - last.Item1, Out = client.Statistics.Item2 - last.Item2
                    });
                    _lastClientStatistics[client.ClientId] = client.Statistics;
                }

                context.SaveChanges();
            }
            catch (Exception exception) {
                Logger.WriteLine(LogLevels.Error, LogTag, $"Could not record statistics: {exception.Message}");
            }
        }

        /// <summary>
        /// Through LDAP when it is set, otherwise against the activated user's row.
        /// </summary>
        private static bool Authenticate(string username, string password) {
            // Null or empty credentials are refused before LDAP or the database is reached.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password)) {
                return false;
            }

            // Settings are read on every call, so a change applies from the next login on.
            var settings = Settings.Instance.CurrentSettings;
            try {
                if (settings.UseLdap) {
                    // When LDAP is on, its answer alone decides and the user table is not
                    // consulted.
                    using var ldap = new LdapAuth(settings.LdapUser, settings.LdapPassword, settings.LdapServer, settings.LdapServerPort,
                        settings.LdapDn, settings.LdapPrefix, settings.LdapPassAttr);
                    return ldap.Validate(username, password);
                }

                using var context = new DalvezaContext();
                var user = context.Users.FirstOrDefault(u => u.Username == username);
                // The stored value is compared with a hash made from both the username and the
                // password; a user not yet activated is refused even with the right password.
                return user != null && user.Activated && user.Password == Hasher.HashPassword(username, password);
            }
            catch (Exception exception) {
                Logger.WriteLine(LogLevels.Error, LogTag, $"Could not authenticate {username}: {exception.Message}");
                // Any exception from LDAP or the database counts as a refusal.
                return false;
            }
        }
    }
}
