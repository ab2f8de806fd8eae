/*
 * Adds to BaseModel a username and an e-mail address, both required for model validation; the
 * e-mail must look like an address and stay within 256 characters.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dalveza.Server.Models
{
    /// <summary>
    /// A user's name and e-mail address.
    /// </summary>
    public class BaseUserModel : BaseModel
    {
        [DisplayName("Username"), Required]
        public string Username { get; set; }

        [DisplayName("E-mail"), Required, MaxLength(256), EmailAddress]
        public string Email { get; set; }
    }
}
