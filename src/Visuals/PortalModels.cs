/*
 * Replaces a portal clone's vanilla look with a model generated in code. Apply checks that the
 * clone has a TeleportWorld and a measurable trigger box, then resolves a palette of materials
 * copied from vanilla prefabs and dressed with procedural textures. It then hides the old
 * renderers, strips the solid colliders and hands a Model to BuildMaster or BuildMinor. Those
 * builders push geometry into one MeshBuilder per material and add box and mesh colliders. They
 * emit one renderer per material and wire the results into a MasterEnergy or MinorEnergy
 * component. Every mesh and material made along the way goes into the static Created list, which
 * ReleaseCreated destroys, while the procedural textures stay cached in static fields and are
 * reused by later calls.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace MasterPortal.Visuals
{
    // Rebuilds the visuals of the clone, which otherwise keeps vanilla's model. Every
    // mesh is generated in code and every material is an instance of a material or
    // shader found at runtime.
    //
    // Everything built here is parented under a single child of the clone.
    internal static class PortalModels
    {
        /// <summary>
        /// Name of the single child GameObject that holds every renderer and collider built for the
        /// clone.
        /// </summary>
        internal const string ModelName = "MasterPortal_Model";

        /// <summary>
        /// The procedural textures are created on first use and then shared by every portal and
        /// every later Apply. They are not put in Created, so ReleaseCreated leaves them alive.
        /// </summary>
        private static ProceduralTextures.Pair _granite;
        private static ProceduralTextures.Pair _flagstone;
        private static ProceduralTextures.Pair _metal;
        private static Texture2D _rim;
        private static Texture2D _film;
        private static Texture2D _glow;
        /// <summary>
        /// _beam is the unpulsed strip used with Sprites/Default. _pulsedBeam is the pulsed one,
        /// used when the particle material stands in and the strip is scrolled.
        /// </summary>
        private static Texture2D _beam;
        private static Texture2D _pulsedBeam;

        /// <summary>
        /// Materials for one Apply call. Stone, Floor, Iron, Bronze, Crystal, Glow and the bubble
        /// and flow materials are fresh copies listed in Created, while DarkWood is the vanilla
        /// material itself. Crystal and the bubble and flow materials may stay null, and the
        /// builders skip those parts when they are.
        /// </summary>
        private sealed class Palette
        {
            public Material Stone;
            public Material Floor;
            public Material DarkWood;
            public Material Iron;
            public Material Bronze;
            public Material Crystal;
            public Material Glow;

            // Bubble: three translucent surfaces on procedural textures.
            public Material BubbleFilm;    // the translucent dome
            public Material BubbleRim;     // the luminous rim
            public Material BubbleCore;    // the bright heart
            public string BubbleTint;      // Shader property tinting the three above

            // Flow: the material of the energy strips, on a procedural texture.
            public Material EnergyBeam;
            public string EnergyTint;      // Shader property receiving the energy colour
            public bool BeamScrolls;       // the strip texture is pulsed and scrolled along the flow
            /// <summary>
            /// Parsed from the MasterGlowColor setting. It is used for the crystals, the vortex
            /// lights and the energy components of both portal kinds.
            /// </summary>
            public Color EnergyColor;
        }

        // Everything the mod has made on its own: meshes and materials.
        private static readonly List<Object> Created = new List<Object>();

        /// <summary>
        /// Destroys the listed assets and empties the list. Entries already destroyed compare equal
        /// to null under Unity's overloaded equality and are skipped. Destroy is deferred to the
        /// end of the frame, so anything still using these assets keeps them until then. Vanilla
        /// materials such as DarkWood were never listed and survive.
        /// </summary>
        internal static void ReleaseCreated()
        {
            foreach (Object asset in Created)
            {
                if (asset != null)
                {
                    Object.Destroy(asset);
                }
            }
            Created.Clear();
        }

        // Hides the vanilla model of the clone and builds the custom one in its place.
        internal static void Apply(
            GameObject clone, bool isMaster, ZNetScene scene)
        {
            TeleportWorld teleport = clone.GetComponent<TeleportWorld>();

            // The three checks come before anything is hidden or destroyed, so any failure leaves
            // the clone exactly as vanilla built it.
            if (teleport == null)
            {
                MasterPortalPlugin.Log.LogWarning(
                    $"{clone.name}: TeleportWorld missing, keeping the vanilla model.");
                return;
            }

            if (!TryMeasureOpening(clone, out Opening opening))
            {
                MasterPortalPlugin.Log.LogWarning(
                    $"{clone.name}: cannot measure the portal opening, keeping the vanilla model.");
                return;
            }

            // ResolvePalette reads teleport.m_model through MakeGlowMaterial, so it must run
            // before m_model is redirected below. A null palette means the stone or wood template
            // was not found, which has already been logged.
            Palette palette = ResolvePalette(scene, teleport, isMaster);
            if (palette == null)
            {
                return;
            }

            // Renderers are hidden and colliders removed before the new model exists. In the other
            // order, RemoveSolidColliders would also destroy the model's own colliders and
            // HideOriginalRenderers would disable the new renderers. The two returned layers are
            // stored in Model, so every renderer and collider created later inherits them.
            int layer = HideOriginalRenderers(clone, teleport);
            int colliderLayer = RemoveSolidColliders(clone);
            GameObject modelObject = new GameObject(ModelName) { layer = layer };
            modelObject.transform.SetParent(clone.transform, false);

            Model model = new Model
            {
                Root = modelObject.transform,
                RenderLayer = layer,
                ColliderLayer = colliderLayer
            };
            // The master build ignores the measured opening and centres on the clone's origin. The
            // minor build anchors under the opening's centre.
            MeshRenderer glowSource = isMaster
                ? BuildMaster(model, clone, palette, teleport)
                : BuildMinor(model, clone, opening, palette, teleport);

            // Points the game's highlight at the new glow renderer.
            if (glowSource != null)
            {
                // When no glow renderer was emitted, m_model keeps its vanilla renderer, which has
                // just been disabled.
                teleport.m_model = glowSource;
            }

            // The vortex particles are ParticleSystemRenderers, which HideOriginalRenderers never
            // touches, so they are disabled separately here for both portal kinds.
            HideVanillaVortex(teleport, palette.EnergyColor);

            MasterPortalPlugin.Log.LogInfo(
                $"{clone.name}: custom model built, {model.Colliders} colliders.");
        }

        // --- Master portal ----------------------------------------------------

        // A stone landing with a central seat, three pillars carrying crystals, energy
        // flows running from the crystals to the centre and a bubble above the seat.
        private static MeshRenderer BuildMaster(
            Model model, GameObject clone, Palette palette, TeleportWorld teleport)
        {
            Vector3 centre = Vector3.zero;

            // Out-of-range settings are clamped: a radius of 12 becomes 8, and a pillar height of
            // 0.5 becomes 1.
            float radius = Mathf.Clamp(ModConfig.PlatformRadius.Value, 3f, 8f);
            float pillarHeight = Mathf.Clamp(ModConfig.PillarHeight.Value, 1f, 5f);

            // Every element scales with the platform radius.
            float height = radius / 4.5f;

            // With radius 4.5, height is 1. A radius of 3 gives about 0.667 and 8 gives about
            // 1.78. The worked numbers below use height 1 and pillar height 3. Each For call
            // returns the one builder kept for that material, creating it on first request.
            MeshBuilder stone = model.For(palette.Stone);
            MeshBuilder floor = model.For(palette.Floor);
            MeshBuilder bronze = model.For(palette.Bronze);
            MeshBuilder glow = model.For(palette.Glow);

            // Landing: a truncated cone at ground level over a prism sinking into the ground.
            float innerRadius = radius - 0.4f;
            // innerRadius sits 0.4 inside the rim, 4.1 for radius 4.5. The landing's sloped top
            // and its buried prism both go into the floor builder.
            floor.Frustum(centre, radius, innerRadius, 0f, 0.1f, 64);
            floor.Prism(centre, radius, -0.6f, 0f, 64);

            // Bronze border on the landing's top.
            bronze.Annulus(
                centre, innerRadius - 0.22f, innerRadius - 0.08f, 0.1f, 0.115f, 64);

            // Walkable disc.
            MeshBuilder discShape = new MeshBuilder();
            // A separate builder, never rendered, gives the walkable collider the same radii and
            // heights as the landing's top with 32 segments instead of 64.
            discShape.Frustum(centre, radius, innerRadius, 0f, 0.1f, 32);
            model.Collider(discShape);

            // Central seat with its bronze ring, glowing ring and rune.
            float baseRadius = 1f * height;
            float tip = 0.17f;
            // tip, 0.17, is the seat's top height. The glow ring spans tip to tip + 0.01, and the
            // seat rune is placed at tip, so both sit on the seat's surface.
            stone.Frustum(centre, baseRadius + 0.08f, baseRadius, 0.09f, tip, 32);
            bronze.Annulus(centre, baseRadius + 0.08f, baseRadius + 0.16f, 0.1f, 0.12f, 32);
            glow.Annulus(centre, baseRadius * 0.72f, baseRadius * 0.8f, tip, tip + 0.01f, 48);
            Runes.Add(glow, 0, centre + Vector3.up * tip, Vector3.forward, Vector3.up, 0.9f * height);

            float crystalHeight = 1.2f * height;
            // Each crystal's base sits 0.85 height above the pillar top (footTop = 0.1 +
            // pillarHeight), for example 0.1 + 3 + 0.85 = 3.95.
            float crystalTop = 0.1f + pillarHeight + 0.85f * height;
            Vector3 seat = centre + Vector3.up * tip;
            // Because seat.y + stem + crystalHeight equals crystalTop whenever the floor of 0.3
            // height does not apply, the reliquary sits level with the crystal bases: 0.17 + 2.58
            // + 1.2 = 3.95. With pillar height 1 and radius 8, the floor wins and the reliquary
            // rises above the crystals.
            float stem = Mathf.Max(0.3f * height, crystalTop - tip - crystalHeight);
            Vector3 reliquaryBase = seat + Vector3.up * (stem + crystalHeight);

            // Outer bronze ring with six runes around it.
            float bronzeRadius = 1.6f * height;
            // Six runes sit at 30, 90, …, 330 degrees, 0.9 beyond the bronze radius of 1.6 height
            // and 0.1 up on the landing's top. Rune index 0 is the seat's, so these runes take
            // indices 1 to 6.
            bronze.Annulus(centre, bronzeRadius + 0.25f, bronzeRadius + 0.35f, 0.1f, 0.115f, 64);
            for (int index = 0; index < 6; index++)
            {
                float angle = (30f + index * 60f) * Mathf.Deg2Rad;
                Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Runes.Add(glow, 1 + index,
                    centre + outward * (bronzeRadius + 0.9f) + Vector3.up * 0.1f, outward,
                    Vector3.up, 0.55f * height);
            }

            // The crystal mesh is built once around the origin and shared by all three crystal
            // renderers, each of which is then moved into place.
            MeshBuilder crystalBuilder = new MeshBuilder();
            crystalBuilder.Crystal(Vector3.zero, 1f * height, 0.26f * height, 6);
            Mesh crystal = crystalBuilder.Build("master_crystal");
            Created.Add(crystal);

            // Three pillars, each crowned by a crystal from which a flow runs to the centre.
            MeshBuilder flows = new MeshBuilder();
            // flowStarts and flowEnds are filled in pillar order, so MasterEnergy receives
            // matching pairs. crystals can hold fewer entries than the flows when the crystal
            // material is missing.
            List<Vector3> flowStarts = new List<Vector3>();
            List<Vector3> flowEnds = new List<Vector3>();
            List<Transform> crystals = new List<Transform>();
            float legRadius = 0.27f * height;

            for (int leg = 0; leg < 3; leg++)
            {
                // Pillars stand at 0, 120 and 240 degrees, each midway between two of the six
                // runes. Their attachment lies innerRadius − 0.9 height from the centre, 3.2 at
                // height 1.
                float angle = leg * 120f * Mathf.Deg2Rad;
                Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Vector3 attachment = centre + outward * (innerRadius - 0.9f * height);
                // Profile heights for pillar height 3 are footTop 3.1, lower 0.58, spread 0.79,
                // waist 2.62 and upper 2.83. The plain shaft is the prism between spread and
                // waist.
                float footTop = 0.1f + pillarHeight;
                float lower = 0.1f + pillarHeight * 0.16f;
                float spread = lower + pillarHeight * 0.07f;
                float waist = footTop - pillarHeight * 0.16f;
                float upper = footTop - pillarHeight * 0.09f;

                // Flat base, shaft and flared capital.
                stone.Prism(attachment, legRadius * 1.55f, 0.08f, lower, 8);
                stone.Frustum(attachment, legRadius * 1.3f, legRadius, lower, spread, 8);
                stone.Prism(attachment, legRadius, spread, waist, 8);
                stone.Frustum(attachment, legRadius, legRadius * 1.4f, waist, upper, 8);
                stone.Prism(attachment, legRadius * 1.4f, upper, footTop, 8);
                foreach (float fraction in new[] { 0.25f, 0.75f })
                {
                    // The bands sit a quarter and three quarters up the shaft, at about 1.25 and
                    // 2.16 for pillar height 3, and each is 0.09 tall.
                    float band = Mathf.Lerp(spread, waist, fraction);

                    bronze.Annulus(attachment, legRadius - 0.01f, legRadius + 0.04f,
                        band - 0.045f, band + 0.045f, 16);
                }

                // The box spans y from 0.1 to footTop: for pillar height 3 it is centred at (0.1 +
                // 3.1) / 2 = 1.6 with height 3.0, and 2.4 legRadius wide on both horizontal axes.
                model.Collider(attachment + Vector3.up * ((0.1f + footTop) * 0.5f),
                    new Vector3(legRadius * 2.4f, footTop - 0.1f, legRadius * 2.4f), Quaternion.identity);

                // Three bronze prongs holding the crystal.
                for (int prong = 0; prong < 3; prong++)
                {
                    // Prongs sit 60, 180 and 300 degrees past the pillar's own angle, so one leans
                    // back toward the landing's centre and two flank it. Each runs from 1.2
                    // legRadius out at the pillar top to 0.22 height out and 0.75 height higher.
                    float between = angle + (prong * 120f + 60f) * Mathf.Deg2Rad;
                    Vector3 direction = new Vector3(Mathf.Cos(between), 0f, Mathf.Sin(between));

                    bronze.Beam(attachment + direction * (legRadius * 1.2f) + Vector3.up * footTop,
                        attachment + direction * (0.22f * height) + Vector3.up * (footTop + 0.75f * height),
                        0.08f * height, 0.08f * height, direction);
                }

                Vector3 crystalBase = attachment + Vector3.up * crystalTop;
                // Without a crystal material, no crystal renderer is made, but the flows below
                // still start at crystalBase.
                if (palette.Crystal != null)
                {
                    MeshRenderer crystalRenderer = AddRenderer(model.Root, "crystal_" + leg,
                        crystal, palette.Crystal, model.RenderLayer);

                    crystalRenderer.transform.localPosition = crystalBase;
                    crystals.Add(crystalRenderer.transform);
                }

                // Each flow starts 0.2 height inward of its crystal base and ends 0.15 height
                // outward of the reliquary base on its own pillar's side, so the three flows stop
                // just short of the centre line.
                Vector3 start = crystalBase - outward * (0.2f * height);
                Vector3 end = reliquaryBase + outward * (0.15f * height);
                AddFlow(flows, start, end, 0.75f * height);
                flowStarts.Add(start);
                flowEnds.Add(end);

                // Glowing line on the landing from the pillar's foot to the seat.
                Vector3 lift = Vector3.up * 0.106f;

                // Lifted to 0.106, just above the landing top at 0.1. The line runs from 1.7
                // legRadius inside the pillar to 0.2 beyond the seat's base radius.
                glow.Beam(attachment - outward * (legRadius * 1.7f) + lift,
                    centre + outward * (baseRadius + 0.2f) + lift, 0.13f * height, 0.012f, Vector3.up);
            }

            // The flows builder is put into Meshes directly under the energy material, so EmitAll
            // turns it into one renderer. When that material is null, the flow geometry is
            // dropped.
            if (palette.EnergyBeam != null)
            {
                model.Meshes[palette.EnergyBeam] = flows;
            }

            // Must come after all geometry has been added, because a builder filled later would
            // never be rendered.
            Dictionary<Material, MeshRenderer> renderers = model.EmitAll("master");
            renderers.TryGetValue(palette.Glow, out MeshRenderer glowRenderer);
            MasterEnergy energy = model.Root.gameObject.AddComponent<MasterEnergy>();

            // The energy component gets the glow renderer, the portal's unconnected and
            // target-found colours, and the tint property, falling back to _Color when no bubble
            // material was resolved. beamRenderers is empty when there is no energy material.
            energy.m_glowSource = glowRenderer;
            energy.m_idleGlow = teleport.m_colorUnconnected;
            energy.m_activeGlow = teleport.m_colorTargetfound;
            energy.m_energyColor = palette.EnergyColor;
            energy.m_tintProperty = palette.BubbleTint ?? "_Color";
            energy.m_crystals = crystals.ToArray();
            energy.m_beamRenderers = palette.EnergyBeam != null
                && renderers.TryGetValue(palette.EnergyBeam, out MeshRenderer beamRenderer)
                    ? new Renderer[] { beamRenderer } : new Renderer[0];
            energy.m_beamScrolls = palette.BeamScrolls;
            energy.m_flowStarts = flowStarts.ToArray();
            energy.m_flowEnds = flowEnds.ToArray();

            // The count passed is the flow count, three, so AddOrbs makes nine orb renderers with
            // size 0.45 height.
            AddOrbs(model, palette, energy, flowStarts.Count, 0.45f * height);

            // The bubble's base is the seat, its radius crystalHeight and its lift the stem. These
            // are the same quantities that place the reliquary base.
            AddBubble(model, palette, energy, seat, crystalHeight, stem);
            // With height 1 and pillar height 3, the trigger box runs from 0.1 up to 3.95 + 1.2 =
            // 5.15 and is 1.8 wide.
            FitTriggerToBubble(clone, reliquaryBase, crystalHeight, 0.1f);
            return glowRenderer;
        }

        // A flow drawn as two crossed ribbons along a straight line.
        private static void AddFlow(MeshBuilder flows, Vector3 from, Vector3 to, float width)
        {
            // Twelve steps give thirteen evenly spaced points, including both ends.
            const int Steps = 12;
            List<Vector3> points = new List<Vector3>();
            for (int step = 0; step <= Steps; step++)
            {
                points.Add(Vector3.Lerp(from, to, step / (float) Steps));
            }

            // side is horizontal and perpendicular to the flow. For a vertical flow the cross
            // product vanishes and +X is used instead. top is perpendicular to both, so the two
            // ribbons cross at right angles along the whole line.
            Vector3 along = (to - from).normalized;
            Vector3 side = Vector3.Cross(Vector3.up, along);
            side = side.sqrMagnitude < 0.0001f ? Vector3.right : side.normalized;
            Vector3 top = Vector3.Cross(along, side).normalized;

            // The path is straight, so each ribbon gets the same normal repeated once per point.
            flows.Ribbon(points, Enumerable.Repeat(side, points.Count).ToList(), width, 1.2f);
            flows.Ribbon(points, Enumerable.Repeat(top, points.Count).ToList(), width, 1.2f);
        }

        // Three orbs per flow, moved by MasterEnergy.
        private static void AddOrbs(Model model, Palette palette, MasterEnergy energy, int orbs, float size)
        {
            // No orbs are made without the core material or when there are no flows, and m_orbs
            // and m_orbSize then stay unset.
            if (palette.BubbleCore == null || orbs == 0)
            {
                return;
            }

            // One disc mesh of radius 0.5 is shared by every orb. The size is handed to
            // MasterEnergy rather than baked into the mesh.
            MeshBuilder shape = new MeshBuilder();
            shape.Disc(Vector3.zero, 0.5f, 24, 1f);
            Mesh mesh = shape.Build("master_orb");
            Created.Add(mesh);

            Transform[] transforms = new Transform[orbs * 3];
            for (int index = 0; index < transforms.Length; index++)
            {
                MeshRenderer renderer = AddRenderer(model.Root, "orb_" + index,
                    mesh, palette.BubbleCore, model.RenderLayer);

                // Shadows are turned off for orbs, as for the bubble, veil and motes.
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                transforms[index] = renderer.transform;
            }

            energy.m_orbs = transforms;
            energy.m_orbSize = size;
        }

        // Three translucent surfaces: the dome, its rim and its heart, animated by
        // MasterEnergy.
        private static void AddBubble(Model model, Palette palette, MasterEnergy energy,
            Vector3 basePoint, float radius, float lift)
        {
            // Checking BubbleFilm alone is enough, because both shader paths in ResolvePalette set
            // the film, rim and core together.
            if (palette.BubbleFilm == null)
            {
                return;
            }

            // All three surfaces hang under one bubble object placed at the seat, so moving or
            // scaling it carries them together. Their meshes are unit-sized around its origin.
            GameObject root = new GameObject("bubble") { layer = model.RenderLayer };
            root.transform.SetParent(model.Root, false);
            root.transform.localPosition = basePoint;

            MeshBuilder dome = new MeshBuilder();
            // A unit sphere. The real radius, crystalHeight, is only handed to MasterEnergy.
            dome.Sphere(Vector3.zero, 1f, 24, 48, 2f);
            Mesh domeMesh = dome.Build("master_bubble");
            Created.Add(domeMesh);
            MeshRenderer filmRenderer = AddRenderer(root.transform, "bubble_film",
                domeMesh, palette.BubbleFilm, model.RenderLayer);

            // 1 / 0.93 is about 1.075, so a ring drawn at 0.93 of this disc lands at radius 1, the
            // unit sphere's outline.
            MeshBuilder ringShape = new MeshBuilder();
            // The rim texture's ring lies at 0.93 of the disc, so this radius puts it on the dome's
            // outline.
            ringShape.Disc(Vector3.zero, 1f / 0.93f, 64, 1f);
            Mesh ringMesh = ringShape.Build("master_bubble_rim");
            Created.Add(ringMesh);
            MeshRenderer rimRenderer = AddRenderer(root.transform, "bubble_rim",
                ringMesh, palette.BubbleRim, model.RenderLayer);

            MeshBuilder coreShape = new MeshBuilder();
            // The core disc has radius 0.75, inside the unit dome.
            coreShape.Disc(Vector3.zero, 0.75f, 32, 1f);
            Mesh coreMesh = coreShape.Build("master_bubble_core");
            Created.Add(coreMesh);
            MeshRenderer coreRenderer = AddRenderer(root.transform, "bubble_core",
                coreMesh, palette.BubbleCore, model.RenderLayer);

            foreach (Renderer bubble in new Renderer[] { filmRenderer, rimRenderer, coreRenderer })
            {
                bubble.shadowCastingMode = ShadowCastingMode.Off;
                bubble.receiveShadows = false;
            }

            // MasterEnergy gets both the transform and the renderer of each surface, plus the
            // base, radius and lift in the model's space.
            energy.m_bubble = root.transform;
            energy.m_bubbleBase = basePoint;
            energy.m_bubbleRadius = radius;
            energy.m_bubbleLift = lift;
            energy.m_film = filmRenderer.transform;
            energy.m_filmRenderer = filmRenderer;
            energy.m_rim = rimRenderer.transform;
            energy.m_rimRenderer = rimRenderer;
            energy.m_core = coreRenderer.transform;
            energy.m_coreRenderer = coreRenderer;
        }

        // The teleport volume runs from the floor up to the top of the sphere around
        // the given centre.
        private static void FitTriggerToBubble(GameObject clone, Vector3 center, float radius, float floor)
        {
            // The box is 1.5 radius wide, narrower than the sphere's diameter of 2 radius. For
            // radius 1.2 it is 1.8 wide.
            float diameter = radius * 1.5f;
            float top = center.y + radius;
            SetTriggerBox(clone, new Vector3(center.x, (floor + top) * 0.5f, center.z),
                new Vector3(diameter, top - floor, diameter));
        }

        // Moves and resizes the teleport trigger to a box given in the clone's space.
        private static void SetTriggerBox(GameObject clone, Vector3 center, Vector3 size)
        {
            // The trigger is searched for among inactive children too. A clone without a trigger
            // BoxCollider keeps its volume unchanged.
            TeleportWorldTrigger trigger = clone.GetComponentInChildren<TeleportWorldTrigger>(true);
            BoxCollider box = trigger != null ? trigger.GetComponent<BoxCollider>() : null;
            if (box == null)
            {
                return;
            }

            // The centre is moved through world space and the size divided by the
            // holder's scale.
            Transform holder = trigger.transform;
            Vector3 scale = holder.lossyScale;
            // center is in clone space. It is taken to world space by the clone and back into the
            // trigger's space, so offsets and rotations between them are honoured. The size is
            // divided by the absolute lossy scale, so a mirrored axis still gives a positive size:
            // a scale of 2 turns a width of 1.8 into 0.9.
            box.center = holder.InverseTransformPoint(clone.transform.TransformPoint(center));
            box.size = new Vector3(size.x / Mathf.Abs(scale.x),
                size.y / Mathf.Abs(scale.y), size.z / Mathf.Abs(scale.z));
        }

        // Turns off the vanilla vortex's particles and tints its lights with the
        // energy colour.
        private static void HideVanillaVortex(TeleportWorld teleport, Color color)
        {
            // m_target_found is the vanilla indicator; without it nothing is changed. Inactive
            // children are included, and a disabled renderer stays off when its object is later
            // activated.
            Transform vortex = teleport.m_target_found != null
                ? teleport.m_target_found.transform : null;
            if (vortex == null)
            {
                return;
            }

            foreach (ParticleSystemRenderer particle
                in vortex.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                particle.enabled = false;
            }

            foreach (Light light in vortex.GetComponentsInChildren<Light>(true))
            {
                light.color = color;
            }
        }

        // --- Minor portal -----------------------------------------------------

        // A stone slab, an upright wooden ring with iron bands and runes, posts bracing
        // it on both sides, and a veil of energy across the opening.
        private static MeshRenderer BuildMinor(
            Model model, GameObject clone, Opening opening, Palette palette, TeleportWorld teleport)
        {
            // The y of the anchor is dropped, so the slab sits at the clone's origin height under
            // the opening's centre.
            Vector3 anchor = new Vector3(opening.Center.x, 0f, opening.Center.z);
            // The worked numbers below use radius 1.25, where radius / 1.25 is 1 and every scaled
            // size takes its literal value.
            float radius = Mathf.Clamp(ModConfig.MinorRingRadius.Value, 1f, 3f);

            // Elements scale with the ring radius.
            float section = 0.34f * (radius / 1.25f);
            // For radius 1.25, section is 0.34 and bar 0.4. outer is 1.59, and inner, the middle
            // of the wood, is 1.42. The ring centre sits at 0.12 + 0.03 + 1.25 = 1.4, leaving the
            // ring's inner edge 0.03 above the slab top.
            float bar = 0.4f * (radius / 1.25f);
            float outer = radius + section;
            float inner = radius + section * 0.5f;
            Vector3 center = anchor + Vector3.up * (0.12f + 0.03f + radius);

            MeshBuilder wood = model.For(palette.DarkWood);
            MeshBuilder stone = model.For(palette.Stone);
            MeshBuilder floor = model.For(palette.Floor);
            MeshBuilder iron = model.For(palette.Iron);
            MeshBuilder glow = model.For(palette.Glow);

            Vector3 slabSize = new Vector3(2f * (radius / 1.25f), 0f, 1f * (radius / 1.25f));
            // The slab box runs from −0.065 − 0.185 = −0.25 up to 0.12. That top, 0.12, is the
            // reference used for the walkable collider, the rune and collider cut-offs and the
            // trigger floor. The collider just below it spans 0 to 0.12.
            floor.Box(anchor + Vector3.up * -0.065f, new Vector3(slabSize.x, 0.37f, slabSize.z));

            // Walkable surface of the slab.
            model.Collider(anchor + Vector3.up * 0.06f,
                new Vector3(slabSize.x, 0.12f, slabSize.z), Quaternion.identity);

            // Wooden ring with iron bands on both edges.
            float washer = 0.045f * (radius / 1.25f);

            // The wood spans radius to outer. Each iron ring straddles one edge of the wood by
            // washer, 0.045 at radius 1.25, and gets bar + 0.06 where the wood gets bar.
            wood.Ring(center, radius, outer, bar, 96);
            iron.Ring(center, radius - washer, radius + washer, bar + 0.06f * (radius / 1.25f), 96);
            iron.Ring(center, outer - washer, outer + washer, bar + 0.06f * (radius / 1.25f), 96);

            // runeCounter starts at 1 and advances only for runes actually placed. The expression
            // below keeps indices within 1 to Runes.Count − 1, so index 0, the master seat's rune,
            // never appears on the minor ring.
            int runeCounter = 1;

            for (int index = 0; index < 8; index++)
            {
                // Eight iron brackets sit at 22.5 + 45n degrees, between the rune positions at
                // 45n. thick is crossAxis turned 90 degrees within the ring's plane.
                Vector3 crossAxis = Radial(22.5f + index * 45f);
                Vector3 thick = new Vector3(-crossAxis.y, crossAxis.x, 0f);

                iron.Box(center + crossAxis * inner, crossAxis, thick, Vector3.forward,
                    new Vector3(section * 0.5f + 0.02f * (radius / 1.25f),
                        0.05f * (radius / 1.25f), bar * 0.5f + 0.035f * (radius / 1.25f)));

                Vector3 runeAxis = Radial(index * 45f);
                // For radius 1.25, the cut-off is 0.62 and onRing.y = 1.4 + 1.42 sin(angle). So
                // 225, 270 and 315 degrees are skipped, and runes appear at 0, 45, 90, 135 and
                // 180. The brackets above are still placed at all eight positions.
                Vector3 onRing = center + runeAxis * inner;

                // Runes only on the upper part of the ring.
                if (onRing.y < 0.12f + 0.5f * (radius / 1.25f))
                {
                    continue;
                }

                int rune = 1 + runeCounter++ % (Runes.Count - 1);

                // The same rune on both faces of the ring.
                float faceHeight = section * 0.62f;

                // Each rune is drawn twice, on the front and back faces at ±bar/2 along Z, facing
                // out of its own face and 0.62 section tall.
                foreach (float face in new[] { 1f, -1f })
                {
                    Vector3 normal = Vector3.forward * face;

                    Runes.Add(glow, rune, onRing + normal * (bar * 0.5f), runeAxis, normal,
                        faceHeight);
                }
            }

            // The ring's collision is made of up to 24 boxes, one per 15-degree segment centred at
            // degrees + 7.5. A segment is skipped when its lower edge drops below 0.12 + 0.25
            // scaled. At radius 1.25 that removes the eight from 217.5 to 322.5 degrees, leaving
            // sixteen and no box across the ring's bottom.
            for (float degrees = 0f; degrees < 360f; degrees += 15f)
            {
                Vector3 crossAxis = Radial(degrees + 7.5f);
                Vector3 midSection = center + crossAxis * inner;

                if (midSection.y - section * 0.5f < 0.12f + 0.25f * (radius / 1.25f))
                {
                    continue;
                }

                // One box collider per 15° segment of the ring.
                float length = 2f * outer * Mathf.Sin(15f * Mathf.Deg2Rad * 0.5f);

                // length is the chord of the outer circle over 15 degrees, 2 × 1.59 × sin 7.5° ≈
                // 0.415. Turning the box about Z by the segment's mid angle aligns its X with the
                // radius, its Y with the tangent and its Z with the ring's depth.
                model.Collider(midSection, new Vector3(section, length, bar),
                    Quaternion.Euler(0f, 0f, degrees + 7.5f));
            }

            // Posts bracing the ring on both sides, each on a stone footing.
            float postWidth = 0.14f * (radius / 1.25f);

            // side −1 is the left pair, meeting the ring at 200 degrees, and side 1 the right pair
            // at 340 degrees, both just inside outer. Each side has two posts outer + 0.3 out from
            // the anchor, 0.55 in front and behind, leaning in to one shared meeting point.
            foreach (float side in new[] { -1f, 1f })
            {
                Vector3 end = center + Radial(side < 0f ? 200f : 340f) * (outer - 0.04f * (radius / 1.25f));

                foreach (float front in new[] { -1f, 1f })
                {
                    Vector3 post = anchor + new Vector3(side * (outer + 0.3f * (radius / 1.25f)),
                        0f, front * 0.55f * (radius / 1.25f));
                    // Each beam starts 0.08 above the post's ground point.
                    Vector3 tip = post + Vector3.up * 0.08f;

                    wood.Beam(tip, end, postWidth, postWidth, Vector3.forward);

                    // The footing box is centred 0.06 up and is 0.16 tall, so at radius 1.25 it
                    // spans −0.02 to 0.14.
                    stone.Box(post + Vector3.up * 0.06f * (radius / 1.25f),
                        new Vector3(0.32f * (radius / 1.25f), 0.16f * (radius / 1.25f), 0.32f * (radius / 1.25f)));

                    // FromToRotation turns the box's Y onto the beam direction, and the Y size is
                    // the beam length, so the collider covers the post from tip to end.
                    Vector3 run = end - tip;
                    model.Collider((tip + end) * 0.5f, new Vector3(postWidth, run.magnitude, postWidth),
                        Quaternion.FromToRotation(Vector3.up, run));
                }

                // Iron block where the posts meet the ring.
                iron.Box(end, new Vector3(0.22f * (radius / 1.25f), 0.22f * (radius / 1.25f), bar + 0.12f * (radius / 1.25f)));
            }

            // Energy strip along the inner edge of the ring.
            if (palette.EnergyBeam != null)
            {
                // The strip follows radius − 0.02, just inside the wood's inner edge, with the
                // rings' 96 segments. Using model.For gives it its own renderer in EmitAll.
                AddCircleFlow(model.For(palette.EnergyBeam), center, radius - 0.02f * (radius / 1.25f),
                    0.16f * (radius / 1.25f), 96);
            }

            // Called only after all ring, post and strip geometry has been added.
            Dictionary<Material, MeshRenderer> renderers = model.EmitAll("minor");

            // The Glow material carries every rune on the minor ring. Its renderer becomes both
            // MinorEnergy's glow source and the new teleport.m_model.
            renderers.TryGetValue(palette.Glow, out MeshRenderer runeRenderer);

            MinorEnergy energy = model.Root.gameObject.AddComponent<MinorEnergy>();

            energy.m_glowSource = runeRenderer;
            energy.m_idleGlow = teleport.m_colorUnconnected;
            energy.m_activeGlow = teleport.m_colorTargetfound;
            energy.m_energyColor = palette.EnergyColor;
            energy.m_tintProperty = palette.BubbleTint ?? "_Color";
            energy.m_moteSize = 0.14f * (radius / 1.25f);

            // m_frameRenderer stays unset when there is no energy material.
            if (palette.EnergyBeam != null
                && renderers.TryGetValue(palette.EnergyBeam, out MeshRenderer frameRenderer))
            {
                energy.m_frameRenderer = frameRenderer;
            }

            // The veil sits at the ring centre, 0.03 scaled inside the ring radius.
            AddVeil(model, palette, energy, center, radius - 0.03f * (radius / 1.25f));
            AddMotes(model, palette, energy);

            // The teleport volume fills the opening from the slab up to three quarters
            // of the ring's radius above its centre.
            float roof = center.y + radius * 0.75f;

            // At radius 1.25, roof is 1.4 + 0.9375 = 2.3375. The box then runs from the slab top
            // at 0.12 up to the roof, centred near 1.23 and 2.22 tall, 1.75 wide and 0.7 deep.
            SetTriggerBox(clone, new Vector3(anchor.x, (0.12f + roof) * 0.5f, anchor.z),
                new Vector3(radius * 1.4f, roof - 0.12f, 0.7f * (radius / 1.25f)));

            return runeRenderer;
        }

        // Unit vector on the ring's plane at the angle measured from +X.
        private static Vector3 Radial(float degrees)
        {
            // Angles run counter-clockwise in the XY plane from +X: 90 gives up, 180 gives −X and
            // 270 gives down.
            float radians = degrees * Mathf.Deg2Rad;

            return new Vector3(Mathf.Cos(radians), Mathf.Sin(radians), 0f);
        }

        // Two crossed ribbons following a circle on the ring's plane.
        private static void AddCircleFlow(MeshBuilder flows, Vector3 center, float radius,
            float width, int segments)
        {
            List<Vector3> points = new List<Vector3>();
            List<Vector3> normals = new List<Vector3>();
            List<Vector3> tops = new List<Vector3>();

            // segments + 1 points make the last point repeat the first at 360 degrees, so the
            // ribbon closes. One ribbon's normals point outward along the radius and the other's
            // along +Z, so the two cross at right angles all the way round.
            for (int point = 0; point <= segments; point++)
            {
                Vector3 outward = Radial(360f * point / segments);

                points.Add(center + outward * radius);
                normals.Add(outward);
                tops.Add(Vector3.forward);
            }

            flows.Ribbon(points, normals, width, 1.2f);
            flows.Ribbon(points, tops, width, 1.2f);
        }

        // Two discs across the opening, 3 cm apart, animated by MinorEnergy.
        private static void AddVeil(
            Model model, Palette palette, MinorEnergy energy, Vector3 center, float radius)
        {
            // Without the film material no veil is made, and m_veil stays unset.
            if (palette.BubbleFilm == null)
            {
                return;
            }

            MeshBuilder shape = new MeshBuilder();
            // One disc mesh is shared by both layers. Each layer gets its own renderer, offset
            // 0.03 along Z from the previous one, under a veil object at the ring centre.
            // m_veilLayers stores their MeshFilters rather than the renderers.
            shape.Disc(Vector3.zero, 0.5f, 64, radius * 2f / 1.2f);
            Mesh mesh = shape.Build("minor_veil");
            Created.Add(mesh);

            GameObject root = new GameObject("veil") { layer = model.RenderLayer };

            root.transform.SetParent(model.Root, false);
            root.transform.localPosition = center;

            MeshFilter[] layers = new MeshFilter[2];

            for (int layer = 0; layer < layers.Length; layer++)
            {
                MeshRenderer renderer = AddRenderer(root.transform, "veil_" + layer,
                    mesh, palette.BubbleFilm, model.RenderLayer);

                renderer.transform.localPosition = new Vector3(0f, 0f, layer * 0.03f);
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                layers[layer] = renderer.GetComponent<MeshFilter>();
            }

            energy.m_veil = root.transform;
            energy.m_veilRadius = radius;
            energy.m_veilLayers = layers;
        }

        // Eight motes, each a small disc.
        private static void AddMotes(Model model, Palette palette, MinorEnergy energy)
        {
            // Without the core material no motes are made, and m_motes stays unset.
            if (palette.BubbleCore == null)
            {
                return;
            }

            MeshBuilder shape = new MeshBuilder();
            shape.Disc(Vector3.zero, 0.5f, 16, 1f);
            Mesh mesh = shape.Build("minor_mote");
            Created.Add(mesh);

            // The eight motes share one 16-segment disc of radius 0.5. Their size comes from
            // m_moteSize, set earlier in BuildMinor, not from the mesh.
            Transform[] transforms = new Transform[8];

            for (int index = 0; index < 8; index++)
            {
                MeshRenderer renderer = AddRenderer(model.Root, "mote_" + index,
                    mesh, palette.BubbleCore, model.RenderLayer);

                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                transforms[index] = renderer.transform;
            }

            energy.m_motes = transforms;
        }

        /// <summary>
        /// Trigger-box bounds in the clone's space. Center is three-dimensional, while Size keeps
        /// only the width (X) and height (Y).
        /// </summary>
        private struct Opening
        {
            public Vector3 Center;
            public Vector2 Size;

            public float Top => Center.y + Size.y * 0.5f;
        }

        // Meshes grouped by material, and the colliders of the model.
        private sealed class Model
        {
            /// <summary>
            /// Materials are keys by reference, so two distinct materials with the same name get
            /// separate builders and renderers. A null material cannot be a key.
            /// </summary>
            public readonly Dictionary<Material, MeshBuilder> Meshes = new Dictionary<Material, MeshBuilder>();
            public Transform Root;
            public int RenderLayer;
            public int ColliderLayer;
            /// <summary>
            /// Counts every collider object made so far and numbers their names.
            /// </summary>
            public int Colliders;

            /// <summary>
            /// Repeated calls for the same material return the same builder, so their geometry ends
            /// up in one mesh.
            /// </summary>
            public MeshBuilder For(Material material)
            {
                if (!Meshes.TryGetValue(material, out MeshBuilder builder))
                {
                    builder = new MeshBuilder();
                    Meshes[material] = builder;
                }

                return builder;
            }

            /// <summary>
            /// Adds a BoxCollider on its own child object, with centre and rotation in the model
            /// root's space.
            /// </summary>
            public void Collider(Vector3 center, Vector3 size, Quaternion rotation)
            {
                GameObject holder = NewColliderObject();

                holder.transform.localPosition = center;
                holder.transform.localRotation = rotation;
                holder.AddComponent<BoxCollider>().size = size;
            }

            public void Collider(MeshBuilder shape)
            {
                // The name reads Colliders before NewColliderObject increments it, so the mesh and
                // its holder share one number. convex makes the MeshCollider use the mesh's convex
                // hull.
                Mesh mesh = shape.Build("collider_" + Colliders);
                Created.Add(mesh);

                MeshCollider collider = NewColliderObject().AddComponent<MeshCollider>();

                collider.sharedMesh = mesh;
                collider.convex = true;
            }

            private GameObject NewColliderObject()
            {
                // Each holder takes ColliderLayer, which is the layer of the removed vanilla
                // colliders or piece.
                GameObject holder = new GameObject("collider_" + Colliders++) { layer = ColliderLayer };

                holder.transform.SetParent(Root, false);

                return holder;
            }

            // One mesh and renderer per material that received geometry.
            public Dictionary<Material, MeshRenderer> EmitAll(string prefix)
            {
                // Empty builders are skipped, so a material with no geometry has no renderer and
                // no entry, and callers look results up with TryGetValue. Names take the form
                // prefix_material, for example master_masterportal_granite.
                Dictionary<Material, MeshRenderer> renderers = new Dictionary<Material, MeshRenderer>();

                foreach (KeyValuePair<Material, MeshBuilder> entry in Meshes)
                {
                    if (entry.Value.IsEmpty)
                    {
                        continue;
                    }

                    string name = prefix + "_" + entry.Key.name;
                    Mesh mesh = entry.Value.Build(name);
                    Created.Add(mesh);
                    renderers[entry.Key] = AddRenderer(Root, name, mesh, entry.Key, RenderLayer);
                }

                return renderers;
            }
        }

        private static bool TryMeasureOpening(GameObject clone, out Opening opening)
        {
            // opening is reset first, so every false return still leaves a defined value.
            opening = default;

            TeleportWorldTrigger trigger = clone.GetComponentInChildren<TeleportWorldTrigger>(true);
            BoxCollider box = trigger == null ? null : trigger.GetComponent<BoxCollider>();
            if (trigger == null || box == null)
            {
                return false;
            }

            // Eight corners of the BoxCollider, seen in the model object's space.
            Bounds bounds = LocalBounds(clone.transform, trigger.transform,
                new Bounds(box.center, box.size));

            // The opening must be wider than 0.3 and taller than 0.5 in clone space. A smaller or
            // missing box makes Apply keep the vanilla model.
            opening.Center = bounds.center;
            opening.Size = new Vector2(bounds.size.x, bounds.size.y);

            return opening.Size.x > 0.3f && opening.Size.y > 0.5f;
        }

        private static Bounds LocalBounds(Transform root, Transform child, Bounds local)
        {
            Vector3 min = local.min;
            Vector3 max = local.max;
            Bounds result = default;

            // Bits 0, 1 and 2 of corner choose max over min for X, Y and Z, so the eight values
            // cover every corner. For example, 5 (binary 101) gives max X, min Y and max Z. Each
            // corner goes from the child's space through world space into the root's.
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 point = new Vector3(
                    (corner & 1) == 0 ? min.x : max.x,
                    (corner & 2) == 0 ? min.y : max.y,
                    (corner & 4) == 0 ? min.z : max.z);
                Vector3 inRoot = root.InverseTransformPoint(child.TransformPoint(point));

                // The first corner seeds the bounds with zero size. Starting from the default
                // Bounds would also enclose the root's origin.
                if (corner == 0)
                {
                    result = new Bounds(inRoot, Vector3.zero);
                }
                else
                {
                    result.Encapsulate(inRoot);
                }
            }

            return result;
        }

        // Disables every mesh renderer of the prefab except those under the vanilla
        // indicator. Returns the layer of the hidden renderers, which every piece of the
        // replacement model inherits.
        private static int HideOriginalRenderers(GameObject clone, TeleportWorld teleport)
        {
            // Mesh and skinned renderers under the indicator stay enabled. Other renderer types,
            // such as particle renderers, are never touched here.
            Transform vanillaIndicator = teleport.m_target_found != null
                ? teleport.m_target_found.transform : null;

            int layer = -1;

            foreach (Renderer renderer in clone.GetComponentsInChildren<Renderer>(true))
            {
                if ((renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                    && (vanillaIndicator == null
                        || !renderer.transform.IsChildOf(vanillaIndicator)))
                {
                    renderer.enabled = false;

                    // The first hidden renderer decides the layer. When none is hidden, the
                    // clone's own layer is returned.
                    if (layer < 0)
                    {
                        layer = renderer.gameObject.layer;
                    }
                }
            }

            return layer < 0 ? clone.layer : layer;
        }

        // Destroys every solid collider of the prefab, keeping the triggers. Returns the
        // layer of the removed colliders, or "piece", for the model's own colliders.
        private static int RemoveSolidColliders(GameObject clone)
        {
            int layer = -1;

            foreach (Collider collider in clone.GetComponentsInChildren<Collider>(true))
            {
                // Triggers survive, including the TeleportWorldTrigger box that SetTriggerBox
                // reshapes later.
                if (collider.isTrigger)
                {
                    continue;
                }

                if (layer < 0)
                {
                    layer = collider.gameObject.layer;
                }

                // DestroyImmediate removes each collider at once rather than at the end of the
                // frame, so none is left when the model's colliders are added in the same call.
                Object.DestroyImmediate(collider);
            }

            // LayerMask.NameToLayer gives −1 when no layer is named piece.
            return layer < 0 ? LayerMask.NameToLayer("piece") : layer;
        }

        // --- Assets -----------------------------------------------------------

        // Stone, metal and wood from vanilla pieces; bubble, veil and flow on the
        // Sprites/Default shader, or on the vortex's particle material when that shader
        // is missing.
        private static Palette ResolvePalette(
            ZNetScene scene, TeleportWorld teleport, bool isMaster)
        {
            // A null base palette, meaning the stone or wood material is missing, is passed back
            // as it is.
            Palette palette = ResolveBasePalette(scene, teleport);
            if (palette == null)
            {
                return palette;
            }

            // An unparsable setting falls back to (0.63, 0.25, 1).
            palette.EnergyColor = ColorUtility.TryParseHtmlString(
                ModConfig.MasterGlowColor.Value, out Color parsed)
                    ? parsed : new Color(0.63f, 0.25f, 1f);

            // The rim, film and glow textures are used on both shader paths, so they are built
            // here on the first call and kept.
            if (_rim is null)
            {
                _rim = ProceduralTextures.BubbleRim(53);
            }

            if (_film is null)
            {
                _film = ProceduralTextures.BubbleFilm(61);
            }

            if (_glow is null)
            {
                _glow = ProceduralTextures.SoftGlow();
            }

            // The crystals take on the energy colour.
            if (palette.Crystal != null && palette.Crystal.HasProperty("_Color"))
            {
                // This colour goes onto the copy made by MakeCrystalMaterial, not onto the vanilla
                // material. With the fallback colour, the lerp gives about (0.76, 0.51, 1).
                palette.Crystal.SetColor("_Color", Color.Lerp(Color.white, palette.EnergyColor, 0.65f));
            }

            // Shader.Find gives null when the shader is not available at runtime, which switches
            // to the particle-material path below.
            Shader sprites = Shader.Find("Sprites/Default");
            if (sprites != null)
            {
                if (_beam is null)
                {
                    _beam = ProceduralTextures.EnergyBeam(false);
                }

                // On this path every tint is _Color, and the beam texture is unpulsed and not
                // scrolled. Each BubbleMaterial starts fully transparent.
                palette.BubbleTint = "_Color";
                palette.EnergyTint = "_Color";
                palette.BeamScrolls = false;
                palette.EnergyBeam = BubbleMaterial(sprites, "masterportal_flow", _beam);
                palette.BubbleFilm = BubbleMaterial(sprites, "masterportal_bubble_film", _film);
                palette.BubbleRim = BubbleMaterial(sprites, "masterportal_bubble_rim", _rim);
                palette.BubbleCore = BubbleMaterial(sprites, "masterportal_bubble_core", _glow);
                return palette;
            }

            // The fallback path uses copies of one vortex particle material. If none qualifies,
            // the palette returns without bubble, veil or flow materials, and the builders skip
            // those parts.
            Material particle = FindParticleMaterial(teleport, out string tint);
            if (particle == null)
            {
                MasterPortalPlugin.Log.LogWarning(
                    "Neither Sprites/Default nor a tintable particle material found: no bubble, veil or beams.");
                return palette;
            }

            MasterPortalPlugin.Log.LogWarning(
                "Shader Sprites/Default not found: bubble, veil and beams use the particle material.");
            LogBlend(particle);

            if (_pulsedBeam is null)
            {
                _pulsedBeam = ProceduralTextures.EnergyBeam(true);
            }

            // Here the tint property found on the particle material is used everywhere, and the
            // beam uses the pulsed texture and scrolls. Only the three bubble materials are made
            // additive; the flow keeps the particle material's own blending.
            palette.BubbleTint = tint;
            palette.EnergyTint = tint;
            palette.BeamScrolls = true;
            palette.EnergyBeam = EnergyMaterial(particle, "masterportal_flow", _pulsedBeam, tint);
            palette.BubbleFilm = Additive(EnergyMaterial(particle, "masterportal_bubble_film", _film, tint));
            palette.BubbleRim = Additive(EnergyMaterial(particle, "masterportal_bubble_rim", _rim, tint));
            palette.BubbleCore = Additive(EnergyMaterial(particle, "masterportal_bubble_core", _glow, tint));
            return palette;
        }

        // A transparent material on the given shader; its colour is set at runtime.
        private static Material BubbleMaterial(Shader shader, string name, Texture2D texture)
        {
            // Clearing _Color to transparent black hides the material until an energy component
            // sets a colour.
            Material material = new Material(shader) { name = name, mainTexture = texture };
            Created.Add(material);

            material.SetColor("_Color", Color.clear);

            return material;
        }

        // Switches a particle material to additive blending without depth writes.
        private static Material Additive(Material material)
        {
            // Source and destination factors of 1 add the fragment's colour to what lies behind
            // it, so the tint sets the brightness and black adds nothing. Depth writes are turned
            // off. Each property is set only when the shader exposes it.
            SetFloatIfPresent(material, "_SrcBlend", 1f);
            SetFloatIfPresent(material, "_DstBlend", 1f);
            SetFloatIfPresent(material, "_ZWrite", 0f);

            return material;
        }

        private static void LogBlend(Material particle)
        {
            // Read prints a float property to at most two decimals, or "-" when the shader lacks
            // it.
            string Read(string property)
            {
                return particle.HasProperty(property)
                    ? particle.GetFloat(property).ToString("0.##") : "-";
            }

            MasterPortalPlugin.Log.LogInfo(
                $"Beams: material '{particle.name}' (shader {particle.shader?.name}), "
                + $"_Mode {Read("_Mode")}, _SrcBlend {Read("_SrcBlend")}, "
                + $"_DstBlend {Read("_DstBlend")}, keyword [{string.Join(", ", particle.shaderKeywords)}].");
        }

        // A tintable particle material of the vanilla vortex, unlit shaders first.
        private static Material FindParticleMaterial(TeleportWorld teleport, out string tintProperty)
        {
            tintProperty = null;

            Transform vortex = teleport.m_target_found != null
                ? teleport.m_target_found.transform : null;
            if (vortex == null)
            {
                return null;
            }

            string[] tints = { "_TintColor", "_Color" };
            // Candidates are the shared materials of every particle renderer under the vortex,
            // active or not. A material is dropped when its shader name contains Gradient or when
            // it has neither _TintColor nor _Color. OrderByDescending on a bool puts Unlit shaders
            // first and, being a stable sort, keeps the renderers' order otherwise.
            Material particle = vortex.GetComponentsInChildren<ParticleSystemRenderer>(true)
                .Select(renderer => renderer.sharedMaterial)
                .Where(material => material != null && material.shader != null
                    && !material.shader.name.Contains("Gradient")
                    && tints.Any(material.HasProperty))
                .OrderByDescending(material => material.shader.name.Contains("Unlit"))
                .FirstOrDefault();

            if (particle != null)
            {
                // _TintColor wins over _Color when both exist, following the order of tints.
                tintProperty = tints.First(particle.HasProperty);
            }

            return particle;
        }

        // A copy of the particle material on the given texture, tinted black until the
        // runtime sets its colour.
        private static Material EnergyMaterial(Material particle, string name, Texture2D texture, string tint)
        {
            // The copy keeps the particle shader and its settings. Its texture is replaced with
            // unit tiling and no offset, and three keywords inherited from the vortex material are
            // turned off. The tint starts black, which adds nothing once Additive has been
            // applied.
            Material material = new Material(particle) { name = name };
            Created.Add(material);

            material.SetTexture("_MainTex", texture);
            material.SetTextureScale("_MainTex", Vector2.one);
            material.SetTextureOffset("_MainTex", Vector2.zero);
            material.SetColor(tint, Color.black);
            material.DisableKeyword("_FLIPBOOK_BLENDING");
            material.DisableKeyword("_REQUIRE_UV2");
            material.DisableKeyword("_DISTORTION_ON");

            return material;
        }

        // Stone, metal and wood materials taken from vanilla pieces.
        private static Palette ResolveBasePalette(ZNetScene scene, TeleportWorld teleport)
        {
            // Each lookup tries its prefabs in the listed order, four stone pieces for stone and
            // three wood pieces for wood.
            Material stone = FindMaterial(scene, "stone_wall_1x1", "stone_wall_2x1",
                "stone_pillar", "stone_arch");
            Material woodBeam = FindMaterial(scene, "darkwood_beam", "darkwood_pole", "wood_beam");

            if (stone == null || woodBeam == null)
            {
                MasterPortalPlugin.Log.LogWarning(
                    "Stone or wood materials not found: keeping the vanilla model.");
                return null;
            }

            // Textures made once and shared across both portals.
            if (_granite == null) { _granite = ProceduralTextures.Granite(17); }
            if (_flagstone == null) { _flagstone = ProceduralTextures.Flagstone(29); }
            if (_metal == null) { _metal = ProceduralTextures.HammeredMetal(41); }

            // Iron and Bronze are copies of the stone template on the hammered-metal textures,
            // differing only in tint, metallic and gloss. DarkWood is used as found, so it stays
            // shared with the vanilla prefab and is not in Created.
            Palette palette = new Palette();

            palette.Stone = Textured(stone, "masterportal_granite", _granite,
                Color.white, metallic: 0f, gloss: 0.12f);
            palette.Floor = Textured(stone, "masterportal_floor", _flagstone,
                Color.white, metallic: 0f, gloss: 0.10f);

            palette.Iron = Textured(stone, "masterportal_iron", _metal,
                new Color(0.26f, 0.26f, 0.28f), metallic: 0.85f, gloss: 0.45f);
            palette.Bronze = Textured(stone, "masterportal_bronze", _metal,
                new Color(0.72f, 0.50f, 0.24f), metallic: 0.90f, gloss: 0.55f);
            palette.DarkWood = woodBeam;
            // Crystal is null when no crystal_wall_1x1 material is found. Glow always exists,
            // because it falls back to the stone template.
            palette.Crystal = MakeCrystalMaterial(FindMaterial(scene, "crystal_wall_1x1"));
            palette.Glow = MakeGlowMaterial(teleport, stone);

            return palette;
        }

        // The first base material of the given prefabs, preferring Custom/Piece shaders.
        private static Material FindMaterial(ZNetScene scene, params string[] prefabs)
        {
            // Makes two passes over the same prefabs: the first accepts only Custom/Piece shaders
            // and the second any shader. Within a pass, the search goes through prefabs in the
            // given order, then renderers including inactive ones, then material slots, and the
            // first non-overlay match wins. So a Custom/Piece material on the last prefab beats
            // any other shader on the first.
            foreach (bool custom in new[] { true, false })
            {
                foreach (string name in prefabs)
                {
                    GameObject prefab = scene.GetPrefab(name);
                    if (prefab == null)
                    {
                        continue;
                    }

                    foreach (MeshRenderer renderer
                        in prefab.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        foreach (Material material in renderer.sharedMaterials)
                        {
                            if (material == null || IsOverlay(material))
                            {
                                continue;
                            }

                            if (custom && material.shader?.name != "Custom/Piece")
                            {
                                continue;
                            }

                            return material;
                        }
                    }
                }
            }

            MasterPortalPlugin.Log.LogWarning(
                $"No material found among [{string.Join(", ", prefabs)}].");
            return null;
        }

        // Weathering overlays (snow, wet) are never taken as a base.
        private static bool IsOverlay(Material material)
        {
            // Lower-cased substring checks look for snow in either name and for wet in the
            // material name only.
            string name = material.name.ToLowerInvariant();
            string shader = material.shader != null ? material.shader.name.ToLowerInvariant() : string.Empty;

            return name.Contains("snow") || shader.Contains("snow") || name.Contains("wet");
        }

        // A material of this mod's own on top of a vanilla material and a procedural
        // albedo+normal pair. The triplanar mapping is forced off.
        private static Material Textured(
            Material template, string name, ProceduralTextures.Pair textures,
            Color tint, float metallic, float gloss)
        {
            // The copy keeps the template's shader and its remaining settings, and only the
            // properties below are overwritten.
            Material material = new Material(template) { name = name };
            Created.Add(material);

            material.SetTexture("_MainTex", textures.Albedo);

            // The template's own scale and offset do not fit the generated texture.
            material.SetTextureScale("_MainTex", Vector2.one);
            material.SetTextureOffset("_MainTex", Vector2.zero);
            SetIfPresent(material, "_BumpMap", textures.Normal);
            // The template's metallic and emission maps are cleared, so those channels no longer
            // sample the template's own textures.
            SetIfPresent(material, "_MetallicTex", null);
            SetIfPresent(material, "_EmissionMap", null);
            SetFloatIfPresent(material, "_TriplanarMap", 0f);
            SetFloatIfPresent(material, "_BumpScale", 1f);
            SetFloatIfPresent(material, "_Metallic", metallic);
            SetFloatIfPresent(material, "_Glossiness", gloss);

            // The tint goes to _Color and, where present, to _MetalColor.
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", tint);
            }

            if (material.HasProperty("_MetalColor"))
            {
                material.SetColor("_MetalColor", tint);
            }

            return material;
        }

        // A copy of the vanilla crystal material with a white emission map.
        private static Material MakeCrystalMaterial(Material crystal)
        {
            if (crystal == null)
            {
                return null;
            }

            Material material = new Material(crystal) { name = "masterportal_crystal" };
            Created.Add(material);

            // A white emission map spreads the copy's inherited _EmissionColor evenly over the
            // crystal, and _EMISSION turns the shader's emission on.
            SetIfPresent(material, "_EmissionMap", Texture2D.whiteTexture);
            material.EnableKeyword("_EMISSION");

            // _EmissionColor is left as the prefab set it.
            return material;
        }

        // A copy of the portal's own model material, glowing in its idle colour.
        private static Material MakeGlowMaterial(TeleportWorld teleport, Material fallback)
        {
            // Runs before Apply replaces m_model, so it copies the vanilla portal's material. If
            // that renderer or its material is missing, the stone template is copied instead.
            Material teleporterModel = teleport.m_model != null ? teleport.m_model.sharedMaterial : null;
            Material material = new Material(teleporterModel != null ? teleporterModel : fallback)
            { name = "masterportal_runes" };
            Created.Add(material);

            SetIfPresent(material, "_EmissionMap", Texture2D.whiteTexture);
            material.EnableKeyword("_EMISSION");

            if (material.HasProperty("_EmissionColor"))
            {
                // Emission starts at the unconnected colour, the same value handed to the energy
                // components as m_idleGlow.
                material.SetColor("_EmissionColor", teleport.m_colorUnconnected);
            }

            return material;
        }

        /// <summary>
        /// Both helpers skip properties the shader does not declare, so one call sequence can serve
        /// templates on different shaders.
        /// </summary>
        private static void SetIfPresent(Material material, string property, Texture texture)
        {
            if (material.HasProperty(property))
            {
                material.SetTexture(property, texture);
            }
        }

        private static void SetFloatIfPresent(Material material, string property, float value)
        {
            if (material.HasProperty(property))
            {
                material.SetFloat(property, value);
            }
        }

        /// <summary>
        /// Creates a child GameObject on the given layer with a MeshFilter and a MeshRenderer.
        /// sharedMesh and sharedMaterial assign without per-renderer copies, so many renderers use
        /// one mesh and one material, and the assets in Created stay the only ones to release.
        /// </summary>
        private static MeshRenderer AddRenderer(
            Transform parent, string name, Mesh mesh, Material material, int layer)
        {
            GameObject holder = new GameObject(name) { layer = layer };

            holder.transform.SetParent(parent, false);
            holder.AddComponent<MeshFilter>().sharedMesh = mesh;

            MeshRenderer renderer = holder.AddComponent<MeshRenderer>();

            renderer.sharedMaterial = material;

            return renderer;
        }
    }
}
