using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json;
using System.Threading.Tasks;
using NativeWebSocket;
using System;

public class DeepgramTranscription : MonoBehaviour
{
    private WebSocket ws;
    private AudioSource audioSource;
    private bool isRecording = false;
    private string deepgramAPIKey = "YOUR_DEEPGRAM_API_KEY";
    private string deepgramEndpoint = "wss://api.deepgram.com/v1/listen?access_token="; // Deepgram's WebSocket URL for live transcription
    private const int SAMPLE_RATE = 16000;  // Sample rate for audio (in Hz)
    private const int CHUNK_SIZE = 4096;    // Size of the audio chunks

    // Start by connecting the WebSocket to Deepgram
    async void Start()
    {
        // Only the bare endpoint is kept for the log line, so the access token appended next does
        // not reach the log.
        string endpointForLog = deepgramEndpoint;
        deepgramEndpoint += deepgramAPIKey;
        Debug.Log("url" + endpointForLog);
        // The socket URL carries the key as the access_token query parameter, so Start must run
        // once; a second run would append the key again.
        ws = new WebSocket(deepgramEndpoint);

        ws.OnOpen += () =>
        {
            Debug.Log("WebSocket connection opened.");
            SendStartTranscriptionRequest(); // Send initial configuration

        };

        ws.OnError += (string e) =>
        {
            Debug.LogError("Error: " + e);
        };

        ws.OnClose += (WebSocketCloseCode e) =>
        {
            Debug.Log("WebSocket connection closed.");
        };

        // Results arrive here only when Update calls DispatchMessageQueue, which it does only
        // while the socket is open.
        ws.OnMessage += (byte[] bytes) =>
        {
            var result = System.Text.Encoding.UTF8.GetString(bytes);
            Debug.Log("Transcription result: " + result);

        };
        await ConnectWebSocket();

        // Get the AudioSource component attached to this GameObject
        audioSource = GetComponent<AudioSource>();
    }

    // Connect WebSocket connection
    private async Task ConnectWebSocket()
    {
        try
        {
            await ws.Connect();
        }
        catch (Exception e)
        {
            Debug.LogError("Failed to connect: " + e.Message);
        }
    }

    // Start streaming audio to Deepgram
    public void StartRecording()
    {
        if (!isRecording)
        {
            isRecording = true;
            StartCoroutine(StreamAudioToDeepgram());
        }
    }

    // Stop the audio streaming
    public void StopRecording()
    {
        if (isRecording)
        {
            isRecording = false;
        }
    }

    // Coroutine to handle audio streaming from microphone to Deepgram
    private IEnumerator StreamAudioToDeepgram()
    {
        // Access microphone directly

        string device = Microphone.devices[0];
        AudioClip clip = Microphone.Start(device, true, 1, SAMPLE_RATE);
        int readPos = 0;

        // Stream the newly recorded samples in chunks to Deepgram WebSocket
        while (isRecording)
        {
            int writePos = Microphone.GetPosition(device);
            int newSamples = writePos - readPos;
            // The looping clip wrapped: GetData reads on past the clip end from its start.
            if (newSamples < 0) newSamples += clip.samples;

            if (newSamples > 0)
            {
                float[] audioData = new float[newSamples];
                clip.GetData(audioData, readPos);
                readPos = writePos;

                // Convert the audio data into a byte array
                byte[] audioBytes = ConvertAudioToByteArray(audioData);

                // Send the audio chunk to Deepgram via WebSocket
                if (ws.State == WebSocketState.Open)
                {
                    ws.Send(audioBytes);
                }
            }

            yield return new WaitForSeconds(0.1f); // Simulate real-time streaming
        }
        // Stopping releases the microphone.
        Microphone.End(device);
    }

    // Convert audio data from float[] to 16-bit little-endian PCM (linear16)
    private byte[] ConvertAudioToByteArray(float[] audioData)
    {
        return AzureSpeechToText.ConvertSamplesToPCM16(audioData, audioData.Length);
    }

    // Send initial configuration request to Deepgram
    private void SendStartTranscriptionRequest()
    {
        if (ws.State == WebSocketState.Open)
        {
            string startRequest = $"{{ \"language\": \"en-US\", \"encoding\": \"linear16\", \"sample_rate\": {SAMPLE_RATE} }}";
            ws.SendText(startRequest);
        }
    }

    // Cleanup when the application is quitting
    private async void OnApplicationQuit()
    {
        if (ws != null && ws.State == WebSocketState.Open)
        {
            await ws.Close();
        }
    }

    private void Update()
    {
        // NativeWebSocket queues incoming events; they reach the OnMessage handler only when this
        // runs on the main thread.
        if (ws != null && ws.State == WebSocketState.Open)
        {
            ws.DispatchMessageQueue(); // Process incoming WebSocket messages
        }

    }
}
