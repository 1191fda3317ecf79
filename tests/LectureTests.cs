/*
 * Tests a teacher's lecture lifecycle: starting a lecture for a chosen class, transcribed speech
 * being broadcast and saved as the description, stopping and resuming, capture from a named
 * microphone, the dashboard's coloured view and editing of finished descriptions, and the rules
 * that refuse or force-close lectures at start. The helpers read lectures from the server under
 * its lock, so assertions check what the server stored rather than what the UI shows.
 */
using System;
using System.Linq;
using StubServer;
using Xunit;

public class LectureTests : AppTest
{
    /// <summary>
    /// First ongoing lecture for the class, or null; used both to wait for a start and to read the
    /// new id.
    /// </summary>
    LectureRec Ongoing(int classId) { lock (server.Gate) return server.Lectures.FirstOrDefault(l => l.class_id == classId && l.status == "ongoing"); }
    /// <summary>
    /// Single throws when the id is missing or repeated, so a bad id fails the test at once.
    /// </summary>
    LectureRec Lecture(int id) { lock (server.Gate) return server.Lectures.Single(l => l.id == id); }

    void StartLecture(string title, int classIndex)
    {
        Do("type LectureTitle " + title);
        // The index counts dropdown entries from zero; index 1 here leads to a lecture for class
        // 2.
        Do("choose ClassDropdown " + classIndex);
        Do("click StartButton");
    }

    [Fact]
    public void Job10_TeacherGivesALectureThatIsBroadcastSyncedAndSaved()
    {
        Start();
        LoginTeacher();
        StartLecture("Biologi", 1);
        Expect(() => Ongoing(2) != null && Active("StopButton"));
        int id = Ongoing(2).id;
        // Simulated speech: the interim broadcast capitalises the sentence start, while the saved
        // description keeps the text as spoken with a trailing space.
        Do("say cells divide when they grow. that is how we grow too.");
        Expect(() => Logged("Server accepted broadcast") && Lecture(id).description.Contains("that is how we grow too."));
        Assert.Contains("<color=#1B8A2F>cells divide when they grow. that is how we grow too.</color>", Shown("TranscriptionPreview"));
        Assert.True(Logged("msg to send [INTERIM]Cells divide when they grow."));
        Do("click StopButton");
        Expect(() => Lecture(id).status == "completed");
        Assert.Equal("cells divide when they grow. that is how we grow too. ", Lecture(id).description);
        Assert.True(Active("StartButton"));

        // Resume goes on under a lecture restarted with the class name; the next Stop saves the new text.
        lock (logs) logs.Clear();
        Do("click ResumeButton");
        Expect(() => Active("StopButton"));
        Do("say plants need light.");
        // Logs were cleared before resuming, so these log checks match only the resumed lecture's
        // messages.
        Expect(() => Ongoing(2)?.title == "7B" && Logged("[Lecture] ✅ Auto-restarted lecture") && Logged("Server accepted broadcast"));
        int resumed = Ongoing(2).id;
        Do("click StopButton");
        Expect(() => Lecture(resumed).status == "completed");
        Assert.Equal("plants need light. ", Lecture(resumed).description);
    }

    [Fact]
    public void Job10_NamedMicrophoneIsCapturedThroughAPushStream()
    {
        Start();
        LoginTeacher();
        // Waits for the two devices listed in UNITY_MICROPHONES before choosing the second.
        Expect(() => Find("MicrophoneDropdown").GetComponent<UnityEngine.UI.Dropdown>().options.Count == 2);
        Do("choose MicrophoneDropdown 1");
        StartLecture("Fysik", 0);
        Expect(() => Logged("Using Unity microphone capture: USB Mic"));
        // Recording runs on the named device while the lecture is live and stops with it.
        Assert.True(UnityEngine.Microphone.IsRecording("USB Mic"));
        Do("click StopButton");
        Expect(() => !UnityEngine.Microphone.IsRecording("USB Mic"));
    }

    [Fact]
    public void Job11_DashboardColoursAFinishedDescriptionAndSavesAnEdit()
    {
        // The empty sentence between the third and fourth is dropped; each sentence is coloured on
        // its own line, and the colour of the fourth equals the first's. A save with no edit
        // writes back the plain text with single spaces.
        var done = AddLecture(1, "Historie", "Første sætning. Anden. Tredje.  . Fjerde.", DateTime.UtcNow.AddHours(-2), ongoing: false);
        Start();
        LoginTeacher();
        Do("click DashboardButton");
        Expect(() => Active("LectureCard(Clone)"));
        // The card text may be on a Label child or in the card's first TMP text, so both are
        // tried.
        Assert.Contains("7A : Historie", Shown("LectureCard(Clone)/Label") ?? Find("LectureCard(Clone)").GetComponentInChildren<TMPro.TMP_Text>().text);
        Do("click LectureCard(Clone)");
        Assert.True(Active("DescriptionScreen"));
        Assert.Equal("<color=#1A8A2E>Første sætning.</color>\n<color=#2154CC>Anden.</color>\n<color=#992E8C>Tredje.</color>\n<color=#1A8A2E>Fjerde.</color>\n", Shown("DescriptionField"));
        Do("click EditButton");
        Do("click SaveButton");
        Expect(() => Lecture(done.id).description == "Første sætning. Anden. Tredje. Fjerde.");
        Do("click EditButton");
        // Typed colour tags are stripped on save, leaving only the plain text.
        Do("type DescriptionField <color=red>Ny tekst.</color>");
        Do("click SaveButton");
        Expect(() => Lecture(done.id).description == "Ny tekst.");
    }

