using UnityEngine;
using System;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine.Networking;
using System.Collections.Generic;
using System.Threading.Tasks;
using NativeWebSocket;
using System.Collections;

public class Connection : MonoBehaviour
{
    private string descreption = "";

    public static Connection instance;

    private WebSocket websocket;
    private string socketId;
    private string authSignature;

    // Currently subscribed channel
    public string currentChannel;
    public string studentName;
    public   bool isOngoing;
    public static bool isLogout;
    public   int  subsCibedID;
    public      int UserId;
    public   string   authToken;
    private  bool   isAuthInProgress = false;  // Flag to prevent concurrent auth
    private  bool   isActivationInProgress = false;  // Flag to prevent concurrent activation
    private  Coroutine _reconnectTimerCoroutine;  // Timer coroutine for periodic reconnect
    private  bool   isSubscribedSuccessfully = false;  // Flag to track if successfully subscribed to channel

    // Track actual lecture id to guard content behind the gate
    public  int _trackedLectureId = -1;

    public void SetTrackedLecture(int lectureId)
    {
        _trackedLectureId = lectureId;
        Debug.Log($"[Session] Now tracking lecture_id={lectureId}");
    }

    [Serializable]
    public class AuthResponse { public string auth; }

    public class ActiveClassResponse
    {
        public bool success { get; set; }
        public int? active_class_id { get; set; }
    }

    [Serializable]
    public class Wrapper
    {
        public string @event;
        public string data;
    }

    [Serializable]
    public class PusherData
    {
        public string socket_id;
        public int activity_timeout;
    }

    [Serializable]
    public class OuterMessage
    {
        public string @event;   // "unity.message.received"
        public string data;     // inner JSON string
        public string channel;
    }

    [Serializable]
    public class InnerMessage
    {
        public string message;
        public int classId;
        public int userId;
    }

    [Serializable]
    public class MessageData
    {
        public string teacher_id;
        public string message;

        public MessageData(string teacherId, string message)
        {
            teacher_id = teacherId;
            this.message = message;
        }
    }

    public Dictionary<int, string> classMessages = new Dictionary<int, string>(); // ClassId -> Latest Message
    private const int MAX_WS_DEDUP_ENTRIES = 100;

    // Tracks what the WebSocket has already delivered, so the polling fallback
    // can avoid displaying the same text twice.
    private string _lastKnownDescription = "";
    private HashSet<string> _wsDeliveredTexts = new HashSet<string>();

    // Stagger queue: breaks WebSocket messages into short sentence-level chunks
    // and displays them one-by-one with a delay, creating a "typing" effect.
    private Queue<List<string>> _staggerQueue = new Queue<List<string>>();
    private bool _staggerRunning = false;
    private Coroutine _staggerCoroutine;

    void Awake()
    {
        // Singleton setup
        if (instance == null)
        {
            instance = this;
            // The first instance survives scene loads. Any later copy is destroyed, so instance
            // always refers to this one.
            DontDestroyOnLoad(this.gameObject);
        }
        else
        {
            Destroy(this.gameObject);
        }     
    }

 

