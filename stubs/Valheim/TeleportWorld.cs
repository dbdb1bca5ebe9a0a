// Stand-in for the game's portal (TeleportWorld), its walk-in trigger (TeleportWorldTrigger) and the hover/use interfaces.
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public class TeleportWorld : MonoBehaviour, Hoverable, Interactable
{
    private const string EmissionColor = "_EmissionColor";

    public bool m_allowAllItems;
    public Color m_colorUnconnected = new Color(0.15f, 0.08f, 0f);
    public Color m_colorTargetfound = new Color(2f, 1f, 0f);
    public MeshRenderer m_model;
    public GameObject m_target_found;

    // The model's glow eases towards the connected colour while a target is found, back otherwise.
    private void Update()
    {
        if (m_model == null)
        {
            return;
        }

        Material material = m_model.material;
        Color target = TargetFound() ? m_colorTargetfound : m_colorUnconnected;
        material.SetColor(EmissionColor, Color.Lerp(material.GetColor(EmissionColor), target, Time.deltaTime * 2f));
    }

    // The vanilla portal has no pairing in the stand-in, so it never has a target.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TargetFound() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        if (!TargetFound())
        {
            player.Message(MessageHud.MessageType.Center, "This portal has no destination");
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }

        System.Console.WriteLine("Portal: tag input opened");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => "Portal\n[E] Set tag";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => "Portal";
}

public class TeleportWorldTrigger : MonoBehaviour
{
    private TeleportWorld m_teleportWorld;
    private bool m_inside;

    private void Awake()
    {
        m_teleportWorld = GetComponentInParent<TeleportWorld>();
    }

    // Fires once when the local player's body (feet + 1 m) enters the box; nothing counts while
    // the player is being teleported.
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player != null && player.IsTeleporting())
        {
            return;
        }
        BoxCollider box = GetComponent<BoxCollider>();
        bool inside = player != null && box != null && box.enabled
            && Contains(box, player.transform.position + Vector3.up);
        if (inside && !m_inside && m_teleportWorld != null)
        {
            m_teleportWorld.Teleport(player);
        }
        m_inside = inside;
    }

    private bool Contains(BoxCollider box, Vector3 point)
    {
        Vector3 local = transform.InverseTransformPoint(point) - box.center;
        Vector3 half = box.size * 0.5f;
        return Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.y) <= half.y && Mathf.Abs(local.z) <= half.z;
    }
}
