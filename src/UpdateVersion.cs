/*
 * Checks once at startup whether this build matches the version a web endpoint reports, and shows
 * or hides the update screen to match. The static flags updateRequired and versionCheckComplete
 * let other code poll the result. versionCheckComplete becomes true on every exit path, including
 * network and parse failures, where updateRequired stays false. The parsed response is kept so
 * that onClickUpdate can later open its download URL.
 */
using UnityEngine;
using UnityEngine.Networking;
using System.Collections;
using System.Net.NetworkInformation;

public class UpdateVersion : MonoBehaviour
{
    public GameObject updateVersionScreen;

    // Cooldown to prevent multiple Update clicks
    private float _lastUpdateClickTime = -10f;
    private const float UPDATE_CLICK_COOLDOWN = 3f;

    public static bool updateRequired;
    public static bool versionCheckComplete;
    public ResponseData responseData;

    void Start()
    {
        // The flags are static, so they are reset here before each new check.
        updateRequired = false;
        versionCheckComplete = false;
        StartCoroutine("GetVersion");
    }

    public void onClickUpdate()
    {
        // Check cooldown to prevent multiple clicks
        if (Time.time - _lastUpdateClickTime < UPDATE_CLICK_COOLDOWN)
        {
            return;
        }
        _lastUpdateClickTime = Time.time;
        
        if (!string.IsNullOrEmpty(responseData.data.url))
        {
            string url = responseData.data.url;
            
            // Appends the running version as a query parameter, for example "…/dl" becomes
            // "…/dl?v=1.2" and "…/dl?a=1" becomes "…/dl?a=1&v=1.2".
            url = url + (url.Contains("?") ? "&" : "?") + "v=" + Application.version;
            
            Debug.Log("[Version] Opening download URL: " + url);
            Application.OpenURL(url);
        }
    }

    IEnumerator GetVersion()
    {
        string url = "https://api.app-updates.example/api/app-version";
        Debug.Log("[Version] Checking version at: " + url);
       
        using UnityWebRequest request = UnityWebRequest.Get(url);
        yield return request.SendWebRequest();
 
        if (request.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError("[Version] Error fetching version data: " + request.error);
            versionCheckComplete = true;
            // Do not assume update is required when we can't check - just proceed normally
        }
        else
        {
            string jsonResponse = request.downloadHandler.text;
            responseData = JsonUtility.FromJson<ResponseData>(jsonResponse);

            if (responseData == null || responseData.data == null)
            {
                Debug.LogError("[Version] Invalid response format: " + jsonResponse);
                versionCheckComplete = true;
                yield break;
            }

            string currentVersion = Application.version; 
            Debug.Log("[Version] Current=" + currentVersion + ", Server=" + responseData.data.version);
            
            // This is a plain string inequality, so a server version that is older or formatted
            // differently also counts as requiring an update.
            if (currentVersion != responseData.data.version) 
            {
                Debug.Log("[Version] Update available! Showing update screen.");
                updateRequired = true;
                updateVersionScreen.SetActive(true);
            }
            else
            {
                Debug.Log("[Version] App is up to date.");
                updateVersionScreen.SetActive(false);
            }

            versionCheckComplete = true;
        }
    }
}
