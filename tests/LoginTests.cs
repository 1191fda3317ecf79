/*
 * Covers startup and login: a server app version unlike the app's blocks login and offers a
 * download, teacher and student logins reach their screens, bad input is refused, a session held
 * elsewhere asks for a forced login unless remember-me is set, and a remembered user is logged in
 * at the next start unless the session-expired flag is set.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class LoginTests : AppTest
{
    [Fact]
    public void Job01_OtherServerVersionShowsUpdateScreenBlocksLoginAndOpensDownload()
    {
        // Any version other than the app's own shows the update screen, and no token is ever
        // issued.
        server.AppVersion = "9.9.9";
        Start();
        Expect(() => Active("UpdateScreen"));
        TypeLogin(Teacher, "teacher123");
        Do("click LoginButton");
        Assert.Equal("Opdater venligst appen først!", Message);
        Do("click UpdateButton");
        Assert.True(Logged("[Browser] https://downloads.lectures.example/download/latest?v=" + Scenes.Version));
        Assert.Empty(server.Tokens);
    }

    [Fact]
    public void Job02_TeacherLogsInToHomeWithClassesAndStudentToMainScene()
    {
        Start();
        LoginTeacher();
        Assert.Equal("Karen Lund", Shown("UserName"));
        Assert.Equal("teacher", Shown("UserRole"));
        Assert.Equal(new[] { "7A", "7B" }, Find("ClassDropdown").GetComponent<UnityEngine.UI.Dropdown>().options.Select(o => o.text));
        Assert.False(Active("LoginScreen"));

        Start();
        // Clearing tokens leaves no server session from the teacher's login before the student
        // logs in.
        lock (server.Gate) server.Tokens.Clear();
        LoginStudent();
        Expect(() => Logged("Got socket_id"));
    }

    [Fact]
    public void Job02_WrongPasswordAndBadEmailAreRefused()
    {
        Start();
        TypeLogin("not-an-email", "x");
        Do("click LoginButton");
        Assert.Equal("Indtast venligst en gyldig e-mail!", Message);
        // The e-mail message disappears after a while; waiting lets the next check see only the
        // server's answer.
        Expect(() => Message == null, 5f);
        TypeLogin(Teacher, "wrong");
        Do("click LoginButton");
        Expect(() => Message != null);
        Assert.Equal("Forkerte loginoplysninger", Message);
        Assert.Empty(server.Tokens);
    }

    [Fact]
    public void Job03_AlreadyLoggedInShowsForceScreenAndForcedLoginEndsOldToken()
    {
        string old = LoginElsewhere(1);
        Start();
        TypeLogin(Teacher, "teacher123");
        Do("click LoginButton");
        Expect(() => Active("ForceLoginScreen"));
        Do("click ForceLoginButton");
        Expect(() => Active("HomeScreen"));
        // Forcing the login removes the other device's token from the server.
        Assert.DoesNotContain(old, server.Tokens.Keys);
    }

    [Fact]
    public void Job03_WithRememberMeTheForcedLoginHappensAtOnce()
    {
        LoginElsewhere(1);
        Start();
        Do("click RememberMeButton");
        LoginTeacher();
        Assert.False(Active("ForceLoginScreen"));
    }

    [Fact]
    public void Job04_RememberedUserIsLoggedInAtNextStartButNotAfterSessionExpiry()
    {
        Start();
        Do("click RememberMeButton");
        LoginTeacher();

        Start();
        Expect(() => Shown("LoginEmail") == Teacher);
        Expect(() => Active("HomeScreen"));

        // With the flag set before start, the remembered e-mail is filled in but no automatic
        // login happens and the expired message shows.
        PlayerPrefs.SetInt("SessionExpired", 1);
        Start();
        Wait(1.5f);
        Assert.Equal(Teacher, Shown("LoginEmail"));
        Assert.Equal("Session expired", Message);
        Assert.False(Active("HomeScreen"));
    }
}
