// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Behaviour,
// MonoBehaviour): not the engine. Messages are found by reflection, Instantiate copies serialized
// fields, and Destroy is deferred to the end of the frame run by EngineLoop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object lifecycle in plain C#. A GameObject keeps its components in a list
    /// that starts with its Transform. Activation changes send Awake, OnEnable and OnDisable
    /// through a cached reflection lookup. EngineLoop.Step drives Start, Update, coroutines and the
    /// deferred destroys, in that order. Instantiate first builds the copied hierarchy, then copies
    /// serialized fields with references into the source remapped, and only then activates the
    /// copy.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public Type m_Type0;
    }

    public class Object
    {
        private static int s_nextId;
        private readonly int m_id = ++s_nextId;
        private string m_name = string.Empty;
        internal bool m_destroyed;

        public virtual string name { get => m_name; set => m_name = value; }
        public int GetInstanceID() => m_id;

        public static implicit operator bool(Object o) => !(o is null) && !o.m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static GameObject Instantiate(GameObject original) => Instantiation.Clone(original, null, null, null);

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) =>
            Instantiation.Clone(original, null, position, rotation);

        /// <summary>Every caller keeps the local transform, so instantiateInWorldSpace is always false here.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace) =>
            Instantiation.Clone(original, parent, null, null);

        public static void Destroy(Object obj)
        {
            if (obj) EngineLoop.PendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            switch (obj)
            {
                case GameObject gameObject: gameObject.DestroyTree(); break;
                case Component component: component.DestroyComponent(); break;
                default: obj.m_destroyed = true; break;
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.All.Where(go => go.activeInHierarchy).SelectMany(go => go.Components).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool m_activeSelf = true;
        private bool m_wasActive;

        public GameObject(string name) : this(name, true) { }

        internal GameObject(string name, bool awake)
        {
            this.name = name;
            m_wasActive = awake;
            Components.Add(new Transform { Owner = this });
            All.Add(this);
        }

        public Transform transform => (Transform)Components[0];
        public int layer { get; set; }
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            m_activeSelf = value;
            UpdateActivation();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(require.m_Type0) is null) AddComponent(require.m_Type0);
            var component = (Component)Activator.CreateInstance(type, true);
            component.Owner = this;
            Components.Add(component);
            if (activeInHierarchy && component is MonoBehaviour behaviour) behaviour.Activate();
            return component;
        }

        public Component GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.CollectInChildren<T>(includeInactive);

        internal void UpdateActivation()
        {
            bool active = activeInHierarchy;
            if (active != m_wasActive)
            {
                m_wasActive = active;
                foreach (MonoBehaviour behaviour in Components.OfType<MonoBehaviour>().ToArray())
                {
                    if (active) behaviour.Activate();
                    else behaviour.Deactivate();
                }
            }
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.UpdateActivation();
        }

        internal void DestroyTree()
        {
            Transform own = transform;
            foreach (Transform child in own.Children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component component in Components.ToArray().Reverse()) component.DestroyComponent(true);
            own.parent?.Children.Remove(own);
            All.Remove(this);
            m_destroyed = true;
        }
    }

    public class Component : Object
    {
        internal GameObject Owner;

        public GameObject gameObject => Owner;
        public Transform transform => Owner.transform;
        public override string name { get => Owner.name; set => Owner.name = value; }
        public T GetComponent<T>() => Owner.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.CollectInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.FindInParent<T>();

        internal void DestroyComponent(bool withObject = false)
        {
            if (m_destroyed || (this is Transform && !withObject)) return;
            if (this is MonoBehaviour behaviour) behaviour.Deactivate(true);
            Owner.Components.Remove(this);
            m_destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour behaviour && gameObject.activeInHierarchy)
                {
                    if (value) behaviour.Activate();
                    else behaviour.Deactivate();
                }
            }
        }
    }

    public class Coroutine
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;
        internal int ResumeFrame;
        internal double ResumeTime;

        /// <summary>Runs the routine to its next yield; false once it has ended.</summary>
        internal bool Advance()
        {
            if (!Routine.MoveNext()) return false;
            ResumeFrame = Time.frameCount + 1;
            // Any yielded value other than WaitForSeconds, including a Coroutine or a nested
            // IEnumerator, only waits until the next frame, whereas Unity waits for a yielded
            // coroutine to finish.
            ResumeTime = Routine.Current is WaitForSeconds wait ? Time.Now + wait.m_Seconds : 0;
            return true;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private bool m_awoken;
        private bool m_enableCalled;
        internal bool m_started;

        /// <summary>
        /// The routine runs to its first yield even on an inactive object and is then dropped at
        /// the next Step, whereas Unity refuses to start a coroutine on an inactive GameObject.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { Owner = this, Routine = routine };
            if (coroutine.Advance()) EngineLoop.Coroutines.Add(coroutine);
            return coroutine;
        }

        internal void Activate()
        {
            if (!m_awoken)
            {
                m_awoken = true;
                SendMessage("Awake");
            }
            if (enabled && !m_enableCalled && this && gameObject.activeInHierarchy)
            {
                m_enableCalled = true;
                SendMessage("OnEnable");
            }
        }

        internal void Deactivate(bool destroy = false)
        {
            if (m_enableCalled)
            {
                m_enableCalled = false;
                SendMessage("OnDisable");
            }
            if (destroy && m_awoken) SendMessage("OnDestroy");
        }

        internal bool IsRunning => this && m_awoken && enabled && gameObject.activeInHierarchy;

        internal void SendMessage(string message)
        {
            Type type = GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            // An exception thrown in a message propagates out of the caller, such as Step or
            // AddComponent, where Unity logs it and carries on. The return value is dropped, so an
            // IEnumerator Start never runs its body, where Unity runs it as a coroutine.
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException exception) { throw exception.InnerException; }
        }
    }

    /// <summary>Instantiate's copy: the hierarchy, then each component's serialized fields.</summary>
    internal static class Instantiation
    {
        private static readonly object NotCopied = new object();

        internal static GameObject Clone(GameObject source, Transform parent, Vector3? position, Quaternion? rotation)
        {
            var map = new Dictionary<object, object>();
            GameObject copy = CloneTree(source, map);
            foreach (var pair in map.ToArray())
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, map);
            copy.name = source.name + "(Clone)";
            copy.transform.SetParentRaw(parent);
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            copy.UpdateActivation();
            return copy;
        }

        private static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name, false) { layer = source.layer };
            if (!source.activeSelf) copy.SetActive(false);
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component component in source.Components.Skip(1))
            {
                var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                clone.Owner = copy;
                copy.Components.Add(clone);
                map[component] = clone;
            }
            foreach (Transform child in source.transform.Children)
                CloneTree(child.gameObject, map).transform.SetParentRaw(copy.transform);
            return copy;
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (Type type = from.GetType(); type != null && type != typeof(object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly || !(field.IsPublic || field.IsDefined(typeof(SerializeField), false)) ||
                        field.IsDefined(typeof(NonSerializedAttribute), false) || !IsSerializable(field.FieldType))
                        continue;
                    object value = CopyValue(field.GetValue(from), map);
                    if (value != NotCopied) field.SetValue(to, value);
                }
            }
        }

        /// <summary>
        /// Accepts nested arrays or lists and any struct, where Unity's serializer skips nested
        /// collections and custom structs that lack [Serializable].
        /// </summary>
        private static bool IsSerializable(Type type)
        {
            if (type.IsArray) return IsSerializable(type.GetElementType());
            if (type.IsGenericType) return type.GetGenericTypeDefinition() == typeof(List<>) &&
                IsSerializable(type.GetGenericArguments()[0]);
            if (typeof(Delegate).IsAssignableFrom(type)) return false;
            return type.IsValueType || type == typeof(string) || typeof(Object).IsAssignableFrom(type) ||
                (type.IsDefined(typeof(SerializableAttribute), false) && type.Assembly != typeof(object).Assembly);
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object reference: return map.TryGetValue(reference, out object mapped) ? mapped : reference;
                case string _: return value;
                case Array array:
                    Array arrayCopy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) arrayCopy.SetValue(CopyValue(array.GetValue(i), map), i);
                    return arrayCopy;
                case IList list:
                    var listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) listCopy.Add(CopyValue(item, map));
                    return listCopy;
            }
            // Structs are returned as they are, so Object references inside them still point into
            // the source hierarchy, whereas Unity remaps those as well.
            if (value.GetType().IsValueType) return value;
            object copy = Activator.CreateInstance(value.GetType(), true);
            CopyFields(value, copy, map);
            return copy;
        }
    }

    /// <summary>The host's engine loop: frames, coroutines and deferred destruction.</summary>
    public static class EngineLoop
    {
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();

        public static void Step(float deltaTime)
        {
            Time.Advance(deltaTime);
            MonoBehaviour[] running = GameObject.All.ToArray().Where(go => go.activeInHierarchy)
                .SelectMany(go => go.Components.OfType<MonoBehaviour>()).ToArray();
            foreach (MonoBehaviour behaviour in running)
            {
                if (behaviour.m_started || !behaviour.IsRunning) continue;
                behaviour.m_started = true;
                behaviour.SendMessage("Start");
            }
            foreach (MonoBehaviour behaviour in running)
                if (behaviour.IsRunning) behaviour.SendMessage("Update");
            foreach (Coroutine coroutine in Coroutines.ToArray())
            {
                if (!coroutine.Owner || !coroutine.Owner.gameObject.activeInHierarchy) Coroutines.Remove(coroutine);
                else if (Time.frameCount >= coroutine.ResumeFrame && Time.Now >= coroutine.ResumeTime &&
                    !coroutine.Advance()) Coroutines.Remove(coroutine);
            }
            foreach (Object obj in PendingDestroy.ToArray()) Object.DestroyImmediate(obj);
            PendingDestroy.Clear();
        }

        public static void Run(float seconds, float deltaTime = 0.02f)
        {
            for (float elapsed = 0f; elapsed < seconds - 0.0001f; elapsed += deltaTime) Step(deltaTime);
        }

        /// <summary>Destroys every object, so the next world starts empty; time goes on.</summary>
        public static void Reset()
        {
            foreach (GameObject gameObject in GameObject.All.Where(go => go.transform.parent is null).ToArray())
                Object.DestroyImmediate(gameObject);
            Coroutines.Clear();
            PendingDestroy.Clear();
        }
    }

    public static class Time
    {
        internal static double Now;
        public static float time => (float)Now;
        public static float deltaTime { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float delta)
        {
            frameCount++;
            deltaTime = delta;
            Now += delta;
        }
    }

    public static class Random
    {
        private static readonly System.Random s_random = new System.Random();

        public static float value => (float)s_random.NextDouble();
        /// <summary>
        /// Never returns maxInclusive, since NextDouble stays below 1, while Unity's Range and
        /// value can return the upper end.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + value * (maxInclusive - minInclusive);
    }
}
