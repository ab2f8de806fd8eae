/*
 * Holds the shared base types for stored entities and the form models for changing credentials.
 * BaseModel gives each derived model an integer key, a required creation time and an optional
 * last-modified time. BaseStat adds a separate Timestamp for statistic rows. The three change
 * models are checked partly by annotations and partly by Remote attributes, which have the browser
 * call Settings and Users controller actions during client-side validation.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;

namespace Dalveza.Server.Models
{
    public class BaseModel
    {
        [Key]
        public int Id { get; set; }

        [DisplayName("Created on"), Required]
        public DateTime CreatedOn { get; protected set; }
        
        /// <summary>
        /// Stays null until a derived class sets it; nothing in this class updates it.
        /// </summary>
        [DisplayName("Last modified on")]
        public DateTime? LastModified { get; protected set; }

        /// <summary>
        /// Only derived classes can call this constructor; CreatedOn takes DateTime.Now, which is
        /// local time, not UTC.
        /// </summary>
        protected BaseModel()
        {
            CreatedOn = DateTime.Now;
        }
    }

    public class BaseStat : BaseModel {
        /// <summary>
        /// Kept apart from CreatedOn and set by no constructor here, so it is DateTime.MinValue
        /// until assigned.
        /// </summary>
        public DateTime Timestamp { get; set; }
    }

    public class ChangeAdminPasswordModel
    {
        /// <summary>
        /// Remote calls Settings.CheckOldPass from the browser; with no Required, an empty value
        /// still passes the annotation checks.
        /// </summary>
        [DisplayName("Old password"), DataType(DataType.Password),
         Remote(action: "CheckOldPass", controller: "Settings")]
        public string OldPassword { get; set; }

        [DisplayName("Password"), DataType(DataType.Password),
         Required, MinLength(8)]
        public string Password { get; set; }

        [DisplayName("Password confirmation"), DataType(DataType.Password),
         Required(ErrorMessage = "Password confirmation required"),
         Compare("Password", ErrorMessage = "Passwords don't match."), MinLength(8)]
        public string ConfirmPassword { get; set; }

        [DisplayName("Username"),
		 Required, MinLength(8)]
		public string Username { get; set; }

        [DisplayName("Old username"),
		 Remote(action: "CheckOldUser", controller: "Settings")]
		public string OldUsername { get; set; }
	}

    public class ChangeOtpModel
    {
        public int UserId { get; set; }

        public string Password { get; set; }

        [DisplayName("Username"),
         Required,
         Remote(action: "CheckUsernameLength", controller: "Users")]
        public string Username { get; set; }

        public Guid? OtpResetToken { get; set; }

        public string OtpBarcode { get; set; }

        /// <summary>
        /// AdditionalFields sends Username with the code, so Users.VerifyOtp receives both values
        /// in one request.
        /// </summary>
        [DisplayName("Authenticator code"),
         Remote(action: "VerifyOtp", controller: "Users", AdditionalFields = nameof(Username))]
        public string OtpVerification { get; set; }
    }

    public class ChangePasswordModel
    {
        public int UserId { get; set; }

        /// <summary>
        /// Length is checked remotely through Users.CheckPasswordLength instead of MinLength, so
        /// only Required applies during server-side validation.
        /// </summary>
        [DisplayName("Password"),
         Remote(action: "CheckPasswordLength", controller: "Users"), Required]
        public string Password { get; set; }

        [DisplayName("Password confirmation"),
         Compare("Password", ErrorMessage = "Passwords don't match."), Required(ErrorMessage = "Password confirmation required")]
        public string ConfirmPassword { get; set; }

        [DisplayName("Username"),
         Remote(action: "CheckUsernameLength", controller: "Users"), Required]
        public string Username { get; set; }

        public Guid? PasswordResetToken { get; set; }

        public string OtpBarcode { get; set; }

        [DisplayName("Authenticator code"),
         Remote(action: "VerifyOtp", controller: "Users", AdditionalFields = nameof(Username))]
        public string OtpVerification { get; set; }

        public bool OtpEnabled { get; set; }
    }
}
