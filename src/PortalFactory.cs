using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace MasterPortal
{
    /// <summary>
    /// Prefabs MasterPortal and MinorPortal, created from the vanilla portal:
    /// the GameObjects are cloned (never modified) and registered in
    /// ZNetScene. The clones hang from an inactive holder that survives
    /// scene loads.
    /// </summary>
    internal static class PortalFactory
    {
        internal const string BasePrefabName = "portal_wood";
        internal const string MasterPrefabName = "MasterPortal";
        internal const string MinorPrefabName = "MinorPortal";

        /// <summary>
        /// Ceiling for the rune's emissive intensity when recoloring.
        /// </summary>
        private const float MaxRuneIntensity = 1.4f;

        /// <summary>
        /// Private field read by reflection; if it is missing the prefab is added to the list but
        /// cannot be looked up by hash.
        /// </summary>
        private static readonly FieldInfo NamedPrefabsField =
            typeof(ZNetScene).GetField("m_namedPrefabs", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static GameObject MasterPrefab { get; private set; }
        internal static GameObject MinorPrefab { get; private set; }

        private static GameObject _holder;

        /// <summary>
        /// Builds the variants from the vanilla portal and registers them
        /// in ZNetScene.
        /// </summary>
        internal static void Rebuild()
        {
            var scene = ZNetScene.instance;
            if (scene == null)
            {
                return;
            }

            var original = scene.GetPrefab(BasePrefabName);
            if (original == null)
            {
                MasterPortalPlugin.Log.LogError(
                    "Base prefab 'portal_wood' not found: the portals will not be registered.");
                return;
            }

            if (_holder != null)
            {
                // Destroying the old holder also destroys the previous clones.
                UnityEngine.Object.Destroy(_holder);
            }

            // Release what the models created for the previous variants.
            MasterPortal.Visuals.PortalModels.ReleaseCreated();

            // Inactive holder: the clones do not run Awake/Start.
            // On a rebuild the previous clones are destroyed with their holder.
            _holder = new GameObject("MasterPortalPrefabHolder");
            // The holder is deactivated before any clone is added, so the clones never run Awake
            // or Start.
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);

            // Both variants are cloned from the unmodified base prefab, so neither inherits
            // changes made to the other.
            MasterPrefab = CreateVariant(scene, original, MasterPrefabName, isMaster: true);
            MinorPrefab = CreateVariant(scene, original, MinorPrefabName, isMaster: false);

            MasterPortalPlugin.Log.LogInfo("Prefabs 'MasterPortal' and 'MinorPortal' created from 'portal_wood'.");
        }

        private static GameObject CreateVariant(
            ZNetScene scene, GameObject basePrefab, string name, bool isMaster)
        {
            var go = UnityEngine.Object.Instantiate(basePrefab, _holder.transform, false);
            go.name = name; // ZNetScene looks the prefab up by this name.

            var piece = go.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = isMaster ? ModConfig.MasterName.Value : ModConfig.MinorName.Value;
                piece.m_description =
                    isMaster ? ModConfig.MasterDescription.Value : ModConfig.MinorDescription.Value;
                piece.m_enabled = true;
                piece.m_clipGround = true;
            }

            var hub = go.AddComponent<HubPortal>();
            hub.m_isMaster = isMaster;

            var tw = go.GetComponent<TeleportWorld>();
            if (tw != null)
            {
                tw.m_allowAllItems = ModConfig.AllowAllItems.Value;
                // Both variants take the master glow colour.
                tw.m_colorTargetfound = Recolor(tw.m_colorTargetfound, ModConfig.MasterGlowColor.Value);
            }

            // Custom model on top of the vanilla portal.
            if (ModConfig.CustomModels.Value)
            {
                MasterPortal.Visuals.PortalModels.Apply(go, isMaster, scene);
            }

            RegisterInScene(scene, go);
            return go;
        }

        /// <summary>
        /// Renders the icons of the pieces that use a custom model.
        /// </summary>
        internal static void RenderIcons()
        {
            if (!ModConfig.CustomModels.Value)
            {
                return;
            }

            // Missing prefabs or a failed render leave the existing icon as it is.
            foreach (var go in new[] { MasterPrefab, MinorPrefab })
            {
                var piece = go != null ? go.GetComponent<Piece>() : null;
                var icon = piece != null
                    ? MasterPortal.Visuals.IconRenderer.Render(go, MasterPortal.Visuals.PortalModels.ModelName)
                    : null;
                if (icon != null)
                {
                    piece.m_icon = icon;
                    MasterPortalPlugin.Log.LogInfo("Icon for '" + go.name + "' rendered from the model.");
                }
            }
        }

        /// <summary>
        /// Recolors the target found color without touching the original:
        /// keeps the vanilla intensity, capped at MaxRuneIntensity, and only
        /// changes the hue.
        /// </summary>
        private static Color Recolor(Color original, string hex)
        {
            if (!ColorUtility.TryParseHtmlString(hex, out var target))
            {
                MasterPortalPlugin.Log.LogWarning(
                    "Invalid color '" + hex + "': the portals will use the vanilla color.");
                return original;
            }

            // Example: a vanilla colour of (2, 1, 0) gives intensity min(1.4, 2) = 1.4; a target
            // of (0, 0.5, 1) then gives scale 1.4 and a result of (0, 0.7, 1.4).
            float intensity = Mathf.Min(
                MaxRuneIntensity, Mathf.Max(original.r, Mathf.Max(original.g, original.b)));
            float targetIntensity = Mathf.Max(target.r, Mathf.Max(target.g, target.b));
            // A black original or target would give a zero or undefined scale, so the original
            // colour is kept.
            if (intensity <= 0f || targetIntensity <= 0f)
            {
                return original;
            }

            float scale = intensity / targetIntensity;
            return new Color(target.r * scale, target.g * scale, target.b * scale, original.a);
        }

        private static void RegisterInScene(ZNetScene scene, GameObject prefab)
        {
            if (!scene.m_prefabs.Contains(prefab))
            {
                scene.m_prefabs.Add(prefab);
            }

            var named = NamedPrefabsField?.GetValue(scene) as Dictionary<int, GameObject>;
            if (named != null)
            {
                // Assigning by index overwrites a stale entry with the same hash instead of
                // throwing.
                named[prefab.name.GetStableHashCode()] = prefab;
            }
            else
            {
                MasterPortalPlugin.Log.LogError(
                    "Cannot access ZNetScene.m_namedPrefabs: '" + prefab.name + "' will not be buildable.");
            }
        }

        /// <summary>
        /// Needs the ObjectDB: the recipes resolve their items there and the
        /// pieces go into the hammer's PieceTable.
        /// </summary>
        internal static void TryFinalize()
        {
            if (MasterPrefab == null || MinorPrefab == null)
            {
                return;
            }

            var odb = ObjectDB.instance;
            // An empty item list means ObjectDB has not been filled yet; the call can be repeated
            // later.
            if (odb == null || odb.m_items.Count == 0)
            {
                return;
            }

            var hammer = odb.GetItemPrefab("Hammer");
            var table = hammer != null
                ? hammer.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces
                : null;
            if (table == null)
            {
                return;
            }

            ApplyRequirements(odb, MasterPrefab, ModConfig.MasterRequirements.Value);
            ApplyRequirements(odb, MinorPrefab, ModConfig.MinorRequirements.Value);

            AddToTable(table, MasterPrefab);
            AddToTable(table, MinorPrefab);
        }

        /// <summary>
        /// Adds the prefab to the table after portal_wood, dropping destroyed
        /// entries and stale ones with the same name.
        /// </summary>
        private static void AddToTable(PieceTable table, GameObject prefab)
        {
            // Clears destroyed prefabs and older clones with the same name left by a previous
            // rebuild.
            table.m_pieces.RemoveAll(p =>
                p == null || (p != prefab && p.name == prefab.name));

            if (table.m_pieces.Contains(prefab))
            {
                return;
            }

            // Only reached for a non-null prefab, since nulls were removed just above.
            int baseIndex = table.m_pieces.FindIndex(p => p.name == BasePrefabName);
            if (baseIndex >= 0)
            {
                // After portal_wood and after any of the portals that may
                // already be in the table (reload of the plugin).
                int index = baseIndex + 1;
                // Skipping over existing HubPortal pieces keeps the two variants next to each
                // other.
                while (index < table.m_pieces.Count
                       && table.m_pieces[index].GetComponent<HubPortal>() != null)
                {
                    index++;
                }
                table.m_pieces.Insert(index, prefab);
            }
            else
            {
                table.m_pieces.Add(prefab);
            }

            MasterPortalPlugin.Log.LogInfo("'" + prefab.name + "' added to the hammer.");
        }

        /// <summary>
        /// Config format: "Item1:Amount1, Item2:Amount2".
        /// Items are looked up in ObjectDB.
        /// </summary>
        private static void ApplyRequirements(ObjectDB odb, GameObject prefab, string raw)
        {
            var piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_resources = ParseRequirements(odb, raw, piece.m_resources);
            }
        }

        private static Piece.Requirement[] ParseRequirements(
            ObjectDB odb, string raw, Piece.Requirement[] fallback)
        {
            var list = new List<Piece.Requirement>();
            foreach (var token in (raw ?? string.Empty).Split(
                new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = token.Trim().Split(':');
                // Entries that are not exactly name:amount or whose amount is not positive are
                // skipped with a warning.
                if (parts.Length != 2 || !int.TryParse(parts[1].Trim(), out int amount) || amount <= 0)
                {
                    MasterPortalPlugin.Log.LogWarning(
                        "Invalid requirement '" + token + "'. Expected format Prefab:Amount.");
                    continue;
                }

                var itemPrefab = odb.GetItemPrefab(parts[0].Trim());
                var item = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
                if (item == null)
                {
                    MasterPortalPlugin.Log.LogWarning(
                        "Item '" + parts[0].Trim() + "' not found in ObjectDB: skipped.");
                    continue;
                }

                // m_recover set to true makes the materials refundable when the piece is removed.
                list.Add(new Piece.Requirement { m_resItem = item, m_amount = amount, m_recover = true });
            }

            if (list.Count == 0)
            {
                MasterPortalPlugin.Log.LogWarning("No valid requirements in the config: keeping the vanilla portal recipe.");
                // A blank or fully invalid config keeps the recipe already on the piece instead of
                // making it free.
                return fallback ?? Array.Empty<Piece.Requirement>();
            }

            return list.ToArray();
        }
    }
}
