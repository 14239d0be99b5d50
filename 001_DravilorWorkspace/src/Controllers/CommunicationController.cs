/*
 * Serves the chat pages. It checks channel access through CommunicationHub.CanAccess, hands out
 * short-lived TURN credentials for WebRTC, accepts image messages and serves their images back. An
 * image message is stored through MasterDatabase first and then pushed to every hub client in that
 * channel's group through the injected hub context.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using SpawnDev.RTC.Server;
using Dravilor.Workspace.Models;

namespace Dravilor.Workspace.Controllers;

[LoginRequired]
public sealed class CommunicationController : Controller
{
    private readonly IHubContext<CommunicationHub> _hub;
    private readonly TurnSettings _turn;

    public CommunicationController(IHubContext<CommunicationHub> hub, TurnSettings turn)
    {
        _hub = hub;
        _turn = turn;
    }

    public IActionResult Index(string id = "global")
    {
        string channel = id;
        // For a channel other than global, the display name comes from the group whose ID is the
        // channel text after its first six characters.
        if (!CommunicationHub.CanAccess(MasterDatabase.Instance.Users.Find(SessionManagement.GetUserID(HttpContext)), channel))
            return StatusCode(403);
        ViewData["Channel"] = channel;
        ViewData["ChannelName"] = channel == "global"
            ? "Global"
            : MasterDatabase.Instance.Groups.Find(channel.Substring(6)).Name;
        return View();
    }

    [HttpGet]
    public IActionResult Ice()
    {
        // Without a public IP, TURN counts as unconfigured and 503 is returned with a hint for the
        // user.
        if (_turn.PublicIp is null)
            return StatusCode(503, "TURN is not configured. Ask an administrator to set the hostname and restart the application.");

        // Ephemeral TURN credentials, valid for one hour
        var (username, credential) = EphemeralTurnCredentials.Generate(_turn.Secret, SessionManagement.GetUserID(HttpContext), TimeSpan.FromHours(1));

        // no-store keeps the short-lived credentials out of browser and proxy caches.
        Response.Headers.CacheControl = "no-store";
        // Returns an ICE server list with STUN, plus TURN over UDP and TCP, all on port 3478 of
        // the configured host.
        return Json(new object[]
        {
            new { urls = "stun:" + _turn.Host + ":3478" },
            new
            {
                urls = new[] { "turn:" + _turn.Host + ":3478?transport=udp", "turn:" + _turn.Host + ":3478?transport=tcp" },
                username,
                credential
            }
        });
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> ImageMessage(string channel, string body, IFormFile image)
    {
        var user = MasterDatabase.Instance.Users.Find(SessionManagement.GetUserID(HttpContext));
        if (user == null || !CommunicationHub.CanAccess(user, channel))
            return StatusCode(403);
        // Checks access first, then the upload size, limited to 8,388,608 bytes.
        if (image == null || image.Length == 0 || image.Length > 8 * 1024 * 1024)
            return BadRequest("Choose an image smaller than 8 MB.");
        // A null body counts as empty, and the text is limited to 4000 characters.
        if ((body ?? "").Length > 4000)
            return BadRequest("Message exceeds 4000 characters.");
        await using var input = image.OpenReadStream();
        var bytes = await Images.Resize(input, 1200, false);
        // After resizing, the output must also fit within 2 * 1024 * 1024 = 2,097,152 bytes.
        if (bytes == null || bytes.Length > 2 * 1024 * 1024)
            return BadRequest("Invalid image, dimensions or processed image size.");
        var message = MasterDatabase.Instance.AddMessage(channel, user, body ?? "", bytes);
        // Broadcasting happens only after storage, so every client receives the message as stored.
        await _hub.Clients.Group(channel).SendAsync("Message", message);
        return Ok();
    }

    public IActionResult Image(string channel, string id)
    {
        var user = MasterDatabase.Instance.Users.Find(SessionManagement.GetUserID(HttpContext));
        // Access is checked on the channel named in the request, and the image is then looked up
        // by that same channel and id.
        if (user == null || !CommunicationHub.CanAccess(user, channel))
            return StatusCode(403);
        var image = MasterDatabase.Instance.MessageImage(channel, id);
        return image == null ? NotFound() : File(image, "image/jpeg");
    }
}
