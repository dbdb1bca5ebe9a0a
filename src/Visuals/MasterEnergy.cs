/*
 * Drives the portal's energy effect from one level value, which Update eases each frame toward
 * what Activation() returns and hands to Apply. Apply splits that level into a flow stage for its
 * lower half and a bubble stage for its upper half, then passes them to the beam, orb and bubble
 * updates and to the crystal loop, which set transforms and per-renderer tints. LateUpdate then
 * turns the rim, the core and any active orbs toward the camera. Awake must fill the renderer and
 * rest-position caches before the first Apply, because the crystal loop indexes them.
 */
using System.Linq;
using UnityEngine;

namespace MasterPortal.Visuals;

/// The Master Portal's energy effect: beams and flowing orbs in the base, hovering crystals,
/// and a bubble that grows once the activation passes its halfway point.
public class MasterEnergy : EnergyBase
{
    private const float FlowSpeed = 0.9f;
    private const float OrbSpeed = 1.6f;

    public float m_bubbleRadius = 1.2f;
    public float m_bubbleLift   = 0.9f;
    public float m_orbSize      = 0.35f;
    public bool m_beamScrolls;

    public Transform     m_bubble;
    public Vector3       m_bubbleBase;
    public Transform     m_film;
    public Renderer      m_filmRenderer;
    public Transform     m_rim;
    public Renderer      m_rimRenderer;
    public Transform     m_core;
    public Renderer      m_coreRenderer;
    public Renderer[]    m_beamRenderers;
    public Vector3[]     m_flowStarts;
    public Vector3[]     m_flowEnds;
    public Transform[]   m_orbs;
    public Transform[]   m_crystals;

    // Renderers are cached so each crystal and orb can be tinted on its own.
    private Renderer[] _crystalRenderers;
    private Vector3[]  _crystalBase;
    private Renderer[] _orbRenderers;

    private static readonly int MainTexSt = Shader.PropertyToID("_MainTex_ST");

    private float _level;

    protected override void Awake()
    {
        base.Awake();

        // A null crystal array gives empty caches, so Apply's crystal loop runs zero times. The
        // rest positions are stored so that each frame's bob is added to the original spot rather
        // than piling up on the previous frame's position.
        int crystals = m_crystals?.Length ?? 0;
        _crystalRenderers = new Renderer[crystals];
        _crystalBase = new Vector3[crystals];
        for (int i = 0; i < crystals; i++)
        {
            _crystalRenderers[i] = m_crystals[i].GetComponent<Renderer>();
            _crystalBase[i] = m_crystals[i].localPosition;
        }

        int orbs = m_orbs?.Length ?? 0;
        _orbRenderers = new Renderer[orbs];
        for (int i = 0; i < orbs; i++)
        {
            _orbRenderers[i] = m_orbs[i].GetComponent<Renderer>();
        }

        Apply(0f);
    }

    private void Update()
    {
        // MoveTowards limits each step to deltaTime / RampSeconds, so a target jump from 0 to 1 is
        // reached after RampSeconds seconds rather than in one frame.
        _level = Mathf.MoveTowards(_level, Activation(), Time.deltaTime / RampSeconds);
        Apply(_level);
    }

    private void LateUpdate()
    {
        // LateUpdate runs after every Update, so the facing applies to the positions and scales
        // that Apply has just set. Without a camera, nothing is turned this frame.
        Transform camera = CameraTransform();

        if (camera == null)
        {
            return;
        }

        float t = Time.time;

        if (m_bubble != null && m_bubble.gameObject.activeInHierarchy)
        {
            // The angle passed to Face grows at 12 per second for the rim and at -20 per second
            // for the core, so the two turn in opposite directions.
            Face(m_rim, camera, t * 12f);
            Face(m_core, camera, -t * 20f);
        }

        if (m_orbs != null)
        {
            foreach (Transform orb in m_orbs)
            {
                // activeSelf reflects the SetActive call made in UpdateOrbs, so orbs hidden at low
                // flow are skipped.
                if (orb.gameObject.activeSelf)
                {
                    Face(orb, camera, t * 90f);
                }
            }
        }
    }

    private void Apply(float level)
    {
        float t = Time.time;

        // Level 0 to 0.5 drives flow and 0.5 to 1 drives bubble. At level 0.75, flow gets 1 and
        // bubble gets 0.5 before Smooth.
        float flow   = Smooth(Mathf.Clamp01(level * 2f));
        float bubble = Smooth(Mathf.Clamp01(level * 2f - 1f));

        // Flicker stays within 0.9 ± 0.1, so 0.8 to 1.0, because the product of the two sines
        // never leaves -1 to 1.
        float flicker = 0.9f + 0.1f * Mathf.Sin(t * 3.1f) * Mathf.Sin(t * 1.7f);

        UpdateBeams(flow, flicker, t);
        UpdateOrbs(flow, t);
        UpdateBubble(bubble, flicker, t);

        for (int i = 0; i < _crystalRenderers.Length; i++)
        {
            Transform crystal = m_crystals[i];
            // Each crystal bobs by up to 0.08 and turns 30 degrees per second. Its index shifts
            // the bob phase by 2.1 radians and the yaw by 40 degrees, so neighbours are out of
            // step.
            crystal.localPosition = _crystalBase[i] + Vector3.up * (Mathf.Sin(t * 1.4f + i * 2.1f) * 0.08f);
            crystal.localRotation = Quaternion.Euler(0f, t * 30f + i * 40f, 0f);

            // Emission is 0.1 at flow 0. At flow 1 it is 0.58 to 0.7 as the flicker moves between
            // 0.8 and 1.
            SetEmission(_crystalRenderers[i], Tint(0.1f + 0.6f * flow * flicker, 1f));
        }
    }

