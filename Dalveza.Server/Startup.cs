/*
 * Sets up the web server with controllers and views, a database context per request, and Basic
 * authentication whose principal check goes to BasicAuthentication.ValidatePrincipal. It then
 * orders the request pipeline.
 */
using Dalveza.Server.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using ZNetCS.AspNetCore.Authentication.Basic;
using ZNetCS.AspNetCore.Authentication.Basic.Events;

namespace Dalveza.Server
{
    /// <summary>
    /// MVC with views, the database context and Basic authentication for the admin panel.
    /// </summary>
    public class Startup
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddControllersWithViews();
            services.AddDbContext<DalvezaContext>();
            services.AddAuthentication(BasicAuthenticationDefaults.AuthenticationScheme)
                .AddBasicAuthentication(options =>
                {
                    options.Realm = "IXLERA Server";
                    options.Events = new BasicAuthenticationEvents { OnValidatePrincipal = BasicAuthentication.ValidatePrincipal };
                });
        }

        public void Configure(IApplicationBuilder app)
        {
            app.UseExceptionHandler("/Home/Error");
            app.UseStaticFiles();
            app.UseRouting();
            // Authentication and authorization sit between routing and endpoints, so they see the
            // chosen endpoint's requirements before it runs.
            app.UseAuthentication();
            app.UseAuthorization();
            // Example: "/" goes to Home/Index, and "/A/B/3" goes to action B of controller A with
            // id 3.
            app.UseEndpoints(endpoints => endpoints.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}"));
        }
    }
}
