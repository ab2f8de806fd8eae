/*
 * Checks Basic-auth credentials against the single username and password hash held in Settings,
 * and sets context.Principal only when they match. Until a password has been set up, any caller
 * gets a principal under the supplied user name and is sent to the change-password page. On a
 * mismatch the method returns without a principal.
 */
using Microsoft.AspNetCore.Authentication;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using Dalveza.Server.Helpers;
using ZNetCS.AspNetCore.Authentication.Basic;
using ZNetCS.AspNetCore.Authentication.Basic.Events;

namespace Dalveza.Server
{
    /// <summary>
    /// Basic authentication.
    /// </summary>
    public static class BasicAuthentication
    {
        internal static Task ValidatePrincipal(ValidatePrincipalContext context)
        {
            // This branch is taken when settings report no initialized password, or when the
            // stored username or hash is blank; the supplied password is not checked here.
            if (!Settings.Instance.PasswordInitialized ||
                string.IsNullOrWhiteSpace(Settings.Instance.CurrentSettings.Username) ||
                string.IsNullOrWhiteSpace(Settings.Instance.CurrentSettings.Password))
            {
                context.Principal = new ClaimsPrincipal(new ClaimsIdentity(new List<Claim>
                {
                    new Claim(ClaimTypes.Name, context.UserName, context.Options.ClaimsIssuer)
                }, "Basic"));

                // Requests already on the change-password path are not redirected, so that page
                // can load instead of redirecting to itself.
                if (!context.Request.Path.Value.StartsWith("/Settings/ChangePassword"))
                {
                    context.Response.Redirect("/Settings/ChangePassword");
                }
                return Task.CompletedTask;
            }

            // The stored Password holds a hash built from the stored username and a password.
            // Hashing the supplied password the same way lets the two hashes be compared directly.
            var passwordHash = Hasher.HashPassword(Settings.Instance.CurrentSettings.Username, context.Password);
            if (context.UserName != Settings.Instance.CurrentSettings.Username ||
                passwordHash != Settings.Instance.CurrentSettings.Password)
            {
                // No Principal is set on this path, so the request gets no identity.
                return Task.CompletedTask;
            }

            context.Principal = new ClaimsPrincipal(new ClaimsIdentity(new List<Claim>
            {
                new Claim(ClaimTypes.Name, context.UserName, context.Options.ClaimsIssuer)
            }, "Basic"));

            return Task.CompletedTask;
        }
    }
}