    public async void StartSocket()
{
    // STEP 1: Gracefully close existing WebSocket if alive
    if (websocket != null)
    {
        if (websocket.State == WebSocketState.Open || websocket.State == WebSocketState.Connecting)
        {
            Debug.Log("WebSocket already connected or connecting. Closing old connection first.");
            // The old socket is closed before a new one is created, so its handlers stop writing
            // to the shared flags.
            await websocket.Close();
        }
    }

    // STEP 2: Initialize NEW WebSocket connection
    StartCoroutine(InitWebSocket());

    // STEP 3: Start the periodic reconnect timer
    if (_reconnectTimerCoroutine == null)
    {
        // The timer is started once and keeps running for the life of the object. Later
        // StartSocket calls reuse it.
        _reconnectTimerCoroutine = StartCoroutine(PeriodicReconnect());
    }
}

///<summary>
/// Periodically checks the WebSocket state and reconnects if it is neither
/// open nor connecting.
/// </summary>
private IEnumerator PeriodicReconnect()
{
    while (true)
    {
        // Check every 30 seconds
        yield return new WaitForSeconds(30f);

        // Every 30 seconds, a socket that is neither open nor connecting is replaced by a new
        // instance. A closed instance is not reused.
        if (websocket != null && (websocket.State == WebSocketState.Open || websocket.State == WebSocketState.Connecting))
        {
            continue;
        }

        Debug.Log("[WebSocket] ⏰ Periodic reconnect: WebSocket is not open, reconnecting...");
        StartCoroutine(InitWebSocket());
    }
}

private IEnumerator InitWebSocket()
{
    string url = "wss://api.classroom.example:6001/app/YOUR_PUSHER_APP_KEY";

    // Recreate WebSocket instance
    websocket = new WebSocket(url);

    // WebSocket events
    websocket.OnOpen += () =>
    {
        Debug.Log("[WebSocket] ✅ WebSocket connected");
        Debug.Log($"[WebSocket] [DIAG] WebSocket State: {websocket.State}");

        // Reset subscription flags on new connection
        classMessages.Clear();
        isSubscribedSuccessfully = false;
        // The in-progress flag is cleared here because a request from a previous socket may never
        // finish on this one.
        isAuthInProgress = false;
    };

    websocket.OnError += (err) =>
    {
        Debug.LogError($"[WebSocket] ❌ WebSocket Error: {err}");
    };

    websocket.OnClose += (code) =>
    {
        Debug.Log($"[WebSocket] ⚠️ WebSocket closed! Code: {code}");

        // Mark as not subscribed so the reconnection logic will re-subscribe
        isSubscribedSuccessfully = false;
        isAuthInProgress = false;
    };

    websocket.OnMessage += HandleWebSocketMessage;

    // The coroutine yields on the Task only for one frame. The connect completes, or logs its
    // failure, in the background.
    yield return ConnectWebSocket();
}



/// <summary>
/// Pusher closes a socket that sends nothing within its activity timeout, so an idle socket
/// pings; the loop ends when its socket closes or is replaced.
/// </summary>
private IEnumerator KeepAlive(WebSocket socket, int activityTimeout)
{
    while (socket == websocket && socket.State == WebSocketState.Open)
    {
        yield return new WaitForSeconds(activityTimeout);
        if (socket == websocket && socket.State == WebSocketState.Open)
            socket.SendText("{\"event\":\"pusher:ping\",\"data\":{}}");
    }
}

private async Task ConnectWebSocket()
{
    try
    {
        await websocket.Connect();
    }
    catch (Exception ex)
    {
        Debug.LogError("❌ WebSocket connect failed: " + ex.Message);
    }
}



    void HandleWebSocketMessage(byte[] bytes)
    {
        string message = System.Text.Encoding.UTF8.GetString(bytes);
        Debug.Log("📩 Received: " + message);

        // Parse Pusher event
        var outer = JsonConvert.DeserializeObject<OuterMessage>(message);

        switch (outer.@event)
        {
            case "pusher:connection_established":
                var data = JsonConvert.DeserializeObject<PusherData>(outer.data);
                socketId = data.socket_id;
                Debug.Log("✅ Got socket_id: " + socketId);
                Debug.Log($"[WebSocket] [DIAG] Activity timeout: {data.activity_timeout}s");

                // Authenticate unless a request is already running
                if (!isAuthInProgress)
                {
                    // The socket_id from this event is part of the private channel name, so auth
                    // can only begin once it has arrived.
                    StartCoroutine(AuthConnection());
                }
                StartCoroutine(KeepAlive(websocket, data.activity_timeout));
                break;

            case "pusher:ping":
                websocket.SendText("{\"event\":\"pusher:pong\",\"data\":{}}");
                break;

            case "unity.message.received":
                Debug.Log("[WebSocket] [DIAG] Received 'unity.message.received' event");
                Debug.Log($"[WebSocket] [DIAG] isOngoing={isOngoing}, isSubscribedSuccessfully={isSubscribedSuccessfully}");
                Debug.Log($"[WebSocket] [DIAG] outer.channel={outer.channel}, currentChannel={currentChannel}");

                // ❌ Don't process messages if no class is active OR not subscribed to channel
                if (!isOngoing || !isSubscribedSuccessfully)
                {
                    Debug.LogWarning($"[WebSocket] [DIAG] ❌ Skipped message: isOngoing={isOngoing}, isSubscribed={isSubscribedSuccessfully}");
                    break;
                }

                // ✅ Process message only for subscribed channel
                if (isOngoing && outer.channel == currentChannel)
                {
                    Debug.Log("[WebSocket] [DIAG] ✅ Channel matched! Forwarding to HandleIncoming.");
                    HandleIncoming(message);
                }
                else
                {
                    Debug.LogWarning($"[WebSocket] [DIAG] ❌ Channel MISMATCH. Expected: {currentChannel}, Got: {outer.channel}");
                }
                break;


        }
    }

