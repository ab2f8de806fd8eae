using Dalveza.Logger;
using System;
using System.Diagnostics;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Dalveza.Server.Models;
using Microsoft.AspNetCore.Authorization;
using Dalveza.Server.OpenVpn;

namespace Dalveza.Server.Controllers
{
    [Authorize]
    public class HomeController : Controller
    {
        public IActionResult Index()
        {
            if (!Settings.Instance.PasswordInitialized)
            {
                return RedirectToAction("ChangePassword", "Settings");
            }

            if (!Settings.Instance.Initialized)
            {
                return RedirectToAction("Index", "Settings");
            }

            // Each null-conditional step lets the page render while the server process or manager
            // is absent, showing "Not running" and zero clients.
            var model = new HomeModel()
            {
                DalvezaVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "Unknown",
                OpenVpnVersion = Core.OpenVpnVersion,
                ServerStatus = Core.ServerProcess?.Manager?.LastState.ToString() ?? "Not running",
                ConnectedClients = Core.ServerProcess?.Manager?.Clients?.Values?.Count(c => c.Connected) ?? 0
            };

            Logger.Logger.WriteLine(LogLevels.DEBUG, "ixlera.server.controllers.home", "Home.");
            return View(model);
        }

        /// <summary>
        /// Caching is disabled so an error page is never served again for a different request.
        /// </summary>
        [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult Error()
        {
            // The request ID comes from the current Activity when one exists, otherwise from the
            // request's trace identifier; the view shows the same value.
            Logger.Logger.WriteLine(LogLevels.DEBUG, "ixlera.server.controllers.home", "Error happened with request ID: " + (Activity.Current?.Id ?? HttpContext.TraceIdentifier));
            return View(new ErrorViewModel { RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier });
        }
    }
}
