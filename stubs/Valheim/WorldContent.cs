// Stand-in for the game's content: layers, shaders, fonts, items and build pieces, made in plain code once per process.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

internal static class WorldContent
{
    private const int PieceLayer = 10;

    // Corners of a unit box (index = x + 2y + 4z), four per face, clockwise seen from outside.
    private static readonly int[] BoxFaces = { 0, 2, 3, 1, 5, 7, 6, 4, 4, 6, 2, 0, 1, 3, 7, 5, 2, 6, 7, 3, 1, 5, 4, 0 };

    internal static readonly List<GameObject> Prefabs = new List<GameObject>();
    internal static readonly List<GameObject> Items = new List<GameObject>();
    internal static readonly List<GameObject> HammerPieces = new List<GameObject>();
    internal static PieceTable HammerTable;
    internal static Shader MapShader;

    private static GameObject s_holder;
    private static Shader s_pieceShader;
    private static Texture2D s_flatNormal;
    private static Texture2D s_black;

    internal static void Ensure()
    {
        if (s_holder != null)
        {
            return;
        }

        foreach (var (layer, name) in new[] { (0, "Default"), (2, "Ignore Raycast"), (9, "character"),
            (PieceLayer, "piece"), (11, "terrain"), (12, "item") })
        {
            Simulation.DefineLayer(layer, name);
        }

        string ascii = new string(Enumerable.Range(32, 95).Select(c => (char)c).ToArray());
        Simulation.CreateFont("AveriaSerifLibre-Bold", ascii);
        Simulation.CreateFont("Norse-Bold", ascii);

        const ShaderPropertyType Tex = ShaderPropertyType.Texture, Col = ShaderPropertyType.Color, Num = ShaderPropertyType.Float;
        s_pieceShader = Simulation.RegisterShader("Custom/Piece", ("_MainTex", Tex), ("_BumpMap", Tex),
            ("_MetallicTex", Tex), ("_EmissionMap", Tex), ("_Color", Col), ("_MetalColor", Col), ("_EmissionColor", Col),
            ("_TriplanarMap", Num), ("_BumpScale", Num), ("_Metallic", Num), ("_Glossiness", Num));
        Shader particles = Simulation.RegisterShader("Particles/Standard Unlit", ("_MainTex", Tex), ("_Color", Col),
            ("_SrcBlend", Num), ("_DstBlend", Num), ("_ZWrite", Num), ("_Mode", Num));
        MapShader = Simulation.RegisterShader("Custom/Minimap", ("_MainTex", Tex), ("_zoom", Num),
            ("_pixelSize", Num), ("_mapCenter", ShaderPropertyType.Vector));
        s_flatNormal = Solid("flat_normal", new Color(0.5f, 0.5f, 1f));
        s_black = Solid("black", Color.black);

        // Inactive and kept across worlds: prefabs and items never wake; their placed copies do.
        s_holder = new GameObject("_GameContent");
        s_holder.SetActive(false);
        Object.DontDestroyOnLoad(s_holder);

        var table = new GameObject("_HammerPieceTable");
        table.transform.SetParent(s_holder.transform, false);
        HammerTable = table.AddComponent<PieceTable>();

        Item("Hammer", true).m_itemData.m_shared.m_buildPieces = HammerTable;
        foreach (string name in new[] { "Wood", "Stone", "FineWood", "GreydwarfEye", "SurtlingCore", "Crystal" })
        {
            Item(name, true);
        }
        Item("CopperOre", false);

        GameObject stone = Piece("stone_wall_1x1", "Stone wall", ("Stone", 6));
        Model(stone, PieceMaterial("stone", new Color(0.5f, 0.5f, 0.48f), Color.black, 0.1f, true),
            (new Vector3(0f, 0.5f, 0f), new Vector3(1f, 1f, 0.5f)));
        GameObject beam = Piece("darkwood_beam", "Dark wood beam", ("Wood", 2));
        Model(beam, PieceMaterial("darkwood", new Color(0.25f, 0.16f, 0.1f), Color.black, 0.2f, false),
            (new Vector3(0f, 0.125f, 0f), new Vector3(2f, 0.25f, 0.25f)));
        GameObject portal = PortalWood(particles);
        GameObject crystal = Piece("crystal_wall_1x1", "Crystal wall", ("Crystal", 2));
        Model(crystal, PieceMaterial("crystal", new Color(0.75f, 0.9f, 1f), new Color(0.3f, 0.5f, 0.6f), 0.9f, false),
            (new Vector3(0f, 0.5f, 0f), new Vector3(1f, 1f, 0.2f)));

        Prefabs.AddRange(new[] { stone, beam, crystal, portal });
        HammerPieces.AddRange(new[] { stone, beam, portal, crystal });
    }