    void HandleIncoming(string rawMessage)
    {
        try
        {
            var outer = JsonConvert.DeserializeObject<OuterMessage>(rawMessage);
            var inner = JsonConvert.DeserializeObject<InnerMessage>(outer.data);

            // Messages for any class other than the one set through GetActiveClass are ignored,
            // even when they arrive on the subscribed channel.
            if (inner.classId == subsCibedID && isOngoing) // Only process if subscribed
            {
                // Strip [INTERIM] or [FINAL] prefix
                string msgText = inner.message;

                // Interim text is shown but never added to descreption. Only final or unprefixed
                // text is recorded there.
                if (msgText.StartsWith("[INTERIM]"))
                {
                    // Interim message — strip prefix
                    string interimText = msgText.Substring("[INTERIM]".Length);
                    Debug.Log($"💬 [INTERIM] for Class {inner.classId}: {interimText.Substring(0, Math.Min(50, interimText.Length))}...");

                    // Deduplicate and break into short chunks, queue for staggered playback
                    ProcessWebSocketMessage(interimText, isInterim: true);
                    return;
                }

                // Not an interim - strip [FINAL] prefix if present
                string cleanText = msgText;
                if (msgText.StartsWith("[FINAL]"))
                {
                    cleanText = msgText.Substring("[FINAL]".Length);
                    Debug.Log($"💬 [FINAL] for Class {inner.classId}: {cleanText.Substring(0, Math.Min(50, cleanText.Length))}...");
                }
                else
                {
                    Debug.Log($"💬 Message for Class {inner.classId}: {msgText}");
                }

                // Add to description for documentation
                descreption += cleanText + "\n";

                // Deduplicate and break into short chunks, queue for staggered playback
                ProcessWebSocketMessage(cleanText, isInterim: false);
            }
            else
            {
                Debug.Log($"⚠️ Ignored message for Class {inner.classId}, current subscribed: {subsCibedID}");
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("❌ Error in HandleIncoming: " + ex.Message);
        }
    }

    /// <summary>
    /// Break WebSocket text into short chunks, deduplicate, and queue for
    /// staggered playback. This prevents the UI from flashing a full paragraph
    /// which makes it hard to read. Short chunks appear as the speaker
    /// would say them, enabling comfortable reading.
    /// </summary>
    /// <param name="extractText">Raw text from the WebSocket message</param>
    /// <param name="isInterim">True if this is an interim partial transcript</param>
    void ProcessWebSocketMessage(string extractText, bool isInterim)
    {
        // Split text into sentence-level chunks
        var parts = System.Text.RegularExpressions.Regex.Split(extractText, @"(?<=[.!?,])\s+");
        List<string> newChunks = new List<string>();

        foreach (var part in parts)
        {
            string trimmed = part.Trim();
            if (string.IsNullOrEmpty(trimmed)) continue;

            // Normalize for dedup comparison (strip trailing punctuation)
            string normalized = trimmed.TrimEnd('.', '!', '?', ',');
            string normalizedLower = normalized.ToLowerInvariant();

            // Check if this text (or a close variant) was already delivered
            bool alreadyDelivered = _wsDeliveredTexts.Contains(trimmed)
                || _wsDeliveredTexts.Contains(trimmed + ".")
                || _wsDeliveredTexts.Contains(normalized);

            // Also check: if any delivered text starts with the same words
            if (!alreadyDelivered)
            {
                foreach (var delivered in _wsDeliveredTexts)
                {
                    string deliveredLower = delivered.ToLowerInvariant();
                    string deliveredPrefix = deliveredLower.TrimEnd('.', '!', '?', ',');
                    // Current text starts with a delivered text (delivered is a prefix); a short or
                    // punctuation-only delivered text is no prefix
                    if (normalizedLower.Length > 10 && deliveredPrefix.Length > 10 && normalizedLower.StartsWith(deliveredPrefix))
                    {
                        alreadyDelivered = true;
                        break;
                    }
                    // Current text is substantially contained in a delivered text
                    if (normalizedLower.Length > 5 && deliveredLower.Contains(normalizedLower))
                    {
                        alreadyDelivered = true;
                        break;
                    }
                }
            }

            if (!alreadyDelivered)
            {
                _wsDeliveredTexts.Add(trimmed);
                // The untrimmed part is queued while the trimmed form is what gets remembered.
                // Later lookups therefore compare trimmed text.
                newChunks.Add(part);
            }
            else
            {
                Debug.Log($"[WebSocket] Deduplicated text (already shown): {trimmed.Substring(0, Math.Min(trimmed.Length, 60))}");
            }
        }

        if (newChunks.Count > 0)
        {
            // Queue for staggered playback (appendToDescription = false because
            // the caller maintains descreption itself)
            ProcessAndDisplaySentence(string.Join(" ", newChunks), appendToDescription: false, stagger: true);
        }

        // Cleanup stale dedup entries to prevent unbounded growth
        if (_wsDeliveredTexts.Count > MAX_WS_DEDUP_ENTRIES)
        {
            // Once the set passes 100 entries it is rebuilt with 50 of them. For example, at 101
            // entries Skip(51) keeps 50. Which 50 survive follows HashSet enumeration order.
            var recent = new HashSet<string>(_wsDeliveredTexts.Skip(_wsDeliveredTexts.Count - 50));
            _wsDeliveredTexts = recent;
        }
    }

    /// <summary>
    /// Called when HTTP polling returns a new, full description. We compare
    /// against the known text and process any truly new portion.
    /// </summary>
    public void HandlePolledTranscription(string fullDescription)
    {
        if (!isOngoing || string.IsNullOrEmpty(fullDescription)) return;

        // Skip if staggered queue is actively being processed —
        // the stagger will eventually display all buffered chunks; showing
        // the full merged text would create duplicates on screen.
        if (_staggerRunning)
        {
            return;
        }

        // The first poll of a session only sets the baseline. Text present before it is never
        // shown by polling.
        if (string.IsNullOrEmpty(_lastKnownDescription))
        {
            // First time - just record it without displaying
            _lastKnownDescription = fullDescription;
            return;
        }

        // Try to find the new portion by overlap matching
        string newText = "";

        // Method 1: fullDescription starts with lastKnownDescription (most reliable)
        if (fullDescription.StartsWith(_lastKnownDescription))
        {
            // An identical description contains nothing new.
            if (fullDescription.Length <= _lastKnownDescription.Length)
            {
                // No new content
                return;
            }
            newText = fullDescription.Substring(_lastKnownDescription.Length).Trim();
        }
        else
        {
            // Method 2: Find the longest tail of _lastKnownDescription in fullDescription
            // Use multiple tail lengths to find the best overlap point
            int[] tailLengths = { 100, 75, 50, 25 };
            bool overlapFound = false;

            foreach (int tailLen in tailLengths)
            {
                if (_lastKnownDescription.Length < tailLen) continue;

                string tail = _lastKnownDescription.Substring(_lastKnownDescription.Length - tailLen);
                // The first occurrence is used. If the tail text repeats earlier in
                // fullDescription, more text than is really new is taken.
                int idx = fullDescription.IndexOf(tail);

                if (idx >= 0)
                {
                    int startOfNew = idx + tail.Length;
                    if (startOfNew < fullDescription.Length)
                    {
                        newText = fullDescription.Substring(startOfNew).Trim();
                    }
                    else
                    {
                        // Full description ends where our known text was,
                        // no new portion beyond the tail - nothing new
                        return;
                    }
                    overlapFound = true;
                    Debug.Log($"[Polling] Overlap found with {tailLen}-char tail at index {idx}");
                    break;
                }
            }

            if (!overlapFound)
            {
                // Method 3: No overlap found (rare edge case - e.g., server restarted)
                // Hybrid approach: display a conservative tail of the full description
                Debug.LogWarning("[Polling] No overlap found — displaying tail of new description only");
                // At most the last 200 characters are taken. A 150-character description is taken
                // whole, and a 1,000-character one yields characters 800 to 999.
                int displayLength = Math.Min(fullDescription.Length, 200);
                newText = fullDescription.Substring(fullDescription.Length - displayLength).Trim();
            }
        }

        // The baseline advances even when every chunk below turns out to be a duplicate, so those
        // chunks are never offered again.
        _lastKnownDescription = fullDescription;

        if (string.IsNullOrEmpty(newText))
        {
            return;
        }

        Debug.Log($"[Polling] New transcription text: {newText}");

        // Only display the part that WebSocket hasn't already shown
        var parts = System.Text.RegularExpressions.Regex.Split(newText, @"(?<=[.!?,])\s+");
        bool anyDelivered = false;
        List<string> pollingNewChunks = new List<string>();
        foreach (var part in parts)
        {
            string trimmed = part.Trim();
            if (string.IsNullOrEmpty(trimmed)) continue;

            string normalized = trimmed.TrimEnd('.', '!', '?', ',');
            string normalizedLower = normalized.ToLowerInvariant();

            bool alreadyDelivered = _wsDeliveredTexts.Contains(trimmed)
                || _wsDeliveredTexts.Contains(trimmed + ".")
                || _wsDeliveredTexts.Contains(normalized);

            if (!alreadyDelivered)
            {
                foreach (var delivered in _wsDeliveredTexts)
                {
                    string deliveredLower = delivered.ToLowerInvariant();
                    string deliveredPrefix = deliveredLower.TrimEnd('.', '!', '?', ',');
                    if (normalizedLower.Length > 10 && deliveredPrefix.Length > 10 && normalizedLower.StartsWith(deliveredPrefix))
                    {
                        alreadyDelivered = true;
                        break;
                    }
                    if (normalizedLower.Length > 5 && deliveredLower.Contains(normalizedLower))
                    {
                        alreadyDelivered = true;
                        break;
                    }
                }
            }

            if (alreadyDelivered)
            {
                Debug.Log($"[Polling] WebSocket already displayed — skipping: {trimmed.Substring(0, Math.Min(trimmed.Length, 60))}");
            }
            else
            {
                anyDelivered = true;
                Debug.Log($"[Polling] WebSocket missed this text — displaying via polling: {trimmed.Substring(0, Math.Min(trimmed.Length, 60))}");
                pollingNewChunks.Add(part);
            }
        }

        if (pollingNewChunks.Count > 0)
        {
            // Don't modify _wsDeliveredTexts from polling — ProcessWebSocketMessage
            // already marks texts as delivered, so the dedup filter above will
            // still catch them on subsequent polls.

            // Display polling chunks immediately and append them to the description.
            ProcessAndDisplaySentence(string.Join(" ", pollingNewChunks), appendToDescription: true, stagger: false);
        }

        if (!anyDelivered)
        {
            Debug.Log($"[Polling] All sentences already displayed via WebSocket — nothing new to show");
        }
    }

    /// <summary>
    /// Break text into display chunks: split by sentence-ending
    /// punctuation, then by commas, then by word-wrap at ~80 chars.
    /// Queue for staggered display, or display immediately when
    /// stagger is false.
    /// </summary>
    void ProcessAndDisplaySentence(string sentence, bool appendToDescription, bool stagger)
    {
        string trimmed = sentence.Trim();
        if (string.IsNullOrEmpty(trimmed)) return;

        // Break into sentence-sized chunks for staggered playback
        List<string> chunks = new List<string>();

        // Split by sentence-ending punctuation first
        var sentenceEndSplit = System.Text.RegularExpressions.Regex.Split(trimmed, @"(?<=[.!?;])\s+");
        foreach (var part in sentenceEndSplit)
        {
            string ptrimmed = part.Trim();
            if (string.IsNullOrEmpty(ptrimmed)) continue;

            // If part is still long (> 80 chars), split by commas
            if (ptrimmed.Length > 80)
            {
                var clauseSplit = System.Text.RegularExpressions.Regex.Split(ptrimmed, @"(?<=,)\s+");
                foreach (var clause in clauseSplit)
                {
                    string ctrimmed = clause.Trim();
                    if (string.IsNullOrEmpty(ctrimmed)) continue;

                    // Word-wrap very long clauses
                    while (ctrimmed.Length > 80)
                    {
                        // LastIndexOf searches backward from index 80 for a space. If none is
                        // found, or the space is at position 0, the text is hard-cut at 80
                        // characters so the loop always shrinks ctrimmed.
                        int breakAt = ctrimmed.LastIndexOf(' ', 80);
                        if (breakAt <= 0) breakAt = 80;
                        chunks.Add(ctrimmed.Substring(0, breakAt).Trim());
                        ctrimmed = ctrimmed.Substring(breakAt).Trim();
                    }
                    if (!string.IsNullOrEmpty(ctrimmed))
                        chunks.Add(ctrimmed);
                }
            }
            else
            {
                chunks.Add(ptrimmed);
            }
        }

        if (chunks.Count == 0) return;

        if (stagger)
        {
            _staggerQueue.Enqueue(chunks);
            // Only one playback coroutine runs at a time. Later batches join the queue and are
            // drained by the coroutine already running, which uses the appendToDescription value
            // it was started with.
            if (!_staggerRunning)
            {
                _staggerCoroutine = StartCoroutine(ProcessStaggerQueue(appendToDescription));
            }
        }
        else
        {
            foreach (var chunk in chunks)
            {
                DisplayChunk(chunk, appendToDescription);
            }
        }
    }

    /// <summary>
    /// Display queued chunks one at a time with a 0.5s delay between them,
    /// creating the "typing text" effect.
    /// </summary>
    IEnumerator ProcessStaggerQueue(bool appendToDescription)
    {
        _staggerRunning = true;

        while (_staggerQueue.Count > 0)
        {
            var chunks = _staggerQueue.Dequeue();

            for (int i = 0; i < chunks.Count; i++)
            {
                // Short delay between chunks within the same transcript batch
                if (i > 0)
                    yield return new WaitForSeconds(0.5f);

                DisplayChunk(chunks[i], appendToDescription);
            }
        }

        // The flag is cleared only after the queue is empty. Polling stays paused until then.
        _staggerRunning = false;
    }

    /// <summary>
    /// Display a single transcription chunk through the text generator,
    /// and optionally append it to the description.
    /// </summary>
    void DisplayChunk(string chunk, bool appendToDescription)
    {
        Debug.Log($"[Polling] Displaying transcription chunk: {chunk}");
        if (GenerateText.instance != null)
        {
            GenerateText.instance.Generate(chunk);
        }

        if (appendToDescription)
        {
            descreption = descreption + chunk + "\n";
        }
    }

    /// <summary>
    /// Reset polling tracking state (call this when starting a new transcription session).
    /// </summary>
    public void ResetPollingState()
    {
        _lastKnownDescription = "";
        // The running playback is stopped with its queue, so a new coroutine is the only one.
        if (_staggerCoroutine != null) StopCoroutine(_staggerCoroutine);
        _staggerQueue.Clear();
        _staggerRunning = false;
    }


    public  IEnumerator AuthConnection()
    {
        if (websocket == null || websocket.State != WebSocketState.Open || string.IsNullOrEmpty(socketId)) yield break;

        // Prevent multiple concurrent auth requests
        if (isAuthInProgress)
        {
            yield break;
        }

        isAuthInProgress = true;
        // The subscribed flag is cleared first, so incoming messages are dropped until Subscribe
        // succeeds with the new signature.
        isSubscribedSuccessfully = false;  // Reset subscription flag when starting new auth

        string authEndpoint = "https://api.classroom.example/broadcasting/auth";

        var data = new
        {
            channel_name = "private-user." + UserId + "." + socketId + ".unity-messages",
            socket_id = socketId
        };
        string bodyRaw = JsonConvert.SerializeObject(data);
        Debug.Log("bodyRaw" + bodyRaw);
        using var request = new UnityWebRequest(authEndpoint, "POST")
        {
            uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(bodyRaw)),
            downloadHandler = new DownloadHandlerBuffer()
        };

        request.SetRequestHeader("Authorization", "Bearer " + authToken);

        request.SetRequestHeader("Content-Type", "application/json");
        request.SetRequestHeader("Accept", "application/json");

        yield return request.SendWebRequest();

        if (request.result == UnityWebRequest.Result.Success)
        {
            var authResponse = JsonConvert.DeserializeObject<AuthResponse>(request.downloadHandler.text);
            authSignature = authResponse.auth;
            Debug.Log("[WebSocket] [DIAG] ✅ Auth succeeded.");
            // The flag must be cleared before Subscribe, because Subscribe returns without sending
            // while auth is marked in progress.
            isAuthInProgress = false;  // Reset flag after successful subscription

            Subscribe(UserId);
        }
        else
        {
            Debug.LogError("❌ Auth failed: " + request.error);
            Debug.LogError($"[WebSocket] [DIAG] Auth response body: {request.downloadHandler.text}");
            isAuthInProgress = false;  // Reset flag on failure
        }
    }

