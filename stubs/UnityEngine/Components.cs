// Stand-in for the Unity engine (UnityEngine): components, the transform hierarchy, renderers, colliders, camera and light.
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine;

public class Component : Object
{
    internal GameObject _go;

    protected Component()
    {
    }

    public GameObject gameObject => _go;

    public Transform transform => _go.transform;

    public override string name
    {
        get => _go.name;
        set => _go.name = value;
    }

    public T GetComponent<T>() => _go.GetComponent<T>();

    public T GetComponentInChildren<T>(bool includeInactive = false) => _go.GetComponentInChildren<T>(includeInactive);

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _go.GetComponentsInChildren<T>(includeInactive);

    public T GetComponentInParent<T>() => _go.GetComponentInParent<T>();

    // Destroy(component) removes it from its object; a transform goes only with its object.
    internal override void DestroyNow()
    {
        if (!(this is Transform) && !_destroyed)
        {
            Dispose();
            _go._components.Remove(this);
        }
    }

    internal virtual void Dispose()
    {
        _destroyed = true;
    }
}

public sealed class Transform : Component, IEnumerable
{
    [SerializeField] private Vector3 _localPosition;
    [SerializeField] private Quaternion _localRotation = Quaternion.identity;
    [SerializeField] private Vector3 _localScale = Vector3.one;
    internal Transform _parent;
    internal readonly List<Transform> _children = new List<Transform>();

    public Vector3 localPosition
    {
        get => _localPosition;
        set => _localPosition = value;
    }

    public Quaternion localRotation
    {
        get => _localRotation;
        set => _localRotation = value;
    }

    public Vector3 localScale
    {
        get => _localScale;
        set => _localScale = value;
    }

    public Transform parent
    {
        get => _parent;
        set => SetParent(value, true);
    }

    public Transform root => _parent == null ? this : _parent.root;

    public Vector3 position
    {
        get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
        set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
        set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }

    public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

    public Vector3 up => rotation * Vector3.up;

    public Vector3 forward => rotation * Vector3.forward;

    public Vector3 right => rotation * Vector3.right;

    // Applying each local transform in turn from here up to the root is exact, whatever the scales.
    public Vector3 TransformPoint(Vector3 position)
    {
        Vector3 p = _localPosition + _localRotation * Vector3.Scale(_localScale, position);
        return _parent == null ? p : _parent.TransformPoint(p);
    }

    public Vector3 InverseTransformPoint(Vector3 position)
    {
        Vector3 p = (_parent == null ? position : _parent.InverseTransformPoint(position)) - _localPosition;
        p = Quaternion.Inverse(_localRotation) * p;
        return new Vector3(Divide(p.x, _localScale.x), Divide(p.y, _localScale.y), Divide(p.z, _localScale.z));
    }

    private static float Divide(float a, float b) => b == 0f ? 0f : a / b;

    public void SetParent(Transform parent) => SetParent(parent, true);

    public void SetParent(Transform parent, bool worldPositionStays)
    {
        Vector3 p = position;
        Quaternion r = rotation;
        Vector3 s = lossyScale;
        bool was = gameObject.activeInHierarchy;
        Link(parent);
        if (worldPositionStays)
        {
            SetWorld(p, r, s);
        }

        if (gameObject.activeInHierarchy != was)
        {
            gameObject.Activated(!was);
        }
    }

    // Moves this transform under another one (or to the root) without any other effect.
    internal void Link(Transform parent)
    {
        _parent?._children.Remove(this);
        _parent = parent;
        parent?._children.Add(this);
    }

    internal void SetWorld(Vector3 p, Quaternion r, Vector3 s)
    {
        position = p;
        rotation = r;
        Vector3 above = _parent == null ? Vector3.one : _parent.lossyScale;
        _localScale = new Vector3(Divide(s.x, above.x), Divide(s.y, above.y), Divide(s.z, above.z));
    }

    public Transform Find(string n) => _children.Find(child => child.name == n);

    public bool IsChildOf(Transform parent)
    {
        for (Transform t = this; t != null; t = t._parent)
        {
            if (t == parent)
            {
                return true;
            }
        }
        return false;
    }

    public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();
}

public class Renderer : Component
{
    [SerializeField] private bool _enabled = true;
    [SerializeField] private Material[] _materials = new Material[0];
    [SerializeField] private ShadowCastingMode _shadowCastingMode = ShadowCastingMode.On;
    [SerializeField] private bool _receiveShadows = true;
    private bool _ownMaterial;
    private MaterialPropertyBlock _block;

    public bool enabled
    {
        get => _enabled;
        set => _enabled = value;
    }

