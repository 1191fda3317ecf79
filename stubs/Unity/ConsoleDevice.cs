// Stand-in for the screen, mouse and keyboard: the engine cannot draw or take clicks here, so
// one command a line (from standard input or a test) acts as a user would. '#' starts a comment.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class ConsoleDevice
    {
        static float resumeAt;

        internal static void Reset() => resumeAt = 0f;

        /// <summary>Reads standard input on a background thread into the engine's command queue.</summary>
        public static void Attach(System.IO.TextReader input)
        {
            var t = new System.Threading.Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null) Engine.commands.Enqueue(line);
                Engine.commands.Enqueue("quit");
            }) { IsBackground = true };
            t.Start();
        }

        internal static void Poll()
        {
            if (Time.time < resumeAt) return;
            if (Engine.commands.TryDequeue(out string line)) Execute(line);
        }

        /// <summary>Runs one command now; returns what it printed.</summary>
        public static string Execute(string line)
        {
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line.Substring(0, hash);
            line = line.Trim();
            if (line.Length == 0) return "";
            string[] parts = line.Split(' ', 2);
            string cmd = parts[0], rest = parts.Length > 1 ? parts[1].Trim() : "";
            string output = "";
            try
            {
                switch (cmd)
                {
                    case "click": Click(Need(rest)); break;
                    case "type":
                        {
                            string[] a = rest.Split(' ', 2);
                            GameObject go = Need(a[0]);
                            string text = a.Length > 1 ? a[1] : "";
                            if (go.GetComponent<InputField>() is InputField f && f != null) f.text = text;
                            else if (go.GetComponent<TMP_InputField>() is TMP_InputField t && t != null) t.text = text;
                            else throw new ArgumentException(a[0] + " is not an input field");
                            break;
                        }
                    case "choose":
                        {
                            string[] a = rest.Split(' ');
                            GameObject go = Need(a[0]);
                            int index = int.Parse(a[1], CultureInfo.InvariantCulture);
                            if (go.GetComponent<Dropdown>() is Dropdown d && d != null) d.value = index;
                            else if (go.GetComponent<TMP_Dropdown>() is TMP_Dropdown t && t != null) t.value = index;
                            else throw new ArgumentException(a[0] + " is not a dropdown");
                            break;
                        }
                    case "select":
                        {
                            string[] a = rest.Split(' ');
                            TMP_InputField f = Need(a[0]).GetComponent<TMP_InputField>();
                            f.selectionAnchorPosition = int.Parse(a[1]);
                            f.selectionFocusPosition = int.Parse(a[2]);
                            break;
                        }
                    case "key": Input.Press(rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(k => Enum.Parse<KeyCode>(k, true))); break;
                    case "say": Microsoft.CognitiveServices.Speech.SpeechRecognizer.Say(rest); break;
                    case "mics": Microphone.Set(rest); break;
                    case "focus": Engine.Broadcast("OnApplicationFocus", rest == "on"); break;
                    case "pause": Engine.Broadcast("OnApplicationPause", rest == "on"); break;
                    case "wait": resumeAt = Time.time + float.Parse(rest, CultureInfo.InvariantCulture); break;
                    case "show": output = rest.Length > 0 ? Show(Need(rest)) : Show(); break;
                    case "quit": Engine.Quit(); break;
                    default: output = "unknown command: " + cmd; break;
                }
            }
            catch (Exception e) { output = "error: " + e.Message; }
            if (output.Length > 0) Console.WriteLine(output);
            return output;
        }

        /// <summary>NAME is the first active object of that name; NAME@N the Nth, counting from 1.</summary>
        static GameObject Need(string name)
        {
            int at = name.LastIndexOf('@');
            GameObject go = at < 0 ? GameObject.Find(name) : Engine.AllObjects()
                .Where(g => g.activeInHierarchy && g.name == name.Substring(0, at))
                .ElementAtOrDefault(int.Parse(name.Substring(at + 1), CultureInfo.InvariantCulture) - 1);
            return go ?? throw new ArgumentException("no active object named " + name);
        }

        static void Click(GameObject go)
        {
            // Unlike a click through Unity's event system, the click goes only to a click handler
            // on this very object, never up to the nearest parent that takes clicks, and no
            // pointer down, up, enter or exit events are sent.
            var handler = go.GetComponent<IPointerClickHandler>();
            if (handler == null) throw new ArgumentException(go.name + " takes no clicks");
            if (go.GetComponent<Selectable>() is Selectable s && s != null && s.interactable) s.Select();
            handler.OnPointerClick(new PointerEventData(EventSystem.current) { position = Input.mousePosition });
        }

        /// <summary>An object and its active children, each with its text, text colour and size, and an image's colour and sprite.</summary>
        static string Show(GameObject root)
        {
            var sb = new StringBuilder();
            static string Colour(Graphic g) => "#" + ColorUtility.ToHtmlStringRGB(g.color) + (g.color.a < 1f ? $" alpha {g.color.a:0.##}" : "") + (g.enabled ? "" : " (hidden)");
            void Walk(GameObject go, int depth)
            {
                sb.Append(' ', depth * 2).Append(go.name).Append(':');
                foreach (Component c in go.components)
                {
                    if (c is Text t) sb.Append($" \"{t.text.Replace("\n", "\\n")}\" {Colour(t)} size {t.fontSize}");
                    else if (c is TMP_Text m) sb.Append($" \"{m.text.Replace("\n", "\\n")}\" {Colour(m)} size {m.fontSize}");
                    else if (c is Image i) sb.Append($" image {Colour(i)} sprite {(i.sprite != null ? i.sprite.name : "none")}");
                }
                sb.AppendLine();
                foreach (Transform child in go.transform) if (child.gameObject.activeSelf) Walk(child.gameObject, depth + 1);
            }
            Walk(root, 0);
            return sb.ToString().TrimEnd();
        }

        /// <summary>Every active object that shows text: name, text, whether selected; then the clipboard.</summary>
        public static string Show()
        {
            var sb = new StringBuilder();
            GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            var inputTexts = new HashSet<Object>();
            foreach (GameObject go in Engine.AllObjects())
                foreach (TMP_InputField f in go.components.OfType<TMP_InputField>()) if (f.textComponent != null) inputTexts.Add(f.textComponent);
            foreach (GameObject go in Engine.AllObjects())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.components)
                {
                    string text = c switch
                    {
                        Text t when t.enabled => t.text,
                        TMP_Text t when t.enabled && !inputTexts.Contains(t) => t.text,
                        InputField f => f.shownText,
                        TMP_InputField f => f.text,
                        _ => null,
                    };
                    if (text == null) continue;
                    sb.Append(go.name).Append(": ").Append(text.Replace("\n", "\\n"));
                    if (go == selected) sb.Append("  [selected]");
                    sb.AppendLine();
                }
            }
            sb.Append("clipboard: ").Append(GUIUtility.systemCopyBuffer);
            return sb.ToString();
        }
    }
}
