/*
 * Stat row holding In and Out totals at BaseStat's Timestamp.
 */
using System.ComponentModel.DataAnnotations;

namespace Dalveza.Server.Models
{
    public class DataTransferStat : BaseStat {
        public long In { get; set; }
        public long Out { get; set; }
    }
}
