/*
 * Polls the lecture service for the logged-in user, keeps the latest parsed response and pushes
 * changes into the teacher or student screens. GetUserData starts a single poll coroutine that
 * calls GetLecturesFromServer every two seconds, skipping a fetch while a request is marked
 * running or Connection.isLogout is set. A response whose MD5 matches the previous one is ignored;
 * a changed one is parsed into LectureResponse and handed to HandleResponseUpdate. Repeated 401
 * replies raise a backoff count and try APIHandler's silent re-login. Past the retry limit, or on
 * a failed re-login, the popup runs and scene 0 is reloaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

[Serializable]
public class TeacherDatas
{
    public int id;
    public string name;
    public string email;
    public string role;
}

[Serializable]
public class ClassData
{
    public int id;
    public string name;
    public int school_id;
}

[Serializable]
public class LectureData
{
    public int id;
    public int user_id;
    public int class_id;
    public string title;
    public string description;
    public string status;
    public string start_date;
    public string end_date;
    public string created_at;
    public string updated_at;
    public TeacherDatas teacher;
    /// <summary>
    /// The field's metadata name is class, so JsonUtility reads it from the JSON key class.
    /// </summary>
    public ClassData @class; // 'class' is a reserved keyword in C#, use @class to access
}

[Serializable]
public class LectureResponse
{
    public LectureData[] ongoing_lectures;
    public LectureData[] completed_lectures;
    public int total_ongoing;
    public int total_completed;
    public string[] assigned_classes;
}

public class GetLectures : MonoBehaviour
{
    /// <summary>
    /// Singleton set in Awake; a second copy destroys its own GameObject, so only the first
    /// survives scene loads.
    /// </summary>
    public static GetLectures instance;
    public LectureResponse currentResponse;
    /// <summary>
    /// Hex MD5 of the last response body that was processed.
    /// </summary>
    string previousHash = "";
    public string userId;
    public string role;
    /// <summary>
    /// Seconds between polls while no 401 is pending.
    /// </summary>
    private float refreshInterval = 2f;
    private bool isRequestRunning = false;
    /// <summary>
    /// Counts 401 replies since the last successful fetch; it drives both the backoff and the retry
    /// limit, and only a successful response resets it.
    /// </summary>
    private int _consecutive401Count = 0;
    private const int MAX_401_RETRIES = 10;
    /// <summary>
    /// Set after the first successful fetch; it shortens the request timeout from 120 to 60
    /// seconds.
    /// </summary>
    private bool _hasLoadedInitially = false;
    private Coroutine pollLoop;
    void Awake()
    {
        if (instance == null)
        {
            instance = this;
            DontDestroyOnLoad(this.gameObject);

            // Added to the persistent object so it survives scene loads with it; an existing one
            // is reused.
            if (gameObject.GetComponent<SessionExpiredManager>() == null)
            {
                gameObject.AddComponent<SessionExpiredManager>();
            }
        }
        else
        {
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Each request reads userId and role, so both must be set before this is called; calling it
    /// again restarts the loop rather than adding a second one.
    /// </summary>
    public void GetUserData()
    {
        // A login starts from a clean poll state: no earlier loop, back-off or hash.
        if (pollLoop != null) StopCoroutine(pollLoop);
        // ShowPopupAndRedirect and the early exits leave this flag true, and the new loop would
        // never fetch without clearing it.
        isRequestRunning = false;
        _consecutive401Count = 0;
        // A hex digest is never empty, so the first response after login always reaches
        // HandleResponseUpdate, even if it matches the one before.
        previousHash = "";
        pollLoop = StartCoroutine(PollForUpdates());
    }

    IEnumerator PollForUpdates()
    {
        while (true)
        {
            // A fetch is skipped, not queued, while one is running or Connection.isLogout is set;
            // the loop still waits the interval and checks again.
            if(!isRequestRunning && !Connection.isLogout)
            yield return StartCoroutine(GetLecturesFromServer());

            float waitTime = refreshInterval;
            // While any 401 is pending the wait grows: counts 1, 2, 3 and 4 give 5, 10, 20 and 40
            // seconds, and 5 or more hit the 60-second cap.
            if (_consecutive401Count > 0)
            {
                // Exponential backoff after unauthorized responses, capped at 60 seconds
                waitTime = Mathf.Min(5f * Mathf.Pow(2f, _consecutive401Count - 1), 60f);
                Debug.Log($"[Auth] Backoff: waiting {waitTime:F0}s before next poll (attempt {_consecutive401Count}/{MAX_401_RETRIES})");
            }
            yield return new WaitForSeconds(waitTime);
        }
    }

    IEnumerator GetLecturesFromServer()
    {
        isRequestRunning = true;
        // Teachers and students read different endpoints; any role other than teacher gets the
        // student one.
        string endpoint = (role == "teacher") ? Service.get_lecture : Service.get_lectureStudent;
        string url = "https://lecture-api.example/api/" + endpoint + "?user_id=" + UnityWebRequest.EscapeURL(userId);

        // Add timestamp to bypass browser cache
        url += "&t=" + System.DateTime.UtcNow.Ticks;

        using (UnityWebRequest request = UnityWebRequest.Get(url))
        {
            request.timeout = _hasLoadedInitially ? 60 : 120;
            request.SetRequestHeader("Content-Type", "application/json");
            // The token is read for each request, so a token refreshed by SilentReLogin is used on
            // the next poll.
            request.SetRequestHeader("Authorization", "Bearer " + APIHandler.instance.loginResponse.token);

            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError("[Session] Error fetching lectures: " + request.error + " (HTTP " + request.responseCode + ")");

                // Only 401 counts toward backoff; other failures leave the count as it is, so an
                // earlier 401 backoff still applies to them.
                if (request.responseCode == 401)
                {
                    _consecutive401Count++;
                    Debug.LogWarning($"[Auth] 401 Unauthorized on lecture poll (attempt {_consecutive401Count}/{MAX_401_RETRIES}) — attempting silent re-login");

                    // The limit is checked after incrementing, so ten 401s each get a re-login
                    // attempt and the eleventh ends polling.
                    if (_consecutive401Count > MAX_401_RETRIES)
                    {
                        Debug.LogError("[Auth] Exceeded max 401 retries — showing session expired popup");
                        StartCoroutine(ShowPopupAndRedirect());
                        // isRequestRunning stays true after this exit, which keeps the poll loop
                        // from fetching again until the next login.
                        yield break; // Stop the polling loop
                    }

                    // SilentReLogin runs to completion before its result flag is read; a success
                    // keeps the 401 count, so the next poll still waits out the backoff.
                    yield return StartCoroutine(APIHandler.instance.SilentReLogin());

                    if (APIHandler.instance.silentReLoginSucceeded)
                    {
                        Debug.Log("[Auth] Silent re-login succeeded — token refreshed, resuming polling with backoff");
                    }
                    else
                    {
                        Debug.LogWarning("[Auth] Silent re-login failed — showing session expired popup");
                        StartCoroutine(ShowPopupAndRedirect());
                        yield break; // Stop the polling loop
                    }
                }
                else
                {
                    Debug.Log("[Session] Non-401 error on lecture poll, will retry next cycle");
                }
            }
            else
            {
                // A successful response ends the 401 sequence and the longer first-load timeout.
                _hasLoadedInitially = true;
                _consecutive401Count = 0;

                string responseText = request.downloadHandler.text;
                string hashedText = GetMD5(responseText);

                // Unchanged bodies skip parsing and UI work; the t value changes only the URL, not
                // the body, so identical data hashes the same.
                if (hashedText != previousHash)
                {
                    previousHash = hashedText;
                    // currentResponse is replaced only here, on a changed body, so code reading it
                    // sees the last distinct response.
                    currentResponse = JsonUtility.FromJson<LectureResponse>(responseText);

                    int ongoingCount = currentResponse.ongoing_lectures != null ? currentResponse.ongoing_lectures.Length : 0;
                    int completedCount = currentResponse.completed_lectures != null ? currentResponse.completed_lectures.Length : 0;
                    Debug.Log($"[Lectures] Parsed response: {ongoingCount} ongoing, {completedCount} completed (total_ongoing={currentResponse.total_ongoing}, total_completed={currentResponse.total_completed})");

                    if (ongoingCount > 0)
                    {
                        foreach (LectureData lecture in currentResponse.ongoing_lectures)
                        {
                            Debug.Log($"[Lectures] Ongoing: id={lecture.id} title={lecture.title} class={lecture.class_id} status={lecture.status}");
                        }
                    }

                    HandleResponseUpdate(currentResponse);
                }
            }
        }
        // Reached on success, on non-401 errors and after a successful re-login; the two early
        // exits above skip it.
        isRequestRunning = false;
    }

    /// <summary>
    /// Runs the session-expiry path directly, without a request or the retry count.
    /// </summary>
    public void TriggerTest401()
    {
        StartCoroutine(ShowPopupAndRedirect());
    }

    IEnumerator ShowPopupAndRedirect()
    {
        Debug.Log("[Auth] 401 Unauthorized — Showing Session Expired Popup");
        // The flag keeps the poll loop idle until the next login (GetUserData) clears it.
        isRequestRunning = true; // Stop polling
        // With isLogout set the poll loop also skips fetching, apart from isRequestRunning.
        Connection.isLogout = true; // Pause other calls

        // Show popup
        GameObject popupPrefab = Resources.Load<GameObject>("SessionExpiredPopup");
        // A missing prefab still marks the session expired and reloads the scene.
        if (popupPrefab != null)
        {
            GameObject popup = Instantiate(popupPrefab);
            Canvas canvas = FindObjectOfType<Canvas>();
            // Parented to the first Canvas found, keeping its local layout because
            // worldPositionStays is false; with no canvas it stays at the scene root.
            if (canvas != null) popup.transform.SetParent(canvas.transform, false);
        }
        else
        {
            Debug.LogWarning("SessionExpiredPopup prefab not found in Resources folder. Redirecting anyway.");
        }

        // Mark the session as expired
        PlayerPrefs.SetInt("SessionExpired", 1);
        // Saved before the delay and the scene load, so the flag is written when scene 0 starts.
        PlayerPrefs.Save();

        // Wait for popup display time
        yield return new WaitForSeconds(3f);

        // Redirect to Register Screen (Scene 0)
        UnityEngine.SceneManagement.SceneManager.LoadScene(0);
    }

    /// <summary>
    /// Runs only for a response whose hash changed, after currentResponse already holds it.
    /// </summary>
    void HandleResponseUpdate(LectureResponse newResponse)
    {
        Debug.Log("Lectures updated, refreshing UI...");

        // ===== TEACHER-SPECIFIC UPDATES =====
        if (role == "teacher")
        {
            // Update UI components that teachers should see
            if (APIHandler.instance != null &&
                APIHandler.instance.dashboardScreen != null &&
                APIHandler.instance.dashboardScreen.activeSelf)
            {
                // The teacher dashboard is refreshed only while its screen is active.
                APIHandler.instance.dashboardScreen.GetComponent<TeacherDashboard>().UpdateUIForSelectedDateAndUser();
            }

            // Handle force-close lectures
            if (APIHandler.instance.isLogin == true)
            {
                // Cleared before the loop, so force-closing happens once per login and not on
                // every later changed response.
                APIHandler.instance.isLogin = false;

                foreach (LectureData ongoingLecture in newResponse.ongoing_lectures)
                {
                    // An empty description is replaced by a fixed fallback text before it is sent.
                    string description = string.IsNullOrEmpty(ongoingLecture.description)
                        ? "luk med kraft" : ongoingLecture.description;

                    // Each ongoing lecture gets its own CloseForceFully coroutine; they are
                    // started in one pass and run side by side, not one after another.
                    StartCoroutine(APIHandler.instance.CloseForceFully(
                        ongoingLecture.class_id,
                        ongoingLecture.@class.name,
                        ongoingLecture.user_id,
                        description));
                }
            }
        }

        // ===== STUDENT-SPECIFIC UPDATES =====
        else
        {
            // Update student dashboard/connection status
            if (StudentDashboard.instance != null)
            {
                StudentDashboard.instance.UpdateUIForSelectedDateAndUser();
            }
            // Track description changes for ongoing lectures (in-lecture transcript polling)
            if (Connection.instance != null && Connection.instance.isOngoing && newResponse.ongoing_lectures != null)
            {
                // Only lectures in the subscribed class with a non-empty description reach
                // HandlePolledTranscription; this runs before the tracked-lecture check below, so
                // a lecture still listed is forwarded first.
                foreach (LectureData ongoingLecture in newResponse.ongoing_lectures)
                {
                    if (ongoingLecture.class_id == Connection.instance.subsCibedID && !string.IsNullOrEmpty(ongoingLecture.description))
                    {
                        Connection.instance.HandlePolledTranscription(ongoingLecture.description);
                    }
                }
            }

            // Block WebSocket forwarding if the tracked lecture is no longer ongoing.
            // Prevents cross-class audio leakage from stale WebSocket forwarding.
            if (Connection.instance != null && Connection.instance.isOngoing
                && Connection.instance._trackedLectureId != -1)
            {
                // The tracked lecture counts as ongoing only if its id is in ongoing_lectures; a
                // null array counts as ended.
                bool stillOngoing = false;
                if (newResponse.ongoing_lectures != null)
                {
                    foreach (LectureData ong in newResponse.ongoing_lectures)
                    {
                        if (ong.id == Connection.instance._trackedLectureId)
                        {
                            stillOngoing = true;
                            break;
                        }
                    }
                }

                if (!stillOngoing)
                {
                    Debug.Log($"[Session] Tracked lecture {Connection.instance._trackedLectureId} is no longer ongoing — blocking WebSocket to prevent crossover");
                    // Clearing isOngoing also turns off the transcription forwarding above for
                    // later responses.
                    Connection.instance.isOngoing = false;
                    Connection.instance._trackedLectureId = -1;
                }
            }



        }
       
    }


    /// <summary>
    /// Returns the 32-character lowercase hex MD5 of the UTF-8 bytes; here it only tells response
    /// bodies apart.
    /// </summary>
    string GetMD5(string input)
    {
        using (MD5 md5 = MD5.Create())
        {
            byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(input);
            byte[] hashBytes = md5.ComputeHash(inputBytes);
            StringBuilder sb = new StringBuilder();
            foreach (byte b in hashBytes)
            {
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }
    }
}




[System.Serializable]
public class ClassesName
{
    public int id;
    public string class_number;
    public string created_at;
    public string updated_at;
}

// Wrapper class
[System.Serializable]
public class ClassesArrayWrapper
{
    /// <summary>
    /// JsonUtility.FromJson cannot read a bare top-level JSON array, so the array sits in this
    /// field and the JSON key must be classesName.
    /// </summary>
    public ClassesName[] classesName;
}
[System.Serializable]
public class ClassesNames
{
    /// <summary>
    /// Here class_number is an int, unlike the string field of the same name in ClassesName.
    /// </summary>
    public int class_number;
}