    // The vanilla portal: a glowing wooden frame, a walk-in trigger and a particle vortex with a light.
    private static GameObject PortalWood(Shader particles)
    {
        GameObject portal = Piece("portal_wood", "Portal", ("FineWood", 20), ("GreydwarfEye", 10), ("SurtlingCore", 2));
        TeleportWorld teleport = portal.AddComponent<TeleportWorld>();

        Material wood = PieceMaterial("portal_wood", new Color(0.35f, 0.24f, 0.15f), teleport.m_colorUnconnected, 0.2f, false);
        wood.SetTexture("_EmissionMap", Texture2D.whiteTexture);
        wood.EnableKeyword("_EMISSION");
        teleport.m_model = Model(portal, wood,
            (new Vector3(-1.15f, 1.65f, 0f), new Vector3(0.3f, 3.3f, 0.4f)),
            (new Vector3(1.15f, 1.65f, 0f), new Vector3(0.3f, 3.3f, 0.4f)),
            (new Vector3(0f, 3.45f, 0f), new Vector3(2.6f, 0.3f, 0.4f)));

        GameObject trigger = Child(portal, "TeleportTrigger", 2);
        BoxCollider box = trigger.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.center = new Vector3(0f, 1.5f, 0f);
        box.size = new Vector3(2f, 3f, 0.5f);
        trigger.AddComponent<TeleportWorldTrigger>();

        var flare = new Material(particles) { name = "portal_flare" };
        flare.SetTexture("_MainTex", Texture2D.whiteTexture);
        flare.SetColor("_Color", new Color(1f, 0.6f, 0.2f, 0.8f));
        flare.SetFloat("_Mode", 4f);
        flare.SetFloat("_SrcBlend", 5f);
        flare.SetFloat("_DstBlend", 1f);
        flare.SetFloat("_ZWrite", 0f);
        GameObject vortex = Child(portal, "_target_found_red", PieceLayer);
        vortex.transform.localPosition = new Vector3(0f, 1.5f, 0f);
        foreach (string name in new[] { "Swirl", "Sparks" })
        {
            Child(vortex, name, PieceLayer).AddComponent<ParticleSystemRenderer>().sharedMaterial = flare;
        }
        Light light = Child(vortex, "Light", PieceLayer).AddComponent<Light>();
        light.color = new Color(1f, 0.55f, 0.2f);
        light.intensity = 1.5f;
        teleport.m_target_found = vortex;
        return portal;
    }

    private static ItemDrop Item(string name, bool teleportable)
    {
        var item = Child(s_holder, name, 12).AddComponent<ItemDrop>();
        item.m_itemData.m_shared.m_teleportable = teleportable;
        Items.Add(item.gameObject);
        return item;
    }

    private static GameObject Piece(string prefab, string name, params (string item, int amount)[] recipe)
    {
        GameObject go = Child(s_holder, prefab, PieceLayer);
        go.AddComponent<ZNetView>();
        var piece = go.AddComponent<Piece>();
        piece.m_name = name;
        piece.m_description = name + ", a vanilla piece.";
        piece.m_resources = recipe.Select(r => new Piece.Requirement
        {
            m_resItem = Items.First(i => i.name == r.item).GetComponent<ItemDrop>(),
            m_amount = r.amount
        }).ToArray();
        // Piece icons are plain grey squares in this stub, unlike the game's drawn icons.
        Texture2D icon = Solid(prefab + "_icon", Color.gray);
        piece.m_icon = Sprite.Create(icon, new Rect(0f, 0f, icon.width, icon.height), new Vector2(0.5f, 0.5f));
        return go;
    }

    // A "model" child drawing the boxes with the material, and one solid collider per box.
    private static MeshRenderer Model(GameObject piece, Material material, params (Vector3 center, Vector3 size)[] boxes)
    {
        GameObject model = Child(piece, "model", PieceLayer);
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        foreach (var (center, size) in boxes)
        {
            int first = vertices.Count;
            for (int i = 0; i < 8; i++)
            {
                vertices.Add(center + new Vector3(
                    ((i & 1) - 0.5f) * size.x, ((i >> 1 & 1) - 0.5f) * size.y, ((i >> 2 & 1) - 0.5f) * size.z));
            }
            for (int f = 0; f < BoxFaces.Length; f += 4)
            {
                triangles.AddRange(new[] { BoxFaces[f], BoxFaces[f + 1], BoxFaces[f + 2],
                    BoxFaces[f], BoxFaces[f + 2], BoxFaces[f + 3] }.Select(c => first + c));
            }

            BoxCollider collider = model.AddComponent<BoxCollider>();
            collider.center = center;
            collider.size = size;
        }

        var mesh = new Mesh { name = piece.name };
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateBounds();
        model.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = model.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        return renderer;
    }

    private static Material PieceMaterial(string name, Color albedo, Color emission, float gloss, bool triplanar)
    {
        var material = new Material(s_pieceShader) { name = name };
        material.SetTexture("_MainTex", Solid(name + "_d", albedo));
        material.SetTexture("_BumpMap", s_flatNormal);
        material.SetTexture("_MetallicTex", s_black);
        material.SetTexture("_EmissionMap", s_black);
        material.SetColor("_Color", Color.white);
        material.SetColor("_MetalColor", Color.white);
        material.SetColor("_EmissionColor", emission);
        material.SetFloat("_TriplanarMap", triplanar ? 1f : 0f);
        material.SetFloat("_BumpScale", 1f);
        material.SetFloat("_Metallic", 0f);
        material.SetFloat("_Glossiness", gloss);
        return material;
    }

    private static Texture2D Solid(string name, Color color)
    {
        var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
        texture.SetPixels(Enumerable.Repeat(color, 16).ToArray());
        texture.Apply();
        return texture;
    }

    private static GameObject Child(GameObject parent, string name, int layer)
    {
        var go = new GameObject(name) { layer = layer };
        go.transform.SetParent(parent.transform, false);
        return go;
    }
}
