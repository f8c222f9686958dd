namespace Congregation.App;

/// <summary>
/// Holds the Gmail / Microsoft / SMTP senders and routes each send to the
/// first one that is available: Gmail when signed in, then Microsoft when
/// signed in, otherwise SMTP.
/// </summary>
public sealed class EmailService
{
    private readonly GmailOAuthSender _google;
    private readonly MicrosoftOAuthSender _microsoft;
    private readonly SmtpEmailSender _smtp;

    public EmailService(GmailOAuthSender google,
                        MicrosoftOAuthSender microsoft,
                        SmtpEmailSender smtp)
    {
        _google = google;
        _microsoft = microsoft;
        _smtp = smtp;
    }

    public GmailOAuthSender Google => _google;
    public MicrosoftOAuthSender Microsoft => _microsoft;
    public SmtpEmailSender Smtp => _smtp;

    /// <summary>
    /// True if any sender can send; SendAsync may still fall through to SMTP even when it is not
    /// configured, because SMTP is the unconditional last branch.
    /// </summary>
    public bool IsConfigured =>
        _google.IsSignedIn || _microsoft.IsSignedIn || _smtp.IsConfigured;

    /// <summary>
    /// Uses the same precedence as SendAsync, so the reported address matches the account that
    /// would actually send.
    /// </summary>
    public string SenderAddress =>
        _google.IsSignedIn ? _google.SenderAddress
        : _microsoft.IsSignedIn ? _microsoft.SenderAddress
        : _smtp.SenderAddress;

    /// <summary>
    /// Sign-in state is checked at call time, so signing in or out changes the route for the next
    /// send.
    /// </summary>
    public Task SendAsync(string toAddress,
                          string subject,
                          string body,
                          CancellationToken cancellationToken = default)
        => _google.IsSignedIn ? _google.SendAsync(toAddress, subject, body, cancellationToken)
         : _microsoft.IsSignedIn ? _microsoft.SendAsync(toAddress, subject, body, cancellationToken)
         : _smtp.SendAsync(toAddress, subject, body, cancellationToken);
}
