/*
 * Defines the stored chat entities: a channel message with its sender, text, UTC creation time and
 * an image flag, and a separate entity holding raw image bytes.
 */
using Dravilor.Workspace.DBCore;

namespace Dravilor.Workspace;

public sealed class ChatMessage : EntityBase
{
    public string Channel { get; set; } = "";
    public string UserId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Body { get; set; } = "";
    public DateTime Created { get; set; } = DateTime.UtcNow;
    public bool HasImage { get; set; }
}

public sealed class ChatImage : EntityBase
{
    public byte[] Data { get; set; } = Array.Empty<byte>();
}
