/*
 * Stat row holding a user count at BaseStat's Timestamp.
 */
using System.ComponentModel.DataAnnotations;

namespace Dalveza.Server.Models
{
    public class ConnectedUsersStat : BaseStat {
        public long Users { get; set; }
    }
}
