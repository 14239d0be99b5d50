/*
 * Holds the workspace's users, groups, workspaces, shared files, chat messages and chat images in
 * a MasterDatabase singleton, and runs a SignalR hub for channel chat and voice signalling. On
 * each call the hub resolves the caller from the HTTP session and checks channel access against
 * the user's comma-separated group list. Messages are stored through AddMessage, and every message
 * view sent out carries Markdown rendered to sanitized HTML. Voice presence lives in an injected
 * CommunicationPresence and is broadcast both to the channel group and to a per-channel
 * "voice-presence:" group. A connection must call Enter before Send, JoinVoice, Signal or
 * Speaking, because those read the channel stored in the connection's Items.
 */
using System.IO.Compression;
using System.Net.Mail;
using System.Net.Mime;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ganss.Xss;
using Markdig;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.HttpLogging;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Dravilor.Workspace.DBCore;

namespace Dravilor.Workspace
{
    #region Models

    /// <summary>
    /// Client-facing form of a stored message: Html is already rendered and sanitized, and Created
    /// is tagged as UTC.
    /// </summary>
    public record ChatMessageView(string Id, string Channel, string UserId, string Name, string Html, bool HasImage, DateTime Created);

    public class AppUser : EntityBase
    {
        public string PwdHash { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string EMail { get; set; } = string.Empty;

        // Comma-separated group IDs.
        public string Groups { get; set; } = "users";
        /// <summary>
        /// Splits without trimming, so "admins, users" yields " users", which the ordinal
        /// comparisons in the hub do not match. An empty Groups string yields one empty entry.
        /// </summary>
        public String[] GetGroups() => Groups.Split(',');
        /// <summary>
        /// Joins with ',' and no escaping, so a value containing a comma reads back as two groups.
        /// </summary>
        public void SetGroups(IEnumerable<String> value) => Groups = String.Join(',', value);
    }

    public class AppGroup : EntityBase
    {
        public string Name { get; set; } = string.Empty;
        public bool IsAdmin { get; set; }
    }

    public class AppSharedFile : EntityBase
    {
        public string UserID { get; set; } = string.Empty;
        public string WorkspaceID { get; set; } = string.Empty;
        public string Directory { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public DateTime Created { get; set; } = DateTime.Now;
    }
    #endregion

    #region MasterDatabase
    public class MasterDatabase : DatabaseBase
    {
        /// <summary>Singleton instance</summary>
        public static MasterDatabase Instance { get; set; } = null!;
        /// <summary>App users keyed by user ID</summary>
        public DatabaseEntitySetCached<AppUser> Users { get; set;} = new DatabaseEntitySetCached<AppUser>();
        /// <summary>
        /// Keyed by group ID: the same IDs appear in AppUser.Groups and after "group:" in chat
        /// channel names.
        /// </summary>
        public DatabaseEntitySetCached<AppGroup> Groups { get; set;} = new DatabaseEntitySetCached<AppGroup>();
        /// <summary>Provisioned workspaces</summary>
        public DatabaseEntitySetCached<AppWorkspace> Workspaces { get; set;} = new DatabaseEntitySetCached<AppWorkspace>();
        public DatabaseEntitySet<AppSharedFile> SharedFiles { get; set;} = new DatabaseEntitySet<AppSharedFile>();
        public DatabaseEntitySet<ChatMessage> ChatMessages { get; set;} = new DatabaseEntitySet<ChatMessage>();
        public DatabaseEntitySet<ChatImage> ChatImages { get; set;} = new DatabaseEntitySet<ChatImage>();

        /// <summary>Creates a master database instance bound to the given SQLite file</summary>
        /// <param name="filepath">Path of the master database file</param>
        public MasterDatabase(string filepath) : base(filepath)
        {
            // Creates the chat tables when the database is opened, before any hub call can reach
            // AddMessage or RecentMessages.
            InitializeCommunication();
        }

        public override void Seed()
        {
            // The seeded admin lists both group IDs inserted below, so it can access every
            // "group:" channel that exists after seeding.
            var admin = new AppUser { ID = "admin", Name = "Administrator", PwdHash = SessionManagement.ToSha512("<default-admin-password>"), Groups = "admins,users" };
            Users.InsertOrUpdate(admin);
            var groupAdmins = new AppGroup { ID = "admins", Name = "Administrators", IsAdmin = true };
            Groups.InsertOrUpdate(groupAdmins);
            var groupUsers = new AppGroup { ID = "users", Name = "Users", IsAdmin = false };
            Groups.InsertOrUpdate(groupUsers);
        }

