/*
 * Drives the app through the console device to check device and session behaviour. It covers
 * microphone choice surviving a restart and following a changed device list, keyboard focus order
 * on the login, register and forgotten-password screens, silent re-login after the server drops
 * tokens, redaction of secrets in the on-disk log, microphone streaming to the transcription
 * socket, and small UI settings. Each test boots the app with Start, issues commands with Do and
 * waits with Expect. Server collections are read and changed only under server.Gate.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public class DeviceTests : AppTest
{
    /// <summary>
    /// Name of the object holding UI focus, or null when nothing is selected; the null-conditional
    /// lets the Escape check assert Null instead of throwing.
    /// </summary>
    static string Selected => EventSystem.current.currentSelectedGameObject?.name;

    /// <summary>
    /// Sends a key chord as one console command, then steps two frames before the caller reads
    /// Selected.
    /// </summary>
    void Key(string keys)
    {
        Do("key " + keys);
        Engine.Step();
        Engine.Step();
    }

    [Fact]
    public void Job19_ChosenMicrophoneIsKeptAndTheListFollowsTheDevices()
    {
        Start();
        LoginTeacher();
        Dropdown mics = Find("MicrophoneDropdown").GetComponent<Dropdown>();
        Expect(() => mics.options.Count == 2);
        Do("choose MicrophoneDropdown 1");
        Assert.Equal("USB Mic", APIHandler.instance.selectedMicrophone);

        // Clearing the server's tokens ends the first session, so the second Start logs in afresh;
        // the dropdown value after it shows the choice was kept across the restart.
        lock (server.Gate) server.Tokens.Clear();
        Start();
        LoginTeacher();
        mics = Find("MicrophoneDropdown").GetComponent<Dropdown>();
        Expect(() => mics.options.Count == 2 && mics.value == 1);
        Assert.Equal("USB Mic", APIHandler.instance.selectedMicrophone);
        // Changes the reported device list at run time; within four seconds the dropdown grows to
        // three entries while the caption still shows the chosen device.
        Do("mics Built-in;USB Mic;Headset");
        Expect(() => mics.options.Count == 3, 4f);
        Assert.Equal("USB Mic", mics.captionText.text);
    }

    [Fact]
    public void Job20_LoginScreenKeyboardOrderEnterLogsInEscapeDeselects()
    {
        Start();
        // One more frame before reading focus, so the login screen has set its first selection.
        Engine.Step();
        Assert.Equal("LoginEmail", Selected);
        Key("Tab");
        Assert.Equal("LoginPassword", Selected);
        Key("Tab");
        Assert.Equal("ShowPasswordButton", Selected);
        // Shift with Tab walks the same order backwards.
        Key("LeftShift Tab");
        Assert.Equal("LoginPassword", Selected);
        // Escape clears focus entirely, and the following Tab starts again at the first field.
        Key("Escape");
        Assert.Null(Selected);
        Key("Tab");
        Assert.Equal("LoginEmail", Selected);
        TypeLogin(Teacher, "teacher123");
        // Return submits the login from the keyboard, with no click on the login button.
        Key("Return");
        Expect(() => Active("HomeScreen"));
    }

    [Fact]
    public void Job20_RegisterAndForgottenPasswordKeyboardOrder()
    {
        Start();
        Do("click RegisterTeacherButton");
        Engine.Step();
        Assert.Equal("TeacherName", Selected);
        // On the register screen Return moves on to the next field instead of submitting.
        Key("Return");
        Assert.Equal("TeacherEmail", Selected);
        Key("Tab");
        Assert.Equal("TeacherSchoolName", Selected);
        // Two backward steps from the school field land on the name field, and one more goes to
        // the back-to-login button.
        Key("LeftShift Tab");
        Key("LeftShift Tab");
        Assert.Equal("TeacherName", Selected);
        Key("LeftShift Tab");
        Assert.Equal("TeacherBackToLogin", Selected);
        // Return on a focused button activates it, so this leaves for the login screen.
        Key("Return");
        Assert.True(Active("LoginScreen"));

        Do("click ForgotPasswordButton");
        Engine.Step();
        Engine.Step();
        Assert.Equal("ForgotEmail", Selected);
        Key("Tab");
        Assert.Equal("SendResetButton", Selected);
        // Return on the send button sends the reset request and moves focus to the back button.
        Key("Return");
        Assert.Equal("ForgotBackToLogin", Selected);
        Key("Return");
        Assert.True(Active("LoginScreen"));
    }

    [Fact]
    public void Job21_Unauthorized401LeadsToSilentReLoginAndFocusRevalidates()
    {
        Start();
        LoginTeacher();
        string first = APIHandler.instance.loginResponse.token;
        // With every server token dropped, the app's next authorised call fails; the wait ends
        // only when the backoff is logged and the app holds a token the server knows, so a new
        // login happened without the user.
        lock (server.Gate) server.Tokens.Clear();
        Expect(() => Logged("[Auth] Backoff: waiting 5s") && server.Tokens.ContainsKey(APIHandler.instance.loginResponse.token));
        Assert.NotEqual(first, APIHandler.instance.loginResponse.token);
        // The socket connection must carry the refreshed token too, not the dropped one.
        Assert.Equal(APIHandler.instance.loginResponse.token, Connection.instance.authToken);

        // Simulates the app regaining focus, which with a live session revalidates it and checks
        // the socket.
        Do("focus on");
        Assert.True(Logged("[Session] Active session found, proceeding with revalidation"));
        Assert.True(Logged("[WebSocket] ReconnectIfNeeded"));
    }

    [Fact]
    public void Job21_FailedReLoginShowsSessionExpiredAndReturnsToLogin()
    {
        AddLecture(1, "Historie", "Første sætning.", DateTime.UtcNow.AddHours(-2), ongoing: false);
        Start();
        LoginStudent();
        Expect(() => Active("StudentLectureCard(Clone)"));
        // With tokens gone and the student's password changed on the server, the silent re-login
        // fails, so the app shows the expired-session popup, returns to login and stores the
        // SessionExpired flag as 0.
        lock (server.Gate) { server.Tokens.Clear(); server.Users.Single(u => u.id == 2).password = "changed"; }
        Expect(() => Active("SessionExpiredPopup(Clone)"), 15f);
        Expect(() => Active("LoginScreen"), 5f);
        Expect(() => Message == "Session expired");
        Assert.Equal(0, PlayerPrefs.GetInt("SessionExpired", 1));

        // A new login fetches the lectures again.
        lock (server.Gate) server.Lectures.Clear();
        var fresh = AddLecture(2, "Geografi", "Nyt.", DateTime.UtcNow.AddHours(-1), ongoing: false);
        TypeLogin(Student, "changed");
        Do("click LoginButton");
        // Only the new lecture exists on the server, so its id on the card shows the list was
        // fetched after this login.
        Expect(() => Find("StudentLectureCard(Clone)")?.GetComponent<PerviousLecture>().lectureId == fresh.id);
    }

    [Fact]
    public void Job22_LogFileGetsEveryLineWithTokensAndPasswordsRedacted()
    {
        Start();
        LoginTeacher();
        // Three lines carrying a bearer header, a JSON token and password, and a capitalised
        // Password key; the checks below show each secret value is replaced while the rest of the
        // line is written.
        Debug.Log("[Auth] header Authorization: Bearer abc.def.ghi");
        Debug.Log("{\"token\":\"eyJhbGciOi.secret\",\"password\":\"teacher123\"}");
        Debug.Log("{\"Email\":\"a@b.dk\",\"Password\":\"teacher123\"}");
        string log = File.ReadAllText(Path.Combine(data, "debug_log.txt"));
        Assert.Contains("APP START", log);
        Assert.Contains("[Log] Login successful!", log);
        Assert.Contains("Authorization: Bearer [REDACTED]", log);
        Assert.Contains("{\"token\":\"[REDACTED]\",\"password\":\"[REDACTED]\"}", log);
        Assert.DoesNotContain("teacher123", log);
        Assert.DoesNotContain("abc.def", log);
    }

    [Fact]
    public void Job23_DeepgramStreamsTheMicrophoneAndLogsResultsUntilStopped()
    {
        Start();
        LoginTeacher();
        Expect(() => Logged("WebSocket connection opened."));
        // Timing starts before the start click, so the measured span is an upper bound on the
        // audio the socket can have received.
        float started = Time.realtimeSinceStartup;
        Do("click DeepgramStartButton");
        Wait(2f);
        Expect(() => Logged("Transcription result: {\"type\":\"Results\""));
        Do("click DeepgramStopButton");
        float recorded = Time.realtimeSinceStartup - started;
        Wait(0.3f);
        string[] results;
        // Results are snapshotted after stopping and counted again half a second later; equal
        // counts show no results arrive once the stream is stopped.
        lock (logs) results = logs.Where(l => l.StartsWith("Transcription result:")).ToArray();
        Wait(0.5f);
        lock (logs) Assert.Equal(results.Length, logs.Count(l => l.StartsWith("Transcription result:")));
        // The stand-in counts the seconds of 16 kHz linear16 audio it received.
        double seconds = System.Text.Json.JsonDocument.Parse(results.Last().Substring("Transcription result: ".Length)).RootElement.GetProperty("duration").GetDouble();
        // At least one second of audio arrived during the two-second wait, and never more than the
        // wall-clock span of recording.
        Assert.InRange(seconds, 1.0, recorded);
    }

    [Fact]
    public void Job24_SmallUiBehaviours()
    {
        Start();
        // Frame rate, vsync and window mode are set at startup.
        Assert.Equal(60, Application.targetFrameRate);
        Assert.Equal(0, QualitySettings.vSyncCount);
        Assert.Equal(FullScreenMode.Windowed, Screen.fullScreenMode);

        // The typed password shows one asterisk per character until the show button reveals it.
        Do("type LoginPassword abc");
        Assert.Equal("***", Shown("LoginPassword"));
        Do("click ShowPasswordButton");
        Assert.Equal("abc", Shown("LoginPassword"));

        // The privacy link changes colour once clicked.
        Assert.Equal(Color.white, Find("PrivacyLink").GetComponent<Text>().color);
        Do("click PrivacyLink");
        Assert.Equal(Color.red, Find("PrivacyLink").GetComponent<Text>().color);

        AddLecture(1, "Historie", "En.", System.DateTime.UtcNow.AddHours(-1), ongoing: false);
        LoginTeacher();
        Do("click DashboardButton");
        Expect(() => Active("LectureCard(Clone)"));
        Do("click LectureCard(Clone)");
        // Each of the four typed lines gets its own colour tag in the overlay, in order.
        Do("type DescriptionField a\nb\nc\nd");
        // The field's own text is transparent; the overlay shows the lines in their colours.
        var overlay = Find("OverlayText").GetComponent<TMPro.TMP_Text>();
        Assert.True(overlay.enabled);
        Assert.Equal("<color=#1B8A2F>a</color>\n<color=#2255CC>b</color>\n<color=#9B2D8B>c</color>\n<color=#FFFFFF>d</color>", overlay.text);
    }
}
