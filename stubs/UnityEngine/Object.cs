// Stand-in for the Unity engine (no registry serves it): objects, the scene tree, components and
// the player loop that sends their messages, with Unity's semantics where the plug-in relies on them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine;

/// <summary>
/// Scene objects and the frame loop that drives them. Every GameObject starts as a root in
/// Engine.roots, with its Transform as the first entry of its component list. Reparenting moves a
/// Transform between the roots and a parent's children, and wakes or disables the subtree when its
/// active state flips. Engine.Frame swaps in the keys pressed since the last frame. It then calls
/// Start, Update and LateUpdate by reflection on the behaviours that were awake and enabled when
/// the frame began, in execution order. Instantiate clones the whole component tree before copying
/// any fields, so references into the tree can be pointed at the copies.
/// </summary>
public class Object
{
    static int nextId;
    readonly int id = ++nextId;
    internal bool destroyed;
    string objectName = "";

    public virtual string name { get => objectName; set => objectName = value; }
    public int GetInstanceID() => id;
    public override string ToString() => name;
    public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
    public override int GetHashCode() => id;

    /// <summary>A destroyed or missing object is false, and equal to null.</summary>
    public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
    public static bool operator ==(Object a, Object b) => (!a && !b) || (a && b && ReferenceEquals(a, b));
    public static bool operator !=(Object a, Object b) => !(a == b);

    /// <summary>
    /// This Destroy takes effect at once, unlike Unity, which delays destruction until the end of
    /// the current frame. Code that runs right after the call here already sees the object as false
    /// and equal to null.
    /// </summary>
    public static void Destroy(Object o)
    {
        if (!o) return;
        if (o is GameObject go) go.DestroyTree();
        else if (o is Component c) c.DestroyComponent();
        else o.destroyed = true;
    }

    /// <summary>Every live component of the type.</summary>
    public static T[] FindObjectsOfType<T>() where T : Object => Engine.roots.ToArray().SelectMany(r => r.GetComponentsInChildren<T>()).ToArray();

    /// <summary>
    /// Copies a tree as Unity does: public and [SerializeField] fields are copied, references into
    /// the copied tree point at their copies, everything else starts fresh, then Awake runs.
    /// </summary>
    public static T Instantiate<T>(T original, Transform parent = null) where T : Object
    {
        GameObject source = original is Component c ? c.gameObject : (GameObject)(Object)original;
        var map = new Dictionary<Object, Object>();
        var pairs = new List<(Component, Component)>();
        GameObject copy = CloneTree(source, map, pairs);
        copy.name = source.name + "(Clone)";
        foreach (var (from, to) in pairs) CopyFields(from, to, map);
        copy.transform.SetParent(parent, false);
        if (copy.activeInHierarchy) Engine.Activate(copy);
        return (T)map[original];
    }

    internal static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
    {
        var copy = new GameObject(source.name) { activeSelf = source.activeSelf };
        map[source] = copy;
        map[source.transform] = copy.transform;
        pairs.Add((source.transform, copy.transform));
        foreach (Component c in source.components.Skip(1))
        {
            var n = (Component)Activator.CreateInstance(c.GetType(), true);
            copy.Attach(n);
            map[c] = n;
            pairs.Add((c, n));
        }
        foreach (Transform child in source.transform)
            CloneTree(child.gameObject, map, pairs).transform.SetParent(copy.transform, false);
        return copy;
    }

