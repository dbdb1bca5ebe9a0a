/*
 * Checks how PortalMap frames, zooms and pans, and how PortalMenu formats distance and direction
 * text, inside a world booted by World. Every map check maps a world point through WorldToGui on
 * one 800 by 400 view, so expected positions are GUI coordinates. MetresHigh turns MetersPerUnit
 * into the world height the view covers, and that height is what the fit and zoom limits are
 * checked against.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace MasterPortal.Tests
{
    public sealed class MenuRuleTests : World
    {
        /// <summary>
        /// The view is twice as wide as it is tall, which the width check after the first Fit
        /// relies on.
        /// </summary>
        private static readonly Rect View = new Rect(0f, 0f, 800f, 400f);
        private static readonly Vector3[] None = new Vector3[0];

        /// <summary>
        /// Half is half the minimap's side in metres, texture size times pixel size over two. The
        /// pan test treats plus and minus Half as the map's edges, and the zoom test treats 2 ×
        /// Half as the largest height.
        /// </summary>
        private static float Half => Minimap.instance.m_textureSize * Minimap.instance.m_pixelSize / 2f;

        /// <summary>
        /// Half a GUI unit of slack absorbs float rounding through the world-to-GUI round trip.
        /// </summary>
        private static void Near(Vector2 expected, Vector2 actual) =>
            Assert.True(Vector2.Distance(expected, actual) < 0.5f, "expected " + expected + ", got " + actual);

        private static float MetresHigh(PortalMap map) => map.MetersPerUnit(View) * View.height;

        [Fact]
        public void FitFramesOriginAndEveryPointTightlyButNeverNarrowerThanTheMinimum()
        {
            var map = new PortalMap();
            var origin = new Vector3(2000f, 0f, 1000f);
            var points = new[] { new Vector3(5000f, 0f, 1200f), new Vector3(5500f, 0f, 900f) };
            // The points lie up to 3500 m east of the origin, so the spread exceeds the 900 m
            // minimum and decides the scale.
            map.Fit(View, origin, points, 900f);
            var gui = points.Append(origin).Select(p => map.WorldToGui(View, p)).ToList();
            Assert.All(gui, g => Assert.True(View.Contains(g), g + " is outside the view"));
            // The widest spread fills most of the width of a window twice as wide as tall.
            Assert.True(gui.Max(g => g.x) - gui.Min(g => g.x) > 0.6f * View.width);

            // A lone point 10 m away spreads far less than 900 m, so the height shown falls back
            // to the minimum.
            map.Fit(View, origin, new[] { origin + Vector3.right * 10f }, 900f);
            Assert.InRange(MetresHigh(map), 899f, 901f);
        }

        [Fact]
        public void ZoomKeepsThePointUnderTheCursorAndStaysBetweenMinSpanAndTheWholeMap()
        {
            var map = new PortalMap();
            map.Fit(View, Vector3.zero, None, 4000f);
            var spot = new Vector3(700f, 0f, -500f);
            var pivot = map.WorldToGui(View, spot);
            // A factor of 0.5 halves the 4000 m height to 2000, while the spot stays under the
            // pivot.
            map.Zoom(View, pivot, 0.5f);
            Near(pivot, map.WorldToGui(View, spot));
            Assert.InRange(MetresHigh(map), 1999f, 2001f);

            // A factor of 0.0001 would leave 0.4 m, but the height stops at 250 m.
            map.Zoom(View, pivot, 0.0001f);
            Assert.InRange(MetresHigh(map), 249f, 251f);
            // A huge factor stops at the whole map, 2 × Half high.
            map.Zoom(View, pivot, 100000f);
            Assert.InRange(MetresHigh(map), 2f * Half - 1f, 2f * Half + 1f);
        }

        [Fact]
        public void PanStopsWithTheViewCentredOnTheMapsEdge()
        {
            var map = new PortalMap();
            map.Fit(View, Vector3.zero, None, 900f);
            // Huge drags in opposite directions stop with the view's centre on one map corner and
            // then on the opposite corner.
            map.Pan(View, new Vector2(-1e6f, 1e6f));
            Near(View.center, map.WorldToGui(View, new Vector3(Half, 0f, Half)));
            map.Pan(View, new Vector2(1e6f, -1e6f));
            Near(View.center, map.WorldToGui(View, new Vector3(-Half, 0f, -Half)));
        }

        [Fact]
        public void DistanceShowsMetresThenKilometresAndDirectionACompassPointOrHere()
        {
            // Both formatters are private statics, so they are called through reflection.
            string Distance(float m) => Private.Call<string>(typeof(PortalMenu), "FormatDistance", m);
            string Direction(Vector3 d) => Private.Call<string>(typeof(PortalMenu), "Direction", d);

            Assert.Equal("950 m", Distance(950f));
            Assert.Equal("1 km", Distance(1000f));
            // 1530 m rounds to one decimal, and a whole 1000 m drops the decimal.
            Assert.Equal("1.5 km", Distance(1530f));
            Assert.Equal("E", Direction(new Vector3(10f, 0f, 0f)));
            // The height component is ignored, so (-10, -10) on the ground reads as south-west.
            Assert.Equal("SW", Direction(new Vector3(-10f, 3f, -10f)));
            // A small westward part beside a larger northward one still gives plain N, not NW.
            Assert.Equal("N", Direction(new Vector3(-1f, 0f, 10f)));
            // A ground offset of about 0.7 m counts as here, even 20 m above.
            Assert.Equal("here", Direction(new Vector3(0.5f, 20f, 0.5f)));
        }
    }
}
