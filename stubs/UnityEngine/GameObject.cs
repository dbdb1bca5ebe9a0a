// Stand-in for the Unity engine (UnityEngine): game objects, their components and activation.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public sealed class GameObject : Object
{
    internal readonly List<Component> _components = new List<Component>();
    internal bool _activeSelf = true;

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform();
        Attach(transform);
    }

    public Transform transform { get; }

    public int layer { get; set; }

    public bool activeSelf => _activeSelf;

    public bool activeInHierarchy
    {
        get
        {
            for (Transform t = transform; (object)t != null; t = t._parent)
            {
                if (!t.gameObject._activeSelf)
                {
                    return false;
                }
            }
            return true;
        }
    }

    public void SetActive(bool value)
    {
        if (value == _activeSelf)
        {
            return;
        }

        bool was = activeInHierarchy;
        _activeSelf = value;
        if (activeInHierarchy != was)
        {
            Activated(!was);
        }
    }

    // This object's activeInHierarchy flipped: wake or put to sleep the behaviours below it.
    internal void Activated(bool active)
    {
        foreach (Component component in _components.ToArray())
        {
            if (component is MonoBehaviour behaviour)
            {
                if (active)
                {
                    behaviour.Wake();
                }
                else
                {
                    behaviour.Refresh();
                }
            }
        }

        foreach (Transform child in transform._children.ToArray())
        {
            if (child.gameObject._activeSelf)
            {
                child.gameObject.Activated(active);
            }
        }
    }

    internal void Attach(Component component)
    {
        component._go = this;
        _components.Add(component);
        if (component is MonoBehaviour behaviour)
        {
            MonoBehaviour.All.Add(behaviour);
        }
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type componentType)
    {
        var component = (Component)Activator.CreateInstance(componentType, true);
        Attach(component);
        if (component is MonoBehaviour behaviour && activeInHierarchy)
        {
            behaviour.Wake();
        }
        return component;
    }

    public T GetComponent<T>()
    {
        foreach (Component component in _components)
        {
            if (component is T found && !component._destroyed)
            {
                return found;
            }
        }
        return default;
    }

    public T GetComponentInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        Collect(found, includeInactive, true);
        return found.Count > 0 ? found[0] : default;
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        Collect(found, includeInactive, false);
        return found.ToArray();
    }

    // Depth first, this object first; inactive objects only when asked for.
    private bool Collect<T>(List<T> found, bool includeInactive, bool first)
    {
        if (!includeInactive && !activeInHierarchy)
        {
            return false;
        }

        foreach (Component component in _components)
        {
            if (component is T match && !component._destroyed)
            {
                found.Add(match);
                if (first)
                {
                    return true;
                }
            }
        }

        foreach (Transform child in transform._children)
        {
            if (child.gameObject.Collect(found, includeInactive, first) && first)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Activity is not checked here, so components on inactive objects and parents are returned
    /// too, unlike Unity, whose GetComponentInParent skips inactive GameObjects unless asked to
    /// include them.
    /// </summary>
    public T GetComponentInParent<T>()
    {
        for (Transform t = transform; (object)t != null; t = t._parent)
        {
            T found = t.gameObject.GetComponent<T>();
            if (found != null)
            {
                return found;
            }
        }
        return default;
    }

    // Children first, then this object's components; OnDisable and OnDestroy run on the way.
    internal override void DestroyNow()
    {
        if (_destroyed)
        {
            return;
        }

        foreach (Transform child in transform._children.ToArray())
        {
            child.gameObject.DestroyNow();
        }

        Component[] components = _components.ToArray();
        for (int i = components.Length - 1; i >= 0; i--)
        {
            components[i].Dispose();
        }

        transform.Link(null);
        _components.Clear();
        _destroyed = true;
    }
}