    static void CopyFields(object from, object to, Dictionary<Object, Object> map)
    {
        for (Type t = from.GetType(); t != typeof(Component) && t != typeof(object); t = t.BaseType)
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField))))
                    f.SetValue(to, Remap(f.GetValue(from), map));
    }

    /// <summary>Arrays and structs are copied element by element; other classes are shared.</summary>
    static object Remap(object value, Dictionary<Object, Object> map)
    {
        switch (value)
        {
            case null: return null;
            case Object o: return map.TryGetValue(o, out Object m) ? m : o;
            case Array a:
                var array = (Array)a.Clone();
                for (int i = 0; i < a.Length; i++) array.SetValue(Remap(a.GetValue(i), map), i);
                return array;
        }
        Type type = value.GetType();
        // A class instance that is not an Object is returned as is, so the copy shares it with the
        // original. Unity instead gives the copy its own instance of a serializable class, and
        // leaves a non-serializable field as the constructor set it.
        if (!type.IsValueType || type.IsPrimitive || type.IsEnum) return value;
        object copy = RuntimeHelpers.GetObjectValue(value);
        foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            f.SetValue(copy, Remap(f.GetValue(copy), map));
        return copy;
    }
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    public Transform transform { get; }
    public bool activeSelf { get; internal set; } = true;

    public GameObject(string name = "New Game Object")
    {
        this.name = name;
        transform = new Transform();
        Attach(transform);
        Engine.roots.Add(transform);
    }

    public bool activeInHierarchy => !destroyed && activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

    internal void Attach(Component c)
    {
        c.host = this;
        components.Add(c);
    }

    public void SetActive(bool value)
    {
        bool was = activeInHierarchy;
        activeSelf = value;
        if (!was && activeInHierarchy) Engine.Activate(this);
        if (was && !activeInHierarchy) Engine.Deactivate(this);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        var c = (Component)Activator.CreateInstance(type, true);
        Attach(c);
        if (activeInHierarchy) Engine.Wake(c);
        return c;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        void Walk(GameObject go)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform) Walk(child.gameObject);
        }
        Walk(this);
        return found.ToArray();
    }

    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (Transform t = transform; t; t = t.parent)
            if ((includeInactive || t.gameObject.activeInHierarchy) && t.gameObject.GetComponent<T>() is T found) return found;
        return default;
    }

    internal void DestroyTree()
    {
        foreach (Transform child in transform) child.gameObject.DestroyTree();
        if (activeInHierarchy) Engine.Deactivate(this);
        foreach (Component c in components.ToArray()) c.DestroyComponent();
        transform.Detach();
        destroyed = true;
    }
}

public class Component : Object
{
    internal GameObject host;
    internal bool awoken, started;

    public GameObject gameObject => host;
    public Transform transform => host.transform;
    public override string name { get => host.name; set => host.name = value; }

    public T GetComponent<T>() => host.GetComponent<T>();
    public bool TryGetComponent<T>(out T component) => host.TryGetComponent(out component);
    public T GetComponentInChildren<T>(bool includeInactive = false) => host.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => host.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => host.GetComponentInParent<T>(includeInactive);

    internal void DestroyComponent()
    {
        if (destroyed) return;
        if (this is Behaviour b && b.enabled && host.activeInHierarchy) Engine.Send(this, "OnDisable");
        if (awoken) Engine.Send(this, "OnDestroy");
        if (this is not Transform) host.components.Remove(this);
        destroyed = true;
    }
}

public class Behaviour : Component
{
    [SerializeField] bool m_Enabled = true;

    public bool enabled
    {
        get => m_Enabled;
        set
        {
            if (m_Enabled == value) return;
            m_Enabled = value;
            if (awoken && gameObject.activeInHierarchy) Engine.Send(this, value ? "OnEnable" : "OnDisable");
        }
    }
}

public class MonoBehaviour : Behaviour { }

public class Transform : Component, IEnumerable
{
    Transform parentTransform;
    readonly List<Transform> children = new();
    public Vector3 localPosition;
    public Quaternion localRotation = Quaternion.identity;
    public Vector3 localScale = Vector3.one;

    public Transform parent => parentTransform;
    public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

    public void SetParent(Transform newParent, bool worldPositionStays = true)
    {
        bool was = gameObject.activeInHierarchy;
        Vector3 world = position;
        Detach();
        parentTransform = newParent;
        (newParent ? newParent.children : Engine.roots).Add(this);
        if (worldPositionStays) position = world;
        if (!was && gameObject.activeInHierarchy) Engine.Activate(gameObject);
        if (was && !gameObject.activeInHierarchy) Engine.Deactivate(gameObject);
    }

    internal void Detach() => (parentTransform is null ? Engine.roots : parentTransform.children).Remove(this);

    /// <summary>A path of child names ("a/b"), inactive children included.</summary>
    public Transform Find(string path)
    {
        Transform t = this;
        foreach (string part in path.Split('/'))
            if ((t = t.children.FirstOrDefault(c => c.name == part)) == null) return null;
        return t;
    }

    public Vector3 position
    {
        get => parent ? parent.TransformPoint(localPosition) : localPosition;
        set => localPosition = parent ? parent.InverseTransformPoint(value) : value;
    }

    public Quaternion rotation => parent ? parent.rotation * localRotation : localRotation;
    public Vector3 lossyScale => parent ? Vector3.Scale(parent.lossyScale, localScale) : localScale;
    public Vector3 right => rotation * Vector3.right;

