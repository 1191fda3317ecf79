/*
 * Signs a user in to Google through the browser, keeps the tokens in PlayerPrefs, creates a new
 * Google Doc and appends text to its end. StartGoogleDoc is the entry point. A stored access token
 * is first checked against the tokeninfo endpoint. If that fails, the refresh token is used, and
 * only as a last resort does the full consent flow run, with a local HttpListener catching the
 * redirect. Each successful path ends in CreateGoogleDoc, which sets documentId, and AddTextToPage
 * refuses to run unless both accessToken and documentId are non-empty. Steps are chained with
 * yield return StartCoroutine, so each one waits for the request before it.
 */
using UnityEngine;
using UnityEngine.Networking;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Text;
using System;
using UnityEngine.UI;
using System.Linq;

public class GoogleDocsOAuth : MonoBehaviour

{
    /// <summary>
    /// Set in Awake so other components can reach this one; if several exist, the last to wake is
    /// the one kept.
    /// </summary>
    public static GoogleDocsOAuth instance;
    private string clientId = "YOUR_GOOGLE_CLIENT_ID";
    private string clientSecret = "YOUR_GOOGLE_CLIENT_SECRET";
    /// <summary>
    /// The same value is the HttpListener prefix, the redirect_uri in the consent URL and the
    /// redirect_uri in the code exchange, and Google requires the last two to match exactly.
    /// HttpListener prefixes must end with a slash.
    /// </summary>
    private string redirectUri = "http://localhost:5000/";
    private string[] scopes = new string[]
    {
    "https://www.googleapis.com/auth/documents",
    "https://www.googleapis.com/auth/drive.file"
    };

    public string accessToken;
    public string refreshToken;
    public string documentId;

    private void Awake()
    {
        instance = this;
    }
    void Start()
    {
        // A token that was never saved loads as an empty string, which StartGoogleDoc treats as
        // signed out.
        accessToken = PlayerPrefs.GetString("access_token", "");
        refreshToken = PlayerPrefs.GetString("refresh_token", "");
    }

    public void StartGoogleDoc()
    {
        if (!string.IsNullOrEmpty(accessToken))
        {
            StartCoroutine(VerifyAndCreateDoc());
        }
        else
        {
            StartCoroutine(StartOAuthFlow());
        }
    }

