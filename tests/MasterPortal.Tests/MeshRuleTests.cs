/*
 * Builds each MeshBuilder shape and checks that its triangles are wound to face outward. For every
 * triangle that is not degenerate, the normal from the a, b, c winding must point away from an
 * inside point that each shape defines. Closed shapes use their centre, ring shapes use the
 * nearest point on their core circle, and the disc uses a point behind it. A shape also fails if
 * half or more of its triangles are degenerate.
 */
using System;
using MasterPortal.Visuals;
using UnityEngine;
using Xunit;

namespace MasterPortal.Tests
{
    public sealed class MeshRuleTests
    {
        /// <summary>
        /// Every triangle's normal cross(b - a, c - a) points away from the shape's inside point
        /// nearest to it; degenerate triangles (a sphere's poles) have no direction and are skipped.
        /// </summary>
        private static void AssertOutward(string shape, Action<MeshBuilder> build, Func<Vector3, Vector3> inside)
        {
            var builder = new MeshBuilder();
            build(builder);
            var mesh = builder.Build(shape);
            Vector3[] v = mesh.vertices;
            int[] t = mesh.triangles;
            int faces = 0;
            for (int i = 0; i < t.Length; i += 3)
            {
                Vector3 a = v[t[i]], b = v[t[i + 1]], c = v[t[i + 2]];
                // The cross product's direction follows the winding order, and its length is zero
                // for a collapsed triangle.
                Vector3 normal = Vector3.Cross(b - a, c - a);
                if (normal.sqrMagnitude < 1e-10f)
                {
                    continue;
                }

                faces++;
                Vector3 centroid = (a + b + c) / 3f;
                // A positive dot product means the normal leans along the offset from the inside
                // point out to the centroid.
                Assert.True(Vector3.Dot(normal, centroid - inside(centroid)) > 0f, shape + " triangle " + i / 3 + " faces inward");
            }

            // With 100 triangles, at least 51 must have a direction, so a mesh made mostly of
            // collapsed triangles cannot pass by skipping them all.
            Assert.True(faces * 2 > t.Length / 3, shape + " is flat");
        }

        [Fact]
        public void ClosedShapesFaceAwayFromTheirCentre()
        {
            var centre = new Vector3(1f, 2f, 3f);
            // A tilted basis keeps the box check from depending on the world axes.
            var turn = Quaternion.Euler(20f, 35f, -10f);
            Func<Vector3, Vector3> fromCentre = _ => centre;
            AssertOutward("Box", m => m.Box(centre, turn * Vector3.right, turn * Vector3.up, turn * Vector3.forward,
                new Vector3(0.5f, 1f, 2f)), fromCentre);
            // The endpoints are symmetric about the centre, so the beam's midpoint is the centre.
            AssertOutward("Beam", m => m.Beam(centre - new Vector3(1f, 2f, 0.5f), centre + new Vector3(1f, 2f, 0.5f),
                0.3f, 0.2f, Vector3.forward), fromCentre);
            // The hint is parallel to the beam's axis.
            AssertOutward("Beam along its hint", m => m.Beam(centre - Vector3.up, centre + Vector3.up, 0.3f, 0.2f, Vector3.up),
                fromCentre);
            AssertOutward("Prism", m => m.Prism(centre - Vector3.up, 0.5f, 0.2f, 1.8f, 8), fromCentre);
            AssertOutward("Frustum", m => m.Frustum(centre - Vector3.up, 2f, 1f, 0.9f, 1.1f, 16), fromCentre);
            AssertOutward("Sphere", m => m.Sphere(centre, 1.5f, 6, 8, 2f), fromCentre);
            AssertOutward("Crystal", m => m.Crystal(centre, 2f, 0.4f, 6), fromCentre);
        }

        [Fact]
        public void RingsFaceAwayFromTheirCoreAndDiscFacesForward()
        {
            var centre = new Vector3(1f, 2f, 3f);
            AssertOutward("Ring", m => m.Ring(centre, 1f, 1.4f, 0.3f, 12), p =>
            {
                // The ring lies in the XY plane. Its core circle has radius 1.2, halfway between
                // the radii 1 and 1.4.
                var radial = new Vector3(p.x - centre.x, p.y - centre.y, 0f).normalized;
                return centre + radial * 1.2f;
            });
            AssertOutward("Annulus", m => m.Annulus(centre, 2f, 2.5f, 0.1f, 0.3f, 12), p =>
            {
                // The annulus lies in the XZ plane. The core radius 2.25 is halfway between 2 and
                // 2.5, and the height 0.2 is halfway between 0.1 and 0.3.
                var radial = new Vector3(p.x - centre.x, 0f, p.z - centre.z).normalized;
                return centre + radial * 2.25f + Vector3.up * 0.2f;
            });
            // The inside point is one unit behind each point along forward, so every face must
            // point along +forward.
            AssertOutward("Disc", m => m.Disc(centre, 1f, 12), p => p - Vector3.forward);
        }
    }
}
