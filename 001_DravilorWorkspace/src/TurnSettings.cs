/*
 * Carries the resolved TURN public IPv4 address, host name and shared secret.
 */
using System.Net;

namespace Dravilor.Workspace
{
    public sealed record TurnSettings(IPAddress PublicIp, string Host, string Secret);
}