        private readonly object _communicationSync = new();
        /// <summary>
        /// Shared by every ToView call. DisableHtml keeps raw HTML in a body from passing through,
        /// and soft line breaks become hard breaks, so a single newline in a message shows as a
        /// line break.
        /// </summary>
        private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().DisableHtml().UseSoftlineBreakAsHardlineBreak().Build();

        // Creates the chat tables.
        private void InitializeCommunication()
        {
            CreateTableForType(typeof(ChatMessage));
            CreateTableForType(typeof(ChatImage));
        }

        /// <summary>Retained messages of one channel, oldest first, rendered with the chat's Markdown subset.</summary>
        public IReadOnlyList<ChatMessageView> RecentMessages(string channel)
            => ChatMessages.Where("Channel", DatabaseQueryCondition.Equal, channel)
                .OrderBy(message => message.Created).ThenBy(message => message.ID)
                .TakeLast(AppConfig.Instance.ChatMessageLimit).Select(ToView).ToArray();

        /// <summary>Stores one message and its optional image in lockstep, then enforces retention.</summary>
        public ChatMessageView AddMessage(string channel, AppUser user, string body, byte[]? image)
        {
            // && binds tighter than ||, so a message is rejected when the body is blank with no
            // image, when the body is over 4000 characters, or when the image is over 2097152
            // bytes (2 MiB). Example: an empty body with a 10-byte image passes.
            if (string.IsNullOrWhiteSpace(body) && image == null || body.Length > 4000 || (image?.Length ?? 0) > 2097152)
            {
                throw new ArgumentException("Message must contain text or an image and fit within the size limits.");
            }
            // Holds the lock across insert and trim, so within this process the retention count
            // never interleaves with another insert.
            lock (_communicationSync)
            {
                // The image row below reuses row.ID, read before the message is inserted, so both
                // rows share one key.
                var row = new ChatMessage { Channel = channel, UserId = user.ID, Name = user.Name, Body = body, HasImage = image != null };
                if (image != null)
                {
                    // The image goes in first. If the message insert then throws, the catch
                    // deletes it again so no image is left without its message.
                    ChatImages.Insert(new ChatImage { ID = row.ID, Data = image });
                }
                try
                {
                    ChatMessages.Insert(row);
                }
                catch
                {
                    if (image != null)
                    {
                        ChatImages.Delete(row.ID);
                    }
                    throw;
                }
                // Trims after inserting: with a limit of 50 and now 51 rows, the oldest row of
                // this channel is removed.
                TrimMessages(channel);
                return ToView(row);
            }
        }

        /// <summary>Applies retention to every channel.</summary>
        public void TrimMessages()
        {
            lock (_communicationSync)
            {
                // Reads every stored message to collect the distinct channel names, then trims
                // each channel under the same lock that AddMessage uses.
                foreach (var channel in ChatMessages.All().Select(message => message.Channel).Distinct())
                {
                    TrimMessages(channel);
                }
            }
        }

        // Removes channel rows past the limit; image rows follow their message.
        private void TrimMessages(string channel)
        {
            // Orders newest first and skips the limit, so with a limit of 100 and 130 rows the 30
            // oldest are deleted. Ties on Created are broken by ID, mirroring RecentMessages, so
            // the rows kept are exactly the ones it returns.
            var stale = ChatMessages.Where("Channel", DatabaseQueryCondition.Equal, channel)
                .OrderByDescending(entry => entry.Created).ThenByDescending(entry => entry.ID)
                .Skip(AppConfig.Instance.ChatMessageLimit);
            foreach (var entry in stale)
            {
                ChatMessages.Delete(entry.ID);
                // Only messages flagged HasImage have an image row under the same ID.
                if (entry.HasImage)
                {
                    ChatImages.Delete(entry.ID);
                }
            }
        }

        /// <summary>The image of a message, only when the message belongs to the given channel.</summary>
        public byte[]? MessageImage(string channel, string id)
        {
            var message = ChatMessages.Find(id);
            // Returns null when the message is missing (null != channel), when it is in another
            // channel, or when it has no image, so an image can only be read through the channel
            // its message belongs to.
            return message?.Channel != channel || !message.HasImage ? null : ChatImages.Find(id)?.Data;
        }

