// Replacement for the lecture backend's HTTP API (/api/...): users, tokens, schools, classes,
// lectures, descriptions, broadcasts and active classes, all kept in the Store.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using static StubServer.App;

namespace StubServer
{
    public static class LectureApi
    {
        static UserRec Auth(Store s, HttpRequest r)
        {
            string h = r.Headers.Authorization.ToString();
            if (!h.StartsWith("Bearer ")) return null;
            return s.Tokens.TryGetValue(h.Substring(7).Trim(), out int id) ? s.User(id) : null;
        }

        static IResult Unauthorized() => Ok(new { message = "Unauthenticated." }, 401);

        public static void Map(WebApplication app, Store s, Pusher pusher)
        {
            app.MapGet("/api/app-version", () => Ok(new { data = new { version = s.AppVersion, url = s.DownloadUrl } }));

            app.MapPost("/api/login", async (HttpRequest r) =>
            {
                JsonNode b = await Body(r);
                lock (s.Gate)
                {
                    UserRec u = s.Users.FirstOrDefault(x => x.email == (string)b["email"] && x.password == (string)b["password"]);
                    if (u == null) return Ok(new { message = "Invalid credentials" }, 401);
                    bool force = b["force"] != null && (bool)b["force"];
                    var live = s.Tokens.Where(t => t.Value == u.id).Select(t => t.Key).ToList();
                    if (live.Count > 0 && !force) return Ok(new { message = "You are already logged in" }, 409);
                    foreach (string t in live) s.Tokens.Remove(t);
                    string token = "eyJ" + Guid.NewGuid().ToString("N");
                    s.Tokens[token] = u.id;
                    return Ok(s.LoginBody(token, u));
                }
            });

            app.MapPost("/api/logout", (HttpRequest r) =>
            {
                lock (s.Gate)
                {
                    if (Auth(s, r) == null) return Unauthorized();
                    s.Tokens.Remove(r.Headers.Authorization.ToString().Substring(7).Trim());
                    return Ok(new { message = "Logged out" });
                }
            });

            app.MapPost("/api/register", async (HttpRequest r) =>
            {
                JsonNode b = await Body(r);
                lock (s.Gate)
                {
                    string email = (string)b["email"], role = (string)b["role"];
                    SchoolRec school = s.Schools.FirstOrDefault(x => x.school_code == (string)b["school_code"]);
                    var errors = new Dictionary<string, string>();
                    if (string.IsNullOrEmpty((string)b["name"])) errors["name"] = "The name field is required.";
                    if (string.IsNullOrEmpty(email) || s.Users.Any(u => u.email == email)) errors["email"] = "The email has already been taken.";
                    if (((string)b["password"] ?? "").Length < 6) errors["password"] = "The password must be at least 6 characters.";
                    if (role != "student" && role != "teacher") errors["role"] = "The selected role is invalid.";
                    if (school == null) errors["school_code"] = "The selected school code is invalid.";
                    var classes = ((string)b["class_ids"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
                    if (role == "teacher" && (classes.Count == 0 || classes.Any(c => school?.classes.All(k => k.id != c) ?? true)))
                        errors["class_ids"] = "Choose at least one class of the school.";
                    if (errors.Count > 0) return Ok(new { message = "The given data was invalid.", errors }, 422);
                    var user = new UserRec
                    {
                        id = s.NextId(), name = (string)b["name"], email = email, password = (string)b["password"], role = role,
                        school_code = school.school_code, enrollment = (string)b["enrollment"], classes = classes,
                    };
                    s.Users.Add(user);
                    return Ok(new { message = "Registered", user = new { user.id, user.name, user.email, user.role } }, 201);
                }
            });

            app.MapPost("/api/forget-password", async (HttpRequest r) =>
            {
                JsonNode b = await Body(r);
                lock (s.Gate)
                    return s.Users.Any(u => u.email == (string)b["email"])
                        ? Ok(new { message = "Password reset link sent" })
                        : Ok(new { message = "We can't find a user with that email address." }, 404);
            });

            app.MapGet("/api/schools", () =>
            {
                lock (s.Gate)
                    return Ok(new { data = s.Schools.Select(x => new { x.id, x.school_name, x.school_code, classes = x.classes.Select(c => new { c.id, c.class_number }) }) });
            });

            app.MapGet("/api/lectures/teacher", (HttpRequest r) => Lectures(s, r, teacher: true));
            app.MapGet("/api/lectures/student", (HttpRequest r) => Lectures(s, r, teacher: false));

            app.MapGet("/api/lectures/teacher/classes", (HttpRequest r) =>
            {
                lock (s.Gate)
                {
                    UserRec u = Auth(s, r);
                    if (u == null) return Unauthorized();
                    return Ok(new { school_classes = s.SchoolOf(u)?.classes.Select(c => new { c.id, name = c.class_number }) });
                }
            });

            app.MapPut("/api/lectures/teacher/classes", async (HttpRequest r) =>
            {
                JsonNode b = await Body(r);
                lock (s.Gate)
                {
                    UserRec u = Auth(s, r);
                    if (u == null) return Unauthorized();
                    var ids = (b["classes"] as JsonArray ?? new JsonArray()).Select(Int).ToList();
                    if (ids.Any(id => s.SchoolOf(u)?.classes.All(c => c.id != id) ?? true))
                        return Ok(new { message = "The selected classes are invalid." }, 422);
                    u.classes = ids;
                    return Ok(s.LoginBody(r.Headers.Authorization.ToString().Substring(7).Trim(), u));
                }
            });

            app.MapPost("/api/lectures/start", async (HttpRequest r) =>
            {
                JsonNode b = await Body(r);
                lock (s.Gate)
                {
                    UserRec u = Auth(s, r);
                    if (u == null) return Unauthorized();
                    int classId = Int(b["class_id"]);
                    string title = (string)b["title"];
                    if (s.Class(classId) == null) return Ok(new { message = "Unknown class" }, 422);
                    LectureRec ongoing = s.Lectures.FirstOrDefault(l => l.class_id == classId && l.status == "ongoing");
                    if (ongoing != null && ongoing.user_id != u.id)
                        return Ok(new
                        {
                            error = "other_teacher_ongoing",
                            ongoing_lecture = new
                            {
                                ongoing.id, ongoing.title, start_date = ongoing.start.ToString("yyyy-MM-ddTHH:mm:ssZ"), ongoing.user_id,
                                school_id = s.SchoolOfClass(classId)?.id, class_id = classId,
                            },
                        }, 409);
                    if (ongoing != null) return Ok(new { message = "Lecture already ongoing", lecture = s.LectureBody(ongoing) });
                    // A similar lecture: same class and title, stopped within the last minute.
                    LectureRec similar = s.Lectures.LastOrDefault(l => l.class_id == classId && l.title == title && DateTime.UtcNow - l.end < TimeSpan.FromMinutes(1));
                    if (similar != null)
                        return Ok(new { error = "duplicate_lecture_detected", time_remaining = $"{60 - (int)(DateTime.UtcNow - similar.end.Value).TotalSeconds} seconds" }, 409);
                    var lecture = new LectureRec
                    {
                        id = s.NextId(), user_id = u.id, class_id = classId, title = title,
                        start = DateTime.UtcNow, updated = DateTime.UtcNow,
                    };
                    s.Lectures.Add(lecture);
                    return Ok(new { message = "Lecture started", lecture = s.LectureBody(lecture) }, 201);
                }
            });

            app.MapPost("/api/lectures/stop", async (HttpRequest r) =>
            {
                JsonNode b = await Body(r);
                lock (s.Gate)
                {
                    if (Auth(s, r) == null) return Unauthorized();
                    int classId = Int(b["class_id"]), userId = Int(b["user_id"]);
                    LectureRec l = s.Lectures.FirstOrDefault(x => x.class_id == classId && x.user_id == userId && x.status == "ongoing");
                    if (l == null) return Ok(new { message = "No ongoing lecture found" }, 404);
                    if (!string.IsNullOrEmpty((string)b["description"])) l.description = (string)b["description"];
                    l.status = "completed";
                    l.end = l.updated = DateTime.UtcNow;
                    return Ok(new { message = "Lecture stopped", lecture = s.LectureBody(l) });
                }
            });

            app.MapPut("/api/lectures/{id:int}/description", async (int id, HttpRequest r) =>
            {
                JsonNode b = await Body(r);
                lock (s.Gate)
                {
                    UserRec u = Auth(s, r);
                    if (u == null) return Unauthorized();
                    LectureRec l = s.Lectures.FirstOrDefault(x => x.id == id && x.user_id == u.id);
                    if (l == null) return Ok(new { message = "Lecture not found" }, 404);
                    l.description = (string)b["description"] ?? "";
                    l.updated = DateTime.UtcNow;
                    return Ok(new { message = "Description updated", lecture = s.LectureBody(l) });
                }
            });

            app.MapPost("/api/broadcast/to-class", async (HttpRequest r) =>
            {
                JsonNode b = await Body(r);
                UserRec u;
                int classId = Int(b["class_id"]);
                lock (s.Gate)
                {
                    u = Auth(s, r);
                    if (u == null) return Unauthorized();
                    if (!s.Lectures.Any(l => l.class_id == classId && l.status == "ongoing"))
                        return Ok(new { message = "No ongoing lecture found" }, 404);
                }
                string message = (string)b["message"] ?? "";
                // The [FINAL] tag is taken off before broadcasting; [INTERIM] is kept for the client.
                if (message.StartsWith("[FINAL]")) message = message.Substring("[FINAL]".Length);
                int sent = await pusher.Broadcast(classId, message, u.id);
                return Ok(new { message = "Broadcast sent", recipients = sent });
            });

            app.MapGet("/api/active-class", (HttpRequest r) =>
            {
                lock (s.Gate)
                {
                    if (Auth(s, r) == null) return Unauthorized();
                    bool has = s.ActiveClass.TryGetValue(r.Query["socket_id"].ToString(), out int c);
                    return Ok(new { success = true, active_class_id = has ? c : (int?)null });
                }
            });

            app.MapPost("/api/active-class", async (HttpRequest r) =>
            {
                JsonNode b = await Body(r);
                lock (s.Gate)
                {
                    if (Auth(s, r) == null) return Unauthorized();
                    string socket = (string)b["socket_id"];
                    if (string.IsNullOrEmpty(socket) || s.Class(Int(b["class_id"])) == null) return Ok(new { success = false }, 422);
                    s.ActiveClass[socket] = Int(b["class_id"]);
                    return Ok(new { success = true, active_class_id = s.ActiveClass[socket] });
                }
            });

            app.MapDelete("/api/active-class", (HttpRequest r) =>
            {
                lock (s.Gate)
                {
                    if (Auth(s, r) == null) return Unauthorized();
                    bool removed = s.ActiveClass.Remove(r.Query["socket_id"].ToString());
                    return removed ? Ok(new { success = true }) : Ok(new { success = false, message = "No active class" }, 404);
                }
            });
        }

        static IResult Lectures(Store s, HttpRequest r, bool teacher)
        {
            lock (s.Gate)
            {
                UserRec u = Auth(s, r);
                if (u == null) return Unauthorized();
                var classes = s.ClassesOf(u).Select(c => c.id).ToHashSet();
                var mine = s.Lectures.Where(l => teacher ? l.user_id == u.id : classes.Contains(l.class_id)).OrderByDescending(l => l.start).ToList();
                var ongoing = mine.Where(l => l.status == "ongoing").Select(s.LectureBody).ToList();
                var completed = mine.Where(l => l.status == "completed").Select(s.LectureBody).ToList();
                return Ok(new
                {
                    ongoing_lectures = ongoing,
                    completed_lectures = completed,
                    total_ongoing = ongoing.Count,
                    total_completed = completed.Count,
                    assigned_classes = s.ClassesOf(u).Select(c => c.class_number),
                });
            }
        }
    }
}
