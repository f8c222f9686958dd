// Stand-in for the sync relay, the outside HTTP service the apps share data through
// (Core's RelayHttpClient, RelayDirectoryClient, PresenceRelayClient and the apps' POST push/alert).
// It keeps everything in memory: per congregation the opaque encrypted envelopes with a growing
// sequence number, the registered invite (whose auth proof every other call must present as
// "Authorization: Bearer <base64>"), presence blobs with their time (listed for 30 s after the last
// heartbeat), and the alerts it received. A withdrawn registration drops the records and presence.
// It never sees plaintext. Start: dotnet run --project stubs/Relay -- --urls http://127.0.0.1:5080
using System.Security.Cryptography;
using System.Text.Json.Nodes;

Congregation.Stubs.Relay.RelayStandIn.Build(args).Run();

namespace Congregation.Stubs.Relay
{
    public static class RelayStandIn
    {
        private const int PageSize = 500;
        private const long PresenceTimeoutMs = 30_000;

        private sealed class Congregation
        {
            public JsonObject? Invite;
            public long Seq;
            public readonly List<(long Seq, bool Tombstone, JsonNode Item)> Envelopes = [];
            public readonly Dictionary<Guid, (string Payload, long LastSeenUnixMs)> Presence = [];
            public readonly List<JsonNode> Alerts = [];
        }

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateSlimBuilder(args);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            var app = builder.Build();
            var all = new Dictionary<Guid, Congregation>();
            Congregation Get(Guid id) => all.TryGetValue(id, out var c) ? c : all[id] = new Congregation();

            // The congregation named by X-Congregation-Id whose registered proof matches the Bearer token; else null.
            Congregation? Authorized(HttpRequest request)
            {
                if (!Guid.TryParse(request.Headers["X-Congregation-Id"], out var id) || !all.TryGetValue(id, out var c)) return null;
                return ProofMatches(c, request) ? c : null;
            }

            app.MapGet("/directory/{id:guid}", (Guid id, string? region) =>
            {
                lock (all)
                {
                    if (!all.TryGetValue(id, out var c) || c.Invite is null
                        || (region is not null && (string?)c.Invite["region"] != region)) return Results.NotFound();
                    var invite = (JsonObject)c.Invite.DeepClone();
                    invite["authProof"] = ""; // the proof is checked here, never handed out
                    return Results.Json(invite);
                }
            });

            app.MapPost("/directory", (JsonObject invite) =>
            {
                if (!Guid.TryParse((string?)invite["congregationId"], out var id) || invite["authProof"] is null) return Results.BadRequest();
                lock (all)
                {
                    var c = Get(id);
                    if (c.Invite is not null && (string?)c.Invite["authProof"] != (string?)invite["authProof"]) return Results.Conflict();
                    c.Invite = invite;
                    return Results.Ok();
                }
            });

            app.MapDelete("/directory/{id:guid}", (Guid id, HttpRequest request) =>
            {
                lock (all)
                {
                    if (!all.TryGetValue(id, out var c) || c.Invite is null) return Results.NotFound();
                    if (!ProofMatches(c, request)) return Results.Unauthorized();
                    // The congregation leaves the relay: a new registration starts from no records (under
                    // a new key); the sequence counts on, so a device's cursor stays valid.
                    c.Invite = null;
                    c.Envelopes.Clear();
                    c.Presence.Clear();
                    return Results.NoContent();
                }
            });

            app.MapPost("/sync/verify", (HttpRequest request) =>
            {
                lock (all) return Authorized(request) is null ? Results.Unauthorized() : Results.Ok();
            });

            app.MapPost("/sync/push", (JsonObject body, HttpRequest request) =>
            {
                lock (all)
                {
                    if (Authorized(request) is not { } c) return Results.Unauthorized();
                    foreach (var item in body["records"]?.AsArray() ?? []) c.Envelopes.Add((++c.Seq, false, item!.DeepClone()));
                    foreach (var item in body["tombstones"]?.AsArray() ?? []) c.Envelopes.Add((++c.Seq, true, item!.DeepClone()));
                    return Results.Ok(new { cursor = c.Seq });
                }
            });

            app.MapGet("/sync/pull", (long? since, HttpRequest request) =>
            {
                lock (all)
                {
                    if (Authorized(request) is not { } c) return Results.Unauthorized();
                    var page = c.Envelopes.Where(e => e.Seq > (since ?? 0)).Take(PageSize).ToList();
                    return Results.Json(new
                    {
                        records = page.Where(e => !e.Tombstone).Select(e => e.Item),
                        tombstones = page.Where(e => e.Tombstone).Select(e => e.Item),
                        nextCursor = page.Count > 0 ? page[^1].Seq : since ?? 0,
                    });
                }
            });

            app.MapPost("/presence", (JsonObject body, HttpRequest request) =>
            {
                lock (all)
                {
                    if (Authorized(request) is not { } c) return Results.Unauthorized();
                    if (!Guid.TryParse((string?)body["deviceId"], out var device)) return Results.BadRequest();
                    c.Presence[device] = ((string?)body["payload"] ?? "", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                    return Results.Ok();
                }
            });

            app.MapGet("/presence", (HttpRequest request) =>
            {
                lock (all)
                {
                    if (Authorized(request) is not { } c) return Results.Unauthorized();
                    // A device that missed three heartbeats (10 s apart) has gone.
                    var stale = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - PresenceTimeoutMs;
                    foreach (var device in c.Presence.Where(p => p.Value.LastSeenUnixMs < stale).Select(p => p.Key).ToList()) c.Presence.Remove(device);
                    return Results.Json(c.Presence.Select(p => new { deviceId = p.Key, payload = p.Value.Payload, lastSeenUnixMs = p.Value.LastSeenUnixMs }).ToList());
                }
            });

            // Alerts are only recorded and printed: this stand-in wakes no phones.
            app.MapPost("/push/alert", (JsonNode body, HttpRequest request) =>
            {
                lock (all)
                {
                    if (Authorized(request) is not { } c) return Results.Unauthorized();
                    if (body["recipientPersonIds"] is not JsonArray) return Results.BadRequest(); // whom to wake
                    c.Alerts.Add(body);
                    Console.WriteLine($"push/alert {request.Headers["X-Congregation-Id"]}: {body.ToJsonString()}");
                    return Results.Ok();
                }
            });

            app.MapGet("/push/alert", (HttpRequest request) =>
            {
                lock (all) return Authorized(request) is { } c ? Results.Json(c.Alerts) : Results.Unauthorized();
            });

            return app;
        }

        private static bool ProofMatches(Congregation c, HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            if (c.Invite is null || !header.StartsWith("Bearer ", StringComparison.Ordinal)) return false;
            try
            {
                var given = Convert.FromBase64String(header["Bearer ".Length..].Trim());
                var stored = Convert.FromBase64String((string?)c.Invite["authProof"] ?? "");
                return stored.Length > 0 && CryptographicOperations.FixedTimeEquals(given, stored);
            }
            catch (FormatException) { return false; }
        }
    }
}