    [Fact]
    public void Job11_OngoingLectureCardOpensTheTranscriptScreen()
    {
        // An ongoing lecture card opens the live transcript instead of the description screen.
        AddLecture(2, "Dansk", "", DateTime.UtcNow.AddMinutes(-5), ongoing: true);
        Start();
        LoginTeacher();
        Do("click DashboardButton");
        Expect(() => Active("LectureCard(Clone)"));
        Do("click LectureCard(Clone)");
        Assert.True(Active("TranscriptScreen"));
        Assert.False(Active("DashboardScreen"));
    }

    [Fact]
    public void Job12_OwnOngoingLecturesAreForceClosedAtLogin()
    {
        // The teacher's own ongoing lecture from three hours ago is closed at login and given the
        // fixed force-close description checked below.
        var stale = AddLecture(1, "Matematik", "", DateTime.UtcNow.AddHours(-3), ongoing: true);
        Start();
        LoginTeacher();
        Expect(() => Lecture(stale.id).status == "completed");
        Assert.Equal("luk med kraft", Lecture(stale.id).description);
    }
}

/// <summary>
/// Checks the refusals on Start (an empty title, a class taken by another teacher, a repeat of a
/// lecture just stopped) and recovery when the server closes a running lecture or drops its token.
/// </summary>
public class LectureStartRefusalTests : AppTest
{
    LectureRec Ongoing(int classId) { lock (server.Gate) return server.Lectures.FirstOrDefault(l => l.class_id == classId && l.status == "ongoing"); }

    /// <summary>
    /// Boots and logs in fresh each time; a null title leaves the title field empty.
    /// </summary>
    void TryStart(string title)
    {
        Start();
        LoginTeacher();
        if (title != null) Do("type LectureTitle " + title);
        Do("click StartButton");
    }

    [Fact]
    public void EmptyTitleIsRefusedBeforeTheServer()
    {
        TryStart(null);
        Assert.Equal("Indtast venligst din emnetitel", Message);
        // The refusal happens in the app, so no lecture was created on the server.
        Assert.Null(Ongoing(1));
    }

    [Fact]
    public void ClassTakenByAnotherTeacherIsRefusedAndOverADayIsForceClosed()
    {
        // Another teacher's ongoing lecture, one hour old, holds class 1.
        lock (server.Gate) server.Users.Add(new UserRec { id = 9, name = "Other", email = "o@nordby.example", password = "x", role = "teacher", school_code = "NB01" });
        var recent = AddLecture(1, "Andet", "", DateTime.UtcNow.AddHours(-1), ongoing: true, teacherId: 9);
        TryStart("Biologi");
        // The first of the two messages stays up, so the second is never shown.
        Expect(() => Message == "Er du sikker på, at du vil påbegynde denne klasse? En lærer er allerede i gang med undervisning i denne klasse");
        Wait(1);
        // recent is the same object as the server's record, so its fields show the server's state.
        Assert.Equal("ongoing", recent.status);

        // Moving its start back 25 hours makes it older than a day, so the next Start force-closes
        // it instead of refusing.
        recent.start = DateTime.UtcNow.AddHours(-25);
        Expect(() => Message == null);
        Do("click StartButton");
        Expect(() => recent.status == "completed");
        Assert.Equal("luk med kraft", recent.description);
    }

    [Fact]
    public void DuplicateStartWithinAMinuteOfAStopIsRefused()
    {
        // Same title and class, started 45 minutes ago and ended 45 minutes after that, that is
        // just now; starting again is refused.
        AddLecture(1, "Biologi", "", DateTime.UtcNow.AddMinutes(-45), ongoing: false);
        TryStart("Biologi");
        Expect(() => Message != null);
        Assert.Equal("En lignende lektion blev for nylig afsluttet. Vent venligst et øjeblik, før du starter igen.", Message);
        Assert.True(Active("StartButton"));
    }

    [Fact]
    public void BroadcastToAClosedLectureRestartsItAndA401RefreshesTheToken()
    {
        TryStart("Biologi");
        Expect(() => Ongoing(1) != null && Active("StopButton"));
        var first = Ongoing(1);
        // Marking it completed on the server makes the next broadcast hit a closed lecture, which
        // the app answers by starting a new lecture for the class.
        lock (server.Gate) first.status = "completed";
        Do("say the server closed this lecture.");
        Expect(() => Ongoing(1) != null && Ongoing(1).id != first.id);

        // Exactly one token exists, the teacher's; once it is cleared the next broadcast gets 401
        // and the app logs in again for a different token.
        string old = server.Tokens.Keys.Single();
        lock (server.Gate) server.Tokens.Clear();
        Do("say a new token is needed now.");
        Expect(() => Logged("[Broadcast] 401 Unauthorized") && server.Tokens.ContainsKey(APIHandler.instance.loginResponse.token));
        Assert.NotEqual(old, APIHandler.instance.loginResponse.token);
    }
}
