/*
 * User entity on top of BaseUserModel in which nearly every setter with logic also stamps
 * LastModified with the current UTC time. Each token setter records when its token was set and
 * clears the timestamp when the token is cleared, and the timestamps can only be changed that way.
 * Assigning Password stores a derived value instead of the plain text, choosing the method from
 * the global settings at the moment of assignment.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Security.Cryptography;
using System.Text;
using Dalveza.Server.Helpers;
using Microsoft.AspNetCore.Mvc;

namespace Dalveza.Server.Models
{
    public class UserModel : BaseUserModel
    {
        private bool _activated;
        private Guid? _activationToken;

        private Guid? _otpResetToken;
        private string _otpSecretKey;
        private string _password;
        private Guid? _passwordResetToken;

        [DisplayName("Password"), Required, Remote("CheckPasswordLength", "Users")]
        public string Password
        {
            get => _password;
            set
            {
                // The method depends on the setting when the value is assigned, so changing
                // UseLdap later does not rehash passwords already stored.
                if (Settings.Instance.CurrentSettings.UseLdap)
                {
                    var salt = new byte[64];
                    using (var rng = RandomNumberGenerator.Create())
                        rng.GetBytes(salt);
                    // PBKDF2 with a fresh random 64-byte salt and 50000 iterations, producing 32
                    // bytes stored as Base64.
                    var keyDerivation = new Rfc2898DeriveBytes(value, salt, 50000);
                    _password = Convert.ToBase64String(keyDerivation.GetBytes(32));
                }
                else
                    _password = Hasher.HashPassword(Username, value);
                LastModified = DateTime.UtcNow;
            }
        }

        [DisplayName("Activated")]
        public bool Activated
        {
            get => _activated;
            set
            {
                _activated = value;
                LastModified = DateTime.UtcNow;
            }
        }
        
        /// <summary>
        /// Not mapped to a column; it exists only for form validation.
        /// </summary>
        [NotMapped]
        [DisplayName("Password confirmation"), Required(ErrorMessage = "Password confirmation required"),
         Compare(nameof(Password), ErrorMessage = "Passwords don't match.")]
        public string ConfirmPassword { get; set; }

        public Guid? PasswordResetToken
        {
            get => _passwordResetToken;
            set
            {
                // Assigning the same token again returns early, so neither its timestamp nor
                // LastModified is refreshed; assigning null clears the timestamp.
                if (value == _passwordResetToken)
                    return;
                _passwordResetToken = value;
                PasswordResetTokenTimestamp = value == null ? null : DateTime.UtcNow;
                LastModified = DateTime.UtcNow;
            }
        }
        /// <summary>
        /// The private setter means this changes only through PasswordResetToken.
        /// </summary>
        public DateTime? PasswordResetTokenTimestamp { get; private set; }

        public Guid? ActivationToken
        {
            get => _activationToken;
            set
            {
                // Same early return as PasswordResetToken, so setting an equal token does not
                // restart the activation time.
                if (value == _activationToken)
                    return;
                _activationToken = value;
                ActivationTokenTimestamp = value == null ? null : DateTime.UtcNow;
                LastModified = DateTime.UtcNow;
            }
        }
        
        public DateTime? ActivationTokenTimestamp { get; private set; }

        /// <summary>
        /// Derived from OtpSecretKey; a null, empty or whitespace-only key leaves it false.
        /// </summary>
        public bool OtpEnabled { get; private set; }

        public string OtpSecretKey
        {
            get => _otpSecretKey;
            set
            {
                _otpSecretKey = value;
                LastModified = DateTime.UtcNow;
                OtpEnabled = !string.IsNullOrWhiteSpace(_otpSecretKey);
            }
        }

        public Guid? OtpResetToken
        {
            get => _otpResetToken;
            set
            {
                // Same rule as the other tokens: equal values are ignored, and null clears
                // OtpResetTokenTimestamp.
                if (value == _otpResetToken)
                    return;
                _otpResetToken = value;
                OtpResetTokenTimestamp = value == null ? null : DateTime.UtcNow;
                LastModified = DateTime.UtcNow;
            }
        }
        
        public DateTime? OtpResetTokenTimestamp { get; private set; }

        public string AuthToken { get; set; }
        public ulong AuthTokenTimestamp { get; set; }
        public bool OtpActivated { get; set; }
    }
}