    public void Subscribe(int userId)
    {
        if (websocket == null || websocket.State != WebSocketState.Open || string.IsNullOrEmpty(socketId)) return;

        // Don't install another subscription if auth is still pending
        if (isAuthInProgress) return;

        string channelName = $"private-user.{userId}.{socketId}.unity-messages";
        currentChannel = channelName;

        var subscribeMsg = new
        {
            @event = "pusher:subscribe",
            data = new
            {
                channel = channelName,
                auth = authSignature
            }
        };

        websocket.SendText(JsonConvert.SerializeObject(subscribeMsg));
        Debug.Log($"[WebSocket] [DIAG] 📡 Subscribed to channel: {channelName}");
        // This is set as soon as the frame is sent. No server acknowledgement is awaited.
        isSubscribedSuccessfully = true;
    }
    public void Unsubscribe(int userId)
    {
        // Unsubscribe does not check the socket state and uses the current socketId. The name only
        // equals the subscribed channel if the connection has not changed.
        string channelName = "private-user." + userId + "." + socketId + ".unity-messages";
        var unsubscribeMsg = new
        {
            @event = "pusher:unsubscribe",
            data = new
            {
                channel = channelName,
            }
        };
        websocket.SendText(JsonConvert.SerializeObject(unsubscribeMsg));
        Debug.Log($"📴 Unsubscribed from {channelName}");
        if (currentChannel == channelName)
            currentChannel = null; // cleanup
    }

