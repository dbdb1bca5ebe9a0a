using UnityEngine;

namespace MasterPortal.Visuals;

/// <summary>
/// The lighter tier: a flat luminous veil filling the portal with slowly moving
/// light-mote ribbons, plus a thin frame.
///
/// The veil is a plane mesh with scrolling UVs (no texture asset needed).
/// </summary>
public class MinorEnergy : EnergyBase
{
    [HideInInspector] public float m_veilRadius = 1.2f;
    [HideInInspector] public float m_moteSize = 0.14f;

    public Transform m_veil;
    public MeshFilter[] m_veilLayers;
    public Renderer m_frameRenderer;
    public Transform[] m_motes;

    private float _level;
    private Renderer[] _veilRenderers;
    private Mesh[] _veilMeshes;
    private Vector2[][] _veilBaseUv;
    private Vector2[] _uvScratch;
    private Renderer[] _moteRenderers;

    protected override void Awake()
    {
        base.Awake();

        int layers = m_veilLayers?.Length ?? 0;
        _veilRenderers = new Renderer[layers];
        _veilMeshes = new Mesh[layers];
        _veilBaseUv = new Vector2[layers][];
        for (int i = 0; i < layers; i++)
        {
            _veilRenderers[i] = m_veilLayers[i].GetComponent<Renderer>();
            _veilMeshes[i] = m_veilLayers[i].mesh;   // instanced per portal, so editing UVs is safe
            _veilBaseUv[i] = _veilMeshes[i].uv;
        }
        int motes = m_motes?.Length ?? 0;
        _moteRenderers = new Renderer[motes];
        for (int i = 0; i < motes; i++)
        {
            _moteRenderers[i] = m_motes[i].GetComponent<Renderer>();
        }

        // Starting at level 0 hides everything before the first Update, so the portal never
        // flashes at full strength on spawn.
        Apply(0f);
    }

    private void OnDestroy()
    {
        if (_veilMeshes == null) return;
        foreach (Mesh mesh in _veilMeshes)
        {
            // The meshes fetched through .mesh belong to this object, so they are destroyed here
            // along with it.
            if (mesh != null) Object.Destroy(mesh);
        }
    }

    private void Update()
    {
        // Each frame moves at most deltaTime / RampSeconds, so a full 0-to-1 fade takes
        // RampSeconds whichever way the activation goes.
        _level = Mathf.MoveTowards(_level, Activation(), Time.deltaTime / RampSeconds);
        Apply(_level);
    }

    // After the animator: motes bill-board toward the camera.
    private void LateUpdate()
    {
        Transform cam = CameraTransform();
        if (cam == null || m_motes == null) return;
        foreach (Transform mote in m_motes)
        {
            if (mote.gameObject.activeSelf)
            {
                Face(mote, cam, 0f);
            }
        }
    }

    private void Apply(float level)
    {
        float t = Time.time;
        float eased = Smooth(level);
        // Below this threshold the veil and frame are switched off entirely instead of drawn
        // nearly transparent.
        bool visible = eased > 0.01f;
        // The flicker stays between 0.8 and 1.0, because the product of the two sines never leaves
        // -1 to 1.
        float flicker = 0.9f + (0.1f * Mathf.Sin(t * 2.7f) * Mathf.Sin(t * 1.3f));

        if (m_veil != null)
        {
            m_veil.gameObject.SetActive(visible);
            if (visible)
            {
                // The veil grows from nothing to 2 * m_veilRadius as the eased level reaches 1.
                float diameter = 2f * m_veilRadius * eased;
                m_veil.localScale = new Vector3(diameter, diameter, 1f);

                // Two slowly sliding light layers.
                for (int i = 0; i < _veilMeshes.Length; i++)
                {
                    Vector2 offset = i == 0
                        ? new Vector2(0f, -t * 0.22f)
                        : new Vector2(t * 0.05f, -t * 0.38f);
                    ScrollVeil(i, offset);
                    SetTint(_veilRenderers[i], Tint(1f, (i == 0 ? 0.5f : 0.35f) * eased));
                }
            }
        }

        if (m_frameRenderer != null)
        {
            m_frameRenderer.enabled = visible;
            if (visible)
            {
                SetTint(m_frameRenderer, Tint(1.2f * flicker, 0.9f * eased));
            }
        }

        UpdateMotes(eased, t);
    }

    // Slides UVs through the shared scratch buffer instead of allocating a new array
    // every frame; the mesh copies the data while assigning.
    private void ScrollVeil(int layer, Vector2 offset)
    {
        Vector2[] baseUv = _veilBaseUv[layer];
        // One buffer serves every layer; it is only reallocated when a layer's vertex count
        // differs from the last one scrolled.
        if (_uvScratch == null || _uvScratch.Length != baseUv.Length)
        {
            _uvScratch = new Vector2[baseUv.Length];
        }
        for (int i = 0; i < baseUv.Length; i++)
        {
            // Offsets are added to the stored base UVs rather than the current ones, so the scroll
            // never accumulates drift.
            _uvScratch[i] = baseUv[i] + offset;
        }
        _veilMeshes[layer].uv = _uvScratch;
    }

    // Each mote drifts up along its own deterministic lane and wraps around the veil.
    private void UpdateMotes(float veil, float t)
    {
        if (m_motes == null || m_veil == null) return;

        // Motes use a higher cutoff than the veil, so they appear only once the veil has visibly
        // opened.
        bool visible = veil > 0.05f;
        float outerY = m_veilRadius * veil * 0.9f;
        for (int i = 0; i < m_motes.Length; i++)
        {
            Transform mote = m_motes[i];
            mote.gameObject.SetActive(visible);
            if (!visible) continue;

            // Deterministic per-mote parameters from its index.
            float seed = i * 0.618f;
            // Speed stays within 0.1 to 0.15 veil heights per second, so a full rise takes roughly
            // 7 to 10 seconds.
            float speed = 0.1f + (0.05f * Mathf.Repeat(seed * 3.1f, 1f));
            float phase = Mathf.Repeat((t * speed) + seed, 1f);   // 0..1 along the rise
            
            // height within the veil, from -outerY to +outerY
            float height = ((phase * 2f) - 1f) * outerY;
            // Chord half-width of a circle of radius outerY at that height; e.g. outerY 1, height
            // 0.6 gives 0.8, so motes narrow toward the top and bottom. The Max guards against a
            // tiny negative from rounding.
            float halfWidth = Mathf.Sqrt(Mathf.Max(0f, outerY * outerY - (height * height)));
            
            // seeded horizontal offset of -80% to 80% of the half width at this height
            float jitterX = ((Mathf.Repeat(seed * 7.3f, 1f) * 2f) - 1f) * 0.8f;
            float wobble = Mathf.Sin((t * 1.7f) + i) * 0.08f;

            mote.localPosition = m_veil.localPosition
                                 + new Vector3(((jitterX * halfWidth) + wobble), height, 0.05f*Mathf.Sin(i));
            // brightest mid-rise, fading at both ends
            float brightness = Mathf.Sin(phase * Mathf.PI);
            mote.localScale = Vector3.one * (m_moteSize * (0.6f + (0.4f * brightness)));
            SetTint(_moteRenderers[i], Tint(1.3f, veil * brightness));
        }
    }
}
