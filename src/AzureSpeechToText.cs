using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.Audio;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class AzureSpeechToText : MonoBehaviour
{
    // Azure details
    string subscriptionKey = "YOUR_AZURE_SUBSCRIPTION_KEY"; //"ENter Your Azure SubscriptionKey"
    string region = "eastus"; //"enter your azure region"
   
    private SpeechRecognizer recognizer;
    private bool isRecognizing = false;

    public enum Language
    {
        da_DK,
        en_US,
    }

    // Selected language
    public Language selectedLanguage = Language.en_US; // Set the default
    private string finalText = string.Empty;
    public GameObject stopButton;
    public GameObject startButton;
    public GameObject teacherDashboard;
    public GameObject backButton;
    public GameObject resumeButton;
    public string finalDescreption = string.Empty;

    // ── TranscriptionPreview panel ────────────────────────────────────────────
    // Assign the TranscriptionPreview TMP_Text here in the Inspector.
    // The script writes live text into it in real time.
    public TMP_Text transcriptionPreview;

    private string _currentInterimText = string.Empty; // Latest interim text from the recognizer
    private List<string> _previewSentences = new List<string>(); // Rolling buffer of colored final chunks
    private int _interimAlreadySent = 0; // records how much of the current interim text has already been sent via sentence-boundary interims
    private const int MAX_PREVIEW_SENTENCES = 50; // Keep only the last 50 sentences in the preview

    // Per-sentence color cycling: each new finalized sentence gets the next color in the palette.
    // This way the teacher can visually distinguish where each sentence starts and ends.
    private int _previewColorIndex = 0;

    // Scroll container: wraps transcriptionPreview so it can scroll the 50 lines.
    // Created programmatically in OnEnable so no Prefab changes are required.
    private bool _scrollSetupDone = false;
    private UnityEngine.UI.ScrollRect _previewScrollRect;
    // ─────────────────────────────────────────────────────────────────────────

    private DateTime lastSpokenTime;
    public float silenceTimeoutMinutes = 1440f;
    private Coroutine silenceWatcher;
    private string _lastSyncedDescription = "";  // Tracks last synced text for description channel
    private Coroutine descriptionSyncCoroutine;   // Periodic 2s sync loop for finalDescreption
    private bool _syncActive = false;
    public float classDurationMinutes = 1440f;
    private Coroutine classTimerWatcher;
    private DateTime classStartTime;


    private bool userRequestedStop = false;
    private DateTime _lastInterimBroadcast = DateTime.MinValue;
    private const float INTERIM_BROADCAST_INTERVAL = 5f;

    // Watchdog: tracks last recognition event so we detect silent revocations
    private DateTime _lastRecognitionEventTime = DateTime.MinValue;
    private Coroutine _watchdogCoroutine = null;
    private bool _isRetrying = false;

    public InputField title;
    int classId;
    // The named microphone being captured for the push stream, and its clip; null when none.
    private string _captureMic;
    private AudioClip _captureClip;
    void OnEnable()
    {
        finalText = string.Empty;
        finalDescreption = string.Empty;

        // Reset the preview buffer for a fresh session.
        // _currentInterimText is intentionally NOT reset here.
        _previewSentences.Clear();
        _previewColorIndex = 0;
        stopButton.SetActive(false);
        startButton.SetActive(true);
        backButton.SetActive(true);
        // Watchers and auto-retry loop while this flag is false. A previous stop leaves it true
        // until it is reset here.
        userRequestedStop = false;   // Allow watchers and auto-retry to run again
        SetupPreviewScroll();

        // Clear live transcript for fresh session
        if (transcriptionPreview != null)
            transcriptionPreview.text = string.Empty;

        APIHandler.instance.className.gameObject.SetActive(true);
        teacherDashboard.SetActive(true);
        if (resumeButton != null) resumeButton.SetActive(false);
    }


    /// <summary>
    /// Wraps transcriptionPreview inside a ScrollRect that clips to its parent panel.
    /// The text grows downward; the ScrollRect clips it without overflowing.
    /// </summary>
    private void SetupPreviewScroll()
    {
        // The scroll container is built only once per component, because re-parenting twice would
        // nest viewports.
        if (_scrollSetupDone || transcriptionPreview == null) return;
        _scrollSetupDone = true;

        RectTransform tpRect = transcriptionPreview.rectTransform;
        Transform parent = tpRect.parent;
        int siblingIdx = tpRect.GetSiblingIndex();

        // 1. Create viewport — mirrors the exact size/position of transcriptionPreview
        GameObject vpGo = new GameObject("PreviewViewport");
        vpGo.transform.SetParent(parent, false);
        vpGo.transform.SetSiblingIndex(siblingIdx);
        RectTransform vpRect = vpGo.AddComponent<RectTransform>();
        vpGo.AddComponent<UnityEngine.UI.RectMask2D>();
        vpRect.anchorMin = tpRect.anchorMin;
        vpRect.anchorMax = tpRect.anchorMax;
        vpRect.pivot = tpRect.pivot;
        vpRect.anchoredPosition = tpRect.anchoredPosition;
        // The viewport copies the text's original rect, so the visible area stays exactly where
        // the text was laid out.
        vpRect.sizeDelta = tpRect.sizeDelta;

        // 2. Move transcriptionPreview inside viewport, stretched to full width
        tpRect.SetParent(vpGo.transform, false);
        tpRect.anchorMin = new Vector2(0f, 1f);
        tpRect.anchorMax = new Vector2(1f, 1f);
        tpRect.pivot = new Vector2(0.5f, 1f);
        tpRect.anchoredPosition = Vector2.zero;
        // The text starts 30 units tall and top-anchored. UpdateTranscript grows its height to the
        // preferred height.
        tpRect.sizeDelta = new Vector2(0f, 30f);

        // 3. Configure TMP: rich text + word wrap + no clipping
        transcriptionPreview.richText = true;
        transcriptionPreview.enableWordWrapping = true;
        // Overflow lets the text grow past its rect, and the RectMask2D on the viewport does the
        // clipping instead.
        transcriptionPreview.overflowMode = TMPro.TextOverflowModes.Overflow;
        transcriptionPreview.alignment = TMPro.TextAlignmentOptions.TopLeft;

        // 4. Attach ScrollRect to the viewport GameObject
        _previewScrollRect = vpGo.AddComponent<UnityEngine.UI.ScrollRect>();
        _previewScrollRect.content = tpRect;
        _previewScrollRect.viewport = vpRect;
        _previewScrollRect.horizontal = false;
        _previewScrollRect.vertical = true;
        _previewScrollRect.scrollSensitivity = 30f;
        _previewScrollRect.movementType = UnityEngine.UI.ScrollRect.MovementType.Clamped;

        Debug.Log("[Transcription] Preview scroll container created.");
    }

    public void SetData()
    {
        if (APIHandler.instance != null && APIHandler.instance.loginResponse.user.school_data.classes != null && APIHandler.instance.loginResponse.user.school_data.classes.Count > 0)
        {
            APIHandler.instance.className.ClearOptions();
            APIHandler.instance.selectedTeacherClasses = new HashSet<string>();
            List<string> options = new List<string>();
            // The options order defines the dropdown indexes used to look up class ids elsewhere.
            foreach (var classItem in APIHandler.instance.loginResponse.user.school_data.classes)
            {
                options.Add(classItem.name);
                string id = classItem.id.ToString();
                APIHandler.instance.selectedTeacherClasses.Add(id);
            }
            APIHandler.instance.className.AddOptions(options);
        }
        else
        {
            Debug.LogWarning("[Transcription] Class names are empty or APIHandler is null.");
        }
    }

    /// <summary>
    /// The recognizer is torn down only when userRequestedStop is already true. This is set by
    /// StopRecognition, OnDestroy and OnApplicationQuit.
    /// </summary>
    private async void OnDisable()
    {
        // Only tear down the recognizer when the user explicitly tapped Stop/Exit.
        // Unity can fire OnDisable spontaneously (e.g. GameObject deactivated during
        // scene setup), and tearing down then kills a working recognizer.
        // Guard against that with userRequestedStop flag.
        if (userRequestedStop)
        {
            Debug.Log("[Transcription] OnDisable: user requested stop — disposing recognizer.");
            await StopAndDisposeRecognizer();
        }
        else
        {
            Debug.Log("[Transcription] OnDisable: NOT user-initiated — keeping recognizer alive.");
        }
    }

    public void GoTeacherDashBoard()
    {
        try
        {
            if (string.IsNullOrEmpty(title.text))
            {
                APIHandler.instance.LogMessage("Indtast venligst din emnetitel");
                return;
            }
            // The dropdown index selects the class by position. SetData adds options in the same
            // order as the classes list, so the two stay aligned.
            classId = APIHandler.instance.loginResponse.user.school_data.classes[APIHandler.instance.className.value].id;
            // Backslashes are escaped before quotes. Doing quotes first would double the
            // backslashes added for them.
            string safeTitle = title.text.Replace("\\", "\\\\").Replace("\"", "\\\"");
            string postData = "{\"user_id\":" + APIHandler.instance.loginResponse.user.id + ",\"class_id\":" + classId + ",\"title\":\"" + safeTitle + "\"}";
            StartCoroutine(APIHandler.instance.StartLecture(postData, this));
        }
        catch (System.Exception e)
        {
            Debug.LogError("[Transcription] Error in GoTeacherDashBoard: " + e.Message);
            if (APIHandler.instance != null)
                APIHandler.instance.LogMessage("Fejl ved start af klasse. Kontroller venligst din forbindelse og prøv igen.");
        }
    }

    public void CallRecordingafterSuccess()
    {
        if (backButton != null)
            backButton.SetActive(false);

        if (stopButton != null)
            stopButton.SetActive(true);

        if (startButton != null)
            startButton.SetActive(false);

        // A newly started lecture counts its duration from its own start.
        classStartTime = DateTime.MinValue;

        // Start 2s description sync loop for real-time finalDescreption syncing
        _lastSyncedDescription = "";
        _syncActive = true;
        if (descriptionSyncCoroutine != null)
            StopCoroutine(descriptionSyncCoroutine);
        // A previous sync loop is stopped first, so only one loop ever runs.
        descriptionSyncCoroutine = StartCoroutine(DescriptionSyncLoop());

        StartRecording();
    }

    public async void StartRecording()
    {
        if (teacherDashboard != null)
            teacherDashboard.SetActive(false);

        if (stopButton != null)
            stopButton.SetActive(true);

        if (startButton != null)
            startButton.SetActive(false);

        if (backButton != null)
            backButton.SetActive(false);

        userRequestedStop = false;

        if (resumeButton != null)
            resumeButton.SetActive(false);

        Debug.Log("[Transcription] StartRecording called");
        await StartContinuousRecognition();
    }

    /// <summary>
    /// Resume button handler — user taps [Resume] after pressing [Stop] to continue
    /// where they left off. Does NOT reset finalDescreption or finalText.
    /// Only restarts recognition.
    /// </summary>
    public async void ResumeRecording()
    {
        Debug.Log("[Transcription] ResumeRecording called (user-initiated) — restarting recognition without resetting description");

        userRequestedStop = false;
        stopButton.SetActive(true);
        if (resumeButton != null) resumeButton.SetActive(false);
        await StartContinuousRecognition();
    }

    /// <summary>
    /// Called by AutoRetryRecording — restarts recognition WITHOUT clearing any state.
    /// Separated from ResumeRecording so auto-retry doesn't touch UI or reset buffers.
    /// </summary>
    private async void ResumeRecognitionOnly()
    {
        Debug.Log("[Transcription] ResumeRecognitionOnly called (auto-retry) — restarting recognition silently");
        userRequestedStop = false;
        await StartContinuousRecognition();
    }

    private async Task StartContinuousRecognition()
        {
            try
            {
            SpeechConfig speechConfig = SpeechConfig.FromSubscription(subscriptionKey, region);
            speechConfig.SpeechRecognitionLanguage = GetLanguageCode(selectedLanguage);
            speechConfig.SetProfanity(ProfanityOption.Raw);
            // Build AudioConfig from the microphone selected by the user.
            //
            // Strategy: Unity's Microphone.Start() with exact device name, then
            // stream PCM to Azure via PushAudioInputStream. This bypasses the
            // Windows audio session manager entirely, avoiding ERROR_BAD_COMMAND.
            string selectedMic = APIHandler.instance.selectedMicrophone?.Trim();
            Debug.Log("[Transcription] Selected mic: " + selectedMic);

            AudioConfig audioConfig;
            PushAudioInputStream pushStream = null;
            AudioClip micClip = null;
            EndMicCapture();

            // Unity capture is used only when a named, non-"Default" device is chosen and more
            // than one device exists. Otherwise the SDK's default microphone input is used.
            if (string.IsNullOrEmpty(selectedMic) || selectedMic.Equals("Default", System.StringComparison.OrdinalIgnoreCase) || Microphone.devices.Length <= 1)
            {
                // No specific device selected or only one device — use default capture
                audioConfig = AudioConfig.FromDefaultMicrophoneInput();
                Debug.Log("[Transcription] Using default microphone.");
            }
            else
            {
                // Use Unity's Microphone.Start with exact device name to bypass ERROR_BAD_COMMAND
                Debug.Log("[Transcription] Using Unity microphone capture: " + selectedMic);

                int SAMPLE_RATE = 16000;
                // This captures into a looping 10-second clip at 16 kHz, which is 160000 samples
                // per channel. StreamMicToAzure reads it as a ring buffer.
                micClip = Microphone.Start(selectedMic, true, 10, SAMPLE_RATE);
                _captureMic = selectedMic;
                _captureClip = micClip;

                // Create push audio input stream — we feed PCM frames into this
                pushStream = AudioInputStream.CreatePushStream();
                audioConfig = AudioConfig.FromStreamInput(pushStream);

                // Background coroutine: continuously feed mic PCM into Azure push stream
                StartCoroutine(StreamMicToAzure(micClip, pushStream, selectedMic));
            }

            recognizer = new SpeechRecognizer(speechConfig, audioConfig);

            if (GetLanguageCode(selectedLanguage) == "da-DK")
            {
                // Standard Danish flexible recognition and dictionary active.
                Debug.Log("[Transcription] Danish selected: Standard flexible dictionary active.");
            }

            isRecognizing = true;
            lastSpokenTime = DateTime.UtcNow;
            _lastRecognitionEventTime = DateTime.UtcNow;
            // The class start is set once per started lecture (CallRecordingafterSuccess clears it).
            // Auto-retries and resumes therefore keep counting toward classDurationMinutes from it.
            if (classStartTime == DateTime.MinValue)
            {
                classStartTime = DateTime.UtcNow;
            }
            // Stop any leftover watchers before starting fresh ones
            StopAllWatchers();
            silenceWatcher = StartCoroutine(SilenceTimeoutWatcher());
            classTimerWatcher = StartCoroutine(ClassDurationWatcher());
            _watchdogCoroutine = StartCoroutine(RecognitionWatchdog());

            // Event handlers should be attached before StartContinuousRecognitionAsync()
            recognizer.Recognizing += (s, e) =>
            {
                string interimText = e.Result.Text;
                Debug.Log($"[Transcription] Recognizing: {interimText}");
                _lastRecognitionEventTime = DateTime.UtcNow; // Watchdog: recognizer is alive
                _currentInterimText = interimText; // Store so teacher can end-lecture can send it

                // Always update the transcription preview with interim text
                UpdateTranscript(interimText, false);

                // Advance internal sentence boundary tracking as Azure refines punctuation,
                // and broadcast each completed sentence as an interim message.
                if (interimText.Length > 20)
                {
                    int lastBoundaryIdx = -1;
                    // Scan backwards from the second-to-last character, so a trailing '.', '?' or
                    // '!' that the recognizer may still revise is never counted. The scan stops at
                    // _interimAlreadySent, so text that was already broadcast is not scanned
                    // again.
                    for (int i = interimText.Length - 2; i >= _interimAlreadySent; i--)
                    {
                        if (interimText[i] == '.' || interimText[i] == '?' || interimText[i] == '!')
                        {
                            lastBoundaryIdx = i;
                            break;
                        }
                    }

                    if (lastBoundaryIdx > _interimAlreadySent)
                    {
                        // The length is inclusive of the punctuation mark: (24 - 0 + 1) = 25
                        // characters in the example above.
                        string textToSend = interimText.Substring(_interimAlreadySent, lastBoundaryIdx - _interimAlreadySent + 1).Trim();
                        // Later interims only broadcast text past this index, until Recognized
                        // resets it to 0.
                        _interimAlreadySent = lastBoundaryIdx + 1;

                        if (textToSend.Length > 0 && char.IsLower(textToSend[0]))
                        {
                            textToSend = char.ToUpper(textToSend[0]) + textToSend.Substring(1);
                        }

                        if (!string.IsNullOrEmpty(textToSend))
                        {
                            _lastInterimBroadcast = DateTime.UtcNow;
                            Debug.Log("[Transcription] [SENTENCE] Broadcasting sentence-boundary interim: " + textToSend);
                            // Recognizer events arrive off Unity's main thread, so StartCoroutine
                            // has to be queued onto the main thread through the dispatcher.
                            UnityMainThreadDispatcher.Instance.Enqueue(() =>
                            {
                                StartCoroutine(APIHandler.instance.SendMessageToServer("[INTERIM]" + textToSend, false));
                            });
                        }
                    }
                }
            };

            recognizer.Recognized += (s, e) =>
            {
                if (e.Result.Reason == ResultReason.RecognizedSpeech)
                {
                    Debug.Log($"[Transcription] Final: {e.Result.Text}");
                    string finalSentence = e.Result.Text + " ";
                    // finalText holds only the latest segment, while finalDescreption accumulates
                    // every segment, each followed by a space.
                    finalText = finalSentence;
                    finalDescreption += finalSentence;
                    _currentInterimText = string.Empty; // Final received — no stale interim to carry over
                    lastSpokenTime = DateTime.UtcNow; // Resets silence timer on speech
                    _lastRecognitionEventTime = DateTime.UtcNow; // Watchdog: recognizer is alive
                    _lastInterimBroadcast = DateTime.MinValue; // Allow immediate interim after new boundary
                    // Boundary tracking is per recognized segment. The next interim starts
                    // counting from index 0 again.
                    _interimAlreadySent = 0; // New sentence started, reset boundary tracking

                    // Pass [FINAL] through so UpdateTranscript routes it to the FINAL stream
                    UpdateTranscript("[FINAL]" + finalSentence, true);
                }
                else if (e.Result.Reason == ResultReason.NoMatch)
                {
                    Debug.Log("[Transcription] No speech could be recognized.");
                    _lastRecognitionEventTime = DateTime.UtcNow; // Watchdog: recognizer processed chunk
                }
            };

            recognizer.Canceled += (s, e) =>
            {
                Debug.LogError($"[Transcription] Recognition Canceled: Reason={e.Reason}, ErrorDetails={e.ErrorDetails}");
                isRecognizing = false;

                // Do not retry if the user pressed Stop — only auto-retry for network/server drops
                if (userRequestedStop)
                {
                    Debug.Log("[Transcription] Canceled after user-requested stop — not retrying.");
                    return;
                }

                // Any other cancellation: retry.
                string reason = e.Reason == CancellationReason.Error ? "Transient error" :
                                e.Reason == CancellationReason.EndOfStream ? "EndOfStream (session expired)" :
                                e.Reason.ToString();
                Debug.LogWarning($"[Transcription] {reason} — will auto-retry.");
                // Retry is started from the main thread because it launches coroutines.
                // TriggerAutoRetry drops duplicates when Canceled and SessionStopped both fire for
                // the same drop.
                UnityMainThreadDispatcher.Instance.Enqueue(() => TriggerAutoRetry("Canceled: " + reason));
            };

            recognizer.SessionStopped += (s, e) =>
            {
                Debug.Log("[Transcription] Session Stopped.");
                isRecognizing = false;

                // Unexpected session end — trigger auto-retry if not user-requested
                if (!userRequestedStop)
                {
                    Debug.LogWarning("[Transcription] Unexpected session stop — will auto-retry.");
                    // This is the same path as Canceled. Whichever event arrives second is ignored
                    // by the _isRetrying guard.
                    UnityMainThreadDispatcher.Instance.Enqueue(() => TriggerAutoRetry("SessionStopped"));
                }
            };

            await recognizer.StartContinuousRecognitionAsync();
            Debug.Log("[Transcription] Speech recognition started successfully.");
        }
        catch (Exception ex)
            {
                Debug.LogError("[Transcription] Error starting speech recognition: " + ex.Message);
                isRecognizing = false;
            }
        }

        /// <summary>
        /// Safe wrapper to start auto-retry — ensures it's not already running.
        /// </summary>
        private void TriggerAutoRetry(string reason)
        {
            if (_isRetrying)
            {
                Debug.Log($"[Transcription] Auto-retry already in progress, skipping duplicate trigger from: {reason}");
                return;
            }
            Debug.Log($"[Transcription] TriggerAutoRetry from: {reason}");
            StartCoroutine(AutoRetryRecording());
        }

        /// <summary>
        /// Automatically restarts recognition after an unexpected cancellation or session stop.
        /// Keeps retrying until recognition runs again, stops if user pressed Stop.
        /// </summary>
        private IEnumerator AutoRetryRecording()
        {
            if (_isRetrying)
            {
                Debug.Log("[Transcription] AutoRetryRecording already running, aborting duplicate.");
                yield break;
            }
            // This flag also blocks the watchdog and further Canceled or SessionStopped triggers
            // until the loop exits.
            _isRetrying = true;

            // First retry after only 3 seconds
            float retryInterval = 3f;
            int attempt = 0;

            while (!userRequestedStop)
            {
                attempt++;
                Debug.Log($"[Transcription] Auto-retry attempt {attempt} in {retryInterval}s...");
                yield return new WaitForSeconds(retryInterval);

                if (userRequestedStop)
                {
                    Debug.Log("[Transcription] Auto-retry aborted — user stopped recording.");
                    break;
                }

                // Dispose old recognizer first to free Azure resources before creating new one
                if (recognizer != null)
                {
                    try
                    {
                        recognizer.Dispose();
                        recognizer = null;
                        Debug.Log("[Transcription] Disposed old recognizer before retry.");
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning($"[Transcription] Error disposing old recognizer: {ex.Message}");
                    }
                }

                Debug.Log($"[Transcription] Auto-retry attempt {attempt} — calling ResumeRecognitionOnly...");
                // This is async void and not awaited, so success is judged below by polling
                // isRecognizing after a fixed wait.
                ResumeRecognitionOnly();  // Call Only — NOT ResumeRecording — so no UI/state reset

                // Wait for the recognizer to actually start (up to 3s)
                yield return new WaitForSeconds(3f);

                // isRecognizing is set true only inside StartContinuousRecognition, before the SDK
                // start is awaited. Any Canceled or SessionStopped event sets it back to false.
                if (isRecognizing)
                {
                    Debug.Log($"[Transcription] Auto-retry succeeded on attempt {attempt}! Recording resumed.");
                    if (APIHandler.instance != null)
                        APIHandler.instance.LogMessage("Optagelse genoptaget automatisk.");
                    break;
                }

                Debug.LogWarning($"[Transcription] Auto-retry attempt {attempt} failed, will retry...");
            }

            _isRetrying = false;
        }

        /// <summary>
        /// Watchdog: detects silent session revocation (no Canceled/SessionStopped event fired).
        /// If no recognition event has been observed for 2+ minutes, force-restart the recognizer.
        /// Runs every 60s while recording is active.
        /// </summary>
        private IEnumerator RecognitionWatchdog()
        {
            Debug.Log("[Watchdog] Started recognition watchdog.");
            while (!userRequestedStop)
            {
                yield return new WaitForSeconds(60f);
                if (userRequestedStop) yield break;

                double minutesSinceLastEvent = (DateTime.UtcNow - _lastRecognitionEventTime).TotalMinutes;
                Debug.Log($"[Watchdog] Last recognition event: {minutesSinceLastEvent:F1} min ago | isRecognizing={isRecognizing} | isRetrying={_isRetrying}");

                // With a 60-second tick, a silent drop is acted on between 2 and 3 minutes after
                // the last event. NoMatch results also count as events, so plain silence from a
                // live recognizer does not trigger this.
                if (minutesSinceLastEvent >= 2.0 && !_isRetrying && !userRequestedStop)
                {
                    Debug.LogWarning($"[Watchdog] No recognition events for {minutesSinceLastEvent:F1} min — force-restarting recognizer!");
                    // Clearing the flag makes the retry loop keep going until a fresh start sets
                    // it true again.
                    isRecognizing = false; // Ensure retry coroutine sees it as needing restart
                    TriggerAutoRetry("Watchdog (silent drop detected)");
                }
            }
            Debug.Log("[Watchdog] Watchdog stopped.");
        }
    /// <summary>
    /// Continuously reads PCM samples from a Unity AudioClip (via Microphone.Start)
    /// and feeds them into an Azure SDK PushAudioInputStream.
    /// This bypasses the Windows audio session manager and avoids ERROR_BAD_COMMAND.
    /// </summary>
    private IEnumerator StreamMicToAzure(AudioClip clip, PushAudioInputStream pushStream, string micName)
    {
        int samplePos = 0;
        int channels = clip.channels;

        while (Microphone.IsRecording(micName) && clip == _captureClip)
        {
            int writePos = Microphone.GetPosition(micName);
            int newSamples = writePos - samplePos;
            // The write position jumped back, which means the looping clip wrapped. GetData reads
            // on past the clip end from its start, so the samples up to the end are kept.
            if (newSamples < 0)
            {
                // Loop wrapped — mic is recording past the end of the clip buffer
                newSamples += clip.samples;
            }

            if (newSamples > 0)
            {
                // GetData fills interleaved samples, so the array holds frames times channels. For
                // example, 800 new frames in stereo gives 1600 floats.
                float[] chunk = new float[newSamples * channels];
                clip.GetData(chunk, samplePos);

                // Convert float [-1,1] to int16 PCM bytes for Azure
                byte[] pcmBytes = ConvertSamplesToPCM16(chunk, chunk.Length);
                // Each float becomes 2 bytes, so 1600 floats are written as 3200 bytes.
                pushStream.Write(pcmBytes);

                samplePos = writePos;
            }

            // This polls once per frame. Only samples that arrived since the previous frame are
            // sent.
            yield return null; // ~60 updates/sec
        }

        // The loop ends when the microphone stops recording or a new capture replaces this one,
        // and closing the stream tells the recognizer that the audio has ended.
        pushStream.Close();
    }

    /// <summary>
    /// Ends the microphone capture of the last start, so its streaming loop closes its push stream.
    /// </summary>
    private void EndMicCapture()
    {
        if (_captureClip == null) return;
        _captureClip = null;
        Microphone.End(_captureMic);
    }

    /// <summary>
    /// Converts float[-1,1] normalized samples to signed 16-bit PCM little-endian bytes.
    /// </summary>
    internal static byte[] ConvertSamplesToPCM16(float[] samples, int length)
    {
        byte[] pcm = new byte[length * 2];
        int idx = 0;
        for (int i = 0; i < length; i++)
        {
            // The clamp keeps the multiply inside short range. For example, 0.5 gives 16383 and
            // 1.2 is clamped to 1 and gives 32767.
            short s = (short)(Mathf.Clamp(samples[i], -1f, 1f) * short.MaxValue);
            // Little-endian order puts the low byte first. For example, 16383 (0x3FFF) is written
            // as 0xFF, 0x3F.
            pcm[idx++] = (byte)(s & 0xFF);
            pcm[idx++] = (byte)((s >> 8) & 0xFF);
        }
        return pcm;
    }

        /// <summary>
        /// Watches for silence and auto-stops recognition after timeout.
        /// Warns 1 minute before timeout via the status message.
        /// Silence timer resets every time Recognized fires with speech.
        /// Runs in background, checks every 30s, exits when recognition stops.
        /// </summary>
        private IEnumerator SilenceTimeoutWatcher()
        {
            bool warningIssued = false; // Ensures we only warn once per idle session
            Debug.Log("[Transcription] Silence watcher started.");
            while (!userRequestedStop)
            {
                double elapsedMinutes = (DateTime.UtcNow - lastSpokenTime).TotalMinutes;
                double remainingMinutes = silenceTimeoutMinutes - elapsedMinutes;

                Debug.Log($"[Transcription] Silence Watcher: {elapsedMinutes:F1} mins elapsed | {remainingMinutes:F1} mins remaining");

                // 1. Issue warning exactly 1 minute before timeout occurs (if not already issued)
                if (!warningIssued && remainingMinutes <= 1.0 && remainingMinutes > 0.0)
                {
                    warningIssued = true;
                    Debug.Log("[Transcription] WARNING: Session will auto-stop in 1 minute due to inactivity.");
                    UnityMainThreadDispatcher.Instance.Enqueue(() =>
                    {
                        APIHandler.instance.LogMessage("Sessionen afsluttes om 1 minut på grund af inaktivitet.");
                    });
                }

                // 2. Execute auto-stop if timeout limit reached
                if (elapsedMinutes >= silenceTimeoutMinutes)
                {
                    Debug.Log($"[Transcription] Auto-stopping: {silenceTimeoutMinutes} mins of silence.");
                    // This watcher runs as a coroutine on the main thread, so the UI can be
                    // touched directly here, unlike the queued calls.
                    startButton.SetActive(true);
                    backButton.SetActive(true);
                    // The stop is routed through the Stop button's onClick, so the same handlers
                    // run as for a manual stop.
                    stopButton.GetComponent<Button>().onClick.Invoke();
                    yield break;
                }

                yield return new WaitForSeconds(30f);
            }
            Debug.Log("[Transcription] Silence watcher stopped.");
        }

        /// <summary>
        /// Watches the class duration and auto-stops recognition after limit.
        /// Sends a 5-minute warning via status log.
        /// </summary>
        private IEnumerator ClassDurationWatcher()
        {
            Debug.Log("[Transcription] Class duration watcher started.");
            bool warningShown = false;

            while (!userRequestedStop)
            {
                // Elapsed time is measured from classStartTime, which retries and resumes never
                // reset. For example, 1440 minutes means the lecture stops after 24 hours in
                // total.
                double elapsedMinutes = (DateTime.UtcNow - classStartTime).TotalMinutes;
                double remainingMinutes = classDurationMinutes - elapsedMinutes;

                Debug.Log($"[Transcription] Class Duration Watcher: {elapsedMinutes:F1} mins elapsed | {remainingMinutes:F1} mins remaining");

                // Show warning exactly 5 minutes before timeout (if not already shown)
                if (!warningShown && remainingMinutes <= 5.0 && remainingMinutes > 0.0)
                {
                    warningShown = true;
                    UnityMainThreadDispatcher.Instance.Enqueue(() =>
                    {
                        APIHandler.instance.LogMessage("Advarsel: Klassen slutter automatisk om 5 minutter.");
                    });
                }

                // Auto-stop when time ends
                if (elapsedMinutes >= classDurationMinutes)
                {
                    Debug.Log("[Transcription] Auto-stopping: class duration limit reached.");
                    UnityMainThreadDispatcher.Instance.Enqueue(() =>
                    {
                        APIHandler.instance.LogMessage("Klassen sluttede automatisk.");
                        startButton.SetActive(true);
                        // The class-limit stop goes through the Stop button just like a manual
                        // stop. The call is queued on the dispatcher rather than made inline.
                        stopButton.GetComponent<Button>().onClick.Invoke();
                    });
                    yield break;
                }

                yield return new WaitForSeconds(30f);
            }
            Debug.Log("[Transcription] Class duration watcher stopped.");
        }
    // ── Per-sentence color palette ─────────────────────────────────────────
    // Each new finalized sentence receives the next color in the palette,
    // cycling back to the first after 3. This way the teacher can see exactly
    // where one sentence ends and the next begins, even on long run-on audio
    // where Azure never emits punctuation between sentences.
    private static readonly string[] PREVIEW_COLORS = new string[] { "#1B8A2F", "#2255CC", "#9B2D8B" };

    private void UpdateTranscript(string text, bool isFinal)
    {
        if (string.IsNullOrEmpty(text)) return;

        UnityMainThreadDispatcher dispatcher = UnityMainThreadDispatcher.Instance;
        if (dispatcher == null) return;

        dispatcher.Enqueue(() =>
        {
            // The server strips [FINAL] before broadcasting; the preview strips it locally.
            string cleanText  = text;          // for server broadcast (server strips the [FINAL] tag)
            string displayText = text;          // for TMP preview (strip for clean visual)

            if (isFinal && text.StartsWith("[FINAL]"))
            {
                displayText = text.Substring("[FINAL]".Length);
            }

            if (transcriptionPreview != null)
            {
                if (isFinal)
                {
                    // ── Sentence-level color cycling ────────────────────────
                    // Azure punctuates with . ? ! but long run-on lectures may
                    // have NO punctuation for minutes → one giant sentence.
                    // So we DON'T rely on punctuation. Instead, each NEW final
                    // segment from Azure is one "chunk". We give each chunk its
                    // own color and show the last N chunks so the teacher can see
                    // exactly where each batch starts and ends.
                    string chunkColor = PREVIEW_COLORS[_previewColorIndex % PREVIEW_COLORS.Length];
                    // The index only grows and is reduced with modulo. For example, the 5th chunk
                    // (index 4) gets 4 % 3 = 1, which is the second colour.
                    _previewColorIndex++;

                    string coloredChunk = $"<color={chunkColor}>{displayText.Trim()}</color>";

                    // Add this chunk to the rolling buffer
                    _previewSentences.Add(coloredChunk);

                    // Keep only last MAX_PREVIEW_SENTENCES so panel stays compact
                    while (_previewSentences.Count > MAX_PREVIEW_SENTENCES)
                        _previewSentences.RemoveAt(0);

                    // Join with newlines — each Azure segment on its own visual line
                    transcriptionPreview.text = string.Join("\n", _previewSentences);
                    
                }
                else
                {
                    // Live interim: combine ALL previous colored chunks + grey interim
                    string coloredText = $"<color=#888888>{displayText}</color>";
                    string existing    = string.Join("\n", _previewSentences);

                    // The grey interim line is never stored in the buffer. The next final or
                    // interim rebuilds the text from the buffer alone.
                    transcriptionPreview.text = string.IsNullOrEmpty(existing)
                        ? coloredText
                        : existing + "\n" + coloredText;
                }

                // Auto-resize
                transcriptionPreview.ForceMeshUpdate(false, false);
                RectTransform rt  = transcriptionPreview.rectTransform;
                float preferredH  = transcriptionPreview.preferredHeight;
                // The minimum of 30 matches the starting height set in SetupPreviewScroll, so an
                // empty preview never collapses to zero.
                rt.sizeDelta      = new Vector2(rt.sizeDelta.x, Mathf.Max(preferredH, 30f));
                // Force full layout rebuild on BOTH the text and the scroll container so
                // anchoredPosition.y is immediately correct at rebuild time, then set scroll.
                // Without this, anchoredPosition.y is read before the layout pass → stays 0 → frozen at top.
                LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
                if (_previewScrollRect != null)
                {
                    LayoutRebuilder.ForceRebuildLayoutImmediate(
                        _previewScrollRect.GetComponent<RectTransform>()
                    );
                    Canvas.ForceUpdateCanvases();
                    // The scroll jumps to the newest line on every update, including interims.
                    _previewScrollRect.verticalNormalizedPosition = 0f; // 0 in Unity = bottom = newest line
                }
            }

            // Track interim text for use in teacher end-lecture send
            if (!isFinal)
                _currentInterimText = displayText;

            if (isFinal)
            {
                Debug.Log($"[Transcription] [DIAG] UpdateTranscript: Sending FINAL text to server: {cleanText}");
                // The text is sent with its "[FINAL]" prefix still attached, and only displayText
                // has it removed.
                StartCoroutine(APIHandler.instance.SendMessageToServer(cleanText, false));

                // Sync finalDescreption immediately on FINAL event (don't wait for 2s loop tick)
                if (_syncActive && !string.IsNullOrEmpty(finalDescreption) && finalDescreption != _lastSyncedDescription)
                {
                    // _lastSyncedDescription is recorded before sending, so the 2-second loop will
                    // not resend the same text.
                    _lastSyncedDescription = finalDescreption;
                    StartCoroutine(APIHandler.instance.SyncDescriptionToServer(finalDescreption, false));
                }
            }
            else
            {
                Debug.Log($"[Transcription] [DIAG] UpdateTranscript: Recognizing (interim): {displayText}");
            }
        });
    }

    private async void OnDestroy()
    {
        // The flag is set first so the watcher loops, retry checks and event handlers stop before
        // the async teardown.
        userRequestedStop = true; // Untie watcher coroutines on object destruction
        // Ensure flag is set before async teardown so any in-flight callbacks see it.
        // Use StopAndDisposeRecognizer directly — StopRecognition() adds the 2s
        // WaitAndSave delay which is unsafe when the GameObject is already dying.
        await StopAndDisposeRecognizer();
    }

    public void OnApplicationQuit()
    {
        userRequestedStop = true;
        // Send a synchronous stop-lecture request directly from the main thread!
        if (APIHandler.instance != null && APIHandler.instance.loginResponse != null && APIHandler.instance.loginResponse.user != null)
        {
            try
            {
                // This uses the dropdown index, which assumes the options were filled in the same
                // order as the classes list (see SetData).
                int classId = APIHandler.instance.loginResponse.user.school_data.classes[APIHandler.instance.className.value].id;
                string className = APIHandler.instance.loginResponse.user.school_data.classes[APIHandler.instance.className.value].name;
                string finalDesc = finalDescreption;
                // Only the last 950 characters are kept. For example, a 2000-character description
                // keeps characters 1050 to 1999.
                if (!string.IsNullOrEmpty(finalDesc) && finalDesc.Length > 950)
                {
                    finalDesc = finalDesc.Substring(finalDesc.Length - 950);
                    int sentenceBoundary = finalDesc.IndexOf(". ");
                    // If ". " falls within the first 475 kept characters, the partial leading
                    // sentence is dropped. Otherwise the cut mid-sentence text stays.
                    if (sentenceBoundary > 0 && sentenceBoundary < 475)
                    {
                        finalDesc = finalDesc.Substring(sentenceBoundary + 2);
                    }
                }
                MessageDataSave stopObj = new MessageDataSave(className, classId, APIHandler.instance.loginResponse.user.id, finalDesc);

                string apiUrl = "https://api.lecture-service.example/api/lectures/stop";
                string jsonData = JsonUtility.ToJson(stopObj);

                // This request is synchronous, so it can complete while the app is quitting, when
                // coroutines may no longer run.
                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(apiUrl);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Headers.Add("Authorization", "Bearer " + APIHandler.instance.loginResponse.token);

                byte[] data = System.Text.Encoding.UTF8.GetBytes(jsonData);
                request.ContentLength = data.Length;

                using (System.IO.Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }

                using (System.Net.WebResponse response = request.GetResponse())
                {
                    Debug.Log("[Transcription] OnApplicationQuit: Successfully sent synchronous stop lecture request.");
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning("[Transcription] OnApplicationQuit: Failed to send synchronous stop request: " + ex.Message);
            }
        }

        // StopRecognition also starts WaitAndSave. Whether its 2-second save still runs during
        // shutdown depends on Unity.
        StopRecognition();
    }

    /// <summary>
    /// Stops recognition at the user's request, then saves the lecture.
    /// </summary>
    public async void StopRecognition()
    {
        Debug.Log("[Transcription] StopRecognition called by user.");
        userRequestedStop = true; // Inform watchers and disable auto-retry
        // Clearing the flag lets a later retry start after Resume. A retry loop that is already
        // running exits on its own via userRequestedStop.
        _isRetrying = false; // Cancel any in-progress retry
        StopAllWatchers();

        // Stop description sync loop — data is about to be saved
        _syncActive = false;
        if (this != null && descriptionSyncCoroutine != null)
        {
            StopCoroutine(descriptionSyncCoroutine);
            descriptionSyncCoroutine = null;
        }

        // The stop call is skipped if the session has already dropped, in which case the
        // recognizer stays as it is.
        if (recognizer != null && isRecognizing)
        {
            await recognizer.StopContinuousRecognitionAsync();
            isRecognizing = false;
            Debug.Log("[Transcription] Speech recognition stopped by user.");
            // Disposed here, as Resume and retries build a new recognizer
            recognizer.Dispose();
            recognizer = null;
        }
        EndMicCapture();

        if (resumeButton != null) resumeButton.SetActive(true);

        StartCoroutine(WaitAndSave());
    }

    /// <summary>
    /// Small buffer to ensure the last interim+final broadcast reaches the server
    /// before we call the save endpoint.
    /// </summary>
    private System.Collections.IEnumerator WaitAndSave()
    {
        Debug.Log("[Transcription] Waiting 2s for final broadcast before stopping lecture...");
        // The 2-second wait lets queued final broadcasts go out before the save request.
        yield return new WaitForSeconds(2f);
        // The wait may outlive the object or the login data, so both are checked again afterwards.
        if (this == null || APIHandler.instance == null || APIHandler.instance.loginResponse == null)
        {
            Debug.Log("[Transcription] Skipping SaveToServer — object or APIHandler already destroyed.");
            yield break;
        }
        try
        {
            int classId = APIHandler.instance.loginResponse.user.school_data.classes[APIHandler.instance.className.value].id;
            StartCoroutine(APIHandler.instance.SaveToServer(
                classId,
                APIHandler.instance.loginResponse.user.school_data.classes[APIHandler.instance.className.value].name,
                finalDescreption
            ));
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[Transcription] SaveToServer failed (likely app shutting down): {ex.Message}");
        }
    }

    /// <summary>
    /// Stops all background watchers without resetting any session state.
    /// Guarded so it never throws when the GameObject is being destroyed.
    /// </summary>
    private void StopAllWatchers()
    {
        // StopCoroutine cannot be called on a destroyed MonoBehaviour, so this returns early in
        // that case.
        if (this == null) return;
        if (silenceWatcher != null) { StopCoroutine(silenceWatcher); silenceWatcher = null; }
        if (classTimerWatcher != null) { StopCoroutine(classTimerWatcher); classTimerWatcher = null; }
        if (_watchdogCoroutine != null) { StopCoroutine(_watchdogCoroutine); _watchdogCoroutine = null; }
    }

    /// <summary>
    /// Stops the active Azure STT recognition session without disposing.
    /// Stops all watchers without any UI resets.
    /// </summary>
    private async Task StopRecognizerOnly()
    {
        StopAllWatchers();
        if (recognizer != null && isRecognizing)
        {
            await recognizer.StopContinuousRecognitionAsync();
            isRecognizing = false;
            Debug.Log("[Transcription] Recognition stopped (not disposed — ready for resume).");
        }
    }

    /// <summary>
    /// Stops the active Azure STT recognition session and releases resources.
    /// </summary>
    private async Task StopAndDisposeRecognizer()
    {
        StopAllWatchers();
        EndMicCapture();
        // The recognizer is disposed only if it is still marked recognizing. After a drop, it is
        // left for AutoRetryRecording to dispose.
        if (recognizer != null && isRecognizing)
        {
            await recognizer.StopContinuousRecognitionAsync();
            recognizer.Dispose();
            isRecognizing = false;
            Debug.Log("[Transcription] Speech recognition stopped and disposed.");
        }
    }

    // Helper Methods
    private string GetLanguageCode(Language language)
    {
        switch (language)
        {
            case Language.da_DK:
                return "da-DK"; // Danish
            case Language.en_US:
            // Any unlisted language falls back to en-US.
            default:
                return "en-US"; // English (US)
        }
    }
    /// <summary>
    /// Every 2s, checks if finalDescreption has changed since last sync.
    /// If changed, sends it to the server.
    /// </summary>
    private IEnumerator DescriptionSyncLoop()
    {
        Debug.Log("[Sync] Description sync loop started.");
        while (_syncActive)
        {
            yield return new WaitForSeconds(2f);

            string currentDesc = finalDescreption;
            // An empty or unchanged description is never sent.
            if (!string.IsNullOrEmpty(currentDesc) && currentDesc != _lastSyncedDescription)
            {
                _lastSyncedDescription = currentDesc;
                if (APIHandler.instance != null)
                    yield return StartCoroutine(APIHandler.instance.SyncDescriptionToServer(currentDesc, false));
            }
        }
        Debug.Log("[Sync] Description sync loop stopped.");
    }
}
