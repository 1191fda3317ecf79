using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using StubServer;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test: a fresh stand-in server on a loopback port, its own UNITY_DATA folder, and the
/// example's scenes on a reset engine, driven with console-device commands.
/// </summary>
public abstract class AppTest : IDisposable
{
    protected readonly Store server;
    protected readonly string data = Path.Combine(Path.GetTempPath(), "lectures-test-" + Guid.NewGuid().ToString("N"));
    protected readonly List<string> logs = new List<string>();
    readonly WebApplication app;
    protected readonly string url;

    protected AppTest()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        app = App.Create(new[] { "--urls", url }, Path.Combine(AppContext.BaseDirectory, "seed.json"), out server);
        System.Threading.Tasks.Task.Run(() => app.StartAsync()).Wait();
        Environment.SetEnvironmentVariable("STUB_SERVER", url);
        Environment.SetEnvironmentVariable("UNITY_DATA", data);
        Environment.SetEnvironmentVariable("UNITY_MICROPHONES", "Built-in;USB Mic");
        UnityEngine.Debug.echo = Environment.GetEnvironmentVariable("TEST_ECHO") == "1";
        Scenes.Register();
    }

    /// <summary>Starts (or restarts) the app on the same data folder.</summary>
    protected void Start()
    {
        Engine.Boot();
        Application.logMessageReceived += (c, s, t) => { lock (logs) logs.Add(c); };
        Engine.Step(); // the first frame: Start methods run before a user can act

    }

    protected string Do(string command) => ConsoleDevice.Execute(command);

    protected bool Until(Func<bool> condition, float seconds = 10f) => Engine.RunUntil(condition, seconds);

    /// <summary>Steps until the condition holds; on failure the last log lines tell what happened.</summary>
    protected void Expect(Func<bool> condition, float seconds = 10f)
    {
        // One more frame once it holds, as a user acts only on a drawn screen (Start has run).
        if (Until(condition, seconds)) { Engine.Step(); return; }
        lock (logs) Assert.Fail("condition not met; last log lines:\n" + string.Join("\n", logs.Skip(Math.Max(0, logs.Count - 25))) + "\n" + ConsoleDevice.Show());
    }

    protected void Wait(float seconds) => Engine.RunFor(seconds);

    protected static GameObject Find(string name) => GameObject.Find(name);
    protected static bool Active(string name) => GameObject.Find(name) != null;

    /// <summary>What an object shows: its Text, TMP text or input field text.</summary>
    protected static string Shown(string name)
    {
        GameObject go = GameObject.Find(name);
        if (go == null) return null;
        return go.GetComponent<InputField>()?.shownText ?? go.GetComponent<TMP_InputField>()?.text
            ?? go.GetComponent<Text>()?.text ?? go.GetComponent<TMP_Text>()?.text;
    }

    protected bool Logged(string part) { lock (logs) return logs.Any(l => l.Contains(part)); }

    protected static string Message => Shown("ErrorMessage(Clone)");

    protected void TypeLogin(string email, string password)
    {
        Do("type LoginEmail " + email);
        Do("type LoginPassword " + password);
    }

    protected void LoginTeacher()
    {
        TypeLogin(Teacher, "teacher123");
        Do("click LoginButton");
        Expect(() => Active("HomeScreen"));
    }

    protected void LoginStudent()
    {
        TypeLogin(Student, "student123");
        Do("click LoginButton");
        Expect(() => Active("StudentDashboard"));
    }

    protected const string Teacher = "teacher@nordby.example";
    protected const string Student = "student@nordby.example";

    /// <summary>A token held by a login outside the app, as from another device.</summary>
    protected string LoginElsewhere(int userId)
    {
        string token = "eyJ-elsewhere-" + userId;
        lock (server.Gate) server.Tokens[token] = userId;
        return token;
    }

    protected LectureRec AddLecture(int classId, string title, string description, DateTime start, bool ongoing, int teacherId = 1)
    {
        var l = new LectureRec
        {
            id = server.NextId(), user_id = teacherId, class_id = classId, title = title, description = description,
            status = ongoing ? "ongoing" : "completed", start = start, updated = start, end = ongoing ? null : start.AddMinutes(45),
        };
        lock (server.Gate) server.Lectures.Add(l);
        return l;
    }

    /// <summary>A teacher's broadcast to a class, sent to the server as the teacher's app does.</summary>
    protected void Broadcast(string token, int classId, string message)
    {
        using var client = new System.Net.Http.HttpClient();
        var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, url + "/api/broadcast/to-class")
        {
            Content = new System.Net.Http.StringContent($"{{\"class_id\":{classId},\"message\":\"{message}\"}}", System.Text.Encoding.UTF8, "application/json"),
        };
        req.Headers.Add("Authorization", "Bearer " + token);
        Assert.True(client.SendAsync(req).Result.IsSuccessStatusCode);
    }

    public void Dispose()
    {
        Engine.Clear();
        System.Threading.Tasks.Task.Run(() => app.StopAsync(new System.Threading.CancellationTokenSource(200).Token)).Wait();
        try { Directory.Delete(data, true); } catch (IOException) { }
    }
}
