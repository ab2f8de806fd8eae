/*
 * Home page values: application and OpenVPN versions, status text and connected client count, each
 * with a display label.
 */
using System.ComponentModel;

namespace Dalveza.Server.Models
{
    public class HomeModel
    {
        [DisplayName("QST-VPN version:")]
        public string DalvezaVersion { get; set; }

        [DisplayName("OpenVPN version:")]
        public string OpenVpnVersion { get; set; }

        [DisplayName("Server status")]
        public string ServerStatus { get; set; }

        [DisplayName("Connected clients")]
        public int ConnectedClients { get; set; }
    }
}
