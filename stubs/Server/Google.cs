// Stand-ins for Google: sign-in (/o/oauth2/auth redirects to redirect_uri with a code and the
// state at once), the token endpoint and tokeninfo; and a small working replacement of the Docs
// API (/v1/documents create, get with end indexes, batchUpdate with insertText).
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using static StubServer.App;

namespace StubServer
{
    public static class Google
    {
        public static void Map(WebApplication app, Store s)
        {
            // No client_id or redirect_uri is checked and no consent page is shown, whereas Google
            // rejects an unregistered client or redirect URI.
            app.MapGet("/o/oauth2/auth", (HttpRequest r) =>
            {
                string code = "code-" + Guid.NewGuid().ToString("N");
                lock (s.Gate) s.GoogleCodes.Add(code);
                string redirect = r.Query["redirect_uri"];
                string state = r.Query["state"];
                return Results.Redirect(redirect + (redirect.Contains('?') ? "&" : "?") + "code=" + Uri.EscapeDataString(code)
                    + (state == null ? "" : "&state=" + Uri.EscapeDataString(state)));
            });

            app.MapPost("/token", async (HttpRequest r) =>
            {
                IFormCollection f = await r.ReadFormAsync();
                lock (s.Gate)
                {
                    string access = "ya29." + Guid.NewGuid().ToString("N");
                    // Codes are checked, but client_id and client_secret are not, unlike Google's
                    // token endpoint, which requires them. Access tokens issued here never lapse
                    // despite expires_in.
                    if (f["grant_type"] == "authorization_code" && s.GoogleCodes.Remove(f["code"]))
                    {
                        string refresh = "1//" + Guid.NewGuid().ToString("N");
                        s.GoogleAccess.Add(access);
                        s.GoogleRefresh.Add(refresh);
                        return Ok(new { access_token = access, refresh_token = refresh, expires_in = 3599, token_type = "Bearer" });
                    }
                    if (f["grant_type"] == "refresh_token" && s.GoogleRefresh.Contains(f["refresh_token"]))
                    {
                        s.GoogleAccess.Add(access);
                        return Ok(new { access_token = access, expires_in = 3599, token_type = "Bearer" });
                    }
                    return Ok(new { error = "invalid_grant" }, 400);
                }
            });

            // The audience is the fixed "stub", whereas Google returns the client the token was
            // issued to.
            app.MapGet("/oauth2/v1/tokeninfo", (HttpRequest r) =>
            {
                lock (s.Gate)
                    return s.GoogleAccess.Contains(r.Query["access_token"].ToString())
                        ? Ok(new { audience = "stub", expires_in = 3599 })
                        : Ok(new { error = "invalid_token" }, 400);
            });

            app.MapPost("/v1/documents", async (HttpRequest r) =>
            {
                JsonNode b = await Body(r);
                lock (s.Gate)
                {
                    if (!Authorized(s, r)) return Ok(new { error = new { code = 401 } }, 401);
                    string id = Guid.NewGuid().ToString("N");
                    s.Documents[id] = "";
                    return Ok(new { documentId = id, title = (string)b["title"] });
                }
            });

            app.MapGet("/v1/documents/{id}", (string id, HttpRequest r) =>
            {
                lock (s.Gate)
                {
                    if (!Authorized(s, r)) return Ok(new { error = new { code = 401 } }, 401);
                    if (!s.Documents.TryGetValue(id, out string text)) return Ok(new { error = new { code = 404 } }, 404);
                    // Index 1 is the first character; the body ends with the paragraph's own newline.
                    return Ok(new
                    {
                        documentId = id,
                        body = new
                        {
                            content = new object[]
                            {
                                new { endIndex = 1, sectionBreak = new { } },
                                new { startIndex = 1, endIndex = text.Length + 2, paragraph = new { elements = new[] { new { textRun = new { content = text + "\n" } } } } },
                            },
                        },
                    });
                }
            });

            app.MapPost("/v1/documents/{id}:batchUpdate", async (string id, HttpRequest r) =>
            {
                JsonNode b = await Body(r);
                lock (s.Gate)
                {
                    if (!Authorized(s, r)) return Ok(new { error = new { code = 401 } }, 401);
                    if (!s.Documents.TryGetValue(id, out string text)) return Ok(new { error = new { code = 404 } }, 404);
                    // Only insertText requests change the text; others are skipped, where Docs
                    // applies them.
                    foreach (JsonNode req in b["requests"] as JsonArray ?? new JsonArray())
                    {
                        JsonNode insert = req?["insertText"];
                        if (insert == null) continue;
                        int index = Int(insert["location"]?["index"]);
                        if (index < 1 || index > text.Length + 1) return Ok(new { error = new { code = 400, message = "Index out of range" } }, 400);
                        text = text.Insert(index - 1, (string)insert["text"] ?? "");
                    }
                    s.Documents[id] = text;
                    // A single empty reply is returned whatever the request count, while Docs
                    // returns one reply per request.
                    return Ok(new { documentId = id, replies = new object[] { new { } } });
                }
            });
        }

        static bool Authorized(Store s, HttpRequest r)
        {
            string h = r.Headers.Authorization.ToString();
            return h.StartsWith("Bearer ") && s.GoogleAccess.Contains(h.Substring(7).Trim());
        }
    }
}
