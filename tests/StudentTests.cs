/*
 * Student-side tests: the week view's placement and ordering of cards, reading a finished lecture
 * sentence by sentence, following a live lecture until it ends, sending selected text or words to
 * a notes document, signing in to an online document and keeping the chosen editor, and font size
 * steps. OpenLecture is the shared path: log in as the student, open the first lecture card and
 * wait for its text items.
 */
using System;
using System.Linq;
using StubServer;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class StudentTests : AppTest
{
    /// <summary>
    /// Local date of this week's Monday. On a Wednesday (3) it steps back (7+3−1)%7 = 2 days; on a
    /// Sunday (0) it steps back (7+0−1)%7 = 6, so Sunday belongs to the week begun six days
    /// earlier.
    /// </summary>
    static DateTime Monday
    {
        get
        {
            DateTime today = DateTime.Now.Date;
            return today.AddDays(-((7 + (int)today.DayOfWeek - (int)DayOfWeek.Monday) % 7));
        }
    }

    /// <summary>
    /// One child's text across a column's cards; in these tests child 0 holds the time, 1 the class
    /// and 2 the subject.
    /// </summary>
    static string[] Texts(string parent, int child) =>
        Enumerable.Range(0, Find(parent).transform.childCount)
            .Select(i => Find(parent).transform.GetChild(i).GetChild(child).GetComponent<TMP_Text>().text).ToArray();

    static string[] LectureText() =>
        Enumerable.Range(0, Find("LectureText").transform.childCount)
            .Select(i => Find("LectureText").transform.GetChild(i).GetComponent<TMP_InputField>().text).ToArray();

    /// <summary>
    /// Opens the first student card and waits until at least one text item exists.
    /// </summary>
    void OpenLecture(LectureRec lecture)
    {
        Start();
        LoginStudent();
        Expect(() => Active("StudentLectureCard(Clone)"));
        Do("click StudentLectureCard(Clone)");
        Expect(() => Find("LectureText").transform.childCount > 0);
    }

    [Fact]
    public void Job13_WeekViewPutsLecturesUnderTheirWeekdayWeekendUnderFridayOngoingFirst()
    {
        // Monday shows three cards (the ongoing one first, then the rest by start time) while last
        // week's and the class-3 lectures are absent, and the Saturday lecture is placed under
        // Friday.
        AddLecture(1, "Matematik", "en to tre", Monday.AddHours(9).ToUniversalTime(), ongoing: false);
        AddLecture(2, "Weekend", "", Monday.AddDays(5).AddHours(11).ToUniversalTime(), ongoing: false);
        AddLecture(1, "Sidste uge", "", Monday.AddDays(-3).AddHours(9).ToUniversalTime(), ongoing: false);
        AddLecture(3, "Anden skole", "", Monday.AddHours(10).ToUniversalTime(), ongoing: false);
        AddLecture(1, "Tidlig", "", Monday.AddHours(8).ToUniversalTime(), ongoing: false);
        AddLecture(2, "Live", "", Monday.AddHours(12).ToUniversalTime(), ongoing: true);
        Start();
        LoginStudent();
        Expect(() => Find("Monday").transform.childCount == 3);
        // Word counts come from the description: three for Matematik, zero for an empty one; an
        // ongoing card shows Nu for its end time.
        Assert.Equal(new[] { "Fag : Live (0 ord)", "Fag : Tidlig (0 ord)", "Fag : Matematik (3 ord)" }, Texts("Monday", 2));
        Assert.Equal(new[] { "Tid : 12:00 - Nu", "Tid : 08:00 - 08:45", "Tid : 09:00 - 09:45" }, Texts("Monday", 0));
        Assert.Equal("Klasse : 7B", Texts("Monday", 1)[0]);
        Assert.Equal(Color.yellow, Find("Monday").transform.GetChild(0).GetComponent<Image>().color);
        Assert.Equal(Color.green, Find("Monday").transform.GetChild(2).GetComponent<Image>().color);
        Assert.Equal(new[] { "Fag : Weekend (0 ord)" }, Texts("Friday", 2));
    }

    [Fact]
    public void Job14_FinishedLectureIsShownSentenceBySentence()
    {
        OpenLecture(AddLecture(1, "Historie", "Første sætning. Anden sætning.", DateTime.UtcNow.AddHours(-1), ongoing: false));
        Expect(() => LectureText().Length == 2);
        // Sentences are split at the period, which is dropped, and the second keeps its leading
        // space.
        Assert.Equal(new[] { "Første sætning", " Anden sætning" }, LectureText());
        Assert.True(Active("LectureScreen"));
    }

    [Fact]
    public void Job15_LiveLectureShowsBroadcastsOfTheClassInChunksAndStopsWhenItEnds()
    {
        var live = AddLecture(1, "Fysik", "", DateTime.UtcNow.AddMinutes(-5), ongoing: true);
        string teacher = LoginElsewhere(1);
        // A one-second socket activity timeout on the server, which the three-second quiet wait
        // below exceeds.
        server.ActivityTimeout = 1;
        OpenLecture(live);
        Assert.Equal("[LIVE] Venter på transskription...", LectureText()[0]);
        // Broadcasts are sent only once the server has the socket in class 1.
        Expect(() => server.ActiveClass.ContainsValue(1));
        Broadcast(teacher, 1, "[FINAL]Velkommen til fysik. I dag taler vi om lys.");
        Expect(() => LectureText().Length == 3);
        Assert.Equal(new[] { "Velkommen til fysik.", "I dag taler vi om lys." }, LectureText().Skip(1));
        // Quiet past the socket's activity timeout, the socket stays open.
        Wait(3f);
        Broadcast(teacher, 1, "[FINAL]Lys er hurtigt.");
        Expect(() => LectureText().Length == 4);

        // Ending the lecture on the server stops the app following it; a new ongoing lecture in
        // the same class and its broadcast then add nothing, leaving four items.
        lock (server.Gate) { live.status = "completed"; live.end = DateTime.UtcNow; }
        Expect(() => !Connection.instance.isOngoing);
        AddLecture(1, "Næste time", "", DateTime.UtcNow, ongoing: true);
        Broadcast(teacher, 1, "[FINAL]Næste time.");
        Wait(1.5f);
        Assert.Equal(4, LectureText().Length);
    }

    [Fact]
    public void Job16_SentenceSelectionAndWordGoToTheNotesDocumentButLiveTextIsRefused()
    {
        OpenLecture(AddLecture(1, "Historie", "Første sætning. Anden sætning.", DateTime.UtcNow.AddHours(-1), ongoing: false));
        Do("click WordButton");
        Expect(() => LectureText().Length == 2);
        // A click with no selection sends the whole sentence, which reaches the copy buffer with a
        // leading space.
        Do("click TextItem(Clone)");
        Expect(() => GUIUtility.systemCopyBuffer == " Første sætning");
        Assert.True(Logged("No selection — sending full sentence to doc"));

        // Waiting keeps this click apart from the previous one; the two clicks in a row further
        // down are read as a double-click.
        Wait(0.5f);
        // Characters 7 to 14 of the first item are its second word, so only that part is sent and
        // the suggestion popup opens.
        Do("select TextItem(Clone) 7 14");
        Do("click TextItem(Clone)");
        Expect(() => GUIUtility.systemCopyBuffer == " sætning" && Active("SuggestionPopup"));
        Do("click HidePopupButton");
        Assert.False(Active("SuggestionPopup"));

        Wait(0.5f);
        Do("select TextItem(Clone) 0 6");
        Do("click TextItem(Clone)");
        Do("click TextItem(Clone)");
        Expect(() => GUIUtility.systemCopyBuffer == " Første");
        Assert.True(Logged("Double-click word: \"Første\""));

        // Marking the first item as live text makes both a selection and a plain click refuse to
        // send, so the buffer keeps the earlier word.
        Find("LectureText").transform.GetChild(0).GetComponent<TMP_InputField>().text = "[LIVE] Venter";
        Wait(0.5f);
        Do("select TextItem(Clone) 0 6");
        Do("click TextItem(Clone)");
        Expect(() => Logged("Blocked copy of LIVE placeholder text"));
        Assert.Equal(" Første", GUIUtility.systemCopyBuffer);
        // A click without a selection on the live text sends nothing either.
        Wait(0.5f);
        Do("select TextItem(Clone) 0 0");
        Do("click TextItem(Clone)");
        Wait(1f);
        Assert.Equal(" Første", GUIUtility.systemCopyBuffer);
    }

    [Fact]
    public void Job16_17_GoogleDocsSignInCreatesADocumentThatSentencesAreAddedTo()
    {
        // The first sentence has a line break inside it, and the document receives it with that
        // break kept.
        OpenLecture(AddLecture(1, "Historie", "Første sætning\nmed to linjer. Anden sætning.", DateTime.UtcNow.AddHours(-1), ongoing: false));
        Do("click GoogleDocsButton");
        // The app runs on while the browser signs in.
        Assert.False(Logged("Received authorization code."));
        Expect(() => !string.IsNullOrEmpty(GoogleDocsOAuth.instance.documentId), 15f);
        // Once signed in, the document panel is not shown.
        Assert.False(Active("DocumentPanel"));
        Do("click TextItem(Clone)");
        Expect(() => server.Documents[GoogleDocsOAuth.instance.documentId] == " Første sætning\nmed to linjer");
    }

    [Fact]
    public void Job17_ChosenEditorIsKeptAndAStaleGoogleTokenIsRefreshed()
    {
        Start();
        LoginStudent();
        // With no editor saved, the panel shows at first login; choosing PDF shows its instruction
        // and is kept, so after a restart the panel stays hidden.
        Assert.True(Active("DocumentPanel"));
        Do("click PdfButton");
        Assert.Equal("Open your PDF file now. Text will be pasted at cursor position.", Shown("DocErrorText"));

        lock (server.Gate) server.Tokens.Clear();
        Start();
        LoginStudent();
        Assert.False(Active("DocumentPanel"));
        Assert.Equal(OneNoteHelperNamespace.AvailableDocumentEditor.PDF, CheckAvailableDoc.availableEditor);

        // The server accepts this refresh token; with an expired access token saved, the document
        // is created only after a refresh, which replaces the stored access token.
        lock (server.Gate) server.GoogleRefresh.Add("1//kept");
        PlayerPrefs.SetString("access_token", "ya29.expired");
        PlayerPrefs.SetString("refresh_token", "1//kept");
        PlayerPrefs.SetInt("AvailableEditor", (int)OneNoteHelperNamespace.AvailableDocumentEditor.GoogleDocs);
        lock (server.Gate) server.Tokens.Clear();
        Start();
        LoginStudent();
        Expect(() => !string.IsNullOrEmpty(GoogleDocsOAuth.instance.documentId));
        Assert.True(Logged("Token refresh response received."));
        Assert.NotEqual("ya29.expired", PlayerPrefs.GetString("access_token"));
    }

    [Fact]
    public void Job18_TextSizeGoesUpAndDownForEveryBlock()
    {
        OpenLecture(AddLecture(1, "Historie", "Første sætning. Anden sætning.", DateTime.UtcNow.AddHours(-1), ongoing: false));
        Expect(() => LectureText().Length == 2);
        Do("click FontUpButton");
        Do("click FontUpButton");
        // Two steps up give 62 and one down gives 61, so each click changes every block by one
        // point from a default of 60.
        Assert.All(Sizes(), s => Assert.Equal(62f, s));
        Do("click FontDownButton");
        Assert.All(Sizes(), s => Assert.Equal(61f, s));
    }

    /// <summary>
    /// Font size of every text item's inner text component.
    /// </summary>
    static float[] Sizes() => Enumerable.Range(0, Find("LectureText").transform.childCount)
        .Select(i => Find("LectureText").transform.GetChild(i).GetComponent<InputFieldSelectionTest>().inputFieldText.fontSize).ToArray();
}
