#if !IOS && !ANDROID
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace Congregation.App;

/// <summary>
/// SMTP e-mail sending (MailKit) using the LOGGED-IN USER'S OWN mailbox — the app
/// sends through their account, so mail goes out "in their name" and appears in
/// their Sent folder with their normal rate limits (mail-merge etiquette).
///
/// The sender account (address + password/App Password + SMTP host/port) is kept
/// per-device in Preferences and SecureStorage: it never touches the shared database, so a member can
/// never accidentally send from someone else's mailbox, and another workstation
/// logged into the same DB can't overwrite the configuration.
///
/// The password lives in MAUI SecureStorage; the other settings live in MAUI Preferences.
/// </summary>
public sealed class SmtpEmailSender
{
    private const string EmailKey = "smtp-email";
    private const string PasswordKey = "smtp-password";
    private const string HostKey = "smtp-host";
    private const string PortKey = "smtp-port";
    private const string NameKey = "smtp-display";

    /// <summary>The address that appears in From — the logged-in user's own mailbox (null until configured).</summary>
    public string? SenderAddress => Preferences.Default.Get<string?>(EmailKey, null);

    /// <summary>Async wrapper around <see cref="IsConfigured"/> — reads the device-local snapshot.</summary>
    public Task<bool> IsConfiguredAsync() => Task.FromResult(IsConfigured);

    /// <summary>A ready-to-use client is saved: address + password + SMTP host are all present.</summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(Preferences.Default.Get<string?>(EmailKey, null))
        && !string.IsNullOrWhiteSpace(Preferences.Default.Get<string?>(HostKey, null))
        && !string.IsNullOrWhiteSpace(LoadPassword());

    private static string? LoadPassword()
    {
        var stored = Task.Run(() => SecureStorage.Default.GetAsync(PasswordKey)).GetAwaiter().GetResult();
        return stored ?? Preferences.Default.Get<string?>(PasswordKey, null);
    }

    public (string Host, int Port, string DisplayName) LoadConfig()
        => (Preferences.Default.Get(HostKey, ""),
            Preferences.Default.Get(PortKey, 587),
            Preferences.Default.Get(NameKey, ""));

    public void SaveConfig(string email, string password, string host, int port, string? displayName)
    {
        Preferences.Default.Set(EmailKey, email.Trim());
        Task.Run(() => SecureStorage.Default.SetAsync(PasswordKey, password)).GetAwaiter().GetResult();
        Preferences.Default.Remove(PasswordKey);
        Preferences.Default.Set(HostKey, host.Trim());
        Preferences.Default.Set(PortKey, port);
        Preferences.Default.Set(NameKey, displayName?.Trim() ?? "");
    }

    public void Clear()
    {
        foreach (var key in new[] { EmailKey, PasswordKey, HostKey, PortKey, NameKey })
            Preferences.Default.Remove(key);
        SecureStorage.Default.Remove(PasswordKey);
    }

    /// <summary>
    /// Sends one message as the configured user. Throws on connection / auth / send
    /// failure with a readable message so the caller can report it per recipient.
    /// </summary>
    public async Task SendAsync(string toAddress, string subject, string body, CancellationToken cancellationToken = default)
    {
        var from = Preferences.Default.Get<string?>(EmailKey, null)
            ?? throw new InvalidOperationException("Nincs beállítva feladó e-mail fiók ezen a gépen.");
        var password = LoadPassword()
            ?? throw new InvalidOperationException("Hiányzik a feladó fiók jelszava.");
        var host = Preferences.Default.Get<string?>(HostKey, null)
            ?? throw new InvalidOperationException("Hiányzik az SMTP-szerver.");
        var port = Preferences.Default.Get(PortKey, 587);
        var displayName = Preferences.Default.Get(NameKey, "");

        var message = new MimeMessage();
        message.From.Add(new MailboxAddress(displayName, from));  // the user's own address
        message.To.Add(MailboxAddress.Parse(toAddress.Trim()));
        message.Subject = subject;
        message.Body = new TextPart("plain") { Text = body };

        using var client = new SmtpClient();
        // Port 465 = implicit TLS; port 587 = STARTTLS. Both authenticated. A mail server on this
        // machine itself (localhost) is spoken to without TLS.
        var security = port == 465 ? SecureSocketOptions.SslOnConnect
            : host is "localhost" || System.Net.IPAddress.TryParse(host, out var ip) && System.Net.IPAddress.IsLoopback(ip) ? SecureSocketOptions.None
            : SecureSocketOptions.StartTls;

        await client.ConnectAsync(host, port, security, cancellationToken).ConfigureAwait(false);
        await client.AuthenticateAsync(from, password, cancellationToken).ConfigureAwait(false);
        await client.SendAsync(message, cancellationToken).ConfigureAwait(false);
        await client.DisconnectAsync(true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Friendly preset SMTP settings for common providers, derived from the address.</summary>
    public static (string Host, int Port) GuessServer(string email)
    {
        var domain = email.Contains('@') ? email[(email.IndexOf('@') + 1)..] : email;
        return domain.Trim().ToLowerInvariant() switch
        {
            "gmail.com" or "googlemail.com" => ("smtp.gmail.com", 587),
            "yahoo.com" or "ymail.com" or "yahoo.co.uk" or "yahoo.de" => ("smtp.mail.yahoo.com", 587),
            "icloud.com" or "me.com" or "mac.com" => ("smtp.mail.me.com", 587),
            "outlook.com" or "hotmail.com" or "live.com" or "msn.com" => ("smtp-mail.outlook.com", 587),
            "gmx.de" or "gmx.com" or "gmx.net" => ("mail.gmx.com", 587),
            "freemail.hu" => ("smtp.freemail.hu", 465),
            "citromail.hu" => ("smtp.citromail.hu", 465),
            _ => ("", 587)
        };
    }
}
#endif
