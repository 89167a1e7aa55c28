/*
 * Stand-in for the Unity engine: the UI components, events and scene loading that src/ and the
 * player call. Nothing is drawn; the player shows texts on the console and clicks buttons by name.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text = "";
    }

    public class Image : MonoBehaviour
    {
    }

    public class Button : MonoBehaviour
    {
        public bool interactable = true;
        public UnityEvent onClick = new UnityEvent();
    }

    public class Dropdown : MonoBehaviour
    {
        public List<string> options = new List<string>();
        public bool interactable = true;
        public UnityEvent<int> onValueChanged = new UnityEvent<int>();
        private int selected;

        // Kept within the options, as in Unity.
        public int value
        {
            get { return selected; }
            set { selected = Math.Max(0, Math.Min(value, options.Count - 1)); }
        }

        public void ClearOptions()
        {
            options.Clear();
            selected = 0;
        }

        public void AddOptions(List<string> labels)
        {
            options.AddRange(labels);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public abstract class UnityEventBase
    {
        protected readonly List<Delegate> listeners = new List<Delegate>();

        public void RemoveAllListeners()
        {
            listeners.Clear();
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call)
        {
            listeners.Add(call);
        }

        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToArray())
            {
                call();
            }
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        // The current scene's objects are replaced at the end of the frame.
        public static void LoadScene(string sceneName)
        {
            Engine.LoadScene(sceneName);
        }
    }
}

namespace UnityEngine.EventSystems
{
    // src/ only names this namespace in using lines.
    public class EventSystem : MonoBehaviour
    {
    }
}
