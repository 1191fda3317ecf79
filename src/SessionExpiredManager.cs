/*
 * Revalidates the login session when the app regains focus or returns from pause. If APIHandler
 * holds a non-empty token, a coroutine refreshes it once it is older than 23 hours and then asks
 * Connection to reconnect its WebSocket. A single flag stops overlapping triggers from starting a
 * second run until the current run ends, one second after the reconnect request.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.Networking;

public class SessionExpiredManager : MonoBehaviour
{
    public static SessionExpiredManager instance;

    private bool isRevalidating = false;

    void Awake()
    {
        if (instance == null)
        {
            instance = this;
        }
        else if (instance != this)
        {
            // Destroys only this component, not its GameObject, so a second instance stops
            // handling pause and focus events.
            Destroy(this);
        }
    }

    void OnApplicationPause(bool pause)
    {
        if (!pause)
        {
            Debug.Log("[Session] Application Resumed from pause - Revalidating Session");
            RevalidateAndReconnect();
        }
        else
        {
            Debug.Log("[Session] Application Paused");
        }
    }

    void OnApplicationFocus(bool focus)
    {
        if (focus)
        {
            Debug.Log("[Session] Application Focused - Revalidating Session");
            RevalidateAndReconnect();
        }
        else
        {
            Debug.Log("[Session] Application Lost Focus");
        }
    }

    public void RevalidateAndReconnect()
    {
        // A resume can raise both OnApplicationPause(false) and OnApplicationFocus(true). The flag
        // is already set by then, because StartCoroutine runs RevalidateCoroutine up to its first
        // yield before returning.
        if (isRevalidating) return;

        // Only revalidate if the user was actually logged in (token is non-null and non-empty)
        // Avoid triggering resume-based logout before the user has ever attempted to log in
        string currentToken = null;
        // Any exception while reading the token leaves it null, which is treated as not logged in.
        try
        {
            currentToken = APIHandler.instance?.loginResponse?.token;
        }
        catch { }

        if (string.IsNullOrEmpty(currentToken))
        {
            Debug.Log("[Session] Skipping revalidation: no active login session (token is null or empty)");
            return;
        }

        Debug.Log("[Session] Active session found, proceeding with revalidation");
        StartCoroutine(RevalidateCoroutine());
    }

    IEnumerator RevalidateCoroutine()
    {
        isRevalidating = true;

        Debug.Log("[Session] Starting session revalidation...");

        // ── Step 1: Refresh token if it is getting old (> 23 hours) ──────────────────
        float tokenAgeSeconds = Time.realtimeSinceStartup - (APIHandler.instance != null ? APIHandler.instance._tokenIssuedTime : 0f);
        const float tokenRefreshThreshold = 82800f; // 23 hours in seconds
        // A zero issue time means none was recorded, so the age is not checked. Example: a token
        // issued at 1000 s and resumed at 85000 s has an age of 84000 s, which is above 82800 s,
        // so a silent re-login runs.
        if (APIHandler.instance != null && APIHandler.instance._tokenIssuedTime > 0f)
        {
            Debug.Log($"[Session] Token age: {tokenAgeSeconds:F0}s ({tokenAgeSeconds/3600f:F1}h) — max before refresh: {tokenRefreshThreshold:F0}s ({tokenRefreshThreshold/3600f:F1}h)");
            if (tokenAgeSeconds > tokenRefreshThreshold)
            {
                Debug.Log("[Session] Token is old — proactively refreshing before it expires");
                yield return StartCoroutine(APIHandler.instance.SilentReLogin());
                if (APIHandler.instance.silentReLoginSucceeded)
                {
                    // Restarts the age clock only on success; after a failure the old time stays,
                    // so the next resume tries again.
                    APIHandler.instance._tokenIssuedTime = Time.realtimeSinceStartup;
                    Debug.Log("[Session] ✅ Token refreshed on app resume");
                }
                else
                {
                    Debug.LogWarning("[Session] ⚠️ Token refresh on resume failed");
                }
            }
        }

        // ── Step 2: Reconnect WebSocket if needed
        if (GetLectures.instance != null)
        {
            Debug.Log("[Session] Triggering single lecture refresh for session re-validation");
        }

        if (Connection.instance != null)
        {
            Debug.Log("[Session] Checking WebSocket state for reconnection");
            Connection.instance.ReconnectIfNeeded();
        }

        // Give the WebSocket time to connect before finishing.
        yield return new WaitForSeconds(1f);

        // Cleared only after the one-second wait, so triggers arriving during that wait are
        // ignored.
        isRevalidating = false;
        Debug.Log("[Session] Session revalidation complete");
    }
}
