/*
 * Tests input rules: e-mail shape, registration refusals, how the student's live view splits,
 * deduplicates and chunks text from the socket and from polling, and the text-size limits. The
 * live-text tests share one setup that opens a class-1 live lecture as a student while a teacher
 * token held elsewhere sends broadcasts.
 */
using System;
using System.Linq;
using TMPro;
using Xunit;

public class EmailRuleTests
{
    /// <summary>
    /// Valid only with one at sign, text before it, a dot in the domain part and no spaces; each
    /// row breaks one of these.
    /// </summary>
    [Theory]
    [InlineData("elev@skole.dk", true)]
    [InlineData("elev@skole", false)]
    [InlineData("el ev@skole.dk", false)]
    [InlineData("@skole.dk", false)]
    [InlineData("elev@@skole.dk", false)]
    public void EmailNeedsOneAtAndADottedDomainWithoutSpaces(string email, bool valid) => Assert.Equal(valid, APIHandler.IsValidEmail(email));
}

public class RegistrationRuleTests : AppTest
{
    /// <summary>
    /// Fills every field except the school code, so the last refusal is about the missing school.
    /// </summary>
    void Fill(string password, string confirm)
    {
        Do("type RegName Ida Berg");
        Do("type RegEmail ida@nordby.example");
        Do("type RegEnrollment S-2002");
        Do("type RegPassword " + password);
        Do("type RegConfirm " + confirm);
    }

    /// <summary>
    /// Waits for any earlier message to go away before clicking, so the returned message belongs to
    /// this attempt.
    /// </summary>
    string Register()
    {
        Expect(() => Message == null);
        Do("click RegisterButton");
        Expect(() => Message != null);
        return Message;
    }

    [Fact]
    public void ShortPasswordMismatchAndUnchosenSchoolCodeAreRefused()
    {
        Start();
        Do("click RegisterStudentButton");
        // Waits for the three school codes to load; none is chosen.
        Expect(() => Find("RegSchoolCode").GetComponent<TMP_Dropdown>().options.Count == 3);
        Fill("abc", "abc");
        Assert.Equal("Der skal være mindst 6 cifre i dit kodeord", Register());
        Fill("secret12", "other12");
        Assert.Equal("Bekræftelsesadgangskoden matcher ikke!", Register());
        Fill("secret12", "secret12");
        Assert.Equal("please select your school code!", Register());
        // None of the refused attempts created the user.
        Assert.DoesNotContain(server.Users, u => u.email == "ida@nordby.example");
    }
}

public class LiveTextRuleTests : AppTest
{
    string teacher;

    /// <summary>
    /// Texts of the live view's items, one per child of LectureText; one item exists before any
    /// text arrives, so tests skip the first.
    /// </summary>
    static string[] Items() =>
        Enumerable.Range(0, Find("LectureText").transform.childCount)
            .Select(i => Find("LectureText").transform.GetChild(i).GetComponent<TMP_InputField>().text).ToArray();

    void OpenLive()
    {
        // Ongoing lectures in classes 1 and 2; only class 1 is opened.
        AddLecture(1, "Fysik", "", DateTime.UtcNow.AddMinutes(-5), ongoing: true);
        AddLecture(2, "Kemi", "", DateTime.UtcNow.AddMinutes(-5), ongoing: true);
        teacher = LoginElsewhere(1);
        Start();
        LoginStudent();
        Expect(() => Find("Monday") != null && Find("StudentLectureCard(Clone)") != null);
        // Invokes the class-1 card's button directly, since several cards can share the clone
        // name.
        AllCards().First(p => p.classId == 1).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        // Waits for the server to record the socket in class 1 before any broadcast is sent.
        Expect(() => Items().Length == 1 && server.ActiveClass.ContainsValue(1));
    }

