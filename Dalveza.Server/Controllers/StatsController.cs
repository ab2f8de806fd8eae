/*
 * Serves chart data for the last hour of recorded statistics, as JSON, to signed-in users. It
 * covers connected-user counts, total data moved in and out, and the ten users who moved the most
 * data. Each action filters its table to rows stamped within one hour of the current UTC time and
 * sorts them oldest first. Each row becomes a point whose x is Unix milliseconds and whose y is
 * the measured value.
 */
using System;
using System.Linq;
using Dalveza.Server.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Dalveza.Server.Controllers
{
    /// <summary>
    /// Every action here requires an authenticated caller.
    /// </summary>
    [Authorize]
    public class StatsController : Controller
    {
        /// <summary>
        /// The injected database context is the only state, and all three actions read from it.
        /// </summary>
        private readonly DalvezaContext _context;
        public StatsController(DalvezaContext context)
        {
            _context = context;
        }
        
        /// <summary>
        /// GET and POST both reach this action and return the same result.
        /// </summary>
        [AcceptVerbs("Get", "Post")]
        public IActionResult ConnectedUsers()
        {
            try
            {
                // The cutoff is computed per request: at 12:30 UTC, rows from 11:30 onward
                // qualify. A row stamped at the Unix epoch plus one second becomes x = 1000.
                return Json(_context.ConnectedUsersStats
                    .Where(c => c.Timestamp >= DateTime.UtcNow.AddHours(-1))
                    .OrderBy(c => c.Timestamp)
                    .Select(c => new
                    {
                        x = new DateTimeOffset(c.Timestamp).ToUnixTimeMilliseconds(),
                        y = c.Users
                    })
                );
            }
            catch (Exception e)
            {
                return Json(null);
            }
        }

        [AcceptVerbs("Get", "Post")]
        public IActionResult TransferStats()
        {
            try
            {
                // The response is a two-element array with the same time window for both: index 0
                // holds the incoming series and index 1 the outgoing series.
                return Json(new[]
                {
                    _context.DataTransferStats
                        .Where(c => c.Timestamp >= DateTime.UtcNow.AddHours(-1))
                        .OrderBy(c => c.Timestamp)
                        .Select(c => new
                        {
                            x = new DateTimeOffset(c.Timestamp).ToUnixTimeMilliseconds(),
                            y = c.In
                        }),
                    _context.DataTransferStats
                        .Where(c => c.Timestamp >= DateTime.UtcNow.AddHours(-1))
                        .OrderBy(c => c.Timestamp)
                        .Select(c => new
                        {
                            x = new DateTimeOffset(c.Timestamp).ToUnixTimeMilliseconds(),
                            y = c.Out
                        })
                });
            }
            catch (Exception e)
            {
                return Json(null);
            }
        }

        [AcceptVerbs("Get", "Post")]
        public IActionResult UserTransferStats()
        {
            try
            {
                // Each user's In plus Out is summed over the hour, and the ten largest totals are
                // kept. For example, rows (5, 3) and (2, 0) total 10. The join drops any id with
                // no matching user. Each remaining user gets a name u and in/out series d, and
                // ToList runs the query inside the try.
                return Json(_context.UserTransferStats
                        .Include(x => x.User)
                        .Where(s=>s.Timestamp>=DateTime.UtcNow.AddHours(-1))
                        .GroupBy( x => new {x.UserId}, x=> x.In+x.Out)
                        .Select(g => new { UserId = g.Key.UserId, Transfer = g.Sum() })
                        .OrderByDescending(g => g.Transfer)
                        .Take(10)
                        .Join(_context.Users, x => x.UserId, y => y.Id, (a, b) => new
                        {
                            u = b.Username,
                            d = new[] {
                                _context.UserTransferStats
                                    .Where(c => c.Timestamp>=DateTime.UtcNow.AddHours(-1) && c.UserId == a.UserId)
                                    .OrderBy(c => c.Timestamp)
                                    .Select(c => new
                                    {
                                        x = new DateTimeOffset(c.Timestamp).ToUnixTimeMilliseconds(),
                                        y = c.In
                                    }).ToList(),
                                _context.UserTransferStats
                                    .Where(c => c.Timestamp>=DateTime.UtcNow.AddHours(-1) && c.UserId == a.UserId)
                                    .OrderBy(c => c.Timestamp)
                                    .Select(c => new
                                    {
                                        x = new DateTimeOffset(c.Timestamp).ToUnixTimeMilliseconds(),
                                        y = c.Out
                                    }).ToList()
                            }
                        })
                        .ToList()
                );
            }
            catch (Exception e)
            {
                // On failure the client receives a JSON null body rather than an error response.
                return Json(null);
            }
        }
    }
}