        // Raw Markdown never reaches another client: Markdig (no raw HTML), then an allow-list without img.
        private static ChatMessageView ToView(ChatMessage message)
        {
            // A new sanitizer is built per message. Because img is removed, Markdown image syntax
            // produces no image element; attached images are reached only through MessageImage.
            var sanitizer = new HtmlSanitizer();
            sanitizer.AllowedTags.Remove("img");
            // SpecifyKind only relabels the stored time as UTC; it does not convert it.
            return new ChatMessageView(message.ID, message.Channel, message.UserId, message.Name, sanitizer.Sanitize(Markdown.ToHtml(message.Body, Pipeline)), message.HasImage, DateTime.SpecifyKind(message.Created, DateTimeKind.Utc));
        }
    }
    #endregion

    #region Avatars

    /// <summary>Avatar storage paths and initials.</summary>
    public static class Avatars
    {
        /// <summary>Storage path of an entity's uploaded avatar, named from the SHA-256 of its ID.</summary>
        public static string PathFor(string id) =>
            Path.Combine(AppInit.AppDataPath, "avatars", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id))) + ".png");

        /// <summary>Two-letter abbreviation from the first and last name part.</summary>
        public static string Initials(string name)
        {
            // Splits on spaces and drops empty or whitespace-only parts, so extra spacing does not
            // produce empty initials.
            var parts = (name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // "Ada Lovelace" gives "AL"; "Plato" gives "Pl"; an empty or null name gives "?".
            var value = parts.Length > 1 ? string.Concat(parts[0].Take(1)) + string.Concat(parts[^1].Take(1)) : string.Concat((parts.FirstOrDefault() ?? "?").Take(2));
            // Pads to two characters and uppercases: "Pl" becomes "PL", "?" becomes "??", and "X"
            // becomes "X?".
            return value.PadRight(2, '?').ToUpperInvariant();
        }
    }
    #endregion

    #region Communication

    /// <summary>
    /// Hub instances do not outlive a call, so per-connection state lives in Context.Items and
    /// shared voice state lives in the injected presence.
    /// </summary>
    public sealed class CommunicationHub(CommunicationPresence presence) : Hub
    {
        // The user is resolved from the hub's HTTP context, never from client-declared identity.
        private AppUser CurrentUser()
        {
            var httpContext = Context.GetHttpContext() ?? throw new HubException("Missing HTTP context.");
            if (!SessionManagement.IsLoggedIn(httpContext)) throw new HubException("Sign in required.");
            // Covers a session that is still valid for a user deleted since sign-in.
            return MasterDatabase.Instance.Users.Find(SessionManagement.GetUserID(httpContext)) ?? throw new HubException("User no longer exists.");
        }

        /// <summary>
        /// "global" is open to every signed-in user. "group:admins" maps to "admins", which must
        /// exist as a group and appear in the user's list. Any other name is denied.
        /// </summary>
        public static bool CanAccess(AppUser user, string channel)
        {
            if (channel == "global") return true;
            if (!channel.StartsWith("group:", StringComparison.Ordinal)) return false;
            var group = channel[6..];
            return MasterDatabase.Instance.Groups.Find(group) is not null && user.GetGroups().Contains(group, StringComparer.Ordinal);
        }

        private AppUser RequireChannel(string channel)
        {
            var user = CurrentUser();
            if (!CanAccess(user, channel))
            {
                throw new HubException("Channel access denied.");
            }
            return user;
        }

        private string JoinedChannel()
        {
            if (Context.Items.TryGetValue("channel", out var value) && value is string channel)
            {
                // Access is rechecked on every call, so a user dropped from a group loses the
                // channel even after a successful Enter.
                RequireChannel(channel);
                return channel;
            }
            throw new HubException("Join a channel first.");
        }

        public async Task<Dictionary<string, int>> WatchVoicePresence()
        {
            var user = CurrentUser();
            var userGroups = user.GetGroups().ToHashSet(StringComparer.Ordinal);
            // Subscribes only to "global" and to existing groups the user lists; listed IDs with
            // no group record are skipped.
            var channels = new[] { "global" }.Concat(MasterDatabase.Instance.Groups.All().Where(group => userGroups.Contains(group.ID)).Select(group => "group:" + group.ID)).ToArray();
            foreach (var channel in channels)
            {
                await Groups.AddToGroupAsync(Context.ConnectionId, "voice-presence:" + channel);
            }
            var active = presence.ChannelCounts();
            // Channels with no active voice members report 0 through GetValueOrDefault.
            return channels.ToDictionary(channel => channel, channel => active.GetValueOrDefault(channel));
        }

