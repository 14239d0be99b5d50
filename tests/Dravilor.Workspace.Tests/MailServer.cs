/*
 * Runs a local SMTP sink for sign-in tests. The constructor finds a free loopback port, starts
 * aiosmtpd there with its Mailbox handler writing into a fresh temp Maildir, and waits until the
 * port accepts connections. It then points the shared AppConfig instance's SMTP settings at that
 * port, so the whole app mails there while the instance lives. WaitForCode polls the Maildir for
 * the latest login code, and Dispose clears SmtpUser, stops the process and deletes the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Dravilor.Workspace.Tests;

/// <summary>
/// Debian's aiosmtpd on a loopback port, its Mailbox handler writing each mail to a new Maildir; the
/// app's SMTP settings point at it with SSL off and two-factor sign-in on.
/// </summary>
public sealed class MailServer : IDisposable
{
    private readonly Process _process;
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "dravilor-mail-" + Guid.NewGuid().ToString("N"));

    public MailServer()
    {
        // Binding to port 0 lets the OS choose a free port, which is read and released so aiosmtpd
        // can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _process = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m aiosmtpd -n -l 127.0.0.1:{port} -c aiosmtpd.handlers.Mailbox {_folder}") { RedirectStandardError = true })!;
        // Tries up to 100 connections, 100 ms apart (about 10 s); if none succeeds, the
        // constructor continues anyway.
        for (var i = 0; i < 100; i++)
        {
            try { using var probe = new TcpClient("127.0.0.1", port); break; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        AppConfig.Instance.SmtpHost = "127.0.0.1";
        AppConfig.Instance.SmtpPort = port;
        AppConfig.Instance.SmtpSsl = false;
        AppConfig.Instance.SmtpUser = "workspace@localhost";
        AppConfig.Instance.TwoFactorEnabled = true;
    }

    /// <summary>The six-digit code of the newest mail to the recipient.</summary>
    public string WaitForCode(string recipient, string? not = null)
    {
        for (var i = 0; i < 100; i++)
        {
            // Removing quoted-printable soft line breaks rejoins wrapped text so six digits split
            // across lines still match; the newest file mentioning the recipient, in any letter
            // case, is the one read.
            var mail = Directory.EnumerateFiles(Path.Combine(_folder, "new")).OrderBy(File.GetLastWriteTimeUtc)
                .Select(path => File.ReadAllText(path).Replace("=\r\n", "").Replace("=\n", ""))
                .LastOrDefault(text => text.Contains(recipient, StringComparison.OrdinalIgnoreCase));
            var match = mail == null ? null : Regex.Match(mail, @"login code is: (\d{6})");
            // A code equal to not counts as stale, so callers pass the previous code to wait for
            // the next mail.
            if (match is { Success: true } && match.Groups[1].Value != not)
                return match.Groups[1].Value;
            Thread.Sleep(100);
        }
        throw new TimeoutException("No login mail for " + recipient);
    }

    public void Dispose()
    {
        AppConfig.Instance.SmtpUser = "";
        _process.Kill();
        _process.Dispose();
        Directory.Delete(_folder, true);
    }
}
