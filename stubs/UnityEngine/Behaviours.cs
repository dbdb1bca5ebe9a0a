// Stand-in for the Unity engine (UnityEngine): behaviours, their messages and coroutines, time, screen, layers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

[AttributeUsage(AttributeTargets.Field)]
public sealed class SerializeField : Attribute
{
}

[AttributeUsage(AttributeTargets.Field)]
public sealed class HideInInspector : Attribute
{
}

public class Behaviour : Component
{
    [SerializeField] private bool _enabled = true;

    public bool enabled
    {
        get => _enabled;
        set
        {
            if (_enabled != value)
            {
                _enabled = value;
                (this as MonoBehaviour)?.Refresh();
            }
        }
    }
}

public class MonoBehaviour : Behaviour
{
    internal static readonly List<MonoBehaviour> All = new List<MonoBehaviour>();
    internal bool _awoken;
    internal bool _started;
    private bool _live;                    // OnEnable has run and OnDisable not since
    private Messages _messages;
    private readonly List<Coroutine> _coroutines = new List<Coroutine>();

    internal Messages Messages => _messages ??= Messages.For(GetType());

    // Enabled, on an active object, and not destroyed: gets Start, Update, LateUpdate and OnGUI.
    internal bool Runs => !_destroyed && _awoken && enabled && gameObject.activeInHierarchy;

    internal static MonoBehaviour[] Snapshot()
    {
        All.RemoveAll(b => b._destroyed);
        return All.ToArray();
    }

    // Its object became active in the hierarchy: Awake the first time, then OnEnable if enabled.
    internal void Wake()
    {
        if (!_awoken && !_destroyed)
        {
            _awoken = true;
            Call(Messages.Awake);
        }
        Refresh();
    }

    // Brings OnEnable / OnDisable up to date; coroutines stop when the object goes inactive.
    internal void Refresh()
    {
        bool live = Runs;
        if (live != _live)
        {
            _live = live;
            Call(live ? Messages.OnEnable : Messages.OnDisable);
        }

        if (!_destroyed && !gameObject.activeInHierarchy)
        {
            StopCoroutines();
        }
    }

    internal override void Dispose()
    {
        if (_live)
        {
            _live = false;
            Call(Messages.OnDisable);
        }

        if (_awoken)
        {
            Call(Messages.OnDestroy);
        }

        StopCoroutines();
        base.Dispose();
    }

    // Runs a message; an exception is reported and the frame goes on, as in the engine.
    internal void Call(MethodInfo message)
    {
        if (message == null)
        {
            return;
        }

        try
        {
            if (message.Invoke(this, null) is IEnumerator routine)
            {
                StartCoroutine(routine);
            }
        }
        catch (TargetInvocationException e)
        {
            Console.Error.WriteLine($"Exception in {GetType().Name}.{message.Name}: {e.InnerException}");
        }
    }

    // Runs the routine up to its first yield at once; later steps come once a frame.
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        var coroutine = new Coroutine(this, routine);
        _coroutines.Add(coroutine);
        coroutine.Advance();
        return coroutine;
    }

    internal void AdvanceCoroutines()
    {
        foreach (Coroutine coroutine in _coroutines.ToArray())
        {
            if (coroutine.LastFrame != Time.frameCount)
            {
                coroutine.Advance();
            }
        }
        _coroutines.RemoveAll(c => c.Done);
    }

    private void StopCoroutines()
    {
        foreach (Coroutine coroutine in _coroutines)
        {
            coroutine.Done = true;
        }
        _coroutines.Clear();
    }
}

// The message methods a behaviour type defines, private ones and those of base classes included.
internal sealed class Messages
{
    private static readonly Dictionary<Type, Messages> Cache = new Dictionary<Type, Messages>();

    internal MethodInfo Awake, Start, Update, LateUpdate, OnGUI, OnDestroy, OnEnable, OnDisable;

    internal static Messages For(Type type)
    {
        if (!Cache.TryGetValue(type, out Messages messages))
        {
            messages = new Messages
            {
                Awake = Find(type, "Awake"),
                Start = Find(type, "Start"),
                Update = Find(type, "Update"),
                LateUpdate = Find(type, "LateUpdate"),
                OnGUI = Find(type, "OnGUI"),
                OnDestroy = Find(type, "OnDestroy"),
                OnEnable = Find(type, "OnEnable"),
                OnDisable = Find(type, "OnDisable")
            };
            Cache[type] = messages;
        }
        return messages;
    }

    // The most derived declaration; invoking it dispatches to any override.
    private static MethodInfo Find(Type type, string name)
    {
        for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
        {
            MethodInfo method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                null, Type.EmptyTypes, null);
            if (method != null)
            {
                return method;
            }
        }
        return null;
    }
}

public sealed class Coroutine
{
    private readonly MonoBehaviour _owner;
    private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
    private float _resumeAt;
    private Coroutine _waitFor;
    internal bool Done;
    internal int LastFrame;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine)
    {
        _owner = owner;
        _stack.Push(routine);
    }

    // Steps the innermost routine; a yielded IEnumerator runs nested until it ends, then its caller goes on.
    internal void Advance()
    {
        // A small tolerance keeps float sums of frame times from costing a frame.
        if (Done || Time.time < _resumeAt - 1e-4f || (_waitFor != null && !_waitFor.Done))
        {
            return;
        }

        LastFrame = Time.frameCount;
        _waitFor = null;
        while (_stack.Count > 0)
        {
            IEnumerator top = _stack.Peek();
            bool more;
            try
            {
                more = top.MoveNext();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Exception in a coroutine of {_owner.GetType().Name}: {e}");
                Done = true;
                return;
            }

            if (!more)
            {
                _stack.Pop();
                continue;
            }

            switch (top.Current)
            {
                case IEnumerator nested:
                    _stack.Push(nested);
                    continue;
                case WaitForSeconds wait:
                    _resumeAt = Time.time + wait.Seconds;
                    return;
                case Coroutine other:
                    _waitFor = other;
                    return;
                default:
                    return;
            }
        }
        Done = true;
    }
}

public sealed class WaitForSeconds
{
    internal readonly float Seconds;

    public WaitForSeconds(float seconds)
    {
        Seconds = seconds;
    }
}

public static class Time
{
    public static float time { get; private set; }

    public static float unscaledTime { get; private set; }

    public static float deltaTime { get; private set; } = 0.02f;

    public static int frameCount { get; private set; }

    internal static void Advance(float dt)
    {
        time += dt;
        unscaledTime += dt;
        deltaTime = dt;
        frameCount++;
    }
}

public static class Screen
{
    public static int width => 1920;

    public static int height => 1080;
}

public static class Resources
{
    // Every live object of the type: scene objects, inactive ones and assets.
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live().FindAll(o => o is T).ConvertAll(o => (T)o).ToArray();
}

public static class LayerMask
{
    internal static readonly string[] Names = new string[32];

    public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] ?? string.Empty : string.Empty;

    public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);
}
