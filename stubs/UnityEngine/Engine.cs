/*
 * Stand-in for the Unity engine: the player loop, the engine's part of running the scripts. Awake
 * runs when a component is added or copied; each frame runs Start once before a component's first
 * Update, then Update on the components of active objects, then the coroutines, then the Destroy
 * calls and a scene load asked for in the frame. Messages are called by name, private ones too, and
 * an exception thrown by one is logged while the frame goes on, as in Unity.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Keeps every GameObject in objects and drives them from Frame. The frame measures time, then
    /// sends Start, then Update, then steps the coroutines, then runs the queued destroys, and last
    /// builds any requested scene after removing all objects. The scene's builder is whatever
    /// AddScene registered under its name.
    /// </summary>
    public static class Engine
    {
        class Routine
        {
            public MonoBehaviour owner;
            public IEnumerator steps;
            public double resumeAt;
        }

        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        static readonly List<Routine> routines = new List<Routine>();
        static readonly List<Object> doomed = new List<Object>();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static string sceneToLoad;
        static double frameStart;

        // The player names each scene it can build; SceneManager.LoadScene builds it by that name.
        public static void AddScene(string name, Action build)
        {
            scenes[name] = build;
        }

        internal static void LoadScene(string name)
        {
            sceneToLoad = name;
        }

        public static void Frame()
        {
            double now = clock.Elapsed.TotalSeconds;
            Time.deltaTime = (float)(now - frameStart);
            Time.unscaledTime = (float)now;
            frameStart = now;

            foreach (Component component in LiveComponents().Where(c => !c.started))
            {
                component.started = true;
                Send(component, "Start");
            }
            foreach (Component component in LiveComponents().Where(c => c.started))
            {
                Send(component, "Update");
            }
            foreach (Routine routine in routines.ToArray())
            {
                if (routine.owner.destroyed || !routine.owner.gameObject.activeInHierarchy)
                {
                    routines.Remove(routine);
                }
                else if (now >= routine.resumeAt)
                {
                    Step(routine);
                }
            }

            while (doomed.Count > 0)
            {
                Object obj = doomed[0];
                doomed.RemoveAt(0);
                Remove(obj);
            }
            if (sceneToLoad != null)
            {
                Action build = scenes[sceneToLoad];
                sceneToLoad = null;
                objects.ToList().ForEach(Remove);
                build();
            }

            if (Application.targetFrameRate > 0)
            {
                double wait = frameStart + 1.0 / Application.targetFrameRate - clock.Elapsed.TotalSeconds;
                if (wait > 0)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(wait));
                }
            }
        }

        // OnApplicationQuit on every component, then OnDestroy on every component.
        public static void Quit()
        {
            foreach (Component component in objects.SelectMany(o => o.components).ToList())
            {
                Send(component, "OnApplicationQuit");
            }
            objects.ToList().ForEach(Remove);
        }

        internal static IEnumerable<Component> LiveComponents()
        {
            return objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components).Where(c => !c.destroyed).ToList();
        }

        internal static Component AddComponent(GameObject owner, Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.owner = owner;
            owner.components.Add(component);
            // Awake is sent at once even when the owner is inactive, unlike Unity, which holds it
            // until the object first becomes active.
            Send(component, "Awake");
            return component;
        }

        internal static void StartCoroutine(MonoBehaviour owner, IEnumerator steps)
        {
            Routine routine = new Routine { owner = owner, steps = steps };
            routines.Add(routine);
            Step(routine);
        }

        // Runs a coroutine to its next yield: WaitForSeconds holds it for its time, anything else
        // until the next frame.
        static void Step(Routine routine)
        {
            try
            {
                if (routine.steps.MoveNext())
                {
                    // Any other yield, a nested IEnumerator or Coroutine too, resumes next frame
                    // here, unlike Unity, which waits for the nested routine to finish.
                    WaitForSeconds wait = routine.steps.Current as WaitForSeconds;
                    routine.resumeAt = clock.Elapsed.TotalSeconds + (wait == null ? 0 : wait.seconds);
                    return;
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
            routines.Remove(routine);
        }

        internal static void Destroy(Object obj)
        {
            if (!ReferenceEquals(obj, null))
            {
                doomed.Add(obj);
            }
        }

        static void Remove(Object obj)
        {
            if (obj.destroyed)
            {
                return;
            }
            if (obj is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform)
                {
                    Remove(child.owner);
                }
                gameObject.components.ToList().ForEach(Remove);
                gameObject.transform.SetParent(null);
                objects.Remove(gameObject);
                gameObject.transform.destroyed = true;
            }
            else
            {
                Component component = (Component)obj;
                Send(component, "OnDestroy");
                component.owner.components.Remove(component);
            }
            obj.destroyed = true;
        }

        // A copy of a GameObject with all its children and components, or of a component's whole
        // GameObject; references inside the copy point at the copies.
        internal static T Instantiate<T>(T original) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).owner;
            Dictionary<Object, Object> copies = new Dictionary<Object, Object>();
            Copy(source, source.name + "(Clone)", copies);
            List<Component> added = new List<Component>();
            foreach (KeyValuePair<Object, Object> pair in copies)
            {
                if (pair.Key is Component component && !(component is Transform))
                {
                    CopyFields(component, (Component)pair.Value, copies);
                    added.Add((Component)pair.Value);
                }
            }
            added.ForEach(c => Send(c, "Awake"));
            return (T)copies[original];
        }

        static GameObject Copy(GameObject source, string name, Dictionary<Object, Object> copies)
        {
            GameObject copy = new GameObject(name) { active = source.active };
            copies[source] = copy;
            copies[source.transform] = copy.transform;
            foreach (Component component in source.components)
            {
                Component twin = (Component)Activator.CreateInstance(component.GetType(), true);
                twin.owner = copy;
                copy.components.Add(twin);
                copies[component] = twin;
            }
            foreach (Transform child in source.transform)
            {
                Copy(child.owner, child.owner.name, copies).transform.SetParent(copy.transform);
            }
            return copy;
        }

        static void CopyFields(Component source, Component copy, Dictionary<Object, Object> copies)
        {
            for (Type type = source.GetType(); type != typeof(Component); type = type.BaseType)
            {
                // Every instance field is copied, private and unserializable ones too, and
                // reference values are shared with the source. Unity copies only serialized fields
                // and leaves the rest as the new instance's initializers set them.
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(source);
                    if (value is Object obj && copies.TryGetValue(obj, out Object twin))
                    {
                        value = twin;
                    }
                    else if (value is Events.UnityEventBase)
                    {
                        // Listeners added at run time are not copied, as in Unity.
                        value = Activator.CreateInstance(value.GetType());
                    }
                    field.SetValue(copy, value);
                }
            }
        }

        static void Send(Component component, string message)
        {
            for (Type type = component.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    try
                    {
                        method.Invoke(component, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        Debug.LogError(e.InnerException);
                    }
                    return;
                }
            }
        }
    }
}