    /// <summary>
    /// Collects cards from the five weekday columns in order.
    /// </summary>
    static PerviousLecture[] AllCards()
    {
        var list = new System.Collections.Generic.List<PerviousLecture>();
        foreach (string day in new[] { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday" })
            foreach (UnityEngine.Transform t in Find(day).transform) list.Add(t.GetComponent<PerviousLecture>());
        return list.ToArray();
    }

    [Fact]
    public void WebSocketDropsRepeatedTextAndMessagesForAnotherClass()
    {
        OpenLive();
        Broadcast(teacher, 1, "[INTERIM]Hej med jer alle sammen.");
        Expect(() => Items().Length == 2);
        // The final that extends the shown interim adds only its new sentence (3 items); the next
        // final repeats a shown sentence and adds none, so Ja. makes 4.
        Broadcast(teacher, 1, "[FINAL]Hej med jer alle sammen. Vi starter nu.");
        Expect(() => Items().Length == 3);
        Broadcast(teacher, 1, "[FINAL]Vi starter nu.");
        // A short text shown before is no prefix of a new sentence.
        Broadcast(teacher, 1, "[FINAL]Ja.");
        Expect(() => Items().Length == 4);
        Broadcast(teacher, 1, "[FINAL]Ja det er rigtigt.");
        Expect(() => Items().Length == 5);
        // Reassigns the single active entry to class 2 so the class-2 broadcast is delivered,
        // leaving the app's own class check to drop it.
        lock (server.Gate) server.ActiveClass[server.ActiveClass.Single().Key] = 2;
        Broadcast(teacher, 2, "[FINAL]Kemi er noget andet.");
        Expect(() => Logged("Ignored message for Class 2"));
        Wait(1f);
        Assert.Equal(new[] { "Hej med jer alle sammen.", "Vi starter nu.", "Ja.", "Ja det er rigtigt." }, Items().Skip(1));
    }

    [Fact]
    public void PollingShowsOnlyTheNewPartByPrefixByTailOverlapOrByTheLastCharacters()
    {
        OpenLive();
        Connection c = Connection.instance;
        // The first poll adds nothing; the second adds only Tredje del. as a prefix match; the
        // third starts differently but overlaps the known tail, adding only Fjerde del.; the
        // unrelated fourth text is added whole.
        string known = "Første del af timen handler om lys. Anden del.";
        c.HandlePolledTranscription(known);
        c.HandlePolledTranscription(known + " Tredje del.");
        Expect(() => Items().Length == 2);
        c.HandlePolledTranscription("Rettet: " + known.Substring(10) + " Tredje del. Fjerde del.");
        Expect(() => Items().Length == 3);
        c.HandlePolledTranscription("Helt ny tekst uden overlap.");
        Expect(() => Items().Length == 4);
        // Polled text that starts with a short text the socket showed is still new.
        Broadcast(teacher, 1, "[FINAL]Ja.");
        Expect(() => Items().Length == 5);
        c.HandlePolledTranscription("Helt ny tekst uden overlap. Ja det er rigtigt.");
        Expect(() => Items().Length == 6);
        Assert.Equal(new[] { "Tredje del.", "Fjerde del.", "Helt ny tekst uden overlap.", "Ja.", "Ja det er rigtigt." }, Items().Skip(1));
    }

    [Fact]
    public void LongTextIsChunkedAtCommasThenAtWordsWithinEightyCharacters()
    {
        OpenLive();
        // Ten nine-letter words with spaces make 99 characters, too long for one chunk.
        string words = string.Join(" ", Enumerable.Repeat("abcdefghi", 10));
        Connection.instance.HandlePolledTranscription("Start.");
        Connection.instance.HandlePolledTranscription("Start. Her er første del af en meget lang sætning uden ende, " + words + ".");
        Expect(() => Items().Length == 4);
        // After the comma split, eight words take 8×9+7 = 79 characters, within 80, while nine
        // would take 89, so the last two words form the third chunk.
        Assert.Equal(new[]
        {
            "Her er første del af en meget lang sætning uden ende,",
            string.Join(" ", Enumerable.Repeat("abcdefghi", 8)),
            "abcdefghi abcdefghi.",
        }, Items().Skip(1));
    }
}

public class FontSizeRuleTests : AppTest
{
    [Fact]
    public void TextSizeStopsAtOneHundredAndAtFifty()
    {
        AddLecture(1, "Historie", "En sætning. To sætninger.", DateTime.UtcNow.AddHours(-1), ongoing: false);
        Start();
        LoginStudent();
        Expect(() => Active("StudentLectureCard(Clone)"));
        Do("click StudentLectureCard(Clone)");
        Expect(() => Find("LectureText").transform.childCount == 2);
        var items = Enumerable.Range(0, 2).Select(i => Find("LectureText").transform.GetChild(i).GetComponent<InputFieldSelectionTest>()).ToArray();
        // Sizes are set to the limits directly, so one click in each direction must leave them
        // unchanged.
        foreach (var i in items) i.inputFieldText.fontSize = 100;
        Do("click FontUpButton");
        Assert.All(items, i => Assert.Equal(100f, i.inputFieldText.fontSize));
        foreach (var i in items) i.inputFieldText.fontSize = 50;
        Do("click FontDownButton");
        Assert.All(items, i => Assert.Equal(50f, i.inputFieldText.fontSize));
    }
}