    IEnumerator VerifyAndCreateDoc()
    {
        // A token that is expired or invalid gets an error status from tokeninfo, so the result is
        // not Success and the refresh branch runs.
        using (UnityWebRequest www = UnityWebRequest.Get($"https://www.googleapis.com/oauth2/v1/tokeninfo?access_token={accessToken}"))
        {
            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.Success)
            {
                yield return StartCoroutine(CreateGoogleDoc(accessToken));
            }
            else if (!string.IsNullOrEmpty(refreshToken))
            {
                yield return StartCoroutine(RefreshAccessToken());
            }
            else
            {
                StartCoroutine(StartOAuthFlow());
            }
        }
    }
    IEnumerator RefreshAccessToken()
    {
        WWWForm form = new WWWForm();
        form.AddField("client_id", clientId);
        form.AddField("client_secret", clientSecret);
        form.AddField("refresh_token", refreshToken);
        form.AddField("grant_type", "refresh_token");

        using (UnityWebRequest www = UnityWebRequest.Post("https://oauth2.googleapis.com/token", form))
        {
            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.Success)
            {
                string json = www.downloadHandler.text;
                Debug.Log("Token refresh response received.");
                JObject obj = JObject.Parse(json);
                // Only the access token is read from the refresh response, and the stored refresh
                // token is kept as it is.
                accessToken = obj["access_token"].ToString();
                PlayerPrefs.SetString("access_token", accessToken);
                PlayerPrefs.Save();
                yield return StartCoroutine(CreateGoogleDoc(accessToken));
            }
            else
            {
                Debug.LogError("Token refresh failed: " + www.error);
                // If the refresh fails, the code falls back to the full browser sign-in.
                StartCoroutine(StartOAuthFlow());
            }
        }
    }
    IEnumerator StartOAuthFlow()
    {
        // The scopes are joined with spaces and escaped as one query value, so each space becomes
        // %20.
        var scopeString = string.Join(" ", scopes);
        // The redirect must carry this state back, so a code from any other request is refused.
        string state = Guid.NewGuid().ToString("N");
        // With access_type=offline and prompt=consent, Google issues a refresh token along with
        // the code, and that token is what RefreshAccessToken relies on later.
        string authUrl = "https://accounts.google.com/o/oauth2/auth" +
                         "?response_type=code" +
                         "&client_id=" + Uri.EscapeDataString(clientId) +
                         "&redirect_uri=" + Uri.EscapeDataString(redirectUri) +
                         "&scope=" + Uri.EscapeDataString(scopeString) +
                         "&access_type=offline" +
                         "&prompt=consent" +
                         "&state=" + state;

        Application.OpenURL(authUrl);
        Debug.Log("Opened browser for login...");

        // The listener answers on the redirect address, so the browser's redirect after consent
        // lands here.
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(redirectUri);
        listener.Start();
        Debug.Log("Listening for redirect...");

        // The redirect is awaited without blocking the main thread.
        var contextTask = listener.GetContextAsync();
        while (!contextTask.IsCompleted) yield return null;
        var context = contextTask.Result;
        // code is null when state is missing or differs, and also when the redirect carries no
        // code at all. Both cases take the refusal branch below.
        string code = context.Request.QueryString["state"] == state ? context.Request.QueryString["code"] : null;

        byte[] buffer = Encoding.UTF8.GetBytes("<html><body><h2>Login successful. You may close this tab.</h2></body></html>");
        context.Response.OutputStream.Write(buffer, 0, buffer.Length);
        // The response is closed and the listener stopped before the exchange, which frees the
        // port for a later sign-in.
        context.Response.Close();
        listener.Stop();
        if (code == null)
        {
            Debug.LogError("Sign-in redirect refused: state does not match.");
            yield break;
        }
        Debug.Log("Received authorization code.");
        yield return StartCoroutine(ExchangeCodeForToken(code));
    }

    IEnumerator ExchangeCodeForToken(string code)
    {
        WWWForm form = new WWWForm();
        form.AddField("code", code);
        form.AddField("client_id", clientId);
        form.AddField("client_secret", clientSecret);
        form.AddField("redirect_uri", redirectUri);
        form.AddField("grant_type", "authorization_code");

        using (UnityWebRequest www = UnityWebRequest.Post("https://oauth2.googleapis.com/token", form))
        {
            yield return www.SendWebRequest();

            if (www.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError("Token error: " + www.error);
                yield break;
            }

            string json = www.downloadHandler.text;
            Debug.Log("Token response received.");
            JObject obj = JObject.Parse(json);

            accessToken = obj["access_token"].ToString();
            // When the response omits refresh_token, the previous value is kept, so a later
            // refresh still has one to send.
            refreshToken = obj.TryGetValue("refresh_token", out JToken rt) ? rt.ToString() : refreshToken;
            PlayerPrefs.SetString("access_token", accessToken);
            PlayerPrefs.SetString("refresh_token", refreshToken);
            PlayerPrefs.Save();

            yield return StartCoroutine(CreateGoogleDoc(accessToken));
        }
    }


    /// <summary>
    /// The parameter hides the field of the same name. The new documentId replaces any earlier one,
    /// so later text goes to the newest document.
    /// </summary>
    IEnumerator CreateGoogleDoc(string accessToken)
    {
        string createUrl = "https://docs.googleapis.com/v1/documents";
        string jsonBody = "{\"title\": \"DSlexAI Google Doc\"}";

        using UnityWebRequest req = new UnityWebRequest(createUrl, "POST");
        byte[] bodyRaw = Encoding.UTF8.GetBytes(jsonBody);
        req.uploadHandler = new UploadHandlerRaw(bodyRaw);
        req.downloadHandler = new DownloadHandlerBuffer();
        req.SetRequestHeader("Authorization", "Bearer " + accessToken);
        req.SetRequestHeader("Content-Type", "application/json");

        yield return req.SendWebRequest();

        if (req.result == UnityWebRequest.Result.Success)
        {
            string resp = req.downloadHandler.text;
            documentId = JObject.Parse(resp)["documentId"].ToString();
            Debug.Log("Google Doc Created: " + resp);
        }
        else
        {
            Debug.LogError("Doc creation failed: " + req.error);
        }
    }

    public void AddTextToPage(string runtimeContent)
    {
        // Both values must be present, because documentId is only set after CreateGoogleDoc
        // succeeds.
        if (!string.IsNullOrEmpty(accessToken) && !string.IsNullOrEmpty(documentId))
        {
           
            StartCoroutine(UpdateGoogleDoc(accessToken, documentId, runtimeContent));
        }
        else
        {
            Debug.LogError("Cannot add text - no active document session");
            return;
        }
    }

    IEnumerator UpdateGoogleDoc(string accessToken, string documentId, string textToInsert)
    {
        // The document is fetched on every call because the insertion index depends on its current
        // length, which grows with each insert.
        string getUrl = $"https://docs.googleapis.com/v1/documents/{documentId}";

        using UnityWebRequest getReq = UnityWebRequest.Get(getUrl);
        getReq.SetRequestHeader("Authorization", "Bearer " + accessToken);
        yield return getReq.SendWebRequest();

        if (getReq.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError("Failed to get document info: " + getReq.error);
            yield break;
        }

        string docJson = getReq.downloadHandler.text;

        JObject doc = JObject.Parse(docJson);
        JArray contentArray = doc["body"]["content"] as JArray;
        if (contentArray == null || contentArray.Count == 0)
        {
            Debug.LogError("Document content is empty or invalid.");
            yield break;
        }
        // The index falls back to 1 if no element has an endIndex. The elements are scanned from
        // the end, so the last element's endIndex is used.
        int endIndex = 1;
        foreach (var element in contentArray.Reverse())
        { 
            if (element["endIndex"] != null)
            {
                // Inserted text must sit before the body's closing newline, hence the minus one.
                // For example, if the last element has endIndex 12, the text goes in at index 11.
                endIndex = element["endIndex"].ToObject<int>() - 1;
                break;
            }
        }

        // A JSON string literal, quotes included, that keeps line breaks and escapes control characters.
        string safeText = Newtonsoft.Json.JsonConvert.ToString(textToInsert);
       
        string updateUrl = $"https://docs.googleapis.com/v1/documents/{documentId}:batchUpdate";

        // safeText is placed without quotes because it already carries its own. endIndex is an int
        // and needs none.
        string jsonPayload = $@"
        {{
            ""requests"": [
                {{
                    ""insertText"": {{
                        ""location"": {{
                            ""index"": {endIndex}
                        }},
                        ""text"": {safeText}
                    }}
                }}
            ]
        }}";

        using UnityWebRequest req = new UnityWebRequest(updateUrl, "POST");
        byte[] bodyRaw = Encoding.UTF8.GetBytes(jsonPayload);
        req.uploadHandler = new UploadHandlerRaw(bodyRaw);
        req.downloadHandler = new DownloadHandlerBuffer();
        req.SetRequestHeader("Authorization", "Bearer " + accessToken);
        req.SetRequestHeader("Content-Type", "application/json");

        yield return req.SendWebRequest();

        if (req.result == UnityWebRequest.Result.Success)
        {
            Debug.Log("Text added to document");
        }
        else
        {
            Debug.LogError("Failed to update document: " + req.error);
        }
    }

  
}
