/*
 * Base class for portal effects. It turns how brightly a glow renderer's shared material is
 * emitting into a 0 to 1 activation, then pushes tint and emission colors to renderers through one
 * MaterialPropertyBlock, so no material copies are made. Awake must run first, including from
 * subclass overrides, because it creates the block and resolves the tint property id.
 */
using UnityEngine;

namespace MasterPortal.Visuals;

public abstract class EnergyBase : MonoBehaviour
{
    public Color m_energyColor = new(0.48f, 0.24f, 1f);
    public string m_tintProperty = "_Color";
    public MeshRenderer m_glowSource;
    public Color m_idleGlow;
    public Color m_activeGlow;

    protected const float RampSeconds = 2.5f;
    protected static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
    protected int TintId;
    protected MaterialPropertyBlock Block;

    protected virtual void Awake()
    {
        TintId = Shader.PropertyToID(m_tintProperty);
        Block = new MaterialPropertyBlock();
    }

    protected float Activation()
    {
        var material = m_glowSource != null ? m_glowSource.sharedMaterial : null;
        if (material == null || !material.HasProperty(EmissionColor)) return 0f;
        float intensity = material.GetColor(EmissionColor).maxColorComponent;
        // The brightest emission channel is placed between the idle and active levels and clamped.
        // With idle 0.2, active 1.0 and current 0.6 the result is 0.5, and a missing source or
        // emission property gives 0.
        return Mathf.InverseLerp(m_idleGlow.maxColorComponent, m_activeGlow.maxColorComponent, intensity);
    }

    protected Color Tint(float intensity, float alpha)
    {
        // The energy color is rescaled so its brightest channel equals intensity. With (0.48,
        // 0.24, 1) and intensity 2 it becomes (0.96, 0.48, 2). The 0.001 floor prevents division
        // by zero for black.
        float max = Mathf.Max(0.001f, m_energyColor.maxColorComponent);
        var color = m_energyColor * (intensity / max);
        color.a = alpha;
        return color;
    }

    protected void SetTint(Renderer renderer, Color color)
    {
        if (renderer == null) return;
        // The block is cleared before setting, and SetPropertyBlock replaces the renderer's whole
        // block. A later SetTint or SetEmission on the same renderer therefore drops the other's
        // value.
        Block.Clear();
        Block.SetColor(TintId, color);
        renderer.SetPropertyBlock(Block);
    }

    protected void SetEmission(Renderer renderer, Color color)
    {
        if (renderer == null) return;
        Block.Clear();
        Block.SetColor(EmissionColor, color);
        renderer.SetPropertyBlock(Block);
    }

    protected static Transform CameraTransform()
    {
        return GameCamera.instance != null ? GameCamera.instance.transform : Camera.main?.transform;
    }

    protected static void Face(Transform disc, Transform camera, float spin)
    {
        if (disc == null || camera == null) return;
        // The disc's forward axis points away from the camera, then turns by spin degrees about
        // that axis. Near-zero distance is skipped because LookRotation needs a direction.
        var toward = disc.position - camera.position;
        if (toward.sqrMagnitude <= 0.0001f) return;
        disc.rotation = Quaternion.LookRotation(toward, camera.up) * Quaternion.Euler(0f, 0f, spin);
    }

    /// <summary>
    /// This is smoothstep on 0 to 1: 0.5 maps to 0.5, and 0.25 maps to 0.15625.
    /// </summary>
    protected static float Smooth(float x) => x * x * (3f - 2f * x);
}
