// Stand-in for Deepgram's live transcription socket (/v1/listen): it takes the config and the
// audio and answers each audio message with the seconds of audio received so far. It cannot
// transcribe, so the transcript is empty.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace StubServer
{
    public static class Deepgram
    {
        public static async Task Listen(HttpContext context)
        {
            // The socket is accepted without any Authorization header check, whereas Deepgram
            // refuses a connection that carries no API key.
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            WebSocket ws = await context.WebSockets.AcceptWebSocketAsync();
            var buffer = new byte[65536];
            int sampleRate = 16000, bytesPerSample = 2;
            long received = 0;
            while (ws.State == WebSocketState.Open)
            {
                WebSocketReceiveResult r;
                int count = 0;
                try
                {
                    do
                    {
                        r = await ws.ReceiveAsync(new System.ArraySegment<byte>(buffer, count, buffer.Length - count), CancellationToken.None);
                        count += r.Count;
                    } while (!r.EndOfMessage && count < buffer.Length);
                }
                catch (WebSocketException) { return; }
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    return;
                }
                if (r.MessageType == WebSocketMessageType.Text)
                {
                    try
                    {
                        // Sample rate and encoding are read here from a JSON text message, while
                        // Deepgram takes them as query parameters on the URL and treats text
                        // messages as control messages such as KeepAlive or CloseStream.
                        JsonNode config = JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, count));
                        sampleRate = (int?)config?["sample_rate"] ?? sampleRate;
                        bytesPerSample = (string)config?["encoding"] == "linear16" ? 2 : 4;
                    }
                    catch (JsonException) { }
                    continue;
                }
                received += count;
                double seconds = (double)received / (sampleRate * bytesPerSample);
                string reply = JsonSerializer.Serialize(new { type = "Results", duration = seconds, is_final = true, channel = new { alternatives = new[] { new { transcript = "", confidence = 0.0 } } } });
                await ws.SendAsync(Encoding.UTF8.GetBytes(reply), WebSocketMessageType.Text, true, CancellationToken.None);
            }
        }
    }
}
