/*
 * Checks PortalFactory's private rules through reflection. It parses "item:amount" recipe strings
 * against ObjectDB, with a fallback when nothing is valid, and recolours the portal glow. It also
 * rebuilds the Hammer's piece list when finalizing twice, with stale and destroyed entries
 * present.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace MasterPortal.Tests
{
    public sealed class FactoryRuleTests : World
    {
        /// <summary>
        /// Returns the given fallback instance when no entry is valid.
        /// </summary>
        private static Piece.Requirement[] Parse(string raw, Piece.Requirement[] fallback) =>
            Private.Call<Piece.Requirement[]>(typeof(PortalFactory), "ParseRequirements", ObjectDB.instance, raw, fallback);

        private static Color Recolor(Color original, string hex) =>
            Private.Call<Color>(typeof(PortalFactory), "Recolor", original, hex);

        private static void AssertColor(Color expected, Color actual)
        {
            Assert.Equal(new[] { expected.r, expected.g, expected.b, expected.a },
                new[] { actual.r, actual.g, actual.b, actual.a }, (x, y) => Mathf.Abs(x - y) < 0.001f);
        }

        [Fact]
        public void RecipeEntriesWithSpacesBecomeRefundableRequirements()
        {
            // Spaces around names and amounts and a trailing comma are ignored, and every parsed
            // requirement is refundable.
            var recipe = Parse(" FineWood : 3 ,Stone:2, ", null);
            Assert.Equal(new[] { ("FineWood", 3, true), ("Stone", 2, true) },
                recipe.Select(r => (r.m_resItem.gameObject.name, r.m_amount, r.m_recover)));
        }

        [Fact]
        public void BadRecipeEntriesAreSkippedWithAWarningAndNoValidEntryKeepsTheFallback()
        {
            var fallback = new[] { new Piece.Requirement() };
            // Marks the log length, so only lines written by this parse are counted.
            int mark = Output.Length;
            // "Wood:0", "Wood:x" and "Wood" are the three invalid entries. "Nothing:2" names no
            // item, and only "Stone:4" survives.
            var recipe = Parse("Wood:0, Wood:x, Wood, Nothing:2, Stone:4", fallback);
            string log = Output.Substring(mark);

            Assert.Equal(new[] { ("Stone", 4) }, recipe.Select(r => (r.m_resItem.gameObject.name, r.m_amount)));
            Assert.Equal(3, log.Split("Invalid requirement").Length - 1);
            Assert.Contains("Item 'Nothing' not found", log);
            // A negative amount and an unknown item leave nothing valid, so the very fallback
            // array comes back.
            Assert.Same(fallback, Parse("Wood:-1, Nothing:1", fallback));
        }

        [Fact]
        public void GlowTakesTheTargetHueWithTheVanillaIntensityCappedAt1Point4()
        {
            // #0080FF gives hue (0, 128/255, 1). The original's strongest channel is 2, capped to
            // 1.4, so the result is (0, 0.70, 1.4). Alpha 0.5 is kept.
            AssertColor(new Color(0f, 128f / 255f * 1.4f, 1.4f, 0.5f), Recolor(new Color(2f, 1f, 0f, 0.5f), "#0080FF"));
            // The original's strongest channel is 0.5, so pure red scales to 0.5.
            AssertColor(new Color(0.5f, 0f, 0f, 1f), Recolor(new Color(0.2f, 0.5f, 0f, 1f), "#FF0000"));
        }

        [Fact]
        public void BlackOrUnparseableGlowColourKeepsTheOriginal()
        {
            var vanilla = new Color(2f, 1f, 0f, 1f);
            AssertColor(vanilla, Recolor(vanilla, "#000000"));
            AssertColor(vanilla, Recolor(vanilla, "purple"));
            Assert.Contains("Invalid color 'purple'", Output);
        }

        [Fact]
        public void FinalizingAgainKeepsOneOfEachPieceAndDropsStaleAndDestroyedEntries()
        {
            var pieces = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>()
                .m_itemData.m_shared.m_buildPieces.m_pieces;
            var gone = new GameObject("gone");
            // A stale entry with the Master's name, and a destroyed one, must both be gone after
            // finalizing.
            pieces.Add(new GameObject(PortalFactory.MasterPrefabName));
            pieces.Add(gone);
            UnityEngine.Object.DestroyImmediate(gone);

            PortalFactory.TryFinalize();
            PortalFactory.TryFinalize();

            Assert.Equal(
                new[] { "stone_wall_1x1", "darkwood_beam", "portal_wood", "MasterPortal", "MinorPortal", "crystal_wall_1x1" },
                pieces.Select(p => p.name));
            // The remaining Master entry is the factory's current prefab, not the stale object.
            Assert.Same(PortalFactory.MasterPrefab, pieces[3]);
        }
    }
}
