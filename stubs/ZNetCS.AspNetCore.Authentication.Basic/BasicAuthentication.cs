// Stand-in for the ZNetCS.AspNetCore.Authentication.Basic package (not served by any registry
// here): HTTP Basic authentication with the members that the server calls.
using System;
using System.Text;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZNetCS.AspNetCore.Authentication.Basic.Events;

namespace ZNetCS.AspNetCore.Authentication.Basic
{
    public static class BasicAuthenticationDefaults
    {
        public const string AuthenticationScheme = "Basic";
    }

    public class BasicAuthenticationOptions : AuthenticationSchemeOptions
    {
        public string Realm { get; set; } = "Basic";

        public new BasicAuthenticationEvents Events
        {
            get => (BasicAuthenticationEvents)base.Events;
            set => base.Events = value;
        }
    }

    /// <summary>
    /// Reads "Authorization: Basic base64(user:password)" and lets OnValidatePrincipal set the
    /// principal; without one the request is unauthenticated and challenged with 401.
    /// </summary>
    public class BasicAuthenticationHandler : AuthenticationHandler<BasicAuthenticationOptions>
    {
        public BasicAuthenticationHandler(IOptionsMonitor<BasicAuthenticationOptions> options, ILoggerFactory logger, UrlEncoder encoder)
            : base(options, logger, encoder)
        {
        }

        protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            string header = Request.Headers.Authorization;
            if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                return AuthenticateResult.NoResult();
            }

            string credentials;
            try
            {
                credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
            }
            catch (FormatException)
            {
                return AuthenticateResult.Fail("Invalid Basic credentials.");
            }

            int colon = credentials.IndexOf(':');
            if (colon < 0)
            {
                return AuthenticateResult.Fail("Invalid Basic credentials.");
            }

            var context = new ValidatePrincipalContext(Context, Scheme, Options, credentials.Substring(0, colon), credentials.Substring(colon + 1));
            if (Options.Events?.OnValidatePrincipal != null)
            {
                await Options.Events.OnValidatePrincipal(context);
            }

            return context.Principal == null
                ? AuthenticateResult.Fail("Invalid user name or password.")
                : AuthenticateResult.Success(new AuthenticationTicket(context.Principal, Scheme.Name));
        }

        protected override Task HandleChallengeAsync(AuthenticationProperties properties)
        {
            Response.StatusCode = StatusCodes.Status401Unauthorized;
            Response.Headers.WWWAuthenticate = $"Basic realm=\"{Options.Realm}\"";
            return Task.CompletedTask;
        }
    }

    public static class BasicAuthenticationExtensions
    {
        public static AuthenticationBuilder AddBasicAuthentication(this AuthenticationBuilder builder, Action<BasicAuthenticationOptions> configureOptions)
        {
            return builder.AddScheme<BasicAuthenticationOptions, BasicAuthenticationHandler>(BasicAuthenticationDefaults.AuthenticationScheme, configureOptions);
        }
    }
}

namespace ZNetCS.AspNetCore.Authentication.Basic.Events
{
    public class BasicAuthenticationEvents
    {
        public Func<ValidatePrincipalContext, Task> OnValidatePrincipal { get; set; }
    }

    public class ValidatePrincipalContext : ResultContext<BasicAuthenticationOptions>
    {
        public ValidatePrincipalContext(HttpContext context, AuthenticationScheme scheme, BasicAuthenticationOptions options, string userName, string password)
            : base(context, scheme, options)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; }

        public string Password { get; }
    }
}
