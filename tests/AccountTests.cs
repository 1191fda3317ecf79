/*
 * Tests that drive the app with text commands sent through Do (click, type, choose, quit), then
 * check the screens shown and the records the test server keeps in server.Users, server.Tokens and
 * server.Lectures. They cover a student and a teacher registering with linked school dropdowns,
 * the forgotten-password mail, logging out from both dashboards, quitting without remember-me, and
 * a teacher saving an edited class list. Every test begins with Start, and the registration tests
 * go through OpenRegister, which opens the form and expects its school dropdown to hold three
 * options before anything is chosen.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class AccountTests : AppTest
{
    /// <summary>
    /// Only for objects carrying a TMP_Dropdown; without one, GetComponent gives null and reading
    /// options or captionText throws.
    /// </summary>
    static TMP_Dropdown TmpDropdown(string name) => Find(name).GetComponent<TMP_Dropdown>();

    void OpenRegister(string button, string schoolDropdown)
    {
        Start();
        Do("click " + button);
        // The school list may sit in a legacy Dropdown or a TMP_Dropdown, so the legacy one is
        // read first and the TMP one only when it is absent; three options must be present before
        // any choose command.
        Expect(() => (Find(schoolDropdown).GetComponent<Dropdown>()?.options.Count ?? TmpDropdown(schoolDropdown).options.Count) == 3);
    }

    [Fact]
    public void Job05_StudentRegistersWithSchoolDropdownsKeptInStep()
    {
        OpenRegister("RegisterStudentButton", "RegSchoolName");
        // Name and code dropdowns move together by index: name option 2 shows code SB02, and code
        // option 1 brings back the name Nordby Skole, whose code NB01 is what the new user record
        // must carry.
        Do("choose RegSchoolName 2");
        Assert.Equal("SB02", TmpDropdown("RegSchoolCode").captionText.text);
        Do("choose RegSchoolCode 1");
        Assert.Equal("Nordby Skole", TmpDropdown("RegSchoolName").captionText.text);
        Do("type RegName Ida Berg");
        Do("type RegEmail ida@nordby.example");
        Do("type RegEnrollment S-2002");
        Do("type RegPassword secret12");
        Do("type RegConfirm secret12");
        Do("click RegisterButton");
        // Registration ends on the login screen, after which the server's user record is checked
        // for role and school code.
        Expect(() => Active("LoginScreen"));
        UserRecShouldBe("ida@nordby.example", "student", "NB01");
    }

    void UserRecShouldBe(string email, string role, string school)
    {
        // Single also requires exactly one user with that email, so a duplicate registration fails
        // the test here.
        var user = server.Users.Single(u => u.email == email);
        Assert.Equal(role, user.role);
        Assert.Equal(school, user.school_code);
    }

    [Fact]
    public void Job06_TeacherRegistersWithAClassOfTheChosenSchool()
    {
        OpenRegister("RegisterTeacherButton", "TeacherSchoolName");
        Do("choose TeacherSchoolName 2");
        Assert.Equal("SB02", TmpDropdown("TeacherSchoolCode").captionText.text);
        Do("click TeacherSelectClass");
        // Opening the class picker after choosing school option 2 lists only that school's
        // classes, in this order.
        Assert.Equal(new[] { "8A", "8B" }, Find("TeacherClasses").GetComponentsInChildrenText());
        Do("type TeacherName Ole Dam");
        Do("type TeacherEmail ole@sydby.example");
        Do("type TeacherPassword secret12");
        Do("type TeacherConfirm secret12");
        Do("click TeacherRegisterButton");
        // With no class ticked, registering is refused with this message and the login screen is
        // not reached.
        Assert.Equal("please select atleast one class", Message);
        // Ticking one class button is enough; the stored class list then holds the single id 3.
        Do("click ClassButton(Clone)");
        Do("click TeacherRegisterButton");
        Expect(() => Active("LoginScreen"));
        UserRecShouldBe("ole@sydby.example", "teacher", "SB02");
        Assert.Equal(new[] { 3 }, server.Users.Single(u => u.email == "ole@sydby.example").classes);
    }

    [Fact]
    public void Job07_ForgottenPasswordSendsTheResetMail()
    {
        Start();
        Do("click ForgotPasswordButton");
        Do("type ForgotEmail " + Teacher);
        Do("click SendResetButton");
        Expect(() => Active("LoginScreen"));
        Assert.Equal("Der er sendt en e-mail til nulstilling af adgangskode", Message);
    }

    /// <summary>
    /// Takes server.Gate before counting, so the list is not read while another thread holding the
    /// same lock changes it.
    /// </summary>
    int Lectures(string status) { lock (server.Gate) return server.Lectures.Count(l => l.status == status); }

    [Fact]
    public void Job08_TeacherLogsOutAndStudentLogsOutBackToSceneZero()
    {
        Start();
        LoginTeacher();
        Do("type LectureTitle Biologi");
        Do("click StartButton");
        Expect(() => Active("StopButton"));
        Do("click StopButton");
        // Stopping must mark exactly one lecture completed on the server before the test goes on.
        Expect(() => Active("BackButton") && Lectures("completed") == 1);
        Do("click BackButton");
        Do("click LogoutConfirmButton");
        // Logout must both return to the login screen and leave no token on the server.
        Expect(() => Active("LoginScreen") && server.Tokens.Count == 0);
        Assert.False(Active("HomeScreen"));

        // Logging in again: the next lecture can be stopped and is not taken for a stale one; its
        // class length counts from its own start.
        LoginTeacher();
        // 0.03 minutes is 1.8 seconds, so the 2-second wait before starting outlasts a whole class
        // length counted from login.
        Find("HomeScreen").GetComponent<AzureSpeechToText>().classDurationMinutes = 0.03f;
        Wait(2f);
        Do("type LectureTitle Fysik");
        Do("click StartButton");
        Expect(() => Active("StopButton") && Lectures("ongoing") == 1);
        Wait(3);
        // Three seconds on, past the 1.8-second class length, the server must still count exactly
        // one ongoing lecture.
        Assert.Equal(1, Lectures("ongoing"));
        Do("click StopButton");
        Do("click BackButton");
        Do("click LogoutConfirmButton");
        Expect(() => Active("LoginScreen") && server.Tokens.Count == 0);

        LoginStudent();
        Do("click StudentLogoutButton");
        Expect(() => Active("LoginScreen") && server.Tokens.Count == 0);
        Assert.False(Active("StudentDashboard"));
    }

    [Fact]
    public void Job08_StudentWithoutRememberMeIsLoggedOutOnQuit()
    {
        Start();
        LoginStudent();
        Do("quit");
        // Quitting a student session without remember-me must leave no token on the server.
        Expect(() => server.Tokens.Count == 0);
    }

    [Fact]
    public void Job09_TeacherUntickesAClassAndSavesTheList()
    {
        Start();
        LoginTeacher();
        Do("click ClassListButton");
        // The teacher starts with two classes listed, the first shown ticked.
        Expect(() => Active("ClassListPanel") && Find("ClassList").transform.childCount == 2);
        Assert.True(Find("ClassList").transform.GetChild(0).Find("TickImage").gameObject.activeSelf);
        Do("click ClassButton(Clone)");
        Assert.False(Find("ClassList").transform.GetChild(0).Find("TickImage").gameObject.activeSelf);
        Do("click SaveClassesButton");
        Expect(() => !Active("ClassListPanel"));
        // Saving sends the list without the unticked class, leaving only id 2 for the user with id
        // 1, and the class dropdown is rebuilt to show only 7B.
        Assert.Equal(new[] { 2 }, server.Users.Single(u => u.id == 1).classes);
        Assert.Equal(new[] { "7B" }, Find("ClassDropdown").GetComponent<Dropdown>().options.Select(o => o.text));
    }
}

/// <summary>
/// A child with no Text under it gives null in its slot, so the array has exactly one entry per
/// direct child, in child order.
/// </summary>
static class TextHelpers
{
    /// <summary>The legacy Text labels under an object, in order.</summary>
    public static string[] GetComponentsInChildrenText(this GameObject go) =>
        Enumerable.Range(0, go.transform.childCount).Select(i => go.transform.GetChild(i).GetComponentInChildren<Text>()?.text).ToArray();
}
