/*
 * Wraps one VPN client's environment, a string dictionary, together with its connection state. The
 * instance keeps the dictionary it was given, so later changes to it show through. Most display
 * properties read a fixed key on every access, so a missing key makes that property throw
 * KeyNotFoundException. Authorized starts false, and only Authorize sets it, with no way to clear
 * it.
 */
using System.Collections.Generic;
using System;
using System.ComponentModel;

namespace Dalveza.Server.Models {
    public class ClientModel {
        [DisplayName("Connected")]
        public bool Connected { get; set; }

        [DisplayName("Authorized")]
        public bool Authorized { get; private set; }

        [DisplayName("Username")]
        public string Username => Environment["username"];
        
        public string Password => Environment["password"];

        [DisplayName("Client ID")]
        public uint ClientId { get; }
        
        public Dictionary<string, string> Environment { get; }

        [DisplayName("Address")]
        public string Address => Environment["untrusted_ip"];

        [DisplayName("Port")]
        public string Port => Environment["untrusted_port"];

        [DisplayName("Platform")]
        public string Platform => Environment["IV_PLAT"];

        [DisplayName("Version")]
        public string Version => Environment["IV_VER"];

        [DisplayName("TLS common name")]
        public string CommonName => Environment["common_name"];

        /// <summary>
        /// Joins Address and Port as host:port, so it throws if either key is missing.
        /// </summary>
        [DisplayName("Address")]
        public string AddressPort => Address + ":" + Port;

        [DisplayName("Connected since")]
        public DateTime ConnectionDate { get; set; }

        /// <summary>
        /// Holds the (in, out) pair in the order StatisticsDisplay prints it; it is (0, 0) until
        /// assigned.
        /// </summary>
        public (long, long) Statistics;

        [DisplayName("Transferred bytes")]
        public string StatisticsDisplay => $"{Statistics.Item1} in, {Statistics.Item2} out";

        public ClientModel(uint clientId, Dictionary<string, string> environment) {
            ClientId = clientId;
            Environment = environment;
        }

        public void Authorize() {
            Authorized = true;
        }
    }
}
