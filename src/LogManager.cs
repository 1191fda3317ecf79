using UnityEngine;
using System.IO;
using System;

/// <summary>
/// Captures console logs, removes sensitive data and appends them to a local log file.
/// </summary>
public class LogManager : MonoBehaviour
{
    private string logFilePath;
    private static LogManager instance;

    /// <summary>
    /// Use this to ensure LogManager exists even if not added to scene
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void AutoCreate()
    {
        if (instance == null)
        {
            GameObject logManagerObj = new GameObject("LogManager");
            instance = logManagerObj.AddComponent<LogManager>();
            DontDestroyOnLoad(logManagerObj);
        }
    }

    void Awake()
    {
        // A LogManager placed in a scene meets the auto-created one here and destroys itself,
        // leaving a single writer.
        if (instance != null && instance != this)
        {
            Destroy(gameObject);
            return;
        }

        instance = this;
        DontDestroyOnLoad(gameObject);
    }

    void Start()
    {
        // Messages logged before this Start runs are not written, because the callback is
        // subscribed only at the end of Start.
        logFilePath = Application.persistentDataPath + "/debug_log.txt";
        Debug.Log("[General] Log file path: " + logFilePath);

        // Write session start header
        try
        {
            string sessionStart = $"\n\n========== APP START {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC ==========\n";
            File.AppendAllText(logFilePath, sessionStart);
        }
        catch (Exception e)
        {
            Debug.LogError("Failed to write session separator: " + e.Message);
        }

        // Listen for all log messages
        Application.logMessageReceived += LogCallback;
    }

    /// <summary>
    /// Callback for all log messages. Sanitized messages are appended to the log file.
    /// </summary>
    private void LogCallback(string logString, string stackTrace, LogType logType)
    {
        // Sanitize sensitive data before logging
        string sanitizedLog = SanitizeSensitiveData(logString);

        // Format log message
        string formattedMessage = $"[{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}] [{logType}] {sanitizedLog}\n";

        // Add stack trace for errors and exceptions
        if (logType == LogType.Error || logType == LogType.Exception)
        {
            formattedMessage += stackTrace + "\n";
        }

        // Write failures are swallowed. Logging here would raise logMessageReceived again and
        // re-enter this callback.
        try
        {
            File.AppendAllText(logFilePath, formattedMessage);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Remove sensitive tokens or passwords from logs before saving.
    /// </summary>
    private string SanitizeSensitiveData(string message)
    {
        // Null and empty messages are returned unchanged.
        if (string.IsNullOrEmpty(message)) return message;

        // Redact Bearer tokens
        if (message.Contains("Bearer "))
        {
            int index = message.IndexOf("Bearer ");
            // Everything after the first "Bearer " is cut, not just the token. Example:
            // "Authorization: Bearer abc x" becomes "Authorization: Bearer [REDACTED]".
            message = message.Substring(0, index + 7) + "[REDACTED]";
        }

        // Redact token strings in JSON-like logs
        if (message.Contains("\"token\"", StringComparison.OrdinalIgnoreCase))
        {
            // Only "token" values that start with eyJ are masked. Other token values pass through
            // unchanged.
            message = System.Text.RegularExpressions.Regex.Replace(
                message,
                @"(""token""\s*:\s*"")eyJ[^""]*("")",
                "$1[REDACTED]$2",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase
            );
        }

        // Redact password fields
        if (message.Contains("password", StringComparison.OrdinalIgnoreCase))
        {
            message = System.Text.RegularExpressions.Regex.Replace(
                message,
                @"(""password""\s*:\s*"")[^""]*("")",
                "$1[REDACTED]$2",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase
            );
        }

        return message;
    }

    void OnApplicationQuit()
    {
        // Unsubscribe from log callback
        Application.logMessageReceived -= LogCallback;
    }

    /// <summary>
    /// Log category constants for filtering
    /// </summary>
    public static class Category
    {
        /// <summary>
        /// These names match the bracketed prefixes in messages such as "[Integration]" and
        /// "[General]".
        /// </summary>
        public const string Auth = "Auth";
        public const string Session = "Session";
        public const string Transcription = "Transcription";
        public const string WebSocket = "WebSocket";
        public const string Integration = "Integration";
        public const string Version = "Version";
        public const string General = "General";
    }
}
