// Stand-in for the screen, mouse and keyboard of the machine the player runs on (no display here):
// between frames it reads typed commands, one a line, and writes what the screen would show.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine.SceneManagement;

namespace UnityEngine.Host
{
    public static partial class Device
    {
        /// <summary>The commands beside frames, screen and quit; each part of the stand-in adds its own.</summary>
        static readonly Dictionary<string, Func<string, string>> s_Commands = new Dictionary<string, Func<string, string>>();

        static Device()
        {
            AddPointerCommands(s_Commands);
            AddKeyCommands(s_Commands);
        }

        /// <summary>click, type, submit, select, drag, scroll, file (UGUI and the native file dialog).</summary>
        static partial void AddPointerCommands(Dictionary<string, Func<string, string>> commands);

        /// <summary>key (the Input System's keyboard).</summary>
        static partial void AddKeyCommands(Dictionary<string, Func<string, string>> commands);

        /// <summary>Reads commands until quit or the end of input, which quits as the window's close does.</summary>
        public static void Run(TextReader input, TextWriter output)
        {
            string line;
            while (!Player.HasQuit && (line = input.ReadLine()) != null)
            {
                if (line.Trim().Length == 0)
                    continue;
                output.Write(Execute(line));
                output.Flush();
            }

            if (!Player.HasQuit)
                Player.Quit();
        }

        /// <summary>Runs one command and returns what it prints.</summary>
        public static string Execute(string line)
        {
            string[] parts = line.Trim().Split(' ', 2);
            string arg = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0])
            {
                case "frames":
                    Player.Frames(int.TryParse(arg, out int n) ? n : 1);
                    return "";
                case "screen":
                    return Screen();
                case "quit":
                    Player.Quit();
                    return Player.HasQuit ? "" : "quit refused\n";
                default:
                    return s_Commands.TryGetValue(parts[0], out Func<string, string> command)
                        ? command(arg)
                        : $"unknown command: {parts[0]}\n";
            }
        }

        /// <summary>The active scene's name, then the active UI: each object under a canvas, with what its components show.</summary>
        public static string Screen()
        {
            var sb = new StringBuilder();
            sb.Append("scene ").Append(SceneManager.GetActiveScene().name).Append('\n');
            foreach (GameObject root in SceneManager.AllRoots())
                Describe(root, NameOf(root.transform), false, sb);
            return sb.ToString();
        }

        static void Describe(GameObject go, string path, bool ui, StringBuilder sb)
        {
            if (!go.activeInHierarchy)
                return;
            ui |= go.GetComponent<Canvas>() != null;
            if (!ui)
            {
                foreach (Transform child in go.transform)
                    Describe(child.gameObject, path + "/" + NameOf(child), false, sb);
                return;
            }

            string shown = string.Join(" ", go.GetComponentsList().Select(c => c.DeviceText).Where(t => !string.IsNullOrEmpty(t)));
            sb.Append(path).Append(shown.Length > 0 ? " " + shown : "").Append('\n');
            foreach (Transform child in go.transform)
                Describe(child.gameObject, path + "/" + NameOf(child), true, sb);
        }

        /// <summary>
        /// The name the device shows and finds an active object by: its name, with `#N` added for the
        /// Nth active sibling of that name from the second on (`Dialog Button(Clone)#2`).
        /// </summary>
        static string NameOf(Transform t)
        {
            IEnumerable<Transform> siblings = t.parent != null
                ? t.parent.Cast<Transform>()
                : SceneManager.AllRoots().Select(r => r.transform);
            int index = siblings.Where(s => s.gameObject.activeInHierarchy && s.name == t.name).ToList().IndexOf(t) + 1;
            return index > 1 ? t.name + "#" + index : t.name;
        }

        /// <summary>The path of the object's names as <see cref="Screen"/> shows it.</summary>
        public static string PathOf(GameObject go) =>
            go.transform.parent == null ? NameOf(go.transform) : PathOf(go.transform.parent.gameObject) + "/" + NameOf(go.transform);

        /// <summary>Finds an active object by name or by a path of names; a name without `#N` is the first of its siblings.</summary>
        public static GameObject Find(string path) =>
            SceneManager.AllRoots().SelectMany(r => r.GetComponentsInChildren<Transform>())
                .FirstOrDefault(t => t.HasPath(path, NameOf))?.gameObject;
    }
}
