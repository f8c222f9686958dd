namespace Congregation.App;

/// <summary>Sends e-mail through the signed-in Microsoft account.</summary>
public sealed class MicrosoftOAuthSender
{
    public bool IsAvailable => false;
    public bool IsSignedIn => false;
    public string SenderAddress => string.Empty;

    public Task<string?> SignInAsync() => Task.FromResult<string?>(null);
    public void SignOut() { }

    public Task SendAsync(string toAddress, string subject, string body, CancellationToken cancellationToken = default)
        => throw new InvalidOperationException("Nincs bejelentkezett fiók.");
}