        /// <summary>
        /// Checks access before touching state, so a denied Enter leaves the connection in its
        /// previous channel.
        /// </summary>
        public async Task<object> Enter(string channel)
        {
            RequireChannel(channel);
            if (Context.Items.TryGetValue("channel", out var value) && value is string oldChannel && oldChannel != channel)
            {
                // Leaves voice while still in the old group, so the old channel's members receive
                // the updated voice list.
                await LeaveVoice();
                await Groups.RemoveFromGroupAsync(Context.ConnectionId, oldChannel);
            }
            Context.Items["channel"] = channel;
            await Groups.AddToGroupAsync(Context.ConnectionId, channel);
            // Returns the retained history and the current voice members of the new channel;
            // re-entering the same channel only re-adds the group.
            return new { messages = MasterDatabase.Instance.RecentMessages(channel), voice = presence.Members(channel) };
        }

        public async Task Send(string body)
        {
            var channel = JoinedChannel();
            var user = CurrentUser();
            // Validated here so clients get a HubException, not the ArgumentException that
            // AddMessage throws; no image is ever passed from the hub.
            if (body is null || body.Length > 4000 || string.IsNullOrWhiteSpace(body)) throw new HubException("Enter a message (maximum 4000 characters).");
            var message = MasterDatabase.Instance.AddMessage(channel, user, body, null);
            // The broadcast goes to the whole group, including the sender.
            await Clients.Group(channel).SendAsync("Message", message);
        }

        public async Task JoinVoice()
        {
            var channel = JoinedChannel();
            var user = CurrentUser();
            // A repeated JoinVoice from the same connection is a no-op and broadcasts nothing.
            if (presence.Contains(channel, Context.ConnectionId))
            {
                return;
            }
            presence.Join(channel, new VoiceMember(Context.ConnectionId, user.ID, user.Name, false));
            var members = presence.Members(channel);
            await Clients.Group(channel).SendAsync("VoiceMembers", members);
            // Watchers subscribed by WatchVoicePresence receive only the member count, not the
            // member list.
            await Clients.Group("voice-presence:" + channel).SendAsync("VoicePresence", channel, members.Count);
        }

        public async Task LeaveVoice()
        {
            // Needs no joined channel, since presence reports which channel was left, or null, so
            // it also works on disconnect.
            var channel = presence.Leave(Context.ConnectionId);
            if (channel is not null)
            {
                var members = presence.Members(channel);
                await Clients.Group(channel).SendAsync("VoiceMembers", members);
                await Clients.Group("voice-presence:" + channel).SendAsync("VoicePresence", channel, members.Count);
            }
        }

        public async Task Signal(string target, string kind, string data)
        {
            var channel = JoinedChannel();
            // Sender and target must both be in voice in the caller's channel, kind must be offer,
            // answer or candidate, and data is capped at 16384 characters. The payload is then
            // relayed unchanged to the one target, tagged with the sender's connection ID.
            if (!presence.Contains(channel, Context.ConnectionId) || !presence.Contains(channel, target) || kind is not ("offer" or "answer" or "candidate") || data is null || data.Length > 16384) throw new HubException("Invalid voice signal.");
            await Clients.Client(target).SendAsync("Signal", Context.ConnectionId, kind, data);
        }

        public async Task Speaking(bool speaking)
        {
            var channel = JoinedChannel();
            // SetSpeaking returning false means this connection is not a voice member of the
            // channel.
            if (!presence.SetSpeaking(channel, Context.ConnectionId, speaking)) throw new HubException("Join voice first.");
            await Clients.Group(channel).SendAsync("VoiceMembers", presence.Members(channel));
        }

        public override async Task OnDisconnectedAsync(Exception? exception)
        {
            // Leaves voice before the base handler runs, so the remaining members and watchers get
            // updated lists and counts.
            await LeaveVoice();
            await base.OnDisconnectedAsync(exception);
        }
    }

    /// <summary>
    /// One connection's voice membership: several connections of one user appear as separate
    /// members.
    /// </summary>
    public record VoiceMember(string ConnectionId, string UserId, string Name, bool Speaking);
    #endregion
}
