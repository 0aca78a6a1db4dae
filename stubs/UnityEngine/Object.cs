// Stand-in for UnityEngine's object model (Object, GameObject, Component, Transform, Behaviour,
// Resources): the members Vitals and the host call. As in Unity, a destroyed object compares
// equal to null. Scale is not inherited down the hierarchy.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum HideFlags { None = 0, HideAndDontSave = 61 }

public class Object
{
    /// <summary>Every live object, in creation order.</summary>
    internal static readonly List<Object> Live = new();
    private static int _ids;
    private readonly int _id = ++_ids;
    private bool _alive = true;
    private string _name = "";

    public Object() { Live.Add(this); }
    public virtual string name { get => _name; set => _name = value; }
    public HideFlags hideFlags { get; set; }
    public int GetInstanceID() => _id;

    /// <summary>
    /// Destroy takes effect at once in this stub, along with the object's children and components.
    /// Unity instead destroys the object after the current frame's update.
    /// </summary>
    public static void Destroy(Object o)
    {
        if (o == null) return;
        o._alive = false;
        Live.Remove(o);
        if (o is GameObject g)
        {
            foreach (Transform c in g.transform.Children.ToArray()) Destroy(c.gameObject);
            g.transform.SetParent(null, false);
            foreach (Component c in g.Components) { c._alive = false; Live.Remove(c); }
        }
        else if (o is Component c) c.gameObject.Components.Remove(c);
    }

    public static T[] FindObjectsOfType<T>() where T : Object =>
        Live.OfType<T>().Where(o => o is not Component c || c.gameObject.activeInHierarchy).ToArray();

    public static bool operator ==(Object a, Object b)
    {
        bool an = a is null || !a._alive, bn = b is null || !b._alive;
        return an || bn ? an && bn : ReferenceEquals(a, b);
    }
    public static bool operator !=(Object a, Object b) => !(a == b);
}

public static class Resources
{
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
}

public sealed class GameObject : Object
{
    internal readonly List<Component> Components = new();
    private bool _active = true;

    public GameObject(string name)
    {
        this.name = name;
        transform = AddComponent<Transform>();
    }
    public Transform transform { get; }
    public bool activeSelf => _active;
    public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    public void SetActive(bool value) => _active = value;

    public T AddComponent<T>() where T : Component, new()
    {
        var c = new T { gameObject = this };
        Components.Add(c);
        return c;
    }
    public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
    public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>();
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }

    private IEnumerable<Component> Below() =>
        transform.gameObject.Components.Concat(transform.Children.SelectMany(c => c.Below()));

    /// <summary>
    /// This search and the GetComponentInChildren ones below look at inactive objects too. Unity's
    /// default versions skip components on inactive GameObjects.
    /// </summary>
    public T GetComponentInParent<T>()
    {
        for (Transform t = transform; t != null; t = t.parent)
            foreach (T c in t.gameObject.Components.OfType<T>()) return c;
        return default;
    }
    public T GetComponentInChildren<T>() => Below().OfType<T>().FirstOrDefault();
    public Component GetComponentInChildren(Il2CppSystem.Type type) =>
        Below().FirstOrDefault(c => type.Managed.IsInstanceOfType(c));
    public Component[] GetComponentsInChildren(Il2CppSystem.Type type, bool includeInactive) =>
        Below().Where(c => type.Managed.IsInstanceOfType(c) && (includeInactive || c.gameObject.activeInHierarchy)).ToArray();
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour { }

public class Transform : Component
{
    internal readonly List<Transform> Children = new();

    public Transform parent { get; private set; }
    public Transform root => parent == null ? this : parent.root;
    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public Vector3 position
    {
        get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
        set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
    }
    public Quaternion rotation
    {
        get => parent == null ? localRotation : parent.rotation * localRotation;
        set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
    }
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 up => rotation * Vector3.up;

    public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

    public void SetParent(Transform p, bool worldPositionStays)
    {
        Vector3 pos = position; Quaternion rot = rotation;
        parent?.Children.Remove(this);
        parent = p;
        p?.Children.Add(this);
        if (worldPositionStays) SetPositionAndRotation(pos, rot);
    }

    public bool IsChildOf(Transform t)
    {
        for (Transform x = this; x != null; x = x.parent) if (x == t) return true;
        return false;
    }
}
