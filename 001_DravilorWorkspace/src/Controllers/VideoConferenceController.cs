/*
 * Creates video conferences and serves each conference page and the ICE server list that WebRTC
 * clients need. Any id unknown to the injected conference registry is turned away.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using SpawnDev.RTC.Server;

namespace Dravilor.Workspace.Controllers;

public sealed class VideoConferenceController(VideoConferences conferences, TurnSettings turn) : Controller
{
    [HttpPost] [ValidateAntiForgeryToken] [LoginRequired]
    public IActionResult Create() => RedirectToAction(nameof(Index), new { id = conferences.Create() });

    [HttpGet]
    public IActionResult Index(string? id) {
        if (id is null || !conferences.Exists(id)) return NotFound("This conference has ended or does not exist.");
        Response.Headers.CacheControl = "no-store";
        ViewData["ConferenceId"] = id;
        return View();
    }

    [HttpGet]
    public IActionResult Ice(string? id) {
        if (id is null || !conferences.Exists(id)) return NotFound();
        // A null PublicIp is treated as TURN being unconfigured, so the action returns 503 instead
        // of a server list.
        if (turn.PublicIp is null)
            return StatusCode(503, "TURN is not configured. Ask an administrator to set the hostname and restart the application.");
        // The credentials come from the shared secret and the conference id, and they expire after
        // one hour.
        var (username, credential) = EphemeralTurnCredentials.Generate(turn.Secret, id, TimeSpan.FromHours(1));
        Response.Headers.CacheControl = "no-store";
        return Json(new object[] {
            new { urls = "stun:" + turn.Host + ":3478" },
            new { urls = new[] { "turn:" + turn.Host + ":3478?transport=udp", "turn:" + turn.Host + ":3478?transport=tcp" }, username, credential },
        });
    }
}
