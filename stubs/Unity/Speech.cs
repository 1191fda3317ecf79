// Stand-in for Microsoft.CognitiveServices.Speech and .Audio (the package is not served here).
// The recognizer cannot hear: what the user "says" is typed at the console device (say TEXT).
// A running recognizer raises, on a background thread, Recognizing with the phrase growing word
// by word, then Recognized with the whole phrase. Push streams take the written audio.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CognitiveServices.Speech.Audio;

namespace Microsoft.CognitiveServices.Speech
{
    public enum ResultReason { NoMatch = 0, Canceled = 1, RecognizingSpeech = 2, RecognizedSpeech = 3 }
    public enum CancellationReason { Error = 1, EndOfStream = 2, CancelledByUser = 3 }
    public enum ProfanityOption { Masked = 0, Removed = 1, Raw = 2 }

    public class SpeechConfig
    {
        public string SubscriptionKey { get; private set; }
        public string Region { get; private set; }
        public string SpeechRecognitionLanguage { get; set; }
        public ProfanityOption Profanity { get; private set; }
        public static SpeechConfig FromSubscription(string subscriptionKey, string region) => new SpeechConfig { SubscriptionKey = subscriptionKey, Region = region };
        public void SetProfanity(ProfanityOption profanity) => Profanity = profanity;
    }

    public class SpeechRecognitionResult
    {
        public string Text { get; internal set; }
        public ResultReason Reason { get; internal set; }
    }

    public class SessionEventArgs : EventArgs { public string SessionId { get; internal set; } }
    public class RecognitionEventArgs : SessionEventArgs { }
    public class SpeechRecognitionEventArgs : RecognitionEventArgs { public SpeechRecognitionResult Result { get; internal set; } }
    public class SpeechRecognitionCanceledEventArgs : SpeechRecognitionEventArgs
    {
        public CancellationReason Reason { get; internal set; }
        public string ErrorDetails { get; internal set; }
    }

    public sealed class SpeechRecognizer : IDisposable
    {
        internal static readonly List<SpeechRecognizer> running = new List<SpeechRecognizer>();
        static readonly object gate = new object();

        public event EventHandler<SpeechRecognitionEventArgs> Recognizing;
        public event EventHandler<SpeechRecognitionEventArgs> Recognized;
        /// <summary>
        /// Canceled is declared but never raised in this stub.
        /// </summary>
        public event EventHandler<SpeechRecognitionCanceledEventArgs> Canceled;
        public event EventHandler<SessionEventArgs> SessionStopped;

        public AudioConfig AudioConfig { get; }
        readonly string session = Guid.NewGuid().ToString("N");

        /// <summary>
        /// The speech config is ignored here, so key, region, language and profanity setting have
        /// no effect, unlike the Speech SDK.
        /// </summary>
        public SpeechRecognizer(SpeechConfig speechConfig, AudioConfig audioConfig) { AudioConfig = audioConfig; }

        public Task StartContinuousRecognitionAsync()
        {
            // Starting opens no connection here; it only enters the list that Say reads, so a
            // started recognizer hears nothing but phrases passed to Say.
            lock (gate) if (!running.Contains(this)) running.Add(this);
            return Task.CompletedTask;
        }

        public Task StopContinuousRecognitionAsync()
        {
            bool was;
            lock (gate) was = running.Remove(this);
            if (was) return Task.Run(() => SessionStopped?.Invoke(this, new SessionEventArgs { SessionId = session }));
            return Task.CompletedTask;
        }

        /// <summary>For the console device: every running recognizer hears the phrase.</summary>
        public static void Say(string phrase)
        {
            List<SpeechRecognizer> now;
            lock (gate) now = running.ToList();
            foreach (SpeechRecognizer r in now) Task.Run(() => r.Hear(phrase));
        }

        void Hear(string phrase)
        {
            string[] words = phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 1; i <= words.Length; i++)
            {
                Thread.Sleep(20);
                Recognizing?.Invoke(this, Args(string.Join(" ", words.Take(i)), ResultReason.RecognizingSpeech));
            }
            Recognized?.Invoke(this, Args(phrase.Trim(), words.Length > 0 ? ResultReason.RecognizedSpeech : ResultReason.NoMatch));
        }

        SpeechRecognitionEventArgs Args(string text, ResultReason reason) =>
            new SpeechRecognitionEventArgs { SessionId = session, Result = new SpeechRecognitionResult { Text = text, Reason = reason } };

        public void Dispose() { lock (gate) running.Remove(this); }
    }
}

namespace Microsoft.CognitiveServices.Speech.Audio
{
    public class AudioConfig : IDisposable
    {
        public AudioInputStream Stream { get; private set; }
        public static AudioConfig FromDefaultMicrophoneInput() => new AudioConfig();
        public static AudioConfig FromStreamInput(AudioInputStream audioStream) => new AudioConfig { Stream = audioStream };
        public void Dispose() { }
    }

    public class AudioInputStream : IDisposable
    {
        public static PushAudioInputStream CreatePushStream() => new PushAudioInputStream();
        public void Dispose() { }
    }

    public sealed class PushAudioInputStream : AudioInputStream
    {
        readonly MemoryStream audio = new MemoryStream();
        public bool IsClosed { get; private set; }
        public long Length { get { lock (audio) return audio.Length; } }
        public void Write(byte[] dataBuffer) { lock (audio) if (!IsClosed) audio.Write(dataBuffer, 0, dataBuffer.Length); }
        /// <summary>
        /// Closing only stops further writes here; the SDK also signals end of stream, and in this
        /// stub the written audio is never read by any recognizer.
        /// </summary>
        public void Close() => IsClosed = true;
    }
}
