/*
 * Stand-in for the Unity engine (UnityEngine.dll), written from what src/ and the player call; it is
 * not Unity. This file holds the scene's objects: GameObjects, their components and transforms.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public static T Instantiate<T>(T original) where T : Object
        {
            return Engine.Instantiate(original);
        }

        // Takes effect at the end of the frame, as in Unity.
        public static void Destroy(Object obj)
        {
            Engine.Destroy(obj);
        }

        // The components of type T on the active objects of the scene.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Engine.LiveComponents().OfType<T>().ToArray();
        }

        // As in Unity, a destroyed Object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aIsNull = ReferenceEquals(a, null) || a.destroyed;
            bool bIsNull = ReferenceEquals(b, null) || b.destroyed;
            return aIsNull || bIsNull ? aIsNull && bIsNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is Object o && this == o;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        internal bool started;

        public GameObject gameObject { get { return owner; } }
        public Transform transform { get { return owner.transform; } }

        public T GetComponentInChildren<T>() where T : Component
        {
            return (T)GetComponentInChildren(typeof(T));
        }

        public Component GetComponentInChildren(Type type)
        {
            return owner.GetComponentInChildren(type);
        }
    }

    public class MonoBehaviour : Component
    {
        public void StartCoroutine(IEnumerator routine)
        {
            Engine.StartCoroutine(this, routine);
        }
    }

    public sealed class GameObject : Object
    {
        public string name;
        public readonly Transform transform;
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { owner = this };
            Engine.objects.Add(this);
        }

        public bool activeSelf { get { return active; } }

        internal bool activeInHierarchy
        {
            get { return active && (transform.parent == null || transform.parent.owner.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            // This stub only sets the flag, while Unity also calls OnEnable or OnDisable on the
            // object's behaviours.
            active = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)Engine.AddComponent(this, typeof(T));
        }

        // Depth first: this object's components, then each child's.
        public Component GetComponentInChildren(Type type)
        {
            // Unlike Unity, which returns a component only from an active GameObject unless it is
            // told to include inactive ones, this stub searches inactive objects too and skips
            // only destroyed components.
            Component found = components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);
            foreach (Transform child in transform)
            {
                found = found ?? child.owner.GetComponentInChildren(type);
            }
            return found;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform parent { get; private set; }

        public Transform root { get { return parent == null ? this : parent.root; } }

        public void SetParent(Transform newParent)
        {
            SetParent(newParent, true);
        }

        // There is no layout here, so worldPositionStays changes nothing.
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        public IEnumerator GetEnumerator()
        {
            return children.ToArray().GetEnumerator();
        }
    }

    public class RectTransform : Transform
    {
    }
}
