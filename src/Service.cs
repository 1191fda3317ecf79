/*
 * Holds the server base address and the relative endpoint paths as compile-time constants, with no
 * methods or state of its own. StudentDashboard's logout builds its URL the same way, by appending
 * a path string to baseUri.
 */
using UnityEngine;

public class Service : MonoBehaviour
{
    public const string baseUri = "https://api.lectures.example/api/";
    public const string login = "login";
    public const string register = "register";
    public const string forgotPassword = "forget-password";
    public const string message = "broadcast/to-class"; 
    public const string save_lecture= "lectures/stop";
    public const string get_lecture = "lectures/teacher";
    public const string get_lectureStudent = "lectures/student";
    public const string start_lecture = "lectures/start";
    public const string appversion = "app-version";
    public const string schools = "schools";
    public const string updateLecture = "/description";
    public const string updateClassess = "lectures/teacher/classes";
    public const string activeClass = "active-class"; // Polling API

}
