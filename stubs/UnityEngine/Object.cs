// Stand-in for the Unity engine (UnityEngine): the base object, its registry, destruction and cloning.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine;

public class Object
{
    // Every object made, in creation order; destroyed ones are dropped when it is read.
    internal static readonly List<Object> Registry = new List<Object>();
    // Destroy calls made during a frame, carried out at its end.
    private static readonly List<Object> Pending = new List<Object>();
    private static int _lastId;

    internal readonly int _id = ++_lastId;
    internal bool _destroyed;
    internal bool _keep;
    private string _name = string.Empty;

    protected Object()
    {
        Registry.Add(this);
    }

    public virtual string name
    {
        get => _name;
        set => _name = value;
    }

    public HideFlags hideFlags { get; set; }

    public static bool operator ==(Object a, Object b)
    {
        bool aNull = (object)a == null || a._destroyed;
        bool bNull = (object)b == null || b._destroyed;
        return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);

    public override bool Equals(object other) => other is Object o ? this == o : other == null && _destroyed;

    public override int GetHashCode() => _id;

    internal static List<Object> Live()
    {
        Registry.RemoveAll(o => o._destroyed);
        return new List<Object>(Registry);
    }

    // Inside a frame the object goes at the frame's end, as in the engine; between frames at once.
    public static void Destroy(Object obj)
    {
        if ((object)obj == null)
        {
            return;
        }

        if (Simulation.InFrame)
        {
            Pending.Add(obj);
        }
        else
        {
            obj.DestroyNow();
        }
    }

    public static void DestroyImmediate(Object obj)
    {
        if ((object)obj != null)
        {
            obj.DestroyNow();
        }
    }

    internal static void FlushPending()
    {
        Object[] due = Pending.ToArray();
        Pending.Clear();
        foreach (Object target in due)
        {
            target.DestroyNow();
        }
    }

    internal virtual void DestroyNow()
    {
        _destroyed = true;
    }

    /// <summary>
    /// Given a child, this stub marks that child's root to be kept. Unity keeps only root objects,
    /// and given a child it just logs a warning.
    /// </summary>
    public static void DontDestroyOnLoad(Object target)
    {
        GameObject go = target as GameObject ?? (target as Component)?.gameObject;
        if (go != null)
        {
            go.transform.root.gameObject._keep = true;
        }
    }

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
    {
        return (T)Clone(original, null, false, t =>
        {
            t.localPosition = position;
            t.localRotation = rotation;
        });
    }

    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
    {
        return (T)Clone(original, parent, worldPositionStays, null);
    }

    // A deep copy of the original's hierarchy; references inside it are pointed at the copies.
    private static Object Clone(Object original, Transform parent, bool worldPositionStays, Action<Transform> pose)
    {
        // Unity can also instantiate other objects, such as ScriptableObjects or materials. Here
        // anything that is neither a GameObject nor a component throws.
        GameObject source = original as GameObject ?? (original as Component)?.gameObject
            ?? throw new NotSupportedException("Only GameObjects and components can be instantiated.");
        var map = new Dictionary<Object, Object>(new Identity());
        var pairs = new List<(Component from, Component to)>();
        GameObject root = CopyTree(source, map, pairs);
        foreach ((Component from, Component to) in pairs)
        {
            CopyFields(from, to, from.GetType(), map, 0);
        }

        root.name = source.name + "(Clone)";
        Transform t = root.transform;
        if (parent != null)
        {
            Transform from = source.transform;
            t.Link(parent);
            if (worldPositionStays)
            {
                t.SetWorld(from.position, from.rotation, from.lossyScale);
            }
        }

        pose?.Invoke(t);
        if (root.activeInHierarchy)
        {
            root.Activated(true);
        }

        return map[original];
    }

    private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
    {
        var copy = new GameObject(source.name) { layer = source.layer, _activeSelf = source._activeSelf };
        map[source] = copy;
        map[source.transform] = copy.transform;
        pairs.Add((source.transform, copy.transform));
        foreach (Component component in source._components)
        {
            if (!(component is Transform))
            {
                var made = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.Attach(made);
                map[component] = made;
                pairs.Add((component, made));
            }
        }

        foreach (Transform child in source.transform._children)
        {
            CopyTree(child.gameObject, map, pairs).transform.Link(copy.transform);
        }

        return copy;
    }

    // Copies what the engine would serialize: public and [SerializeField] fields, base classes included.
    private static void CopyFields(object from, object to, Type type, Dictionary<Object, Object> map, int depth)
    {
        for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
        {
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), false))
                    && Serializable(f.FieldType))
                {
                    f.SetValue(to, CopyValue(f.GetValue(from), map, depth));
                }
            }
        }
    }

    /// <summary>
    /// Here any struct passes, and so do containers nested in containers. So a struct without
    /// [Serializable], a jagged array or a list of lists is copied. Unity's serializer skips each
    /// of these.
    /// </summary>
    private static bool Serializable(Type t)
    {
        if (t.IsArray)
        {
            return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
        }

        if (t.IsGenericType)
        {
            return t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0]);
        }

        return t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
            || (t.IsClass && !t.IsAbstract && t.IsSerializable && t.Assembly != typeof(object).Assembly
                && !typeof(Delegate).IsAssignableFrom(t));
    }

    private static readonly Dictionary<Type, bool> PlainTypes = new Dictionary<Type, bool>();

    // Values with no references inside, which a plain copy duplicates.
    private static bool Plain(Type t)
    {
        if (t.IsPrimitive || t.IsEnum || t == typeof(string))
        {
            return true;
        }

        if (!t.IsValueType)
        {
            return false;
        }

        if (!PlainTypes.TryGetValue(t, out bool plain))
        {
            PlainTypes[t] = true;
            plain = Array.TrueForAll(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic), f => Plain(f.FieldType));
            PlainTypes[t] = plain;
        }

        return plain;
    }

    private static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
    {
        if (value == null || Plain(value.GetType()))
        {
            return value;
        }

        if (value is Object o)
        {
            return map.TryGetValue(o, out Object copy) ? copy : o;
        }

        if (depth > 10)
        {
            return null;
        }

        Type type = value.GetType();
        if (value is Array array)
        {
            if (Plain(type.GetElementType()))
            {
                return array.Clone();
            }

            Array result = Array.CreateInstance(type.GetElementType(), array.Length);
            for (int i = 0; i < array.Length; i++)
            {
                result.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i);
            }
            return result;
        }

        if (value is IList list)
        {
            var result = (IList)Activator.CreateInstance(type);
            foreach (object item in list)
            {
                result.Add(CopyValue(item, map, depth + 1));
            }
            return result;
        }

        if (type.IsValueType)
        {
            // A boxed copy with every field, then the references in it are copied in turn.
            object boxed = RuntimeHelpers.GetObjectValue(value);
            foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!Plain(f.FieldType) && Serializable(f.FieldType))
                {
                    f.SetValue(boxed, CopyValue(f.GetValue(value), map, depth + 1));
                }
            }
            return boxed;
        }

        object instance = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
            ? Activator.CreateInstance(type, true)
            : FormatterServices.GetUninitializedObject(type);
        CopyFields(value, instance, type, map, depth + 1);
        return instance;
    }

    private sealed class Identity : IEqualityComparer<Object>
    {
        public bool Equals(Object a, Object b) => ReferenceEquals(a, b);

        public int GetHashCode(Object o) => RuntimeHelpers.GetHashCode(o);
    }
}
