// Part of the plain stand-in for the Unity engine, not Unity: objects, components, transforms.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private string objectName;

        public virtual string name { get => objectName; set => objectName = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Host.Instantiate(original, parent);
        public static void Destroy(Object obj) { if (obj) Host.destroyQueue.Add(obj); }

        public static T FindObjectOfType<T>() where T : Object =>
            Host.components.OfType<T>().FirstOrDefault(c => c is Component k && !k.destroyed && k.go.InScene && k.go.activeInHierarchy);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true, template;

        public GameObject(string name, params Type[] components) : this(typeof(Transform), name)
        {
            Host.roots.Add(transform);
            foreach (Type t in components) AddComponent(t);
        }

        internal GameObject(Type transformType, string name)
        {
            this.name = name;
            var t = (Transform)Activator.CreateInstance(transformType, true);
            t.go = this;
            components.Add(t);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parentT == null || transform.parentT.go.activeInHierarchy);

        internal bool InScene
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parentT) if (t.go.template) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            Host.Refresh(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>A Transform type replaces the object's transform (RectTransform for UI), as in Unity.</summary>
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                Transform old = transform;
                if (old.GetType() == type) return old;
                var t = (Transform)Activator.CreateInstance(type, true);
                t.go = this;
                t.parentT = old.parentT;
                t.children.AddRange(old.children);
                foreach (Transform c in t.children) c.parentT = t;
                t.localPosition = old.localPosition;
                t.localEulerAngles = old.localEulerAngles;
                List<Transform> siblings = old.Siblings;
                siblings[siblings.IndexOf(old)] = t;
                components[0] = t;
                old.destroyed = true;
                return t;
            }
            var c2 = (Component)Activator.CreateInstance(type, true);
            c2.go = this;
            components.Add(c2);
            Host.components.Add(c2);
            Host.Refresh(this);
            return c2;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>This object always, then depth first the children active in hierarchy (all with includeInactive).</summary>
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            // This object is checked even when it is inactive, whereas Unity, with includeInactive
            // false, finds nothing on an inactive object, including the one it is called on.
            T found = GetComponent<T>();
            if (found != null) return found;
            foreach (Transform child in transform.children)
            {
                if (!includeInactive && !child.go.activeInHierarchy) continue;
                found = child.go.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, live, started;

        public Coroutine StartCoroutine(IEnumerator routine) => Host.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var so = (T)Activator.CreateInstance(typeof(T), true);
            Host.Call(so, "Awake");
            Host.Call(so, "OnEnable");
            return so;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();

        [field: SerializeField] public Vector3 localPosition { get; set; }
        [field: SerializeField] public Vector3 localEulerAngles { get; set; }

        internal List<Transform> Siblings => parentT?.children ?? Host.roots;

        public Transform parent { get => parentT; set => SetParent(value); }

        /// <summary>
        /// worldPositionStays is ignored: localPosition and localEulerAngles keep their values,
        /// whereas Unity with true changes them so the world position and rotation stay the same.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            Siblings.Remove(this);
            parentT = parent;
            Siblings.Add(this);
            Host.Refresh(go);
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        /// <summary>A child by name, or a path of names separated by '/'.</summary>
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.children.Find(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public void SetSiblingIndex(int index)
        {
            List<Transform> siblings = Siblings;
            siblings.Remove(this);
            siblings.Insert(Math.Clamp(index, 0, siblings.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        /// <summary>Adds the angles to localEulerAngles (exact for turns about one axis), kept in [0, 360).</summary>
        public void Rotate(Vector3 eulers)
        {
            Vector3 a = localEulerAngles;
            static float Wrap(float v) => ((v % 360f) + 360f) % 360f;
            localEulerAngles = new Vector3(Wrap(a.x + eulers.x), Wrap(a.y + eulers.y), Wrap(a.z + eulers.z));
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    /// <summary>
    /// Pivot at the centre; rect is sizeDelta plus, for stretched anchors, the share of the
    /// parent's rect; offsetMin/offsetMax follow Unity's definitions from anchoredPosition and sizeDelta.
    /// </summary>
    public class RectTransform : Transform
    {
        [field: SerializeField] public Vector2 sizeDelta { get; set; }
        [field: SerializeField] public Vector2 anchoredPosition { get; set; }
        [field: SerializeField] public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        [field: SerializeField] public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        public Rect rect
        {
            get
            {
                Rect p = parentT is RectTransform r ? r.rect : default;
                float w = p.width * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float h = p.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-w / 2, -h / 2, w, h);
            }
        }

        public Vector2 offsetMin
        {
            get => new Vector2(anchoredPosition.x - sizeDelta.x / 2, anchoredPosition.y - sizeDelta.y / 2);
            set => SetOffsets(value, offsetMax);
        }

        public Vector2 offsetMax
        {
            get => new Vector2(anchoredPosition.x + sizeDelta.x / 2, anchoredPosition.y + sizeDelta.y / 2);
            set => SetOffsets(offsetMin, value);
        }

        private void SetOffsets(Vector2 min, Vector2 max)
        {
            sizeDelta = new Vector2(max.x - min.x, max.y - min.y);
            anchoredPosition = new Vector2((min.x + max.x) / 2, (min.y + max.y) / 2);
        }

        /// <summary>
        /// Empty here, since rect is worked out on each read from the parent chain, whereas Unity
        /// recalculates the cached rectangle data of this transform now.
        /// </summary>
        public void ForceUpdateRectTransforms()
        {
        }
    }
}
