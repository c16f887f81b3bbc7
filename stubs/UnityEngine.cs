// Stand-in for the Unity engine (UnityEngine): objects, the GameObject/Component/Transform hierarchy,
// the MonoBehaviour lifecycle, and a small driver (Frames) that the host calls to run frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name = "";
        internal bool m_destroyed;

        public static implicit operator bool(Object obj)
        {
            return !ReferenceEquals(obj, null) && !obj.m_destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is Object o ? this == o : other == null && !this;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return name + " (" + GetType().Name + ")";
        }

        /// <summary>
        /// Destroyed at the end of the current frame, as Unity does.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj) Frames.s_toDestroy.Add(obj);
        }

        /// <summary>
        /// Only MonoBehaviours that have been awoken are searched, including disabled ones and ones
        /// on inactive objects. Unity also finds other object types and by default skips objects on
        /// inactive GameObjects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Frames.s_behaviours.OfType<T>().Where(b => b).ToArray();
        }

        /// <summary>
        /// Does nothing here, since SceneManager.LoadScene in these stubs destroys no objects.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>
        /// The copy keeps the original's world position and rotation, while Unity's overload with
        /// only a parent keeps the position relative to that parent. A Component passed as original
        /// fails here, while Unity clones its GameObject and returns the matching component.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject go = original as GameObject;
            return Instantiate(original, go.transform.position, go.transform.rotation, parent);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return GameObject.Clone(original as GameObject, position, rotation, parent) as T;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only Awake runs on activation. OnEnable and OnDisable, which Unity calls on every
        /// change, are never called in this stub.
        /// </summary>
        public void SetActive(bool value)
        {
            m_active = value;
            Frames.AwakeHierarchy(this);
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            component.name = name;
            m_components.Add(component);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            Attach(component);
            if (activeInHierarchy) Frames.Awake(component);
            return component;
        }

        public T GetComponent<T>()
        {
            return (T)(object)GetComponent(typeof(T));
        }

        public Component GetComponent(Type type)
        {
            return m_components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public Component[] GetComponents(Type type)
        {
            return m_components.Where(c => c && type.IsInstanceOfType(c)).ToArray();
        }

        /// <summary>
        /// Components on inactive descendants count here, unlike Unity's parameterless overload,
        /// which skips them.
        /// </summary>
        public T GetComponentInChildren<T>()
        {
            return GetComponentsInChildren<T>().FirstOrDefault();
        }

        /// <summary>
        /// Components on inactive descendants are included here, while Unity's parameterless
        /// overload leaves them out.
        /// </summary>
        public T[] GetComponentsInChildren<T>()
        {
            return Hierarchy().SelectMany(go => go.GetComponents(typeof(T))).Cast<T>().ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (t.gameObject.TryGetComponent(out T component)) return component;
            }
            return default;
        }

        internal IEnumerable<GameObject> Hierarchy()
        {
            yield return this;
            foreach (Transform child in transform.m_children.ToList())
            {
                foreach (GameObject go in child.gameObject.Hierarchy()) yield return go;
            }
        }

        /// <summary>
        /// Copies the hierarchy and its components. Public fields are copied, with references to
        /// objects inside the original pointing at their copies; other fields keep the values a new
        /// component starts with, as Unity's serialization does.
        /// </summary>
        internal static GameObject Clone(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject root = CloneObjects(original, map);
            root.name = original.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component source && !(source is Transform))
                {
                    CopyFields(source, pair.Value, map);
                }
            }
            root.transform.position = position;
            root.transform.rotation = rotation;
            root.transform.SetParent(parent, true);
            Frames.AwakeHierarchy(root);
            return root;
        }

        private static GameObject CloneObjects(GameObject original, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(original.name);
            copy.m_active = original.m_active;
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.rotation = original.transform.rotation;
            copy.transform.localScale = original.transform.localScale;
            map[original] = copy;
            map[original.transform] = copy.transform;
            foreach (Component component in original.m_components)
            {
                if (component is Transform || !component) continue;
                Component clone = (Component)Activator.CreateInstance(component.GetType());
                copy.Attach(clone);
                map[component] = clone;
            }
            foreach (Transform child in original.transform.m_children)
            {
                CloneObjects(child.gameObject, map).transform.m_parent = copy.transform;
                copy.transform.m_children.Add(((GameObject)map[child.gameObject]).transform);
            }
            return copy;
        }

        private static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo field in source.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (field.IsInitOnly) continue;
                field.SetValue(target, CopyValue(field.GetValue(source), map));
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                case string _:
                case Delegate _:
                    return value is Delegate ? null : value;
                case Object obj:
                    return map.TryGetValue(obj, out Object mapped) ? mapped : obj;
                case Array array:
                    Array newArray = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) newArray.SetValue(CopyValue(array.GetValue(i), map), i);
                    return newArray;
                case IDictionary dict:
                    IDictionary newDict = (IDictionary)Activator.CreateInstance(value.GetType());
                    foreach (DictionaryEntry entry in dict) newDict[entry.Key] = CopyValue(entry.Value, map);
                    return newDict;
                case IList list:
                    IList newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) newList.Add(CopyValue(item, map));
                    return newList;
            }
            Type type = value.GetType();
            if (type.IsValueType || type.GetConstructor(Type.EmptyTypes) == null) return value;
            object copy = Activator.CreateInstance(type);
            CopyFields(value, copy, map);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;
        internal bool m_started;

        public void Invoke(string methodName, float time)
        {
            Frames.s_timers.Add((Time.time + time, this, () => Frames.Call(this, methodName)));
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { m_owner = this, m_routine = routine };
            Frames.Step(coroutine);
            return coroutine;
        }
    }

    public class Coroutine
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_routine;
    }

    public class WaitForSeconds
    {
        internal readonly float m_seconds;

        public WaitForSeconds(float seconds)
        {
            m_seconds = seconds;
        }
    }

    /// <summary>
    /// Positions and rotations are kept in world space; only the scale is local.
    /// </summary>
    public class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        /// <summary>
        /// Because each transform stores its world position, moving a parent does not move its
        /// children here, unlike Unity.
        /// </summary>
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Vector3 localPosition
        {
            get => m_parent == null ? position : position - m_parent.position;
            set => position = m_parent == null ? value : m_parent.position + value;
        }

        public Transform parent
        {
            get => m_parent;
            set => SetParent(value);
        }

        public int childCount => m_children.Count;

        public void SetParent(Transform newParent)
        {
            SetParent(newParent, true);
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 local = localPosition;
            m_parent?.m_children.Remove(this);
            m_parent = newParent;
            newParent?.m_children.Add(this);
            if (!worldPositionStays) localPosition = local;
            Frames.AwakeHierarchy(gameObject);
        }

        public Transform GetChild(int index)
        {
            return m_children[index];
        }

        /// <summary>
        /// Only direct children are matched, by exact name. Unity's Find also accepts a
        /// slash-separated path to a deeper child.
        /// </summary>
        public Transform Find(string childName)
        {
            return m_children.FirstOrDefault(c => c.gameObject.name == childName);
        }
    }

    /// <summary>
    /// The engine's player loop: the host calls Run to advance time frame by frame.
    /// </summary>
    public static class Frames
    {
        public const float FrameTime = 1f / 60f;
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> s_toDestroy = new List<Object>();
        internal static readonly List<(float time, MonoBehaviour owner, Action action)> s_timers = new List<(float, MonoBehaviour, Action)>();
        private static readonly List<(float time, Coroutine coroutine)> s_waiting = new List<(float, Coroutine)>();

        public static void Run(float seconds)
        {
            for (float t = 0; t < seconds; t += FrameTime)
            {
                Frame();
            }
        }

        /// <summary>
        /// Only Start and Update are called. FixedUpdate, LateUpdate and OnDestroy, which Unity
        /// also calls, never run here.
        /// </summary>
        private static void Frame()
        {
            Time.deltaTime = FrameTime;
            Time.time += FrameTime;
            foreach (MonoBehaviour behaviour in s_behaviours.ToList())
            {
                if (!Runs(behaviour)) continue;
                if (!behaviour.m_started)
                {
                    behaviour.m_started = true;
                    Call(behaviour, "Start");
                }
                if (Runs(behaviour)) Call(behaviour, "Update");
            }
            foreach (var timer in s_timers.Where(t => t.time <= Time.time).ToList())
            {
                s_timers.Remove(timer);
                if (timer.owner) timer.action();
            }
            foreach (var wait in s_waiting.Where(w => w.time <= Time.time).ToList())
            {
                s_waiting.Remove(wait);
                Step(wait.coroutine);
            }
            DestroyPending();
        }

        private static void DestroyPending()
        {
            foreach (Object obj in s_toDestroy.ToList())
            {
                if (obj is GameObject go)
                {
                    go.transform.m_parent?.m_children.Remove(go.transform);
                    foreach (GameObject child in go.Hierarchy().ToList())
                    {
                        child.m_destroyed = true;
                        child.m_components.ForEach(c => c.m_destroyed = true);
                    }
                }
                else if (obj is Component component)
                {
                    component.m_destroyed = true;
                    component.gameObject.m_components.Remove(component);
                }
                else
                {
                    obj.m_destroyed = true;
                }
            }
            s_toDestroy.Clear();
            s_behaviours.RemoveAll(b => !b);
        }

        private static bool Runs(MonoBehaviour behaviour)
        {
            return behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy;
        }

        internal static void Step(Coroutine coroutine)
        {
            if (!coroutine.m_owner || !coroutine.m_owner.gameObject.activeInHierarchy) return;
            if (!coroutine.m_routine.MoveNext()) return;
            // A yielded Coroutine is treated like any other value and is not waited on. Unity
            // resumes the outer routine only once the yielded coroutine has finished.
            float wait = coroutine.m_routine.Current is WaitForSeconds w ? w.m_seconds : 0f;
            s_waiting.Add((Time.time + wait, coroutine));
        }

        internal static void Awake(Component component)
        {
            if (component is MonoBehaviour behaviour && !behaviour.m_awoken)
            {
                behaviour.m_awoken = true;
                s_behaviours.Add(behaviour);
                Call(behaviour, "Awake");
            }
        }

        internal static void AwakeHierarchy(GameObject go)
        {
            foreach (GameObject child in go.Hierarchy().ToList())
            {
                if (!child.activeInHierarchy) continue;
                foreach (Component component in child.m_components.ToList()) Awake(component);
            }
        }

        internal static void Call(MonoBehaviour behaviour, string method)
        {
            for (Type type = behaviour.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (info != null)
                {
                    info.Invoke(behaviour, null);
                    return;
                }
            }
        }
    }

    public static class Time
    {
        public static float time;
        public static float deltaTime;
    }

    public static class Random
    {
        private static readonly System.Random s_random = new System.Random();

        public static int Range(int min, int max)
        {
            return s_random.Next(min, max);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            return new T();
        }
    }

    public enum ForceMode { Force }

    public enum RigidbodyConstraints { FreezeAll = 126 }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public RigidbodyConstraints constraints;
        public Vector3 velocity;

        /// <summary>
        /// A force pushes the body for one frame.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            // The mode is not read, velocity is never applied to the position, and no gravity
            // acts, so a body here does not move as it would in Unity.
            velocity += force * (Frames.FrameTime / mass);
        }
    }

    public class Material : Object
    {
        public Color color = Color.white;
        private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();

        public Material(string name)
        {
            this.name = name;
        }

        public Material(Material source)
        {
            name = source.name + " (Instance)";
            color = source.color;
            m_floats = new Dictionary<string, float>(source.m_floats);
            m_colors = new Dictionary<string, Color>(source.m_colors);
        }

        public float GetFloat(string property) => m_floats.TryGetValue(property, out float value) ? value : 0f;
        public void SetFloat(string property, float value) => m_floats[property] = value;
        public Color GetColor(string property) => m_colors.TryGetValue(property, out Color value) ? value : default;
        public void SetColor(string property, Color value) => m_colors[property] = value;
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials = new Material[0];
        private bool m_instanced;

        /// <summary>
        /// The first access copies the shared material, so only this renderer is changed.
        /// </summary>
        public Material material
        {
            get
            {
                if (!m_instanced && sharedMaterials.Length > 0)
                {
                    sharedMaterials = new[] { new Material(sharedMaterials[0]) }.Concat(sharedMaterials.Skip(1)).ToArray();
                    m_instanced = true;
                }
                return sharedMaterials.FirstOrDefault();
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class Animator : Behaviour
    {
        public float speed = 1f;
        public string m_state = "";

        public void CrossFade(string stateName, float transitionDuration)
        {
            m_state = stateName;
        }

        /// <summary>
        /// The trigger name becomes the state at once. In Unity a trigger is a parameter that the
        /// controller's transitions may respond to.
        /// </summary>
        public void SetTrigger(string trigger)
        {
            m_state = trigger;
        }
    }

    public class Texture2D : Object
    {
    }

    public class Sprite : Object
    {
    }
}