    private void UpdateBeams(float flow, float flicker, float t)
    {
        if (m_beamRenderers == null)
        {
            return;
        }

        // Below this flow the beams are disabled outright instead of being drawn with a near-zero
        // tint.
        bool visible = flow > 0.01f;

        foreach (Renderer beam in m_beamRenderers)
        {
            beam.enabled = visible;

            if (!visible)
            {
                continue;
            }

            // Block is shared across beams, so it is cleared first. This way only the tint and
            // scroll set here reach each beam.
            Block.Clear();
            Block.SetColor(TintId, Tint(1.1f * flicker, 0.85f * flow));

            if (m_beamScrolls)
            {
                // The w component of _MainTex_ST is the vertical texture offset, so the texture
                // slides by FlowSpeed, 0.9 units per second.
                Block.SetVector(MainTexSt, new Vector4(1f, 1f, 0f, -t * FlowSpeed));
            }

            beam.SetPropertyBlock(Block);
        }
    }

    private void UpdateOrbs(float flow, float t)
    {
        if (m_orbs == null || m_flowStarts == null || m_flowStarts.Length == 0)
        {
            return;
        }

        // Orbs are shared out evenly among the flows, with at least one per flow. With 7 orbs and
        // 3 flows this gives 2 per flow, and the spare orb joins the two on the last flow below.
        int perFlow = Mathf.Max(1, m_orbs.Length / m_flowStarts.Length);
        bool visible = flow > 0.01f;

        for (int i = 0; i < m_orbs.Length; i++)
        {
            Transform orb = m_orbs[i];
            orb.gameObject.SetActive(visible);

            if (!visible)
            {
                continue;
            }

            // Integer division can point the spare orbs past the last flow, so flowIndex is
            // clamped to it. With 7 orbs and 3 flows, orb 6 gives 6 / 2 = 3, which is clamped to
            // 2. m_flowEnds is indexed with the same flowIndex, so it needs at least as many
            // entries as m_flowStarts.
            int flowIndex = Mathf.Min(i / perFlow, m_flowStarts.Length - 1);
            // The last flow also carries the spare orbs, so they are counted in its share.
            int onFlow = flowIndex == m_flowStarts.Length - 1 ? m_orbs.Length - flowIndex * perFlow : perFlow;
            Vector3 from = m_flowStarts[flowIndex];
            Vector3 to = m_flowEnds[flowIndex];

            // Dividing by travel makes orbs move at OrbSpeed distance units per second whatever
            // the flow's length. The 0.1 floor keeps a flow whose start and end coincide from
            // dividing by zero.
            float travel = Mathf.Max(0.1f, Vector3.Distance(from, to));
            // Orbs on one flow are spread evenly over the cycle, and each flow is shifted by 0.37.
            // For the last flow of 7 orbs over 3 flows, orbs 4, 5 and 6 get offsets 0, 1/3 and
            // 2/3, plus 0.74.
            float phase = Mathf.Repeat(t * OrbSpeed / travel + (i - flowIndex * perFlow) / (float)onFlow + flowIndex * 0.37f, 1f);

            orb.localPosition = Vector3.Lerp(from, to, phase);

            float arc = Mathf.Sin(phase * Mathf.PI);
            // arc is 0 at both ends of a flow and 1 halfway, so with m_orbSize 0.35 an orb grows
            // from 0.14 to 0.35 and shrinks again.
            orb.localScale = Vector3.one * (m_orbSize * (0.4f + 0.6f * arc));

            SetTint(_orbRenderers[i], Tint(1.3f, flow * (0.35f + 0.65f * arc)));
        }
    }

    private void UpdateBubble(float bubble, float flicker, float t)
    {
        if (m_bubble == null)
        {
            return;
        }

        bool visible = bubble > 0.01f;
        m_bubble.gameObject.SetActive(visible);

        if (!visible)
        {
            return;
        }

        // The bubble breathes by up to 2 percent around its target size.
        float overshoot = 1f + 0.02f * Mathf.Sin(t * 1.3f);

        float size = m_bubbleRadius * bubble * overshoot;
        m_bubble.localScale = Vector3.one * size;
        // The bubble rises as it grows. With radius 1.2, lift 0.9, bubble 0.5 and overshoot 1,
        // size is 0.6 and the offset above m_bubbleBase is 0.45 + 0.6 = 1.05.
        m_bubble.localPosition = m_bubbleBase + Vector3.up * (m_bubbleLift * bubble + size);

        if (m_film != null)
        {
            m_film.localRotation = Quaternion.Euler(
                12f * Mathf.Sin(t * 0.21f), t * 9f, 8f * Mathf.Cos(t * 0.17f));
        }

        SetTint(m_filmRenderer, Tint(1f, 0.6f * bubble));
        SetTint(m_rimRenderer, Tint(1.35f * flicker, 0.95f * bubble));

        float corePulse = 0.8f + 0.2f * Mathf.Sin(t * 2.3f);
        SetTint(m_coreRenderer, Tint(1.3f * corePulse, 0.65f * bubble));
    }
}
