using Microsoft.AspNetCore.Mvc;
using System.Linq;
using Microsoft.AspNetCore.Http;
using System;
using Microsoft.AspNetCore.Authorization;
using Dalveza.Logger;

namespace Dalveza.Server.Controllers
{
    [Authorize]
    public class ClientsController : Controller
    {
        /// <summary>
        /// Both setup checks come first: password before settings, so a fresh install always lands
        /// on the password page.
        /// </summary>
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

            Logger.Logger.WriteLine(LogLevels.DEBUG, "ixlera.server.controllers.clients", "Showing list of clients.");

            // Ordering by ClientId keeps the list stable between refreshes. This assumes the
            // server process and its manager exist.
            return View(Core.ServerProcess.Manager.Clients.Values.OrderBy(c => c.ClientId));
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult Kill(uint? id)
        {
            if (!Settings.Instance.PasswordInitialized)
            {
                return RedirectToAction("ChangePassword", "Settings");
            }

            if (!Settings.Instance.Initialized)
            {
                return RedirectToAction("Index", "Settings");
            }

            // A missing id just returns to the list instead of failing.
            if (id == null)
            {
                return RedirectToAction("Index");
            }

            Logger.Logger.WriteLine(LogLevels.DEBUG, "ixlera.server.controllers.clients", $"Killing client with id {id}.");

            Core.ServerProcess.Manager.Kill(id.Value);

            return RedirectToAction("Index");
        }
    }
}
