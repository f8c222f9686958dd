// Stand-in for the Google and Microsoft sign-in servers and their mail APIs (Gmail users.messages.send,
// Microsoft Graph sendMail), as GmailOAuthSender and MicrosoftOAuthSender use them. The authorize step
// returns straight to the redirect URI with a code (no login page); the token step answers a bearer token
// and an unsigned id_token for the address the stand-in was started with; each sent message is written
// as a text file into the output folder, and each Drive upload as its file there. Start:
// dotnet run --project stubs/SignIn -- --urls http://127.0.0.1:5095 --address anna@example.org --out /tmp/sent-mail
using System.Text;
using System.Text.Json.Nodes;

Congregation.Stubs.SignIn.SignInStandIn.Build(args).Run();

namespace Congregation.Stubs.SignIn
{
    public static class SignInStandIn
    {
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateSlimBuilder(args);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            var app = builder.Build();
            var address = builder.Configuration["address"] ?? "user@example.org";
            var outDir = Directory.CreateDirectory(builder.Configuration["out"] ?? Path.Combine(Path.GetTempPath(), "signin-mail")).FullName;
            var codes = new HashSet<string>();
            var tokens = new HashSet<string>();
            var sent = 0;

            // Both providers' authorize endpoints: back to the app's redirect URI with a one-time code.
            app.MapGet("/{provider}/authorize", (string redirect_uri, string? state) =>
            {
                var code = Guid.NewGuid().ToString("N");
                lock (codes) codes.Add(code);
                return Results.Redirect($"{redirect_uri}?code={code}&state={Uri.EscapeDataString(state ?? "")}");
            });

            app.MapPost("/{provider}/token", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                var grant = form["grant_type"].ToString();
                lock (codes)
                    if (string.IsNullOrEmpty(form["client_id"]) || grant == "authorization_code" && !codes.Remove(form["code"].ToString())
                        || grant == "refresh_token" && !tokens.Contains(form["refresh_token"].ToString()))
                        return Results.BadRequest(new { error = "invalid_grant" });
                var access = Guid.NewGuid().ToString("N");
                var refresh = Guid.NewGuid().ToString("N");
                lock (codes) { tokens.Add(access); tokens.Add(refresh); }
                static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                var idToken = B64("{\"alg\":\"none\"}") + "." + B64(new JsonObject { ["email"] = address, ["preferred_username"] = address }.ToJsonString()) + ".";
                return Results.Json(new { access_token = access, refresh_token = refresh, expires_in = 3600, token_type = "Bearer", id_token = idToken });
            });

            bool Authorized(HttpRequest request)
            {
                var header = request.Headers.Authorization.ToString();
                lock (codes) return header.StartsWith("Bearer ") && tokens.Contains(header[7..]);
            }

            IResult Write(string text)
            {
                var file = Path.Combine(outDir, $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Interlocked.Increment(ref sent)}.txt");
                File.WriteAllText(file, text);
                Console.WriteLine($"mail from {address} → {file}");
                return Results.Ok(new { id = Path.GetFileNameWithoutExtension(file) });
            }

            // Gmail: {"raw": base64url of the RFC 2822 message}.
            app.MapPost("/gmail/send", (JsonObject body, HttpRequest request) =>
            {
                if (!Authorized(request)) return Results.Unauthorized();
                var raw = ((string?)body["raw"] ?? "").Replace('-', '+').Replace('_', '/');
                return Write($"X-Sender: {address}\r\n" + Encoding.UTF8.GetString(Convert.FromBase64String(raw.PadRight(raw.Length + (4 - raw.Length % 4) % 4, '='))));
            });

            // Graph: {"message": {"subject", "body": {"content"}, "toRecipients": [{"emailAddress": {"address"}}]}}.
            app.MapPost("/graph/sendMail", (JsonObject body, HttpRequest request) =>
            {
                if (!Authorized(request)) return Results.Unauthorized();
                var m = body["message"];
                var to = string.Join(", ", m?["toRecipients"]?.AsArray().Select(r => (string?)r?["emailAddress"]?["address"]) ?? []);
                return Write($"X-Sender: {address}\r\nTo: {to}\r\nSubject: {m?["subject"]}\r\n\r\n{m?["body"]?["content"]}");
            });

            // Drive (multipart/related upload: JSON metadata, then the file): the file is kept in the output folder.
            app.MapPost("/drive/upload", async (HttpRequest request) =>
            {
                if (!Authorized(request)) return Results.Unauthorized();
                var boundary = Microsoft.Net.Http.Headers.HeaderUtilities.RemoveQuotes(
                    Microsoft.Net.Http.Headers.MediaTypeHeaderValue.Parse(request.ContentType).Boundary).Value!;
                var reader = new Microsoft.AspNetCore.WebUtilities.MultipartReader(boundary, request.Body);
                var metadata = JsonNode.Parse(await new StreamReader((await reader.ReadNextSectionAsync())!.Body).ReadToEndAsync());
                var id = Guid.NewGuid().ToString("N");
                await using (var file = File.Create(Path.Combine(outDir, id + "-" + Path.GetFileName((string?)metadata?["name"] ?? "file"))))
                    await (await reader.ReadNextSectionAsync())!.Body.CopyToAsync(file);
                return Results.Json(new { id, webViewLink = $"{request.Scheme}://{request.Host}/drive/{id}" });
            });

            return app;
        }
    }
}