    public IEnumerator GetActiveClass(int classId)
    {
        // The class id is stored before the guards, so later calls to SetActiveClass use it even
        // when this call exits early.
        this.subsCibedID = classId;
        if (websocket == null || websocket.State != WebSocketState.Open) yield break;
        if (string.IsNullOrEmpty(socketId)) yield break;

        // Prevent multiple concurrent activation requests
        if (isActivationInProgress) yield break;
        isActivationInProgress = true;
        string get_api_url = "https://api.classroom.example/api/active-class";

        // The tick value makes each URL unique, so a cached response is not reused.
        get_api_url += "?socket_id=" + socketId + "&t=" + DateTime.UtcNow.Ticks;
        Debug.Log("api url is" + get_api_url);
        using (UnityWebRequest req = UnityWebRequest.Get(get_api_url))
        {
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");

            req.SetRequestHeader("Authorization", "Bearer " + APIHandler.instance.loginResponse.token);

            yield return req.SendWebRequest();

            if (req.result == UnityWebRequest.Result.Success)
            {
                Debug.Log("get active  class" + req.downloadHandler.text);
                var response = JsonConvert.DeserializeObject<ActiveClassResponse>(req.downloadHandler.text);
                if (response.success)
                {
                    if (response.active_class_id.HasValue)
                    {
                        // When another class is already active it is deleted first.
                        // DeleteActiveClass then sets this class whether or not the delete
                        // succeeded.
                        if (response.active_class_id.Value > 0)
                        {
                            StartCoroutine(DeleteActiveClass());

                        }
                        else
                        {
                            StartCoroutine(SetActiveClass(subsCibedID));

                        }
                    }
                    else
                    {
                        StartCoroutine(SetActiveClass(subsCibedID));
                    }
                }
                else
                {

                    StartCoroutine(SetActiveClass(subsCibedID));
                }


            }
            else
            {
                StartCoroutine(SetActiveClass(subsCibedID));

            }
        }
    }

