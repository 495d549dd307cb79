// Plain stand-in for the Unity engine: the objects, components and transform maths that the
// plug-in and its host program call, and no more. Nothing is drawn and nothing runs a frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        // Unity objects test false when null.
        public static implicit operator bool(Object obj) => !ReferenceEquals(obj, null);

        // Removes a component from its GameObject; its OnDestroy runs.
        public static void Destroy(Object obj)
        {
            // Destruction happens at once in this stub, and only a Component can be passed, since
            // a GameObject fails this cast; Unity defers destruction to the end of the frame and
            // also destroys whole GameObjects.
            var component = (Component)obj;
            component.gameObject.Components.Remove(component);
            // The removed component keeps its reference and still tests true in this stub, whereas
            // in Unity a destroyed object compares equal to null.
            component.SendMessage("OnDestroy");
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public int layer;
        public string tag = "Untagged";
        public bool activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform => (Transform)Components[0];

        public T GetComponent<T>() where T : Component =>
            (T)Components.Find(c => c is T);

        // Adds the component and runs its Awake, as the engine does.
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            Components.Add(component);
            component.SendMessage("Awake");
            return component;
        }

        // This object's and its children's components, depth first.
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found) where T : Component
        {
            if (!includeInactive && !go.activeSelf) return;
            foreach (var c in go.Components)
                if (c is T t) found.Add(t);
            foreach (var child in go.transform.Children)
                Collect(child.gameObject, includeInactive, found);
        }

        public void SetActive(bool value) => activeSelf = value;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public bool CompareTag(string tag) => gameObject.tag == tag;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        // Calls a message method such as Awake or OnDestroy, private or not, when the class has one.
        internal void SendMessage(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, null);
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);

        // worldPositionStays keeps the world position; otherwise the local values are kept.
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            var world = TransformPoint(new Vector3());
            _parent?.Children.Remove(this);
            _parent = parent;
            parent?.Children.Add(this);
            // Only the position is carried over in this stub; Unity, with worldPositionStays, also
            // keeps the world rotation and scale.
            if (worldPositionStays)
                localPosition = parent == null ? world : parent.InverseTransformPoint(world);
        }

        // Local point to world space: scale, rotate, move, then the same for each parent.
        public Vector3 TransformPoint(Vector3 point)
        {
            var p = localRotation * new Vector3(point.x * localScale.x, point.y * localScale.y, point.z * localScale.z)
                    + localPosition;
            return _parent == null ? p : _parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            if (_parent != null) point = _parent.InverseTransformPoint(point);
            var p = Quaternion.Inverse(localRotation) * (point - localPosition);
            return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        // Degrees about z, then x, then y, as the engine applies them.
        public static Quaternion Euler(float x, float y, float z) =>
            Axis(0f, 1f, 0f, y) * Axis(1f, 0f, 0f, x) * Axis(0f, 0f, 1f, z);

        private static Quaternion Axis(float ax, float ay, float az, float degrees)
        {
            double half = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        // Rotates the point: q * (v, 0) * q^-1.
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var r = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public class BoxCollider : Component
    {
        public Vector3 center;
        public Vector3 size = new Vector3(1f, 1f, 1f);
        public bool isTrigger;
    }

    public class Sprite : Object { }

    public static class LayerMask
    {
        private static readonly string[] Layers =
            { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "piece" };

        // -1 for a name that is no layer.
        public static int NameToLayer(string layerName) => Array.IndexOf(Layers, layerName);
    }
}
