/*
 * Builds Gmail-specific requests on top of OAuthMailSender. The base class is given the provider
 * key, the scopes, the authorize and token endpoints, the send endpoint and extra authorize query
 * parameters. Mail goes out as a complete header-and-body message, UTF-8 encoded and
 * Base64Url-packed into the "raw" field. A separate method reuses the same access token for a
 * single multipart upload to Drive.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace Congregation.App;

/// <summary>Sends e-mail through the signed-in Gmail account (Gmail API users.messages.send).</summary>
public sealed class GmailOAuthSender() : OAuthMailSender("google", "openid email https://www.googleapis.com/auth/gmail.send https://www.googleapis.com/auth/drive.file",
    "https://accounts.google.com/o/oauth2/v2/auth", "https://oauth2.googleapis.com/token",
    "https://gmail.googleapis.com/gmail/v1/users/me/messages/send", "&access_type=offline&prompt=consent")
{
    /// <summary>
    /// The subject is wrapped as an RFC 2047 encoded-word (=?UTF-8?B?...?=) so non-ASCII letters
    /// survive in the header. The body follows the blank CRLF line that ends the headers and is
    /// sent as 8-bit UTF-8 plain text.
    /// </summary>
    protected override JsonObject MailBody(string to, string subject, string body) => new()
    {
        ["raw"] = Base64Url(Encoding.UTF8.GetBytes(
            $"From: {SenderAddress}\r\nTo: {to}\r\nSubject: =?UTF-8?B?{Convert.ToBase64String(Encoding.UTF8.GetBytes(subject))}?=\r\n"
            + "MIME-Version: 1.0\r\nContent-Type: text/plain; charset=UTF-8\r\nContent-Transfer-Encoding: 8bit\r\n\r\n" + body)),
    };

    /// <summary>Uploads a file to the account's Google Drive (preference <c>google.driveUploadUrl</c>); its Drive id and link.</summary>
    public async Task<(string Id, string Link)> UploadToDriveAsync(string fileName, string contentType, byte[] data, CancellationToken cancellationToken = default)
    {
        using var http = new HttpClient();
        // The token is fetched through the base class before any request is built, and is sent as
        // the bearer credential.
        http.DefaultRequestHeaders.Authorization = new("Bearer", await AccessTokenAsync(cancellationToken));
        // The body is multipart/related: the JSON metadata part (only the file name) comes first
        // and the raw bytes second, which is the order the Drive multipart upload reads them in.
        using var content = new MultipartContent("related")
        {
            new StringContent(new JsonObject { ["name"] = fileName }.ToJsonString(), Encoding.UTF8, "application/json"),
            new ByteArrayContent(data) { Headers = { ContentType = new(contentType) } },
        };
        // The default URL asks Drive to return only the id and webViewLink fields.
        using var response = await http.PostAsync(Pref("driveUploadUrl", "https://www.googleapis.com/upload/drive/v3/files?uploadType=multipart&fields=id,webViewLink"), content, cancellationToken);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"A feltöltés nem sikerült ({(int)response.StatusCode} {response.ReasonPhrase}).");
        var file = JsonNode.Parse(await response.Content.ReadAsStringAsync(cancellationToken))!;
        // The id is required, while a missing webViewLink becomes an empty string.
        return ((string)file["id"]!, (string?)file["webViewLink"] ?? "");
    }
}
