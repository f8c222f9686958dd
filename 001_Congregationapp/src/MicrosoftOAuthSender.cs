/*
 * Builds the Microsoft Graph sendMail request for the OAuthMailSender base, which is configured
 * with the Microsoft provider key, scopes including offline_access and the common-tenant
 * endpoints. Each message is plain text to a single recipient and is kept in Sent Items.
 */
using System.Text.Json.Nodes;

namespace Congregation.App;

/// <summary>Sends e-mail through the signed-in Microsoft account (Microsoft Graph sendMail).</summary>
public sealed class MicrosoftOAuthSender() : OAuthMailSender("microsoft", "openid email offline_access https://graph.microsoft.com/Mail.Send",
    "https://login.microsoftonline.com/common/oauth2/v2.0/authorize", "https://login.microsoftonline.com/common/oauth2/v2.0/token",
    "https://graph.microsoft.com/v1.0/me/sendMail")
{
    protected override JsonObject MailBody(string to, string subject, string body) => new()
    {
        ["message"] = new JsonObject
        {
            ["subject"] = subject,
            ["body"] = new JsonObject { ["contentType"] = "Text", ["content"] = body },
            ["toRecipients"] = new JsonArray(new JsonObject { ["emailAddress"] = new JsonObject { ["address"] = to } }),
        },
        ["saveToSentItems"] = true,
    };
}
