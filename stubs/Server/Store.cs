// Stand-in server state (for the lecture backend, Pusher socket and Google Docs replacements):
// kept in memory, loaded at start from a seed file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StubServer
{
    public class SchoolRec { public int id; public string school_name, school_code; public List<ClassRec> classes = new(); }
    public class ClassRec { public int id; public string class_number; }
    public class UserRec { public int id; public string name, email, password, role, school_code, enrollment; public List<int> classes = new(); }

    public class LectureRec
    {
        public int id, user_id, class_id;
        public string title, description = "", status = "ongoing";
        public DateTime start, updated;
        public DateTime? end;
    }

    public class Store
    {
        public readonly object Gate = new();
        public string AppVersion, DownloadUrl;
        public int ActivityTimeout = 120;                          // Pusher socket: seconds of silence allowed
        public List<SchoolRec> Schools = new();
        public List<UserRec> Users = new();
        public List<LectureRec> Lectures = new();
        public Dictionary<string, int> Tokens = new();            // live token -> user id
        public Dictionary<string, int> ActiveClass = new();       // socket id -> class id
        public Dictionary<string, string> Documents = new();      // Google document id -> text
        public HashSet<string> GoogleCodes = new(), GoogleAccess = new(), GoogleRefresh = new();
        int nextId = 1000;

        public int NextId() => ++nextId;

        public static Store Load(string path)
        {
            JsonNode seed = JsonNode.Parse(File.ReadAllText(path));
            var o = new JsonSerializerOptions { IncludeFields = true };
            return new Store
            {
                AppVersion = (string)seed["app_version"],
                DownloadUrl = (string)seed["download_url"],
                Schools = seed["schools"].Deserialize<List<SchoolRec>>(o),
                Users = seed["users"].Deserialize<List<UserRec>>(o),
            };
        }

        public SchoolRec SchoolOf(UserRec u) => Schools.FirstOrDefault(s => s.school_code == u.school_code);
        public ClassRec Class(int id) => Schools.SelectMany(s => s.classes).FirstOrDefault(c => c.id == id);
        public SchoolRec SchoolOfClass(int id) => Schools.FirstOrDefault(s => s.classes.Any(c => c.id == id));
        public UserRec User(int id) => Users.FirstOrDefault(u => u.id == id);

        /// <summary>The classes a user follows: a teacher's own, a student's school's.</summary>
        public List<ClassRec> ClassesOf(UserRec u) => u.role == "teacher"
            ? u.classes.Select(Class).Where(c => c != null).ToList()
            : SchoolOf(u)?.classes.ToList() ?? new List<ClassRec>();

        public object LoginBody(string token, UserRec u) => new
        {
            token,
            user = new
            {
                u.id, u.name, u.email, u.role,
                school_data = new { school_code = u.school_code, classes = ClassesOf(u).Select(c => new { c.id, name = c.class_number }) },
            },
        };

        static string Date(DateTime? d) => d?.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.000000Z");

        public object LectureBody(LectureRec l)
        {
            UserRec t = User(l.user_id);
            ClassRec c = Class(l.class_id);
            return new
            {
                l.id, l.user_id, l.class_id, l.title, l.description, l.status,
                start_date = Date(l.start), end_date = Date(l.end), created_at = Date(l.start), updated_at = Date(l.updated),
                teacher = t == null ? null : new { t.id, t.name, t.email, t.role },
                @class = c == null ? null : new { c.id, name = c.class_number, school_id = SchoolOfClass(c.id)?.id },
            };
        }
    }
}
