/*
 * Per-user transfer counters: In and Out are 64-bit totals tied to a user through UserId, with a
 * virtual User navigation property.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Security.Cryptography;
using Dalveza.Server.Helpers;

namespace Dalveza.Server.Models
{
    public class UserTransferStat : BaseStat
    {
        public int UserId { get; set; }
        
        public long In { get; set; }
        public long Out { get; set; }

        public virtual UserModel User { get; set; }
    }
}
