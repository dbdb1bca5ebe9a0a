// Stand-in for the game's executable: runs the loader, boots a world it hosts and plays typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

internal static class Program
{
    private const float Frame = 0.02f;

    private static readonly string[] Usages =
    {
        "hammer", "build PREFAB X Z [YAW]", "remove N", "goto X Z", "where", "look N", "use N", "key NAME",
        "type TEXT", "mouse X Y", "click X Y", "drag X1 Y1 X2 Y2", "wheel D", "wait SECONDS", "screen",
        "inspect N", "give ITEM N", "quit",
    };

    private static readonly string[] TintNames = { "_Color", "_TintColor", "_EmissionColor" };

    private static readonly Dictionary<int, GameObject> Pieces = new Dictionary<int, GameObject>();
    private static int lastPiece;

    private static int Main(string[] args)
    {
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        if (args.Any(a => a != "--nomap"))
        {
            Console.WriteLine("usage: Launcher [--nomap]");
        }

        Paths.GameRootPath = AppContext.BaseDirectory;
        Chainloader.Start();
        WorldBoot.Start(args.Contains("--nomap"));
        Steps(10);
        Console.WriteLine("World ready. Type commands (quit to end).");

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0)
            {
                continue;
            }
            Console.WriteLine("> " + line);
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            string command = words[0].ToLowerInvariant();
            if (command == "quit")
            {
                break;
            }
            try
            {
                if (!Run(command, words.Skip(1).ToArray(), line.Substring(words[0].Length).Trim()))
                {
                    string usage = Usages.FirstOrDefault(u => u.Split(' ')[0] == command);
                    Console.WriteLine("usage: " + (usage ?? string.Join(" | ", Usages.Select(u => u.Split(' ')[0]))));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message);
            }
            if (command != "wait")
            {
                Steps(3);
            }
        }
        WorldBoot.End();
        return 0;
    }

    // Runs one command; false when it is unknown or its arguments are bad.
    private static bool Run(string command, string[] a, string rest)
    {
        Player player = Player.m_localPlayer;
        switch (command)
        {
            case "hammer" when a.Length == 0:
                List<GameObject> list = HammerPieces();
                for (int i = 0; i < list.Count; i++)
                {
                    Piece piece = list[i].GetComponent<Piece>();
                    string recipe = string.Join(", ",
                        piece.m_resources.Select(r => r.m_resItem.gameObject.name + ":" + r.m_amount));
                    Console.WriteLine((i + 1) + ". " + list[i].name + " \"" + piece.m_name + "\" " + recipe);
                }
                return true;
            case "build" when (a.Length == 3 || a.Length == 4) && Num(a[1], out float x) && Num(a[2], out float z):
                float yaw = 0f;
                if (a.Length == 4 && !Num(a[3], out yaw))
                {
                    return false;
                }
                GameObject prefab = HammerPieces().FirstOrDefault(p => p.name == a[0]);
                if (prefab == null)
                {
                    Console.WriteLine("The hammer has no piece " + a[0] + ".");
                    return true;
                }
                var pos = new Vector3(x, 0f, z);
                GameObject built = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0f, yaw, 0f));
                Pieces[++lastPiece] = built;
                Console.WriteLine("Built " + prefab.name + " as piece " + lastPiece + " at " + V(pos));
                return true;
            case "remove" when a.Length == 1 && PieceArg(a[0], out GameObject go):
                ZNetScene.instance.Destroy(go);
                Pieces.Remove(int.Parse(a[0]));
                Console.WriteLine("Removed piece " + a[0]);
                return true;
            case "goto" when a.Length == 2 && Num(a[0], out float gx) && Num(a[1], out float gz):
                // Nobody walks while being teleported.
                while (player.IsTeleporting())
                {
                    Simulation.Step(0.02f);
                }
                player.transform.position = new Vector3(gx, 0f, gz);
                Console.WriteLine("Walked to " + V(player.transform.position));
                return true;
            case "where" when a.Length == 0:
                Console.WriteLine("Player at " + V(player.transform.position) + ", camera distance "
                    + F(GameCamera.instance.m_distance));
                return true;
            case "look" when a.Length == 1 && PieceArg(a[0], out GameObject go):
                Hoverable hover = go.GetComponentInChildren<Hoverable>();
                Console.WriteLine(hover == null ? "Nothing to look at." : hover.GetHoverText());
                return true;
            case "use" when a.Length == 1 && PieceArg(a[0], out GameObject go):
                player.SetHover(go);
                Simulation.KeyDown(KeyCode.E, 'e');
                Simulation.KeyUp(KeyCode.E);
                return true;
            case "key" when a.Length == 1 && Enum.TryParse(a[0], true, out KeyCode key) && Enum.IsDefined(typeof(KeyCode), key):
                Simulation.KeyDown(key, Character(key.ToString()));
                Simulation.KeyUp(key);
                return true;
            case "type" when rest.Length > 0:
                Simulation.TypeText(rest);
                return true;
            case "mouse" when a.Length == 2 && Num(a[0], out float mx) && Num(a[1], out float my):
                Simulation.MouseMove(mx, my);
                return true;
            case "click" when a.Length == 2 && Num(a[0], out float cx) && Num(a[1], out float cy):
                Simulation.MouseMove(cx, cy);
                Steps(1);
                Simulation.MouseDown(0);
                Steps(1);
                Simulation.MouseUp(0);
                return true;
            case "drag" when a.Length == 4 && Num(a[0], out float x1) && Num(a[1], out float y1)
                && Num(a[2], out float x2) && Num(a[3], out float y2):
                Simulation.MouseMove(x1, y1);
                Steps(1);
                Simulation.MouseDown(0);
                Steps(1);
                for (int i = 1; i <= 5; i++)
                {
                    Simulation.MouseDrag(x1 + (x2 - x1) * i / 5f, y1 + (y2 - y1) * i / 5f);
                    Steps(1);
                }
                Simulation.MouseUp(0);
                return true;
            case "wheel" when a.Length == 1 && Num(a[0], out float notches):
                Simulation.Wheel(notches);
                return true;
            case "wait" when a.Length == 1 && Num(a[0], out float seconds) && seconds >= 0f && seconds <= 3600f:
                Steps(Mathf.RoundToInt(seconds / Frame));
                return true;
            case "screen" when a.Length == 0:
                foreach (GuiItem item in Simulation.LastGui)
                {
                    Rect r = item.Rect;
                    Console.WriteLine(item.Kind + " [" + F(r.x) + "," + F(r.y) + " " + F(r.width) + "×" + F(r.height) + "] "
                        + (item.Text ?? "").Replace("\n", " / ") + (item.Focused ? "  <focus>" : ""));
                }
                return true;
            case "inspect" when a.Length == 1 && PieceArg(a[0], out GameObject go):
                Inspect(go);
                return true;
            case "give" when a.Length == 2 && int.TryParse(a[1], out int amount) && amount > 0:
                Console.WriteLine(player.GetInventory().AddItem(a[0], amount)
                    ? "Gave " + amount + " " + a[0]
                    : "No item " + a[0] + ".");
                return true;
            default:
                return false;
        }
    }

    private static void Steps(int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            Simulation.Step(Frame);
        }
    }

    private static List<GameObject> HammerPieces() =>
        ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;

    private static bool PieceArg(string text, out GameObject go)
    {
        go = null;
        if (!int.TryParse(text, out int n))
        {
            return false;
        }
        if (!Pieces.TryGetValue(n, out go) || go == null)
        {
            throw new ArgumentException("no piece " + n + " (build one first)");
        }
        return true;
    }

    // One line per object, indented by depth: active, local position and scale, renderer, material, tint.
    private static void Inspect(GameObject root)
    {
        foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
        {
            int depth = 0;
            for (Transform p = t; p != root.transform; p = p.parent)
            {
                depth++;
            }
            string line = new string(' ', depth * 2) + t.name + (t.gameObject.activeSelf ? "" : " (inactive)")
                + " pos " + V(t.localPosition) + " scale " + V(t.localScale);
            Renderer renderer = t.GetComponent<Renderer>();
            if (renderer != null)
            {
                Material material = renderer.sharedMaterial;
                line += " | " + renderer.GetType().Name + (renderer.enabled ? "" : " (off)")
                    + " mat " + (material != null ? material.name : "none");
                var block = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(block);
                string tint = null;
                foreach (string property in TintNames)
                {
                    Color c = block.GetColor(Shader.PropertyToID(property));
                    if (tint == null && c != default(Color))
                    {
                        tint = "block " + property + " " + C(c);
                    }
                }
                if (tint == null && material != null)
                {
                    bool glows = material.HasProperty("_EmissionColor")
                        && material.GetColor("_EmissionColor") != default(Color);
                    string property = glows ? "_EmissionColor" : material.HasProperty("_Color") ? "_Color" : null;
                    tint = property != null ? property + " " + C(material.GetColor(property)) : null;
                }
                line += tint != null ? " tint " + tint : "";
            }
            Collider collider = t.GetComponent<Collider>();
            if (collider != null)
            {
                line += " | " + collider.GetType().Name + (collider.isTrigger ? " trigger" : "")
                    + (collider is BoxCollider box ? " size " + V(box.size) : "");
            }
            Console.WriteLine(line);
        }
    }

    // The character a key types, for letters, digits and space.
    private static char Character(string key)
    {
        if (key.Length == 1)
        {
            return char.ToLowerInvariant(key[0]);
        }
        if ((key.StartsWith("Alpha") || key.StartsWith("Keypad")) && char.IsDigit(key[key.Length - 1]))
        {
            return key[key.Length - 1];
        }
        return key == "Space" ? ' ' : '\0';
    }

    private static bool Num(string text, out float value) =>
        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    private static string F(float f) => f.ToString("0.##", CultureInfo.InvariantCulture);

    private static string V(Vector3 v) => "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")";

    private static string C(Color c) => "(" + F(c.r) + ", " + F(c.g) + ", " + F(c.b) + ", " + F(c.a) + ")";
}
