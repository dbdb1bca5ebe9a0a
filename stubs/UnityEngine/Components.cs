// Stand-in for the Unity engine (UnityEngine): components, the transform hierarchy, renderers, colliders, camera and light.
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

public sealed class Transform : Component
{
    internal Transform _parent;
    internal readonly List<Transform> _children = new List<Transform>();

    [field: SerializeField] public Vector3 localPosition { get; set; }
    [field: SerializeField] public Quaternion localRotation { get; set; } = Quaternion.identity;
    [field: SerializeField] public Vector3 localScale { get; set; } = Vector3.one;

    public Transform parent => _parent;

    internal Transform root => _parent == null ? this : _parent.root;

    public Vector3 position
    {
        get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
        set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => _parent == null ? localRotation : _parent.rotation * localRotation;
        set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }

    public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

    public Vector3 up => rotation * Vector3.up;

    public Vector3 forward => rotation * Vector3.forward;

    // Applying each local transform in turn from here up to the root is exact, whatever the scales.
    public Vector3 TransformPoint(Vector3 position)
    {
        Vector3 p = localPosition + localRotation * Vector3.Scale(localScale, position);
        return _parent == null ? p : _parent.TransformPoint(p);
    }

    public Vector3 InverseTransformPoint(Vector3 position)
    {
        Vector3 p = (_parent == null ? position : _parent.InverseTransformPoint(position)) - localPosition;
        p = Quaternion.Inverse(localRotation) * p;
        return new Vector3(Divide(p.x, localScale.x), Divide(p.y, localScale.y), Divide(p.z, localScale.z));
    }

    private static float Divide(float a, float b) => b == 0f ? 0f : a / b;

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
        localScale = new Vector3(Divide(s.x, above.x), Divide(s.y, above.y), Divide(s.z, above.z));
    }

    /// <summary>
    /// Only direct children whose name matches exactly are found here, unlike Unity's
    /// Transform.Find, which also accepts a path such as "a/b" and walks down through
    /// grandchildren.
    /// </summary>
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
}

public class Renderer : Component
{
    [SerializeField] private Material[] _materials = new Material[0];
    private bool _ownMaterial;
    private MaterialPropertyBlock _block;

    [field: SerializeField] public bool enabled { get; set; } = true;

    public Material sharedMaterial
    {
        get => _materials.Length > 0 ? _materials[0] : null;
        set
        {
            _materials = _materials.Length > 0 ? (Material[])_materials.Clone() : new Material[1];
            _materials[0] = value;
        }
    }

    public Material[] sharedMaterials => (Material[])_materials.Clone();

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
    }

    [field: SerializeField] public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    [field: SerializeField] public bool receiveShadows { get; set; } = true;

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
    private bool _ownMesh;

    [field: SerializeField] public Mesh sharedMesh { get; set; }

    // The first use gives this filter its own copy of the mesh, kept from then on.
    public Mesh mesh
    {
        get
        {
            if (!_ownMesh && sharedMesh != null)
            {
                sharedMesh = sharedMesh.Clone();
                _ownMesh = true;
            }
            return sharedMesh;
        }
    }
}

public class Collider : Component
{
    [field: SerializeField] public bool enabled { get; set; } = true;
    [field: SerializeField] public bool isTrigger { get; set; }
}

public sealed class BoxCollider : Collider
{
    [field: SerializeField] public Vector3 center { get; set; }
    [field: SerializeField] public Vector3 size { get; set; } = Vector3.one;
}

public sealed class MeshCollider : Collider
{
    [field: SerializeField] public Mesh sharedMesh { get; set; }
    [field: SerializeField] public bool convex { get; set; }
}

public sealed class Camera : Behaviour
{
    [field: SerializeField] public CameraClearFlags clearFlags { get; set; }
    [field: SerializeField] public Color backgroundColor { get; set; }
    [field: SerializeField] public int cullingMask { get; set; } = -1;
    [field: SerializeField] public float fieldOfView { get; set; } = 60f;
    [field: SerializeField] public RenderTexture targetTexture { get; set; }
    [field: SerializeField] public float nearClipPlane { get; set; } = 0.3f;
    [field: SerializeField] public float farClipPlane { get; set; } = 1000f;

    // The first enabled camera on an active object.
    public static Camera main
    {
        get
        {
            // No tag is checked here, unlike Unity, whose Camera.main returns only an enabled
            // camera tagged "MainCamera".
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
    [field: SerializeField] public LightType type { get; set; }
    [field: SerializeField] public float intensity { get; set; } = 1f;
    [field: SerializeField] public Color color { get; set; } = Color.white;
    [field: SerializeField] public int cullingMask { get; set; } = -1;
}
