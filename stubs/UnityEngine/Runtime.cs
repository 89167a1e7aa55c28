/*
 * Stand-in for the Unity engine: logging, preferences, application, screen and time settings, and
 * the IMGUI types that src/ names. There is no renderer and no IMGUI pass here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    // Console.Out is synchronized, so worker threads may log too.
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("Warning: " + message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("Error: " + message);
        }
    }

    // Kept in PlayerPrefs.txt in the program's folder, so values survive a restart.
    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;

        static string FilePath
        {
            get { return Path.Combine(Path.GetDirectoryName(Application.dataPath), "PlayerPrefs.txt"); }
        }

        static Dictionary<string, string> Values
        {
            get
            {
                if (values == null)
                {
                    values = new Dictionary<string, string>();
                    if (File.Exists(FilePath))
                    {
                        foreach (string[] pair in File.ReadAllLines(FilePath).Select(l => l.Split('=')))
                        {
                            values[Uri.UnescapeDataString(pair[0])] = Uri.UnescapeDataString(pair[1]);
                        }
                    }
                }
                return values;
            }
        }

        public static bool HasKey(string key)
        {
            return Values.ContainsKey(key);
        }

        public static string GetString(string key)
        {
            return Values.TryGetValue(key, out string value) ? value : "";
        }

        public static void SetString(string key, string value)
        {
            Values[key] = value;
        }

        public static void Save()
        {
            File.WriteAllLines(FilePath, Values.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
        }
    }

    public static class Application
    {
        public static int targetFrameRate = -1;

        // As in a standalone player, the data folder lies in the program's folder.
        public static string dataPath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data"); }
        }
    }

    public static class Screen
    {
        public static int sleepTimeout;
        public static bool fullScreen;
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
    }

    // Set by the player loop at the start of each frame.
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class HideInInspector : Attribute
    {
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
    }

    public class GUIStyle
    {
    }

    public class GUIContent
    {
        public string text;
        public Texture image;

        public GUIContent(string text)
        {
            this.text = text;
        }

        public GUIContent(string text, Texture image)
        {
            this.text = text;
            this.image = image;
        }
    }

    // Nothing is drawn here, so no button is ever clicked.
    public static class GUILayout
    {
        public static bool Button(GUIContent content)
        {
            return false;
        }

        public static bool Button(GUIContent content, GUIStyle style)
        {
            return false;
        }

        public static void Label(GUIContent content)
        {
        }

        public static void Label(GUIContent content, GUIStyle style)
        {
        }
    }
}