    public Vector3 TransformPoint(Vector3 p)
    {
        Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, p);
        return parent ? parent.TransformPoint(local) : local;
    }

    public Vector3 InverseTransformPoint(Vector3 p)
    {
        Vector3 v = Quaternion.Inverse(localRotation) * ((parent ? parent.InverseTransformPoint(p) : p) - localPosition);
        return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
    }

    public bool IsChildOf(Transform other)
    {
        for (Transform t = this; t; t = t.parent)
            if (t == other) return true;
        return false;
    }

    /// <summary>Only Space.Self is stood in: the turn is applied in local space.</summary>
    public void Rotate(float x, float y, float z, Space relativeTo = Space.Self) => localRotation *= Quaternion.Euler(x, y, z);
}

public enum Space { World, Self }

[AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }

[AttributeUsage(AttributeTargets.Class)]
public class DefaultExecutionOrder : Attribute
{
    public int order;
    public DefaultExecutionOrder(int order) => this.order = order;
}

public static class Time
{
    public static float time { get; internal set; }
    public static float unscaledTime { get; internal set; }
    public static float deltaTime { get; internal set; }
}

public static class Input
{
    internal static HashSet<KeyCode> next = new(), down = new();
    public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    /// <summary>
    /// GetKey reads the same one-frame set as GetKeyDown, so a key counts as held only in the frame
    /// after PressKey. This is unlike Unity, where GetKey stays true for every frame the key is
    /// held down.
    /// </summary>
    public static bool GetKey(KeyCode key) => down.Contains(key);
}

public enum KeyCode
{
    None = 0, Return = 13, Escape = 27, Space = 32,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt
}

/// <summary>
/// The host's side of the engine: the scene's roots, and the player loop that sends each live
/// behaviour its messages by name.
/// </summary>
public static class Engine
{
    internal static readonly List<Transform> roots = new();
    static readonly Dictionary<(Type, string), MethodInfo> messages = new();
    static readonly Dictionary<Type, int> orders = new();

    /// <summary>Holds a key down for the next frame.</summary>
    public static void PressKey(KeyCode key) => Input.next.Add(key);

    /// <summary>Advances Time by one frame, then runs Start, Update and LateUpdate.</summary>
    public static void Frame(float deltaTime = 1f / 60f)
    {
        Time.deltaTime = deltaTime;
        Time.time += deltaTime;
        Time.unscaledTime += deltaTime;
        (Input.down, Input.next) = (Input.next, new HashSet<KeyCode>());
        List<Behaviour> live = Live();
        foreach (Behaviour b in live)
            if (!b.started && Running(b))
            {
                b.started = true;
                Send(b, "Start");
            }
        foreach (Behaviour b in live) if (Running(b)) Send(b, "Update");
        foreach (Behaviour b in live) if (Running(b)) Send(b, "LateUpdate");
        Input.down.Clear();
    }

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++) Frame();
    }

    static bool Running(Behaviour b) => b && b.enabled && b.gameObject.activeInHierarchy;

    /// <summary>Every live, enabled behaviour, in [DefaultExecutionOrder] order.</summary>
    static List<Behaviour> Live()
    {
        return Object.FindObjectsOfType<Behaviour>().Where(b => b.enabled && b.awoken).OrderBy(b => Order(b.GetType())).ToList();
    }

    static int Order(Type type)
    {
        if (!orders.TryGetValue(type, out int order)) orders[type] = order = type.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
        return order;
    }

    internal static void Wake(Component c)
    {
        if (!c.awoken)
        {
            c.awoken = true;
            Send(c, "Awake");
        }
        if (c is Behaviour b && b.enabled && !b.destroyed) Send(c, "OnEnable");
    }

    internal static void Activate(GameObject go)
    {
        foreach (Component c in go.GetComponentsInChildren<Component>()) Wake(c);
    }

    internal static void Deactivate(GameObject go)
    {
        foreach (Behaviour b in go.GetComponentsInChildren<Behaviour>(true))
            if (b.awoken && b.enabled) Send(b, "OnDisable");
    }

    /// <summary>Calls a message by name, as Unity does; an exception is logged and the loop goes on.</summary>
    internal static void Send(Component c, string message)
    {
        Type type = c.GetType();
        if (!messages.TryGetValue((type, message), out MethodInfo method))
        {
            for (Type t = type; method == null && t != null; t = t.BaseType)
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            messages[(type, message)] = method;
        }
        try { method?.Invoke(c, null); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
    }
}

public static class Debug
{
    public static void LogException(Exception e) => Console.Error.WriteLine(e);
}
