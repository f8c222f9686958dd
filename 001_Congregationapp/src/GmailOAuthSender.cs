using System.Text;
using System.Text.Json.Nodes;

namespace Congregation.App;

/// <summary>Sends e-mail through the signed-in Gmail account (Gmail API users.messages.send).</summary>
public sealed class GmailOAuthSender() : OAuthMailSender("google", "openid email https://www.googleapis.com/auth/gmail.send",
    "https://accounts.google.com/o/oauth2/v2/auth", "https://oauth2.googleapis.com/token",
    "https://gmail.googleapis.com/gmail/v1/users/me/messages/send", "&access_type=offline&prompt=consent")
{
    protected override JsonObject MailBody(string to, string subject, string body) => new()
    {
        ["raw"] = Base64Url(Encoding.UTF8.GetBytes(
            $"From: {SenderAddress}\r\nTo: {to}\r\nSubject: =?UTF-8?B?{Convert.ToBase64String(Encoding.UTF8.GetBytes(subject))}?=\r\n"
            + "MIME-Version: 1.0\r\nContent-Type: text/plain; charset=UTF-8\r\nContent-Transfer-Encoding: 8bit\r\n\r\n" + body)),
    };
}
