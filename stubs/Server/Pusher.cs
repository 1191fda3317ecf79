// Replacement for the Pusher-style broadcasting server: the WebSocket at /app/{key} and the
// private-channel signing at /broadcasting/auth. A broadcast to a class goes, as
// unity.message.received, to every subscribed socket whose active class is that class. As a Pusher
// server does, it drops a socket that sends nothing for twice the activity timeout.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using static StubServer.App;

namespace StubServer
{
    public class Pusher
    {
        class Client { public WebSocket socket; public string channel; public DateTime heard = DateTime.UtcNow; public readonly SemaphoreSlim send = new(1, 1); }

        readonly Store store;
        readonly ConcurrentDictionary<string, Client> clients = new();
        /// <summary>
        /// Generated fresh for each run, this key takes the place of an app secret, so only auth
        /// strings issued by this server's /broadcasting/auth verify.
        /// </summary>
        readonly byte[] secret = RandomNumberGenerator.GetBytes(32);
        int next;

        public Pusher(Store store) { this.store = store; }

        string Sign(string socketId, string channel) =>
            Convert.ToHexString(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(socketId + ":" + channel))).ToLowerInvariant();

        public void Map(WebApplication app)
        {
            app.MapPost("/broadcasting/auth", async (HttpRequest r) =>
            {
                JsonNode b = await Body(r);
                string h = r.Headers.Authorization.ToString();
                int userId;
                lock (store.Gate)
                    if (!h.StartsWith("Bearer ") || !store.Tokens.TryGetValue(h.Substring(7).Trim(), out userId))
                        return Ok(new { message = "Unauthenticated." }, 401);
                string channel = (string)b["channel_name"], socketId = (string)b["socket_id"];
                if (channel != $"private-user.{userId}.{socketId}.unity-messages") return Ok(new { message = "Forbidden" }, 403);
                return Ok(new { auth = "stub-key:" + Sign(socketId, channel) });
            });

            app.Map("/app/{key}", async (HttpContext context) =>
            {
                if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
                WebSocket ws = await context.WebSockets.AcceptWebSocketAsync();
                string id = $"{Interlocked.Increment(ref next)}.{Random.Shared.Next(100000, 999999)}";
                var client = new Client { socket = ws };
                clients[id] = client;
                int timeout = store.ActivityTimeout;
                await Send(client, new { @event = "pusher:connection_established", data = JsonSerializer.Serialize(new { socket_id = id, activity_timeout = timeout }) });
                _ = DropWhenSilent(client, timeout);
                try { await Receive(id, client); }
                finally
                {
                    clients.TryRemove(id, out _);
                    lock (store.Gate) store.ActiveClass.Remove(id);
                }
            });
        }

        async Task Receive(string id, Client client)
        {
            var buffer = new byte[16384];
            while (client.socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult r;
                try { r = await client.socket.ReceiveAsync(buffer, CancellationToken.None); }
                catch (WebSocketException) { return; }
                client.heard = DateTime.UtcNow;
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    await client.socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    return;
                }
                JsonNode msg;
                try { msg = JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, r.Count)); } catch (JsonException) { continue; }
                string ev = (string)msg?["event"];
                JsonNode data = msg?["data"] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? JsonNode.Parse((string)v) : msg?["data"];
                if (ev == "pusher:ping") await Send(client, new { @event = "pusher:pong", data = "{}" });
                else if (ev == "pusher:subscribe")
                {
                    string channel = (string)data?["channel"];
                    // Every channel needs a matching auth here, public ones included, whereas
                    // Pusher asks for auth only on private and presence channels.
                    if ((string)data?["auth"] == "stub-key:" + Sign(id, channel))
                    {
                        // Each socket holds one channel, so a second subscribe replaces the first,
                        // whereas Pusher keeps every channel a connection subscribes to.
                        client.channel = channel;
                        await Send(client, new { @event = "pusher_internal:subscription_succeeded", channel, data = "{}" });
                    }
                    else await Send(client, new { @event = "pusher:error", data = JsonSerializer.Serialize(new { message = "Invalid signature", code = 4009 }) });
                }
                else if (ev == "pusher:unsubscribe" && (string)data?["channel"] == client.channel) client.channel = null;
            }
        }

        static async Task DropWhenSilent(Client c, int timeout)
        {
            while (c.socket.State == WebSocketState.Open)
            {
                await Task.Delay(250);
                if (DateTime.UtcNow - c.heard > TimeSpan.FromSeconds(2 * timeout)) c.socket.Abort();
            }
        }

        static async Task Send(Client c, object message)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message, Json));
            await c.send.WaitAsync();
            try { if (c.socket.State == WebSocketState.Open) await c.socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
            catch (WebSocketException) { }
            finally { c.send.Release(); }
        }

        /// <summary>Sends the message to each subscribed socket whose active class is classId; returns how many.</summary>
        public async Task<int> Broadcast(int classId, string message, int userId)
        {
            string[] targets;
            lock (store.Gate) targets = store.ActiveClass.Where(a => a.Value == classId).Select(a => a.Key).ToArray();
            int sent = 0;
            foreach (string id in targets)
            {
                if (!clients.TryGetValue(id, out Client c) || c.channel == null) continue;
                await Send(c, new { @event = "unity.message.received", channel = c.channel, data = JsonSerializer.Serialize(new { message, classId, userId }) });
                sent++;
            }
            return sent;
        }
    }
}