    public Material sharedMaterial
    {
        get => _materials.Length > 0 ? _materials[0] : null;
        set
        {
            _materials = _materials.Length > 0 ? (Material[])_materials.Clone() : new Material[1];
            _materials[0] = value;
        }
    }

    public Material[] sharedMaterials
    {
        get => (Material[])_materials.Clone();
        set => _materials = (Material[])value.Clone();
    }

    // The first use copies the shared material; this renderer keeps that copy from then on.
    public Material material
    {
        get
        {
            if (!_ownMaterial && sharedMaterial != null)
            {
                sharedMaterial = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" };
                _ownMaterial = true;
            }
            return sharedMaterial;
        }
        set
        {
            sharedMaterial = value;
            _ownMaterial = true;
        }
    }

    public ShadowCastingMode shadowCastingMode
    {
        get => _shadowCastingMode;
        set => _shadowCastingMode = value;
    }

    public bool receiveShadows
    {
        get => _receiveShadows;
        set => _receiveShadows = value;
    }

    // World-space box: the mesh's bounds through the transform, or a point at the position.
    public Bounds bounds
    {
        get
        {
            Mesh mesh = this is MeshRenderer ? GetComponent<MeshFilter>()?.sharedMesh : null;
            if (mesh == null)
            {
                return new Bounds(transform.position, Vector3.zero);
            }

            Bounds local = mesh.bounds;
            Bounds world = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
            for (int corner = 1; corner < 8; corner++)
            {
                world.Encapsulate(transform.TransformPoint(new Vector3(
                    (corner & 1) == 0 ? local.min.x : local.max.x,
                    (corner & 2) == 0 ? local.min.y : local.max.y,
                    (corner & 4) == 0 ? local.min.z : local.max.z)));
            }
            return world;
        }
    }

    // The renderer keeps a copy of the values, since callers reuse and clear their block.
    public void SetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyTo(_block ??= new MaterialPropertyBlock());

    public void GetPropertyBlock(MaterialPropertyBlock properties)
    {
        if (_block == null)
        {
            properties.Clear();
        }
        else
        {
            _block.CopyTo(properties);
        }
    }
}

public sealed class MeshRenderer : Renderer
{
}

public sealed class SkinnedMeshRenderer : Renderer
{
}

public sealed class ParticleSystemRenderer : Renderer
{
}

public sealed class MeshFilter : Component
{
    [SerializeField] private Mesh _mesh;
    private bool _ownMesh;

    public Mesh sharedMesh
    {
        get => _mesh;
        set => _mesh = value;
    }

    // The first use gives this filter its own copy of the mesh, kept from then on.
    public Mesh mesh
    {
        get
        {
            if (!_ownMesh && _mesh != null)
            {
                _mesh = _mesh.Clone();
                _ownMesh = true;
            }
            return _mesh;
        }
        set
        {
            _mesh = value;
            _ownMesh = true;
        }
    }
}

public class Collider : Component
{
    [SerializeField] private bool _enabled = true;
    [SerializeField] private bool _isTrigger;

    public bool enabled
    {
        get => _enabled;
        set => _enabled = value;
    }

    public bool isTrigger
    {
        get => _isTrigger;
        set => _isTrigger = value;
    }
}

public sealed class BoxCollider : Collider
{
    [SerializeField] private Vector3 _center;
    [SerializeField] private Vector3 _size = Vector3.one;

    public Vector3 center
    {
        get => _center;
        set => _center = value;
    }

    public Vector3 size
    {
        get => _size;
        set => _size = value;
    }
}

public sealed class MeshCollider : Collider
{
    [SerializeField] private Mesh _sharedMesh;
    [SerializeField] private bool _convex;

    public Mesh sharedMesh
    {
        get => _sharedMesh;
        set => _sharedMesh = value;
    }

    public bool convex
    {
        get => _convex;
        set => _convex = value;
    }
}

public sealed class Camera : Behaviour
{
    public CameraClearFlags clearFlags;
    public Color backgroundColor;
    public int cullingMask = -1;
    public float fieldOfView = 60f;
    public RenderTexture targetTexture;
    public float nearClipPlane = 0.3f;
    public float farClipPlane = 1000f;

    // The first enabled camera on an active object.
    public static Camera main
    {
        get
        {
            foreach (Object o in Live())
            {
                if (o is Camera camera && camera.enabled && camera.gameObject.activeInHierarchy)
                {
                    return camera;
                }
            }
            return null;
        }
    }

    // Nothing is drawn: the stand-in has no graphics device.
    public void Render()
    {
    }
}

public sealed class Light : Behaviour
{
    public LightType type;
    public float intensity = 1f;
    public Color color = Color.white;
    public int cullingMask = -1;
}
