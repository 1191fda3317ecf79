// Replacement for the NativeWebSocket package (not served here), over
// System.Net.WebSockets.ClientWebSocket. Routed by STUB_SERVER like UnityWebRequest. Messages
// reach OnMessage only through DispatchMessageQueue, on the main thread.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NativeWebSocket
{
    public delegate void WebSocketOpenEventHandler();
    public delegate void WebSocketMessageEventHandler(byte[] data);
    public delegate void WebSocketErrorEventHandler(string errorMsg);
    public delegate void WebSocketCloseEventHandler(WebSocketCloseCode closeCode);

    public enum WebSocketState { Connecting, Open, Closing, Closed }

    public enum WebSocketCloseCode
    {
        NotSet = 0, Normal = 1000, Away = 1001, ProtocolError = 1002, UnsupportedData = 1003, Undefined = 1004,
        NoStatus = 1005, Abnormal = 1006, InvalidData = 1007, PolicyViolation = 1008, TooBig = 1009,
        MandatoryExtension = 1010, ServerError = 1011, TlsHandshakeFailure = 1015,
    }

    public class WebSocket
    {
        public event WebSocketOpenEventHandler OnOpen;
        public event WebSocketMessageEventHandler OnMessage;
        public event WebSocketErrorEventHandler OnError;
        public event WebSocketCloseEventHandler OnClose;

        readonly Uri uri;
        ClientWebSocket socket = new ClientWebSocket();
        readonly ConcurrentQueue<byte[]> messages = new ConcurrentQueue<byte[]>();
        readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        bool connecting;

        public WebSocket(string url)
        {
            // Unlike the NativeWebSocket package, whose constructor throws ArgumentException for a
            // scheme other than ws or wss, this stub checks no scheme; a bad one fails only later,
            // when ConnectAsync throws inside Connect and is reported through OnError and OnClose.
            uri = new Uri(UnityEngine.Networking.UnityWebRequest.Route(url));
        }

        public WebSocketState State => connecting ? WebSocketState.Connecting : socket.State switch
        {
            System.Net.WebSockets.WebSocketState.Open => WebSocketState.Open,
            System.Net.WebSockets.WebSocketState.CloseSent or System.Net.WebSockets.WebSocketState.CloseReceived => WebSocketState.Closing,
            System.Net.WebSockets.WebSocketState.None or System.Net.WebSockets.WebSocketState.Connecting => WebSocketState.Connecting,
            _ => WebSocketState.Closed,
        };

        /// <summary>Connects, then receives until the socket closes.</summary>
        public async Task Connect()
        {
            try
            {
                connecting = true;
                socket = new ClientWebSocket();
                await socket.ConnectAsync(uri, CancellationToken.None);
                connecting = false;
                OnOpen?.Invoke();
                await Receive();
            }
            catch (Exception e)
            {
                connecting = false;
                OnError?.Invoke(e.Message);
                OnClose?.Invoke(WebSocketCloseCode.Abnormal);
            }
        }

        async Task Receive()
        {
            var buffer = new byte[8192];
            while (socket.State == System.Net.WebSockets.WebSocketState.Open)
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult r;
                do
                {
                    r = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    ms.Write(buffer, 0, r.Count);
                } while (!r.EndOfMessage);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    if (socket.State == System.Net.WebSockets.WebSocketState.CloseReceived)
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    OnClose?.Invoke((WebSocketCloseCode)(int)(r.CloseStatus ?? WebSocketCloseStatus.NormalClosure));
                    return;
                }
                messages.Enqueue(ms.ToArray());
            }
        }

        public Task Send(byte[] bytes) => SendAsync(bytes, WebSocketMessageType.Binary);
        public Task SendText(string message) => SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text);

        async Task SendAsync(byte[] bytes, WebSocketMessageType type)
        {
            await sendLock.WaitAsync();
            try
            {
                if (socket.State == System.Net.WebSockets.WebSocketState.Open)
                    await socket.SendAsync(new ArraySegment<byte>(bytes), type, true, CancellationToken.None);
            }
            catch (Exception e) { OnError?.Invoke(e.Message); }
            finally { sendLock.Release(); }
        }

        public async Task Close()
        {
            if (socket.State == System.Net.WebSockets.WebSocketState.Open)
            {
                // This sends only this side's close frame and returns without waiting for the
                // server's reply, where the package awaits a full CloseAsync; OnClose fires later,
                // from Receive, when the server's close frame arrives.
                try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); }
                catch (Exception e) { OnError?.Invoke(e.Message); }
            }
        }

        public void DispatchMessageQueue()
        {
            while (messages.TryDequeue(out byte[] m)) OnMessage?.Invoke(m);
        }
    }
}