    public IEnumerator GetActiveClassAgain()
    {
        string get_api_url = "https://api.classroom.example/api/active-class";

        get_api_url += "?socket_id=" + socketId + "&t=" + DateTime.UtcNow.Ticks;
        Debug.Log("api url is" + get_api_url);
        using (UnityWebRequest req = UnityWebRequest.Get(get_api_url))
        {
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");

            req.SetRequestHeader("Authorization", "Bearer " + APIHandler.instance.loginResponse.token);

            yield return req.SendWebRequest();

            if (req.result == UnityWebRequest.Result.Success)
            {
                Debug.Log("get  2nd time after delete ctive  class" + req.downloadHandler.text);

            }
        }
    }

    public IEnumerator SetActiveClass(int classId)
    {
        if (websocket == null || websocket.State != WebSocketState.Open || string.IsNullOrEmpty(socketId))
        {
            isActivationInProgress = false;  // Reset flag if conditions aren't met
            yield break;
        }
        string api_url = "https://api.classroom.example/api/active-class";


        var data = new
        {
            class_id = classId,
            socket_id = socketId

        };
        string bodyRaw = JsonConvert.SerializeObject(data);
        using (UnityWebRequest req = new UnityWebRequest(api_url, "POST"))
        {
            req.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(bodyRaw));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.SetRequestHeader("Authorization", "Bearer " + APIHandler.instance.loginResponse.token);

            yield return req.SendWebRequest();

            if (req.result == UnityWebRequest.Result.Success)
            {
                Debug.Log("set active class" + req.downloadHandler.text);
            }
        }
        isActivationInProgress = false;  // Reset flag after activation request completes

    }


    public IEnumerator DeleteActiveClass()
    {
        // Guard: do not attempt if websocket is not open or socket not established
        if (websocket == null || websocket.State != WebSocketState.Open || string.IsNullOrEmpty(socketId))
        {
            isActivationInProgress = false;  // Reset flag if conditions aren't met
            yield break;  // graceful exit
        }

        string delete_api_url = "https://api.classroom.example/api/active-class";

        delete_api_url += "?socket_id=" + socketId;
        using (UnityWebRequest req = UnityWebRequest.Delete(delete_api_url))
        {
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");

            req.SetRequestHeader("Authorization", "Bearer " + APIHandler.instance.loginResponse.token);

            yield return req.SendWebRequest();

            if (req.result == UnityWebRequest.Result.Success)
            {
                Debug.Log("✅ Class deleted: " + req.downloadHandler.text);
                // Both coroutines start together, so the second GET may run before or after the
                // POST.
                StartCoroutine(GetActiveClassAgain());

                // After delete, set the new active class
                StartCoroutine(SetActiveClass(subsCibedID));
            }
            else
            {
                Debug.LogError("❌ Delete failed: " + req.error + " | " + req.downloadHandler.text);
                // Try anyway — maybe there was no class and set will work
                StartCoroutine(SetActiveClass(subsCibedID));
            }
        }
    }


    public void SendMessageToChannel(string messageContent)
    {
        // Check if WebSocket is open
        if (websocket == null || websocket.State != WebSocketState.Open || string.IsNullOrEmpty(currentChannel)) return;
        // Check if WebSocket is connected and channel is valid
        if (websocket != null && websocket.State == WebSocketState.Open && !string.IsNullOrEmpty(currentChannel))
        {
            try
            {
                var messageData = new
                {
                    message = messageContent,
                    classId = subsCibedID,
                    userId = UserId
                  
                };

                var eventPayload = new
                {
                    @event = "client-unity.message.send",
                    channel = currentChannel,
                    data = JsonConvert.SerializeObject(messageData)
                };

                var jsonMessage = JsonConvert.SerializeObject(eventPayload);

                Debug.Log($"Sending message: {jsonMessage}");

                websocket.SendText(jsonMessage);
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error sending message: {ex.Message}");
            }
        }
        else
        {
            Debug.LogWarning("WebSocket is not open or no active channel.");
        }
    }


    private void Update()
    {
        // NativeWebSocket queues incoming events, and they only reach the handlers when this runs
        // each frame.
        websocket?.DispatchMessageQueue();
    }

    /// <summary>
    /// Checks if WebSocket is open. If not, triggers a reconnect so
    /// messages can flow again.
    /// </summary>
    public void ReconnectIfNeeded()
    {
        if (websocket == null || (websocket.State != WebSocketState.Open && websocket.State != WebSocketState.Connecting))
        {
            Debug.Log("[WebSocket] ReconnectIfNeeded: WebSocket is not open, reconnecting...");
            StartSocket();
        }
        else
        {
            Debug.Log("[WebSocket] ReconnectIfNeeded: WebSocket already open/connecting, skipping.");
        }
    }

    /// <summary>
    /// Reconnect the WebSocket when the app returns from background.
    /// </summary>
    void OnApplicationPause(bool pause)
    {
        if (!pause)
        {
            Debug.Log("[WebSocket] App resumed from pause, checking connection...");
            ReconnectIfNeeded();
        }
    }

    /// <summary>
    /// Secondary reconnect check when app gains focus.
    /// </summary>
    void OnApplicationFocus(bool focus)
    {
        if (focus)
        {
            Debug.Log("[WebSocket] App gained focus, checking connection...");
            ReconnectIfNeeded();
        }
    }

    async void OnApplicationQuit()
    {
        if (websocket != null)
        {
            try
            {
                // Closing on quit ends the connection properly instead of leaving the server to
                // wait for a timeout.
                await websocket.Close();
            }
            catch (Exception ex)
            {
                Debug.LogError($"[WebSocket] ❌ Close error: {ex.Message}");
            }
        }
    }
}
